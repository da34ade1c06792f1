namespace Studio.Imaging.Searchable;

/// <summary>
/// Searchable page that also records the <see cref="Studio.Imaging.Searchable.PdfSourcePage.Path"/>
/// it came from and the zero-based <see cref="Studio.Imaging.Searchable.PdfSourcePage.PageIndex"/>
/// within that file.
/// </summary>
public sealed record PdfSourcePage(
    string Path,
    int PageIndex,
    OcrPage Words) : SearchablePage(Words);
