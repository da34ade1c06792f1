using System.Drawing;
using System.Drawing.Imaging;

using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Studio.Imaging.Scripts;

/// <summary>Writes a page image with its recognised words laid over it as invisible text.</summary>
public static class SearchablePdf
{
    /// <summary>
    /// Writes a PDF of the given pages to <paramref name="target"/>: each page is its image at
    /// its real size, overlain with the words it contained drawn in invisible ink at the places
    /// and size they appeared, so the file can be searched, selected and copied from.
    /// </summary>
    public static void Write(IReadOnlyList<(Bitmap Image, IReadOnlyList<IReadOnlyList<OcrWordBox>> Words)> pages, string target)
    {
        // Registers the Windows font folder with PdfSharp so the XFont("Arial", ...) built in
        // DrawHiddenWords resolves to an installed font.
        Formats.Reporting.PdfReportFrame.UseWindowsFonts();

        using PdfDocument document = new();
        document.Info.Creator = "Valvarex";

        foreach ((Bitmap image, IReadOnlyList<IReadOnlyList<OcrWordBox>> lines) in pages)
        {
            // Images with no recorded resolution fall back to 300 dpi, so the page size never
            // divides by zero.
            float horizontal = image.HorizontalResolution > 0 ? image.HorizontalResolution : 300f;
            float vertical = image.VerticalResolution > 0 ? image.VerticalResolution : 300f;

            PdfPage page = document.AddPage();
            // Pixels over dots per inch, times 72 points an inch: a 2550 pixel wide image at 300
            // dpi gives a 612 point (8.5 inch) page.
            page.Width = XUnit.FromPoint(image.Width * 72.0 / horizontal);
            page.Height = XUnit.FromPoint(image.Height * 72.0 / vertical);

            using XGraphics graphics = XGraphics.FromPdfPage(page);
            double width = page.Width.Point, height = page.Height.Point;

            // The words go down before the image, so the image is painted over them; the invisible
            // text still stays selectable and searchable.
            DrawHiddenWords(graphics, lines, width, height);

            using MemoryStream stream = new();
            // The bitmap is re-encoded as PNG and the stream rewound so XImage reads it from the
            // start.
            image.Save(stream, ImageFormat.Png);
            stream.Position = 0;
            using XImage picture = XImage.FromStream(stream);
            graphics.DrawImage(picture, 0, 0, width, height);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        document.Save(target);
    }

    /// <summary>Draws each word where it is, transparent, at a size that covers the ink on the page.</summary>
    public static void DrawHiddenWords(XGraphics g, IReadOnlyList<IReadOnlyList<OcrWordBox>> words, double width, double height)
    {
        XSolidBrush hidden = new(XColor.FromArgb(0, 0, 0, 0));
        Dictionary<int, XFont> fonts = [];

        foreach (IReadOnlyList<OcrWordBox> line in words)
        {
            foreach (OcrWordBox word in line)
            {
                // Word boxes are fractions of the page, so Height times page height gives points;
                // 90% of that, kept between 2 and 200, sets the font size.
                int size = Math.Clamp((int)Math.Round(word.Height * height * 0.9), 2, 200);
                // Fonts are cached by whole-number size so each size is built only once per page.
                if (!fonts.TryGetValue(size, out XFont? font)) fonts[size] = font = new XFont("Arial", size);

                // Left, top and size are scaled by the page's width and height to turn fractions
                // into points.
                g.DrawString(word.Text, font, hidden, new XRect(word.Left * width, word.Top * height, word.Width * width, word.Height * height), XStringFormats.TopLeft);
            }
        }
    }
}
