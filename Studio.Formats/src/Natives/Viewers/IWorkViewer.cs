using System.IO.Compression;

namespace Studio.Formats.Natives.Viewers;

/// <summary>Pages, Numbers and Keynote files: a zip package that keeps a picture of its first page,
/// which is what is shown.</summary>
internal static class IWorkViewer
{
    public static readonly HashSet<string> Kinds = new(StringComparer.OrdinalIgnoreCase) { ".pages", ".numbers", ".key" };

    public static NativeRendering Render(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var preview = zip.Entries
            .Where(e => e.FullName is "preview.jpg" or "QuickLook/Thumbnail.jpg" or "preview-web.jpg" or "QuickLook/Preview.jpg")
            .OrderByDescending(e => e.Length).FirstOrDefault();
        if (preview is null)
            return FileKinds.Unknown(path, "This file keeps no picture of its pages, so it can't be shown here. Use the open button above to see it in its own program.");
        using var stream = new MemoryStream();
        using (var entry = preview.Open()) entry.CopyTo(stream);
        var bytes = stream.ToArray();
        var mime = ViewerKit.PictureMime(bytes) ?? "image/jpeg";
        return ViewerKit.Html(Path.GetFileName(path),
            ViewerKit.Facts(path) + $"<div class='pg'><div class='label'>First page</div><img src='{ViewerKit.ImageUri(mime, bytes)}'></div>",
            "Only the picture of the first page that the file keeps is shown.");
    }
}
