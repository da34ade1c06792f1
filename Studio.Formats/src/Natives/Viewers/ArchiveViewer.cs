using System.IO;
using System.IO.Compression;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace Studio.Formats.Natives.Viewers;

/// <summary>
/// What's inside an archive, for the reading pane: its entries with sizes, dates and
/// folders, capped rather than listed in full - a package of a million files
/// lists only its first 5,000.
///
/// Zip-shape files read through the built-in zip reader; every other shape goes
/// through SharpCompress.
/// </summary>
internal static class ArchiveViewer
{
    public static readonly HashSet<string> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".zipx", ".jar", ".war", ".apk",
        ".7z", ".rar", ".tar", ".gz", ".tgz", ".gzip", ".bz2", ".tbz", ".tbz2",
        ".xz", ".txz", ".lz", ".tlz",
    };

    /// <summary>The listing's cap: a preview, not an extraction job.</summary>
    public const int MaxEntries = 5000;

    private static bool IsZip(string path)
    {
        // Detection goes by content, not extension, so a zip renamed to any kind still takes the
        // built-in reader.
        var h = ViewerKit.Head(path, 4);
        return h.Length == 4 && h[0] == 'P' && h[1] == 'K';
    }

    /// <summary>
    /// The listing from the built-in zip reader; true when it stopped at
    /// <see cref="MaxEntries"/> with more behind it.
    /// </summary>
    private static bool Zip(string path, List<Item> items)
    {
        using var zip = ZipFile.OpenRead(path);
        foreach (var entry in zip.Entries)
        {
            // The check runs before adding, so the list holds exactly 5,000 and true means at
            // least one more entry exists.
            if (items.Count >= MaxEntries) return true;
            // Folders are marked by a trailing slash either way; it is trimmed from the shown
            // name.
            var folder = entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');
            items.Add(new Item(
                entry.FullName.TrimEnd('/', '\\'),
                entry.Length,
                entry.LastWriteTime.DateTime,
                folder,
                entry.IsEncrypted));
        }
        return false;
    }

    /// <summary>
    /// Every other shape through the library; true when it stopped at
    /// <see cref="MaxEntries"/> with more behind it.
    /// </summary>
    private static bool Other(string path, List<Item> items)
    {
        var options = new ReaderOptions { LeaveStreamOpen = false };
        var ext = Path.GetExtension(path).ToLowerInvariant();

        // 7z, rar and the zip-shaped kinds read through the archive API,
        // which sees the whole directory at once.
        if (ext is ".7z" or ".rar" or ".zip" or ".jar" or ".war" or ".apk" or ".zipx")
        {
            // Zip kinds reach here only when the file does not start with PK.
            using var archive = ArchiveFactory.Open(path, options);
            foreach (var entry in archive.Entries)
            {
                if (items.Count >= MaxEntries) return true;
                items.Add(new Item(
                    (entry.Key ?? "").TrimEnd('/', '\\'),
                    entry.IsDirectory ? 0 : entry.Size,
                    entry.LastModifiedTime,
                    entry.IsDirectory,
                    entry.IsEncrypted));
            }
            return false;
        }

        // The rest stream straight off the file: tar, gzip carrying one file,
        // bzip2, xz, lzip.
        using var reader = ReaderFactory.Open(path, options);
        // Streamed readers cannot count ahead, so the cap is checked entry by entry as they are
        // read.
        while (reader.MoveToNextEntry())
        {
            if (items.Count >= MaxEntries) return true;
            var entry = reader.Entry;
            var key = entry.Key;
            // A bare gzip stream carries no name, so the file name minus its extension stands in.
            if (string.IsNullOrEmpty(key))
                key = Path.GetFileNameWithoutExtension(path);
            // Streamed sizes can be unknown; anything not positive is shown as -1, folders as 0.
            var size = entry.IsDirectory ? 0 : entry.Size > 0 ? entry.Size : -1;
            items.Add(new Item(
                key.TrimEnd('/', '\\'),
                size,
                entry.LastModifiedTime,
                entry.IsDirectory,
                entry.IsEncrypted));
        }
        return false;
    }

    /// <summary>The archive's facts and a table of its entries, folders first marked as such.</summary>
    public static NativeRendering Render(string path)
    {
        var items = new List<Item>();
        var more = IsZip(path) ? Zip(path, items) : Other(path, items);
        var files = items.Where(i => !i.Folder).ToList();
        var body = new System.Text.StringBuilder(ViewerKit.Facts(path,
            [("Files", files.Count.ToString("N0") + (more ? "+" : "")), ("Unpacked", ViewerKit.Size(files.Where(f => f.Size > 0).Sum(f => f.Size)))]));
        body.Append("<table class='facts'><tr><th>Name</th><th>Size</th><th>Changed</th></tr>");
        foreach (var i in items)
            body.Append($"<tr><td>{ViewerKit.E(i.Path + (i.Folder ? "/" : ""))}{(i.Locked ? " (locked)" : "")}</td>")
                .Append($"<td class='num'>{(i.Folder ? "" : ViewerKit.Size(i.Size))}</td>")
                .Append($"<td class='when'>{(i.Changed is { } t ? ViewerKit.When(t) : "")}</td></tr>");
        body.Append("</table>");
        return ViewerKit.Html(System.IO.Path.GetFileName(path), body.ToString(),
            more ? $"Only the first {MaxEntries:N0} entries are listed." : null);
    }

    private sealed record Item(string Path, long Size, DateTime? Changed, bool Folder, bool Locked);
}
