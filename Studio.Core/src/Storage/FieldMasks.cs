using System.Text.Json;

namespace Studio.Core.Storage;

/// <summary>How one field's values are written on export: a date format, or the words for yes and
/// no. A null part leaves the export's own setting in force.</summary>
public sealed record FieldMask(string? DateFormat, string? YesText, string? NoText);

/// <summary>The export masks saved with a project, by field name, kept as one meta entry.</summary>
public static class FieldMasks
{
    private const string Key = "export.masks";

    public static Dictionary<string, FieldMask> Load(Project project)
    {
        var saved = project.GetMeta(Key) is { } json ? JsonSerializer.Deserialize<Dictionary<string, FieldMask>>(json) : null;
        return new(saved ?? [], StringComparer.OrdinalIgnoreCase);
    }

    public static void Set(Project project, string field, FieldMask mask)
    {
        var masks = Load(project);
        masks[field] = mask;
        project.SetMeta(Key, JsonSerializer.Serialize(masks));
    }
}
