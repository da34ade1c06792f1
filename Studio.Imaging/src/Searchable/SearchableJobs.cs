namespace Studio.Imaging.Searchable;

/// <summary>
/// One pass over one PDF: which pages to read off it, and where their text goes.
/// </summary>
public sealed record SearchableJob(
    int Index,
    IReadOnlyList<PageSource> Pages,
    string Target);

/// <summary>One finished pass: the text found on each page, in page order.</summary>
public sealed record SearchableResult(
    SearchableJob Job,
    string? Problem,
    IReadOnlyList<string> PageTexts,
    int ReadPages,
    int KeptPages,
    int AsIsImages,
    int NoPicture)
{
    /// <summary>
    /// A result is successful exactly when no problem was recorded.
    /// </summary>
    public bool Ok => Problem == null;

    /// <summary>Every page's text, separated by form feeds.</summary>
    public string Text => string.Join("\f", PageTexts.Select(t => t.TrimEnd()));
}

public sealed class SearchableTotals
{
    public long Pdfs, ReadPages, KeptPages, AsIsImages, Failed;
    public TimeSpan Elapsed;
    /// <summary>
    /// Counts both read and kept pages, and reports zero until some time has elapsed, avoiding a
    /// division by zero.
    /// </summary>
    public double PagesPerSecond => Elapsed.TotalSeconds <= 0
        ? 0 : (ReadPages + KeptPages) / Elapsed.TotalSeconds;
}
