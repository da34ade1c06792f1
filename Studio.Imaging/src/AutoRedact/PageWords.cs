using System.Drawing;
using Studio.Imaging.Searchable;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Util;

namespace Studio.Imaging.AutoRedact;

/// <summary>One page's words grouped into lines, and whether they were read by OCR.</summary>
public sealed record PageWords(
    IReadOnlyList<IReadOnlyList<OcrWordBox>> Lines,
    bool FromOcr);

/// <summary>Reads word boxes for whatever page the project shows: the stored text layer of a PDF when
/// there is one, otherwise words read off the page's picture by the OCR engine. The OCR engine is only
/// loaded when a page has to be read by it.</summary>
public sealed class PageWordReader : IDisposable
{
    // A page's text layer only counts as the page's words when it holds at least this many letters and
    // digits; with fewer, the page is read by OCR.
    private const int TextLetters = 20;

    private readonly string ocrLanguage;
    /// <summary>
    /// The page pictures are rendered at this resolution, held for the reader's lifetime and
    /// released in Dispose.
    /// </summary>
    private readonly PageReader _pictures = new(300);
    private string _pdfPath;
    private PdfDocument _pdf;
    private PageOcr _ocr;
    private bool _ocrTried;
    private string _ocrProblem;

    public PageWordReader(string ocrLanguage = "")
    {
        this.ocrLanguage = ocrLanguage;
    }

    /// <summary>Why the last <see cref="Read"/> fell back to OCR, when it did.</summary>
    public string OcrProblem => _ocrProblem;

    public PageWords Read(PageSource source)
    {
        IReadOnlyList<IReadOnlyList<OcrWordBox>> layer = null;

        if (source.IsPdf)
        {
            layer = TextLayer(source);
            if (layer != null) return new PageWords(layer, FromOcr: false);
        }

        // A PDF page without a usable text layer also ends up here, so a PDF can yield OCR words
        // too.
        var ocr = Ocr();
        if (ocr == null)
            return new PageWords(null, FromOcr: true);

        using var picture = _pictures.Read(source);
        return new PageWords(ocr.ReadWords(picture.Bitmap), FromOcr: true);
    }

    // OCR -----------------------------------------------------------------------------------------

    private PageOcr Ocr()
    {
        // The engine is created at most once; after a failed attempt every later page also gets
        // null without retrying.
        if (_ocrTried) return _ocr;
        _ocrTried = true;

        try { _ocr = PageOcr.Create(ocrLanguage); }
        catch (InvalidOperationException ex) { _ocrProblem = "Pages without text couldn't be read: " + ex.Message; }

        return _ocr;
    }

    // The text layer ------------------------------------------------------------------------------

    /// <summary>The words the producer stored for the page, in page coordinates, or null when the page
    /// isn't there, is rotated, or holds fewer than <paramref name="letters"/> letters and digits. One PDF is
    /// opened and kept while its pages are read.</summary>
    internal IReadOnlyList<IReadOnlyList<OcrWordBox>> TextLayer(PageSource source, int letters = TextLetters)
    {
        // Only a change of file reopens the PDF, so reading many pages of one file opens it once;
        // paths differing only in case count as the same file.
        if (!string.Equals(_pdfPath, source.Path, StringComparison.OrdinalIgnoreCase))
        {
            _pdf?.Dispose(); _pdf = null;
            _pdfPath = source.Path;
            _pdf = PdfDocument.Open(source.Path);
        }
        // Frame is 0-based; an out-of-range frame gives null, which sends the page to OCR.
        if (_pdf == null || source.Frame < 0 || source.Frame >= _pdf.NumberOfPages) return null;

        var page = _pdf.GetPage(source.Frame + 1);              // PdfDocument is 1-based
        if (page.Rotation.Value % 360 != 0) return null;        // a sideways page: let OCR read what's shown

        // A page read twice by OCR holds its words twice, one over the other: each letter is taken once,
        // or every letter of those words would come out doubled.
        var once = page.Letters.DistinctBy(l => (l.Value, Math.Round(l.StartBaseLine.X, 1), Math.Round(l.StartBaseLine.Y, 1))).ToList();
        var words = DefaultWordExtractor.Instance.GetWords(once).Where(w => w.Text.Any(c => !char.IsWhiteSpace(c))).ToList();
        // Whitespace-only words were dropped first, and only letters and digits count, so
        // punctuation alone can't pass the threshold.
        if (words.Sum(w => w.Text.Count(char.IsLetterOrDigit)) < letters) return null;

        var crop   = page.CropBox.Bounds;
        // A zero-sized crop box falls back to the full page size, which also keeps the divisions
        // in ToBox off zero.
        var width  = crop.Width  > 0 ? crop.Width  : page.Width;
        var height = crop.Height > 0 ? crop.Height : page.Height;

        // PdfPig gives the letters from the media box's corner, and the boxes where the page puts them.
        var media  = page.MediaBox.Bounds;
        return Lines(words.Select(w => ToBox(w, crop.Left - media.Left, crop.Bottom - media.Bottom, width, height)));
    }

    private static OcrWordBox ToBox(Word w, double left, double bottom, double width, double height)
    {
        var r    = w.BoundingBox;
        double ascender = r.Top;
        double descender = r.Bottom;
        // Words with no letters keep the producer's box unchanged.
        double size = w.Letters.Count == 0 ? 0 : w.Letters.Max(l => l.PointSize);
        if (size > 0)
        {
            // Stretches the box to the letters' size around their baseline.
            double baseline = w.Letters.Min(l => l.StartBaseLine.Y);
            // For a 10 pt word on baseline 100 the box reaches at least 109.2 up and 97.4 down,
            // covering tall letters and descenders the producer's box may leave out.
            ascender = Math.Max(ascender, baseline + 0.92 * size);
            descender = Math.Min(descender, baseline - 0.26 * size);
        }
        return new OcrWordBox(
            w.Text,
            (r.Left - left) / width,
            1 - (ascender - bottom) / height,
            r.Width / width,
            (ascender - descender) / height);
    }

    // Groups words into lines by where each sits, not by the words the producer wrote.
    public static IReadOnlyList<IReadOnlyList<OcrWordBox>> Lines(IEnumerable<OcrWordBox> words)
    {
        var rows = new List<List<OcrWordBox>>();

        // Words are taken top to bottom by their middle, so each one is tested against rows
        // already built above it.
        foreach (var w in words.OrderBy(w => w.Top + w.Height / 2).ThenBy(w => w.Left))
        {
            var middle = w.Top + w.Height / 2;
            // A word joins the last row whose vertical span holds its middle; with no such row it
            // starts a new one.
            var row = rows.LastOrDefault(l => middle >= l.Min(x => x.Top) && middle <= l.Max(x => x.Top + x.Height));
            if (row == null) rows.Add(row = []);
            row.Add(w);
        }

        // Each row is re-sorted left to right because the words joined it in middle order.
        return rows.Select(l => (IReadOnlyList<OcrWordBox>)l.OrderBy(w => w.Left).ToList()).ToList();
    }

    public void Dispose()
    {
        _pictures.Dispose();
        _pdf?.Dispose();
    }
}
