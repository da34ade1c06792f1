namespace Studio.Imaging.Searchable;

/// <summary>
/// Turns a page picture into recognized lines of words with their positions.
/// </summary>
public interface IOcrEngine : IDisposable
{
    string Name { get; }

    /// <summary>Lines of the page's reading order; words in their left-to-right order.</summary>
    IReadOnlyList<OcrLine> Read(GrayPage page);
}

/// <summary>How thoroughly pages are recognized.</summary>
public enum OcrQuality
{
    /// <summary>
    /// Accurate is the first member and so the default value.
    /// </summary>
    Accurate,

    Fast,
}
