using System.Collections.Generic;
using Studio.Core.Storage;

namespace Studio.Formats;

/// <summary>
/// A row-oriented layout description for new templates: its name, its data columns and
/// optional coding sections.
/// </summary>
/// <param name="Name">The template name, used to name what gets created.</param>
/// <param name="Fields">The template's own data columns.</param>
/// <param name="Sections">Optional coding sections.</param>
public sealed record TemplateLayout(
    string Name,
    IReadOnlyList<CodingField> Fields,
    IReadOnlyList<CodingSection>? Sections = null);
