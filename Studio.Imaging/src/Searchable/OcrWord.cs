using System.Drawing;

namespace Studio.Imaging.Searchable;

/// <summary>One word, its bounds and (for Tesseract) its confidence.</summary>
/// <remarks>
/// A word's bounds are in pixels of the page the OCR engine saw, measuring from the top-left corner
/// down.
/// </remarks>
public sealed record OcrWord(string Text, RectangleF Box, float? Confidence);

/// <summary>A line as the engines report it — words in reading order.</summary>
public sealed record OcrLine(IReadOnlyList<OcrWord> Words)
{
    /// <summary>
    /// Words are joined with single spaces; a line with no words gives an empty string.
    /// </summary>
    public string Text => string.Join(" ", Words.Select(w => w.Text));
}

/// <summary>OCR of one page.</summary>
public sealed record OcrPage(IReadOnlyList<OcrLine> Lines, int Width, int Height, double Angle, string Engine)
{
    /// <summary>
    /// An empty page keeps its size and engine name, so callers can still place it, and its Angle
    /// is 0.
    /// </summary>
    public static OcrPage Empty(int width, int height, string engine) => new([], width, height, 0, engine);

    public int WordCount => Lines.Sum(l => l.Words.Count);

    /// <summary>The page's text, line by line in reading order.</summary>
    public string Text => string.Join("\r\n", Lines.Select(l => l.Text));

    /// <summary>The mean confidence over the scored words; null for engines that don't report one.</summary>
    public double? MeanConfidence
    {
        get
        {
            // Words without a score are left out entirely instead of being counted as 0.
            List<OcrWord> scored = [.. Lines.SelectMany(l => l.Words).Where(w => w.Confidence is not null)];
            // Null when no word has a score, including a page with no words, so "unscored" stays
            // distinct from a real average of 0.
            return scored.Count > 0 ? scored.Average(w => (double)w.Confidence!.Value) : null;
        }
    }
}
