namespace Studio.Imaging;

/// <summary>One page to read: a file and the page within it (the frame of a multi-page TIFF, the
/// page of a PDF), counted from 0.</summary>
public sealed record PageSource(string Path, int Frame)
{
    /// <summary>Whether the file is a PDF, by its extension.</summary>
    public bool IsPdf => string.Equals(System.IO.Path.GetExtension(Path), ".pdf", StringComparison.OrdinalIgnoreCase);
}
