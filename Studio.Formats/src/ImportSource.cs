namespace Studio.Formats;

/// <summary>
/// Where an import reads from: a data load file and, optionally, the image
/// file that goes with it.
/// </summary>
public sealed record ImportSource(string DataFile, string? ImageFile);
