namespace Studio.Processing;

/// <summary>What a file is, as FileIdentifier tells it: a name to show, the extension it goes by, and its role.</summary>
public sealed record FileType(string Name, string Extension, FileRole Role)
{
    private static readonly HashSet<string> Pictures = new(StringComparer.OrdinalIgnoreCase)
        { "jpg", "jpeg", "png", "gif", "bmp", "tif", "tiff", "webp" };

    /// <summary>A still picture, whose text comes only from OCR.</summary>
    public bool IsPicture => Pictures.Contains(Extension);
}
