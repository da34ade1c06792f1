namespace Studio.Formats.Natives;

/// <summary>
/// The rendering of one native file.
/// </summary>
public sealed record NativeRendering(NativeMode Mode, string? Html = null, string? Note = null);
