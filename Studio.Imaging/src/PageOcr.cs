using System.Drawing;
using Studio.Imaging.Searchable;

namespace Studio.Imaging;

/// <summary>One word read on a page and where it is, as fractions of the page's width and height from
/// its top left.</summary>
public sealed record OcrWordBox(string Text, double Left, double Top, double Width, double Height);

/// <summary>
/// Reads the words on page pictures with Tesseract, in one language or several ("English+French").
/// </summary>
public sealed class PageOcr
{
    private readonly SearchableOcr _ocr;

    private PageOcr(SearchableOcr ocr) => _ocr = ocr;

    /// <summary>The languages that can be asked for, by name.</summary>
    public static IEnumerable<string> Languages => OcrLanguages.All.Select(l => l.Name);

    /// <summary>The languages being read, by name.</summary>
    public string Language => string.Join(", ", _ocr.Languages.Select(l => l.Name));

    /// <summary>A reader for <paramref name="language"/> (English when blank). Throws when a language isn't
    /// known or its data isn't on this computer, with the reason in the message.</summary>
    public static PageOcr Create(string? language = null)
    {
        var languages = OcrLanguages.Parse(language);
        var missing = languages.Where(l => !OcrLanguages.IsDownloaded(l, false)).ToList();
        if (missing.Count > 0)
            throw new InvalidOperationException($"The OCR language data for {string.Join(", ", missing.Select(l => l.Name))} isn't on this computer yet.");
        return new PageOcr(new SearchableOcr(SearchableOcr.Engine.TesseractFast, languages));
    }

    /// <summary>The words on the picture as text, a line of the page to a line.</summary>
    public string Read(Bitmap picture) => _ocr.Read(picture).Text;

    /// <summary>The words on the picture, line by line, each with its box on the page.</summary>
    public IReadOnlyList<IReadOnlyList<OcrWordBox>> ReadWords(Bitmap picture)
    {
        var page = _ocr.Read(picture);
        double width = Math.Max(1, page.Width), height = Math.Max(1, page.Height);
        return [.. page.Lines.Select(l => (IReadOnlyList<OcrWordBox>)[.. l.Words.Select(w =>
            new OcrWordBox(w.Text, w.Box.X / width, w.Box.Y / height, w.Box.Width / width, w.Box.Height / height))])];
    }
}
