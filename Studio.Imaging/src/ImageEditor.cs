using System.Drawing;
using System.Drawing.Imaging;

namespace Studio.Imaging;

/// <summary>
/// Writes an edited page onto a copy, or in place, and renders previews of a page with an edit applied.
/// </summary>
public static class ImageEditor
{
    public static readonly IReadOnlySet<string> Extensions = new HashSet<string>([".tif", ".tiff", ".jpg", ".jpeg", ".png", ".bmp", ".pdf"], StringComparer.OrdinalIgnoreCase);

    public static bool CanEdit(string path) => Extensions.Contains(Path.GetExtension(path));

    /// <summary>Edit <paramref name="source"/> into <paramref name="target"/> (two different files); refuses to overwrite.</summary>
    public static int Process(string source, string target, Func<int, PageEdit> editFor)
    {
        // Compared on full paths without regard to case, so a relative path or a differently cased
        // name that points at the source is still refused before anything is written.
        if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            throw new IOException("The edited page can't be saved over the original.");
        // Refusing an existing target means an earlier output is never clobbered; in-place editing
        // relies on this by choosing a fresh scratch name.
        if (File.Exists(target)) throw new IOException($"There's already a file at {target}.");
        return string.Equals(Path.GetExtension(source), ".pdf", StringComparison.OrdinalIgnoreCase)
            ? PdfEditor.Process(source, target, editFor)
            : RasterEditor.Process(source, target, editFor);
    }

    /// <summary>
    /// Edit <paramref name="source"/> in place — write next to it and swap it in only when something
    /// actually changed, so a page the settings leave untouched keeps its bytes. Returns 0 when nothing was written.
    /// </summary>
    public static int ProcessInPlace(string source, Func<int, PageEdit> editFor)
    {
        var full = Path.GetFullPath(source);
        // The scratch sits in the same directory so the later move is a rename on one volume, and
        // it keeps the source extension because Process picks the PDF or raster path from it. For
        // "scan.tif" this gives something like "~scan.1a2b3c4d.tif".
        var scratch = Path.Combine(Path.GetDirectoryName(full)!, "~" + Path.GetFileNameWithoutExtension(full) + "." + Guid.NewGuid().ToString("N")[..8] + Path.GetExtension(full));
        try
        {
            var count = Process(full, scratch, editFor);
            // Nothing changed, so the original keeps its bytes and the scratch copy is thrown
            // away.
            if (count == 0) { File.Delete(scratch); return 0; }
            File.Move(scratch, full, overwrite: true);
            return count;
        }
        catch
        {
            // Cleanup failure is swallowed so the original exception, not the delete error,
            // reaches the caller.
            try { if (File.Exists(scratch)) File.Delete(scratch); } catch (IOException) { }
            throw;
        }
    }

    /// <summary>A preview of <paramref name="page"/> of <paramref name="source"/> with <paramref name="edit"/> applied, read from the file's bytes and kept to <paramref name="maxPixels"/> on its longest side.</summary>
    public static byte[] Preview(string source, int page, PageEdit edit, int maxPixels = 1400, bool colour = false)
        => Preview(File.ReadAllBytes(source), page, edit, maxPixels, colour: colour);

    /// <summary>
    /// One page of an already-read image, as PNG. <paramref name="dpi"/>, when given, sets the
    /// image's resolution before the edit; null keeps the resolution stored in the image.
    /// </summary>
    public static byte[] Preview(byte[] imageBytes, int page, PageEdit edit, int maxPixels = 1400, float? dpi = null, bool colour = false)
        => PreviewSized(imageBytes, page, edit, maxPixels, dpi, colour).Png;

    /// <summary>
    /// <see cref="Preview"/>, rendering a PDF through <see cref="PageReader"/> and taking the
    /// resolution from that render; any other file is read as it is.
    /// </summary>
    public static PagePreview PreviewPage(string source, int page, PageEdit edit, int maxPixels = 1400, bool colour = false)
    {
        if (!string.Equals(Path.GetExtension(source), ".pdf", StringComparison.OrdinalIgnoreCase))
            return PreviewSized(File.ReadAllBytes(source), page, edit, maxPixels, null, colour);
        // PDF pages have no pixels of their own, so the page is rendered first and handed on as a
        // single-frame PNG, hence page 0 below.
        using var reader = new PageReader(150);
        using var picture = reader.Read(new PageSource(source, page));
        using var rendered = new MemoryStream();
        picture.Bitmap.Save(rendered, ImageFormat.Png);
        // The render's resolution is passed on because the PNG round trip alone might not carry
        // the true DPI, and the size in inches depends on it.
        return PreviewSized(rendered.ToArray(), 0, edit, maxPixels, picture.Bitmap.HorizontalResolution, colour);
    }

    /// <summary>Like <see cref="Preview"/>, but also reports the preview's size in inches.</summary>
    static PagePreview PreviewSized(byte[] imageBytes, int page, PageEdit edit, int maxPixels, float? dpi, bool colour)
    {
        using var source = new MemoryStream(imageBytes);
        using Image image = Image.FromStream(source, false, false);
        // A render's real resolution must survive the RGB drawing below, which copies DPI too — so set it now.
        if (dpi is { } poster and > 0 && image is Bitmap tagged) tagged.SetResolution(poster, poster);
        // Only multi-page images such as TIFF have page frames; an out-of-range page number is
        // clamped to the first or last frame instead of throwing.
        if (image.FrameDimensionsList.Contains(FrameDimension.Page.Guid))
            image.SelectActiveFrame(FrameDimension.Page, Math.Clamp(page, 0, image.GetFrameCount(FrameDimension.Page) - 1));
        // Read before the conversion to RGB, which loses the 1-bit format the edit needs to know
        // about.
        var paleSource = !colour && RasterEditor.IsBilevel(image);
        using var sourceRgb = RasterEditor.ToRgb(image);
        using var edited = RasterEditor.Apply(sourceRgb, edit, paleIsLight: paleSource);
        // Previews are only ever shrunk, never enlarged: a 2800×1400 page at 1400 gives scale 0.5
        // and a 1400×700 preview.
        var scale = Math.Min(1d, (double)maxPixels / Math.Max(edited.Width, edited.Height));
        // Each side is kept at least one pixel so a very thin page still yields a valid bitmap.
        using var shrunk = new Bitmap(edited, Math.Max(1, (int)(edited.Width * scale)), Math.Max(1, (int)(edited.Height * scale)));
        using var output = new MemoryStream();
        shrunk.Save(output, ImageFormat.Png);
        // Inches come from the edited bitmap, not the shrunk one, so the reported size is the
        // page's real size at its own resolution.
        return new PagePreview(output.ToArray(), edited.Width / (double)edited.HorizontalResolution, edited.Height / (double)edited.VerticalResolution);
    }
}

/// <summary>A preview as the components lay it out: the PNG and its real size in inches.</summary>
public sealed record PagePreview(byte[] Png, double WidthInches, double HeightInches);
