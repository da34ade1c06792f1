namespace Studio.Formats.Natives.Sheets;

/// <summary>A differential format: the font, fill and number-format part of a cell style.</summary>
internal sealed record DxfStyle(string? Color, bool? Bold, bool? Italic, bool? Strike, string? Fill, string? NumberFormat);
