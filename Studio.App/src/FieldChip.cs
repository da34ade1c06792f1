using Studio.Core.Model;

namespace Studio.App;

/// <summary>
/// One field as a suggestion chip - its name, plus its kind for the type's
/// glyph (run through <c>FieldKindGlyph</c>).
/// </summary>
public sealed record FieldChip(string Name, FieldType Type);
