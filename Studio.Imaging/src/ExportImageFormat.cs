namespace Studio.Imaging;

/// <summary>The file format pages are exported in.</summary>
public enum ExportImageFormat
{
    /// <summary>
    /// SinglePageTiff is the first member and so the default value.
    /// </summary>
    SinglePageTiff,
    SinglePageJpeg,
    MultiPageTiff,
    SinglePagePdf,
    Pdf,
}
