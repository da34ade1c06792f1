/*
 * Turns a native file into page images. Image picks one route: files whose extension is in
 * Pictures are read directly; files that OfficePdfPrinter maps to an app go through Office to a
 * temporary PDF when the options allow it and that app is installed on Windows; everything else is
 * rendered to HTML and printed to a temporary PDF by HtmlPdfPrinter. Every route ends in Pages,
 * which names each output file through pagePath. The two printers are created on first use, kept
 * for later calls and released in Dispose. Failures of the listed kinds come back as a status and
 * detail rather than as exceptions.
 */
using Studio.Formats.Natives;
using Studio.Imaging;

namespace Studio.Natives.Imaging;

public sealed record NativeImagingOptions
{
    public const int DefaultDpi = 300;

    public int Dpi { get; init; } = DefaultDpi;

    public ImageColor Color { get; init; } = ImageColor.BlackAndWhite;

    public OfficeUse Office { get; init; } = OfficeUse.WhenInstalled;

    public OfficePrint Print { get; init; } = new();

    /// <summary>
    /// Paper is used only by the HTML route; the Office route prints with its own settings.
    /// </summary>
    public HtmlPageSetup Paper { get; init; } = Letter;

    public static readonly HtmlPageSetup Letter = new(8.5, 11, 0.5, false);
    public static readonly HtmlPageSetup A4 = new(8.27, 11.69, 0.5, false);
    public static readonly HtmlPageSetup Legal = new(8.5, 14, 0.5, false);

    /// <summary>
    /// Zero or less means no limit; otherwise later pages are skipped and the result is marked
    /// Truncated.
    /// </summary>
    public int MaxPages { get; init; } = 15;

    public int JpegQuality { get; init; } = 85;
}

public sealed record ImagedPage(string Path, bool Color);

public sealed record NativeImageResult(
    NativeImageStatus Status,
    IReadOnlyList<ImagedPage> Pages,
    string How,
    string? Detail = null,
    bool Truncated = false);

/// <summary>Turns native files into page images: PDFs and pictures page by page, Office files through Office
/// (when it's installed and wanted), and everything the viewer can show as a web page (email, text, Office files
/// without Office) through the WebView2 printer. Black-and-white pages are saved as Group IV TIFFs, colour pages
/// as JPGs.</summary>
public sealed class NativeImager(NativeImagingOptions options) : IDisposable
{
    private static readonly HashSet<string> Pictures = new(StringComparer.OrdinalIgnoreCase)
        { ".pdf", ".tif", ".tiff", ".jpg", ".jpeg", ".png", ".bmp", ".gif" };

    private readonly PageReader _reader = new(options.Dpi);
    private OfficePdfPrinter? _office;
    private HtmlPdfPrinter? _html;

    /// <summary>Images one native; <paramref name="pagePath"/> gives each page's path (1 is the first page),
    /// without its extension.</summary>
    public NativeImageResult Image(string path, Func<int, string> pagePath, CancellationToken cancel)
    {
        var extension = Path.GetExtension(path);
        var how = extension.TrimStart('.').ToUpperInvariant();
        // The how label is worked out before the existence check, so even a missing file reports
        // its kind, for example "DOCX" for "memo.docx".
        if (!File.Exists(path)) return new(NativeImageStatus.Missing, [], how, "The native file can't be found.");
        try
        {
            // ".pdf" is in this set, so PDFs are imaged directly and never reach Office or the web
            // printer.
            if (Pictures.Contains(extension)) return Pages(path, how, pagePath, cancel);

            var app = OfficePdfPrinter.AppFor(path);
            // An Office file that fails any of these checks falls through to the HTML route below
            // rather than being refused.
            if (app is { } office && options.Office == OfficeUse.WhenInstalled
                && OperatingSystem.IsWindows() && OfficePdfPrinter.Installed(office))
            {
                // The temporary PDF is deleted in the finally block, whether printing or imaging
                // succeeds or throws.
                var pdf = Temporary();
                try
                {
                    (_office ??= new OfficePdfPrinter(options.Print)).Print(path, pdf, cancel);
                    return Pages(pdf, office.ToString(), pagePath, cancel);
                }
                finally { File.Delete(pdf); }
            }

            var rendering = NativeRenderer.Render(path);
            if (rendering.Mode != NativeMode.Html || rendering.Html is null)
                return new(NativeImageStatus.NotSupported, [], how, "This kind of file can't be imaged.");
            var result = ImageHtml(rendering.Html, pagePath, app?.ToString() ?? how, cancel);
            // ImageHtml reports NotSupported only when WebView2 is missing or the system isn't
            // Windows, so for an Office file this detail explains why both routes were
            // unavailable.
            return app is { } missing && result.Status == NativeImageStatus.NotSupported
                ? result with { Detail = $"{missing} isn't installed on this computer (or is turned off in the options), and " +
                                         "the built-in engine needs the WebView2 runtime, which isn't installed either." }
                : result;
        }
        catch (PasswordProtectedException e) { return new(NativeImageStatus.PasswordProtected, [], how, e.Message); }
        catch (NotSupportedException e) { return new(NativeImageStatus.NotSupported, [], how, e.Message); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or TimeoutException or InvalidDataException
            or ArgumentException or System.Runtime.InteropServices.ExternalException or UglyToad.PdfPig.Core.PdfDocumentFormatException)
        {
            return new(NativeImageStatus.Damaged, [], how, e.Message);
        }
    }

    /// <summary>Prints a web page to PDF through WebView2 and images its pages.</summary>
    public NativeImageResult ImageHtml(string html, Func<int, string> pagePath, string how, CancellationToken cancel)
    {
        if (!OperatingSystem.IsWindows() || !HtmlPdfPrinter.Available())
            return new(NativeImageStatus.NotSupported, [], how, "The WebView2 runtime isn't installed, so the page can't be printed.");
        var pdf = Temporary();
        try
        {
            (_html ??= new HtmlPdfPrinter()).Print(html, pdf, options.Paper, cancel);
            return Pages(pdf, how, pagePath, cancel);
        }
        finally { File.Delete(pdf); }
    }

    /// <summary>Saves each page of a PDF or picture file as the next page image.</summary>
    private NativeImageResult Pages(string source, string how, Func<int, string> pagePath, CancellationToken cancel)
    {
        int count = _reader.PageCount(source);
        if (count == 0) return new(NativeImageStatus.Empty, [], how, "The file has no pages.");
        // With 20 pages and MaxPages 15, take is 15 and Truncated is true; with MaxPages 0, all 20
        // are written.
        int take = options.MaxPages > 0 ? Math.Min(count, options.MaxPages) : count;
        var pages = new List<ImagedPage>();
        for (int i = 0; i < take; i++)
        {
            cancel.ThrowIfCancellationRequested();
            using var picture = _reader.Read(new PageSource(source, i));
            // A page is saved in colour only under Automatic, only if it isn't already bilevel and
            // only if RasterEditor finds colour; BlackAndWhite always gives TIFFs.
            bool color = options.Color == ImageColor.Automatic && !picture.Bilevel && RasterEditor.HasColour(picture.Bitmap);
            var path = pagePath(i + 1) + (color ? ".jpg" : ".tif");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            if (color) RasterEditor.SaveJpeg(picture.Bitmap, path);
            else
            {
                // A page that is already bilevel is saved as it is; otherwise a converted copy is
                // saved and then disposed.
                using var bilevel = picture.Bilevel ? null : RasterEditor.ToBilevel(picture.Bitmap);
                RasterEditor.SaveTiff(bilevel ?? picture.Bitmap, path);
            }
            pages.Add(new ImagedPage(path, color));
        }
        return new(NativeImageStatus.Imaged, pages, how, null, take < count);
    }

    /// <summary>
    /// A fresh GUID in the name keeps concurrent or repeated calls from sharing a temporary PDF.
    /// </summary>
    private static string Temporary() => Path.Combine(Path.GetTempPath(), "imager-" + Guid.NewGuid().ToString("N") + ".pdf");

    /// <summary>
    /// Only the printers actually created are disposed; the page reader always exists.
    /// </summary>
    public void Dispose()
    {
        _office?.Dispose();
        _html?.Dispose();
        _reader.Dispose();
    }
}
