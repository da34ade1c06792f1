using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using TesseractOCR;
using TesseractOCR.Enums;
using TesseractOCR.Pix;
using Image = TesseractOCR.Pix.Image;

namespace Studio.Imaging.Searchable;

/// <summary>
/// Reads text with Tesseract.
///
/// The page is handed to it as an 8-bit image, four pixels to a 32-bit word.
/// </summary>
/// <remarks>
/// Not safe to share between threads, which is why it is pooled.
/// </remarks>
public sealed class TesseractOcrEngine : IOcrEngine
{
    private readonly Engine _engine;

    /// <param name="languages">Any number of Tesseract codes, in preference order.</param>
    /// <param name="best">
    /// The models trained for accuracy rather than for speed.
    /// </param>
    public TesseractOcrEngine(IReadOnlyList<OcrLanguage> languages, bool best)
    {
        // Many recognizers run in parallel, so each gets a single thread of its
        // own, unless a thread count was set explicitly.
        if (Environment.GetEnvironmentVariable("OMP_THREAD_LIMIT") == null)
            Environment.SetEnvironmentVariable("OMP_THREAD_LIMIT", "1");

        // The folder that holds the models.
        string data = OcrLanguages.FolderFor(best);
        // Every missing language is named at once, instead of failing on the first.
        var missing = languages.Where(l => !OcrLanguages.IsDownloaded(l, best)).ToList();
        if (missing.Count > 0)
            throw new InvalidOperationException(
                $"The OCR language data for {string.Join(", ", missing.Select(l => l.Name))} isn't downloaded yet.");

        // Language codes are joined with "+", in preference order.
        _engine = new Engine(data, string.Join("+", languages.Select(l => l.TesseractCode)), EngineMode.LstmOnly);
        _engine.SetVariable("debug_file", OperatingSystem.IsWindows() ? "NUL" : "/dev/null");
        // Turning inversion off stops Tesseract from also trying to read each line as light text
        // on dark.
        _engine.SetVariable("tessedit_do_invert", false);
        Best = best;
    }

    public bool Best { get; }
    public string Name => Best ? "Tesseract (accurate)" : "Tesseract (fast)";

    public IReadOnlyList<OcrLine> Read(GrayPage page)
    {
        using var pix = ToPix(page);
        using var result = _engine.Process(pix, PageSegMode.Auto);
        return ParseTsv(result.TsvText);
    }

    /// <summary>
    /// Copies the page into an 8-bit image whose rows are padded to whole
    /// 32-bit words, each word holding its four pixels big-endian.
    /// </summary>
    private static Image ToPix(GrayPage page)
    {
        var pix = Image.Create(page.Width, page.Height, 8);
        // The resolution is passed on because Tesseract uses it to judge text size.
        pix.XRes = pix.YRes = (int)Math.Round(page.Dpi);
        var data = pix.GetData();

        // Rows are padded out to whole 32-bit words, so stride can exceed Width.
        int stride = data.WordsPerLine * 4;
        var row = new byte[stride];
        for (int y = 0; y < page.Height; y++)
        {
            int from = y * page.Width;
            for (int x = 0; x < page.Width; x++)
                row[(x & ~3) | (3 - (x & 3))] = page.Pixels[from + x]; // big-endian words
            Marshal.Copy(row, 0, data.PixData + y * stride, stride);
        }
        return pix;
    }

    /// <summary>
    /// Tesseract's TSV output: one row per element, tab separated.
    ///
    /// level 5 is a word; its page, block, paragraph and line numbers are
    /// what an element is grouped by, and left, top, width and height are
    /// where it sits. conf is -1 on the rows that aren't words.
    /// </summary>
    internal static IReadOnlyList<OcrLine> ParseTsv(string tsv)
    {
        var lines = new List<OcrLine>();
        var words = new List<OcrWord>();
        string? current = null;

        foreach (string raw in tsv.Split('\n'))
        {
            var f = raw.TrimEnd('\r').Split('\t');
            // Rows with fewer than 12 fields, or that aren't words, are skipped; text is the last
            // field, index 11.
            if (f.Length < 12 || f[0] != "5") continue;
            string text = f[11].Trim();
            if (text.Length == 0) continue;

            // Page, block, paragraph and line numbers together identify a line. Words with the
            // same line number in two blocks stay apart.
            string key = $"{f[1]}.{f[2]}.{f[3]}.{f[4]}";
            if (current != key && words.Count > 0)
            {
                lines.Add(new OcrLine(words));
                words = [];
            }
            current = key;

            int left = int.Parse(f[6], CultureInfo.InvariantCulture), top = int.Parse(f[7], CultureInfo.InvariantCulture);
            int width = int.Parse(f[8], CultureInfo.InvariantCulture), height = int.Parse(f[9], CultureInfo.InvariantCulture);
            float conf = float.Parse(f[10], CultureInfo.InvariantCulture);
            // A negative confidence is stored as none.
            words.Add(new OcrWord(text, new RectangleF(left, top, width, height), conf < 0 ? null : conf));
        }
        if (words.Count > 0) lines.Add(new OcrLine(words));
        return lines;
    }

    public void Dispose() => _engine.Dispose();
}
