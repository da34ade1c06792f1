using System.Drawing;
using System.Drawing.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Studio.Imaging;

/// <summary>
/// Saves pages in another format: one JPEG, one TIFF of one or more pages (Group 4 for black and
/// white), or one PDF of one or more pages.
/// </summary>
public static class ImageConverter
{
    /// <summary>One page as a JPEG.</summary>
    public static void WriteJpeg(PageSource source, string target, PageReader reader) => WriteEditedJpeg(source, null, target, reader);

    /// <summary>One page as a JPEG, with <paramref name="edit"/> drawn on it when there is one.</summary>
    public static void WriteEditedJpeg(PageSource source, PageEdit? edit, string target, PageReader reader)
    {
        using var picture = reader.Read(source);
        using var edited = edit is null || edit.IsEmpty ? null : RasterEditor.Apply(picture.Bitmap, edit);
        RasterEditor.SaveJpeg(edited ?? picture.Bitmap, target);
    }

    /// <summary>The pages as one TIFF. Black-and-white pages are Group 4; colour pages stay colour
    /// unless <paramref name="colour"/> asks for black and white.</summary>
    public static void WriteTiff(IReadOnlyList<PageSource> sources, string target, PageColour colour, PageReader reader)
    {
        var pages = new List<Bitmap>();
        try
        {
            foreach (var source in sources)
            {
                using var picture = reader.Read(source);
                pages.Add(Bilevel(picture, colour) ? RasterEditor.ToBilevel(picture.Bitmap) : (Bitmap)picture.Bitmap.Clone());
            }
            using var output = File.Create(target);
            RasterEditor.SaveTiff(pages, output);
        }
        finally
        {
            foreach (var page in pages) page.Dispose();
        }
    }

    /// <summary>The pages as one PDF. A PDF page is taken over as it is unless it is to be made black and
    /// white; a picture becomes a page of its own size, black and white pages kept lossless and colour
    /// ones as JPEG.</summary>
    public static void WritePdf(IReadOnlyList<PageSource> sources, string target, PageColour colour, PageReader reader)
    {
        using var pdf = new PdfDocument();
        var opened = new Dictionary<string, PdfDocument>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var source in sources)
            {
                if (source.IsPdf && colour != PageColour.BlackAndWhite)
                {
                    if (!opened.TryGetValue(source.Path, out var from))
                        opened[source.Path] = from = PdfReader.Open(source.Path, PdfDocumentOpenMode.Import);
                    pdf.AddPage(from.Pages[source.Frame]);
                    continue;
                }
                using var picture = reader.Read(source);
                var bitmap = picture.Bitmap;
                float dpiX = RasterEditor.DpiX(bitmap), dpiY = RasterEditor.DpiY(bitmap);
                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint(bitmap.Width * 72d / dpiX);
                page.Height = XUnit.FromPoint(bitmap.Height * 72d / dpiY);
                using var encoded = new MemoryStream();
                if (Bilevel(picture, colour))
                {
                    using var bits = RasterEditor.ToBilevel(bitmap);
                    bits.Save(encoded, ImageFormat.Png);
                }
                else
                {
                    var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    using var quality = new EncoderParameters(1);
                    quality.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
                    bitmap.Save(encoded, jpeg, quality);
                }
                encoded.Position = 0;
                using var gfx = XGraphics.FromPdfPage(page);
                using var image = XImage.FromStream(encoded);
                gfx.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
            }
            pdf.Save(target);
        }
        finally
        {
            foreach (var from in opened.Values) from.Dispose();
        }
    }

    /// <summary>Whether a page is saved black and white: always when asked, never when colour is asked
    /// for, and otherwise when it is black and white already or has no colour in it.</summary>
    private static bool Bilevel(PagePicture picture, PageColour colour) => colour switch
    {
        PageColour.BlackAndWhite => true,
        PageColour.Colour => false,
        _ => picture.Bilevel || !RasterEditor.HasColour(picture.Bitmap),
    };
}
