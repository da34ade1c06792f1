using System.IO;
using System.Text;

namespace Studio.Formats.Natives.Viewers;

/// <summary>
/// Photos, scans, drawings: what Windows reads, which the decoders and renderers here cover.
/// Raw camera files and HEIC photos work when the free extension from the Microsoft Store is installed;
/// until then Windows declines and the fallback below explains.
/// </summary>
internal static class PictureViewer
{
    /// <summary>The kinds handed to the Windows image decoders — TIFF, HEIC (with the free extension),
    /// JPEG XR, DDS, device-independent bitmaps (.dib), and raw camera files (with the free extension) —
    /// plus Windows drawings and Photoshop pictures.</summary>
    public static readonly HashSet<string> Kinds = new(StringComparer.OrdinalIgnoreCase)
        { ".tif", ".tiff", ".heic", ".heif", ".hif", ".avci", ".jxr", ".wdp", ".hdp",
          ".dds", ".dib", ".jfif", ".jpe", ".dng", ".cr2", ".cr3", ".nef", ".nrw", ".arw",
          ".orf", ".rw2", ".raf", ".srw", ".pef", ".emf", ".wmf", ".psd" };

    /// <summary>How many pages or layers of an animation or multi-page file are decoded to be shown, as a guard against very long files.</summary>
    public const int MaxPages = 50;

    /// <summary>Pictures are cut down to no wider than this before being sent to the preview, so a big photo doesn't make a huge page.</summary>
    public const int MaxWidth = 1600;

    /// <summary>Reads the file's pictures and shows them one under the other, noting how many there are if some are left out.</summary>
    public static NativeRendering Render(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // Photoshop files are decoded by PsdReader, so they are shown on any system. Every other
        // kind here needs Windows.
        if (extension == ".psd") return Photoshop(path);
        if (!OperatingSystem.IsWindows()) return ViewerKit.Info(path, "Pictures of this kind can only be shown on Windows.");
        // Metafiles are drawn as a single picture at MaxWidth rather than decoded page by page.
        if (extension is ".emf" or ".wmf")
            return Metafiles.Draw(path, MaxWidth) is { } drawing
                ? Show(path, new[] { drawing }, 1, "A Windows drawing, shown as a picture.")
                : FileKinds.Unknown(path, "This drawing couldn't be drawn; it may be damaged. Use the open button above to see it in its own program.");
        // count is the file's total page count, which can exceed the pages returned (at most
        // MaxPages).
        var pages = WicPictures.Pages(path, MaxPages, MaxWidth, out var count, out var trouble);
        if (pages == null || pages.Count == 0)
        {
            var message = trouble ?? "The picture has no pages.";
            // For HEIF kinds the message always points to the extension, replacing whatever the
            // decoder reported.
            if (extension is ".heic" or ".heif" or ".hif" or ".avci")
                message = "Windows needs the free HEIF Image Extensions from the Microsoft Store to show HEIC photos. Once it's installed, the photo shows here.";
            else if (trouble?.Contains("doesn't have a reader", StringComparison.Ordinal) == true
                     && extension is not (".tif" or ".tiff" or ".dib" or ".jfif" or ".jpe" or ".dds"))
                message = "Windows needs its free Raw Image Extension (or the camera maker's) to show this kind of picture. Use the open button above to see it in its own program.";
            return FileKinds.Unknown(path, message);
        }
        return Show(path, pages, count, null);
    }

    /// <summary>Shows the decoded Photoshop rendering as the picture.</summary>
    private static NativeRendering Photoshop(string path)
    {
        var page = PsdReader.Read(path, MaxWidth, out var note);
        return page != null
            ? Show(path, new[] { page }, 1, note ?? "The picture with all its layers merged, as Photoshop saved it.")
            : FileKinds.Unknown(path, "This Photoshop picture is saved in a way that can't be shown here (for example 16 or 32 bits per color, or without a flattened copy). Use the open button above to see it in its own program.");
    }

    /// <summary>Lays the decoded pages out one under the other, noting that there are more pages than are shown.</summary>
    private static NativeRendering Show(string path, IReadOnlyList<PicturePage> pages, int count, string? note)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < pages.Count; i++)
        {
            var page = pages[i];
            // PNG is assumed when the bytes aren't recognised.
            var mime = ViewerKit.PictureMime(page.Png) ?? "image/png";
            sb.Append("<div class='pg'>");
            // Pages are labelled only when the file has more than one.
            if (count > 1) sb.Append("<div class='label'>Page ").Append(i + 1).Append(" of ").Append(count).Append("</div>");
            sb.Append("<img alt='' src='").Append(ViewerKit.ImageUri(mime, page.Png)).Append("' width='").Append(page.Width).Append("'></div>");
        }
        // For example, 50 shown of 120 gives "Only the first 50 of 120 pages are shown.", placed
        // before any other note.
        if (pages.Count < count) note = $"Only the first {pages.Count:N0} of {count:N0} pages are shown." + (note == null ? "" : " " + note);
        return ViewerKit.Html(Path.GetFileName(path), sb.ToString(), note);
    }
}
