using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;
using BitMiracle.LibTiff.Classic;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Data.Pdf;
using ImageFrameDimension = global::System.Drawing.Imaging.FrameDimension;
using ImagePixelFormat = global::System.Drawing.Imaging.PixelFormat;
using DrawingColor = global::System.Drawing.Color;
using DrawingRectangle = global::System.Drawing.Rectangle;

namespace Studio.Imaging;

// <summary>
// Reads a single page of an image file or a PDF.
//
// <para>A raster file is read into memory once and kept, so looking from page to page
// does not leave the file locked; the next page of the same file needs no new load.</para>
//
// <para>A PDF is rendered through <c>Windows.Data.Pdf</c> at <c>PdfDpi</c>, which is
// <c>StandardPdfDpi</c> when no resolution is given, capped at 20,000 pixels
// across the page.</para>
// </summary>
public sealed class PageReader : IDisposable
{
    public const float DefaultPdfDpi = 300f;

    private string? _rasterPath; // raster image resources (e.g. TIFF/PNG/BMP/JPG)
    private MemoryStream? _rasterStream;
    private Image? _raster;
    private string? _pdfPath;
    private PdfDocument? _pdf;

    public PageReader(float pdfDpi = 0f)
    {
        PdfDpi = pdfDpi > 0 ? pdfDpi : StandardPdfDpi;
    }

    public static float StandardPdfDpi { get; set; } = 300f;

    // <summary>
    // The rendering resolution for PDF pages.
    // </summary>
    public float PdfDpi { get; }

    // <summary>
    // How many pages the file has. A single-page file has a count of 1.
    // </summary>
    public int PageCount(string path)
    {
        // Frame 0 is a placeholder here; only the path decides whether the file is a PDF.
        var source = new PageSource(path, 0);
        if (source.IsPdf)
        {
            return (int)OpenPdf(path).PageCount;
        }

        var image = OpenRaster(path);
        // Files without a page dimension, such as JPEG or PNG, count as one page. A multi-frame
        // GIF also counts as one, because its frames lie on the time dimension.
        return image.FrameDimensionsList.Contains(ImageFrameDimension.Page.Guid)
            ? image.GetFrameCount(ImageFrameDimension.Page)
            : 1;
    }

    // <summary>
    // Reads one page, selecting the frame for a TIFF and rendering for a PDF.
    //
    // <para>A raster page is converted to RGB, with a <c>Bilevel</c> flag telling whether
    // the source was one bit per pixel. A rendered PDF page is a 24-bit bitmap on white.</para>
    // </summary>
    public PagePicture Read(PageSource page)
    {
        if (page.IsPdf)
        {
            return ReadPdf(page);
        }

        var image = OpenRaster(page.Path);
        var frames = image.FrameDimensionsList.Contains(ImageFrameDimension.Page.Guid)
            ? image.GetFrameCount(ImageFrameDimension.Page)
            : 1;
        if (page.Frame < 0 || page.Frame >= frames)
        {
            throw new ArgumentOutOfRangeException(nameof(page),
                $"{Path.GetFileName(page.Path)} has {frames} page{(frames == 1 ? "" : "s")}, " +
                $"so it has no page {page.Frame + 1}.");
        }

        if (frames > 1)
        {
            image.SelectActiveFrame(ImageFrameDimension.Page, page.Frame);
        }

        // The bilevel test reads the selected frame's own pixel format, so each page of a mixed
        // TIFF is judged on its own.
        return new PagePicture(RasterEditor.ToRgb(image), RasterEditor.IsBilevel(image));
    }

    // <summary>
    // Describes one page.
    //
    // <para>A single-page file is just its one page. For a multi-page file the numbers are
    // that page's own - not the whole file's totals. A PDF page is given in points at 72 dpi.</para>
    // </summary>
    public PageDetails Describe(PageSource page)
    {
        if (page.IsPdf)
        {
            var document = OpenPdf(page.Path);
            // The page count is unsigned, so it is widened to long so that a negative frame cannot
            // wrap into a large index.
            if (page.Frame < 0 || page.Frame >= (long)document.PageCount)
            {
                throw new ArgumentOutOfRangeException(nameof(page));
            }

            using var pdf = document.GetPage((uint)page.Frame);

            return new PageDetails(
                Format: "PDF",
                Width: (int)Math.Round(pdf.Size.Width * 72d / 96d),
                Height: (int)Math.Round(pdf.Size.Height * 72d / 96d),
                Dpi: 72,
                Bits: null,
                Compression: null);
        }

        var image = OpenRaster(page.Path);
        var frames = image.FrameDimensionsList.Contains(ImageFrameDimension.Page.Guid)
            ? image.GetFrameCount(ImageFrameDimension.Page)
            : 1;
        if (page.Frame < 0 || page.Frame >= frames)
        {
            throw new ArgumentOutOfRangeException(nameof(page));
        }

        if (frames > 1)
        {
            image.SelectActiveFrame(ImageFrameDimension.Page, page.Frame);
        }

        // The compression comes from the TIFF tag where the file has one - otherwise JPEG and
        // PNG are named from the format, and any other format leaves it empty.
        string? compression = null;
        // Property 259 is read only after the frame has been selected, so a multi-page TIFF
        // reports that page's own compression.
        if (image.PropertyIdList.Contains(259))
        {
            var compressionItem = image.GetPropertyItem(259);
            if (compressionItem is not null)
            {
                var data = compressionItem.Value;
                // The tag holds a 16-bit value, so fewer than two bytes leaves the compression
                // empty and lets the format fallback decide.
                if (data is not null && data.Length >= 2)
                {
                    compression = BitConverter.ToUInt16(data, 0) switch
                    {
                        1 => "None",
                        2 => "CCITT RLE",
                        3 => "Group 3",
                        4 => "Group 4",
                        5 => "LZW",
                        6 or 7 => "JPEG",
                        8 or 32946 => "Deflate",
                        32773 => "PackBits",
                        var other => $"Other ({other})",
                    };
                }
            }
        }

        if (compression is null)
        {
            if (image.RawFormat.Equals(ImageFormat.Jpeg)) { compression = "JPEG"; }
            else if (image.RawFormat.Equals(ImageFormat.Png)) { compression = "Deflate"; }
        }

        return new PageDetails(
            Format: image.RawFormat.Equals(ImageFormat.Tiff) ? "TIFF"
                : image.RawFormat.Equals(ImageFormat.Jpeg) ? "JPEG"
                : image.RawFormat.Equals(ImageFormat.Png) ? "PNG"
                : image.RawFormat.Equals(ImageFormat.Bmp) ? "BMP"
                : image.RawFormat.Equals(ImageFormat.Gif) ? "GIF"
                : Path.GetExtension(page.Path).TrimStart('.').ToUpperInvariant(),
            Width: image.Width,
            Height: image.Height,
            Dpi: (int)Math.Round(image.HorizontalResolution),
            Bits: image.RawFormat.Equals(ImageFormat.Tiff) ? TiffBits(page) : Image.GetPixelFormatSize(image.PixelFormat),
            Compression: compression);
    }

    // The bits a pixel the TIFF page holds, read by LibTiff: libgdiplus widens one-bit pages to 24 or 32.
    private static int TiffBits(PageSource page)
    {
        using var tiff = Tiff.Open(page.Path, "r") ?? throw new IOException($"{Path.GetFileName(page.Path)} can't be read as a TIFF.");
        tiff.SetDirectory((short)page.Frame);
        return tiff.GetFieldDefaulted(TiffTag.BITSPERSAMPLE)[0].ToInt() * tiff.GetFieldDefaulted(TiffTag.SAMPLESPERPIXEL)[0].ToInt();
    }

    private PagePicture ReadPdf(PageSource source)
    {
        var document = OpenPdf(source.Path);
        if (source.Frame < 0 || source.Frame >= (long)document.PageCount)
        {
            throw new ArgumentOutOfRangeException(nameof(source),
                $"{Path.GetFileName(source.Path)} has {document.PageCount} page" +
                $"{(document.PageCount == 1 ? "" : "s")}, so it has no page {source.Frame + 1}.");
        }

        using var page = document.GetPage((uint)source.Frame);

        // The page width in 96ths of an inch is scaled to PdfDpi. For example, 816 at 300 dpi
        // gives 2550 pixels. The result is clamped to between 1 and 20,000.
        var width = (uint)Math.Clamp(Math.Round((page.Size.Width * PdfDpi) / 96d), 1d, 20000d);
        using var output = new InMemoryRandomAccessStream();
        page.RenderToStreamAsync(output, new PdfPageRenderOptions
        {
            DestinationWidth = width,
        }).AsTask().GetAwaiter().GetResult();

        using var stream = output.GetInputStreamAt(0).AsStreamForRead();
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // The copy is rewound so Image.FromStream reads from the start. Holding it in a
        // MemoryStream also lets the WinRT stream be released.
        memory.Position = 0;

        using var rendered = Image.FromStream(memory);
        // The resolution is worked out again from the real rendered width, so it stays correct
        // even after clamping has changed the scale.
        var dpi = (float)(rendered.Width / (page.Size.Width / 96d));
        var bitmap = new Bitmap(rendered.Width, rendered.Height, ImagePixelFormat.Format24bppRgb);
        bitmap.SetResolution(dpi, dpi);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            // The page is drawn over white so that any transparent parts of the rendered page come
            // out white and not black in the 24-bit bitmap.
            graphics.Clear(DrawingColor.White);
            graphics.DrawImage(rendered, new DrawingRectangle(0, 0, rendered.Width, rendered.Height));
        }

        return new PagePicture(bitmap, false);
    }

    private Image OpenRaster(string path)
    {
        // Only one raster file is cached. Asking for a different path drops the one held before.
        // The path is compared without regard to case, to match Windows file names.
        if (_raster is not null && string.Equals(_rasterPath, path, StringComparison.OrdinalIgnoreCase))
        {
            return _raster;
        }

        _raster?.Dispose();
        _rasterStream?.Dispose();

        _raster = null;
        // The whole file is read into memory, so the file on disk is not kept locked. The stream
        // must stay alive as long as the Image built from it.
        _rasterStream = new MemoryStream(File.ReadAllBytes(path));
        // Image data is not validated here, so a damaged file may only fail later when its pixels
        // are drawn.
        _raster = Image.FromStream(_rasterStream, false, false);
        _rasterPath = path;
        return _raster;
    }

    private PdfDocument OpenPdf(string path)
    {
        if (_pdf is not null && string.Equals(_pdfPath, path, StringComparison.OrdinalIgnoreCase))
        {
            return _pdf;
        }

        // StorageFile needs an absolute path, so relative paths are made full first.
        var file = StorageFile.GetFileFromPathAsync(Path.GetFullPath(path)).AsTask().GetAwaiter().GetResult();
        _pdf = PdfDocument.LoadFromFileAsync(file).AsTask().GetAwaiter().GetResult();
        _pdfPath = path;
        return _pdf;
    }

    public void Dispose()
    {
        _raster?.Dispose();
        _rasterStream?.Dispose();
        _raster = null;
        // PdfDocument is not disposable here, so the reference is just let go.
        _pdf = null;
    }
}
