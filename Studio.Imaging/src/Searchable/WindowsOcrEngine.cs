using System.Drawing;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace Studio.Imaging.Searchable;

/// <summary>
/// Reads text with the OCR that ships with Windows.
///
/// Nothing has to be downloaded for it. The languages it can read are the
/// ones the user added in Windows' language settings.
/// </summary>
public sealed class WindowsOcrEngine : IOcrEngine
{
    private readonly Windows.Media.Ocr.OcrEngine _engine;

    public WindowsOcrEngine(IReadOnlyList<OcrLanguage> languages)
    {
        var installed = Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages;
        // The first language in the caller's order that Windows has wins, matching the tag exactly
        // or as the prefix before a "-".
        Language? found = languages.Select(l => installed.FirstOrDefault(i =>
            i.LanguageTag.Equals(l.WindowsTag, StringComparison.OrdinalIgnoreCase)
            || i.LanguageTag.StartsWith(l.WindowsTag + "-", StringComparison.OrdinalIgnoreCase))).FirstOrDefault(m => m != null);

        var language = found ?? throw new InvalidOperationException(
            $"Windows doesn't have OCR for {string.Join(" or ", languages.Select(l => l.Name))}. " +
            "Add the language in Windows Settings > Time & language > Language & region, or choose Accurate.");
        _engine = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(language)
            ?? throw new InvalidOperationException($"Windows OCR for {language.DisplayName} couldn't be started.");
        Language = language.DisplayName;
    }

    /// <summary>Whether Windows can read any of these languages without an install.</summary>
    public static bool Supports(IReadOnlyList<OcrLanguage> languages)
        => languages.Any(l => Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages.Any(i =>
            i.LanguageTag.Equals(l.WindowsTag, StringComparison.OrdinalIgnoreCase)
            || i.LanguageTag.StartsWith(l.WindowsTag + "-", StringComparison.OrdinalIgnoreCase)));
    public string Name => "Windows OCR";
    public string Language { get; }

    /// <summary>The longest a page can be before Windows refuses it.</summary>
    public static int MaxDimension => (int)Windows.Media.Ocr.OcrEngine.MaxImageDimension;

    public IReadOnlyList<OcrLine> Read(GrayPage page)
    {
        var lines = ReadOnce(page, 0, 0);
        // With fewer than two lines there is no gap to search, and the median height would be
        // meaningless.
        if (lines.Count < 2) return lines;

        // Windows can skip small rows of text that sit between the lines it
        // reads. So where a gap between two of its lines is tall enough to hold
        // such a row and has ink in it, that band is cropped, read again on its
        // own, and its lines are put back at their place on the page.
        float typical = lines.Select(LineHeight).OrderBy(h => h).ElementAt(lines.Count / 2);
        var ordered = lines.OrderBy(l => l.Words.Min(w => w.Box.Top)).ToList();
        var extra = new List<OcrLine>();
        for (int i = 0; i + 1 < ordered.Count; i++)
        {
            // Two pixels of margin keep the edges of the neighbouring lines out of the band.
            int top = (int)Math.Ceiling(ordered[i].Words.Max(w => w.Box.Bottom)) + 2;
            int bottom = (int)Math.Floor(ordered[i + 1].Words.Min(w => w.Box.Top)) - 2;
            // A gap under 60% of a typical line can't hold a row of text.
            if (bottom - top < typical * 0.6 || !HasInk(page, top, bottom)) continue;

            // The band is padded by at least 20 pixels, so the crop's text doesn't touch the edge.
            int pad = Math.Max(20, (int)typical);
            var band = page.Crop(new Rectangle(0, top, page.Width, bottom - top + 1), pad);
            // Offsetting by the pad and the band's top puts the words back in page coordinates.
            extra.AddRange(ReadOnce(band, -pad, top - pad));
        }
        return extra.Count == 0
            ? ordered
            : ordered.Concat(extra).OrderBy(l => l.Words.Min(w => w.Box.Top)).ToList();
    }

    private static float LineHeight(OcrLine line)
        => line.Words.Max(w => w.Box.Bottom) - line.Words.Min(w => w.Box.Top);

    private List<OcrLine> ReadOnce(GrayPage page, float offsetX, float offsetY)
    {
        // The buffer is read as tightly packed Gray8 rows, Width bytes each, with no stride
        // padding.
        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(page.Pixels.AsBuffer(0, page.Width * page.Height), BitmapPixelFormat.Gray8,
                                                               page.Width, page.Height);
        var result = _engine.RecognizeAsync(bitmap).AsTask().GetAwaiter().GetResult();
        return result.Lines.Where(l => l.Words.Count > 0)
                     .Select(l => new OcrLine(l.Words.Select(w => new OcrWord(
                         w.Text, new RectangleF((float)w.BoundingRect.X + offsetX, (float)w.BoundingRect.Y + offsetY,
                                                (float)w.BoundingRect.Width, (float)w.BoundingRect.Height), null)).ToList()))
                     .ToList();
    }

    /// <summary>Whether enough columns of the band hold a dark pixel for it to be text.</summary>
    private static bool HasInk(GrayPage page, int top, int bottom)
    {
        top = Math.Max(0, top);
        bottom = Math.Min(page.Height - 1, bottom);
        if (bottom <= top) return false;
        var counts = new bool[page.Width];
        for (int y = top; y <= bottom; y++)
        {
            int row = y * page.Width;
            for (int x = 0; x < page.Width; x++)
                if (page.Pixels[row + x] < 110) counts[x] = true;
        }
        // More than one column in fifty must hold ink, so specks and scan noise don't trigger a
        // second read.
        return counts.Count(c => c) > page.Width / 50;
    }

    public void Dispose() { }
}
