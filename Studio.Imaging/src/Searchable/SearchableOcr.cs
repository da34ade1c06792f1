using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Studio.Imaging.Searchable;

/// <summary>
/// Reads the pictures in image-only PDFs and returns, for each page, the text and
/// positions behind that picture — so a sentence found on the printed page can be
/// highlighted exactly where it appears.
/// </summary>
public sealed class SearchableOcr : IDisposable
{
    public OcrQuality Quality { get; }

    public enum Engine { Windows, TesseractFast, TesseractBest }

    public Engine Kind { get; }

    public IReadOnlyList<OcrLanguage> Languages { get; }

    // Whether to correct perspective and paper slant first, and whether to clean
    // the picture before recognition runs.
    public bool Straighten { get; }

    public bool Clean { get; }

    /// <summary>Which engine reads the pages.</summary>
    public string EngineName => Kind == Engine.Windows ? "Windows OCR" : "Tesseract";

    /// <summary>Whether this engine downloads language data before it can read.</summary>
    public bool NeedsLanguageData => Kind != Engine.Windows;

    /// <summary>Languages whose model isn't here yet — the ones that getting reading
    /// ready will fetch.</summary>
    public IReadOnlyList<OcrLanguage> MissingLanguageData =>
        !NeedsLanguageData ? [] : Languages.Where(l => !OcrLanguages.IsDownloaded(l, Kind == Engine.TesseractBest)).ToList();

    /// <summary>
    /// Fetches only languages not already present, for the fast or best model set matching this
    /// engine.
    /// </summary>
    public void DownloadLanguageData(Action<OcrLanguage, double>? progress, CancellationToken cancel) =>
        OcrLanguages.EnsureDownloaded(MissingLanguageData, Kind == Engine.TesseractBest, progress, cancel);

    /// <summary>
    /// Runs a no-op through the pool so the first engine is created before the first real page.
    /// </summary>
    public void WarmUp() => _pool.Use(_ => 0);

    /// <summary>Reads one rendered page. Returned positions are in the picture's
    /// own pixels, with the top-left at 0,0 — they overlay the picture directly.</summary>
    public OcrPage Read(Bitmap picture) => Read(GrayPage.From(picture));

    public OcrPage Read(GrayPage page)
    {
        // Windows OCR caps the picture size, so pages are scaled down to its limit first;
        // Tesseract gets a far larger ceiling.
        int maxDimension = Kind == Engine.Windows ? WindowsOcrEngine.MaxDimension : 16000;

        PrepResult prep = PagePrep.Prepare(page, Straighten, Clean, maxDimension);
        return _pool.Use(e => ToOriginal(e.Read(prep.Page), page, prep, e.Name));
    }

    private static OcrPage ToOriginal(IReadOnlyList<OcrLine> lines, GrayPage original, PrepResult prep, string engine)
    {
        // Positions come back in the prepared picture's pixels; dividing by the prep scale puts
        // them back on the original, so a page shrunk by 0.5 maps a word at x=400 to x=800.
        float s = (float)prep.Scale;
        // Words with blank text or a zero-sized box are dropped, and a line left with no words is
        // dropped with them, so every returned line has at least one usable word.
        var mapped = lines.Select(l => new OcrLine(
            l.Words.Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Box.Width > 0 && w.Box.Height > 0)
                   .Select(w => w with { Box = new RectangleF(w.Box.X / s, w.Box.Y / s, w.Box.Width / s, w.Box.Height / s) })
                   .ToList()))
            .Where(l => l.Words.Count > 0)
            .ToList();

        return new OcrPage(mapped, original.Width, original.Height, prep.Skew, engine);
    }

    private readonly OcrEnginePool _pool;

    // Windows OCR is used only for Fast and only when it supports every language;
    // everything else falls back to Tesseract.
    public static Engine EngineFor(OcrQuality quality, IReadOnlyList<OcrLanguage> languages) =>
        quality == OcrQuality.Fast && WindowsOcrEngine.Supports(languages)
            ? Engine.Windows
            : Engine.TesseractFast;

    public SearchableOcr(OcrQuality quality, IReadOnlyList<OcrLanguage> languages,
                         bool straighten = true, bool clean = true)
        : this(EngineFor(quality, languages), languages, straighten, clean)
    {
        // Only set through this constructor; the engine-based one leaves it at its default.
        Quality = quality;
    }

    public SearchableOcr(Engine engine, IReadOnlyList<OcrLanguage> languages,
                         bool straighten = true, bool clean = true)
    {
        Languages = languages;
        Straighten = straighten;
        Clean = clean;
        Kind = engine;

        if (engine == Engine.Windows)
        {
            // Building one engine up front makes an unsupported language fail in the constructor
            // rather than later inside each pooled worker.
            var probe = new WindowsOcrEngine(languages);   // fails here, not inside every worker
            _pool = new OcrEnginePool(() => new WindowsOcrEngine(languages));
        }
        else
        {
            bool best = engine == Engine.TesseractBest;
            _pool = new OcrEnginePool(() => new TesseractOcrEngine(languages, best));
        }
    }

    public void Dispose() => _pool.Dispose();
}
