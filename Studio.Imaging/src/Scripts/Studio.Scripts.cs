using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Studio.Core.Model;
using Studio.Scripting;

namespace Studio.Imaging.Scripts;

/// <summary>Path helpers shared by every shipped script: the common folder of a set of image paths,
/// and the folder of a path relative to it.</summary>
internal static class ImagePaths
{
    /// <summary>The longest folder that contains every path (drive root included), or <c>null</c> if there
    /// is no common folder. Case-insensitive, since that is how Windows paths compare.</summary>
    public static string? CommonFolder(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return null;
        // For example, C:\a\b\x.png and C:\a\c\y.png split into [C:, a, b] and [C:, a, c], so two
        // segments are shared and the result is C:\a.
        var dirs = paths.Select(p => (Path.GetDirectoryName(p) ?? "").Split(Path.DirectorySeparatorChar)).ToList();
        // Bounding by the shortest folder keeps d[shared] inside every array.
        var depth = dirs.Min(d => d.Length);
        var shared = 0;
        while (shared < depth && dirs.All(d => string.Equals(d[shared], dirs[0][shared], StringComparison.OrdinalIgnoreCase)))
            shared++;
        if (shared == 0) return null;                       // no common root at all
        var folder = string.Join(Path.DirectorySeparatorChar, dirs[0].Take(shared));
        // "C:" on its own names the drive's current folder, so the separator is needed to mean the
        // root.
        return folder.EndsWith(':') ? folder + Path.DirectorySeparatorChar : folder; // keep a drive root "C:\"
    }

    /// <summary><paramref name="path"/>'s folder relative to <paramref name="root"/>, or, with no
    /// <paramref name="root"/>, with the drive and anchor dropped (<c>2024\Cameras</c>, never
    /// <c>C:\2024\Cameras</c>).</summary>
    public static string RelativeFolder(string? root, string path)
    {
        var folder = Path.GetDirectoryName(path) ?? "";
        if (root == null) return folder.Replace(":", "").TrimStart('\\', '/');
        var rel = Path.GetRelativePath(root, folder);
        // A path directly in root comes back as ".", which is returned as the empty string.
        return rel == "." ? "" : rel;
    }

    /// <summary>A file/folder name that never collapses to nothing: characters invalid in a file name
    /// become <c>_</c>, edges are trimmed the way Windows would anyway, and what remains empty
    /// becomes <c>_</c>.</summary>
    public static string SafeName(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        var cleaned = new string(name.Trim().Select(c => bad.Contains(c) ? '_' : c).ToArray()).TrimEnd('.', ' ');
        return cleaned.Length == 0 ? "_" : cleaned;
    }

    /// <summary>English count for a log line – <c>Count(1, "file") == "1 file"</c>, so no script grows
    /// its own pluralisation helper.</summary>
    public static string Count(long n, string noun) => n == 1 ? "1 " + noun : $"{n:N0} {noun}s";

    // A script works a session document or a saved document. The output's page N comes from source N,
    // so both collect their sources the same way: the file each source came from, and its index within
    // that file (only a multi-page file contributes more than once). `doc.Pages` is app state the caller
    // owns, so this copies it out rather than holding it, and leaves a slot `null` for a page with no
    // image path.
    public static List<PageSource?> Sources(ScriptDocument doc) => Sources(doc.Pages.Select(p => p.ImagePath));
    public static List<PageSource?> Sources(Document doc) => Sources(doc.Pages.Select(p => p.ImagePath));

    private static List<PageSource?> Sources(IEnumerable<string> imagePaths)
    {
        // The key comparison ignores case, matching how CommonFolder compares folders.
        var indexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var sources = new List<PageSource?>();
        foreach (var raw in imagePaths)
        {
            // A null slot keeps output page N lined up with source N.
            if (string.IsNullOrWhiteSpace(raw)) { sources.Add(null); continue; }
            // Full paths let a relative and an absolute spelling of the same file share one
            // counter.
            var path = Path.GetFullPath(raw);
            // A path not seen yet leaves i at 0, so each file's first page gets index 0. For
            // example, a.tif, b.tif, a.tif give indexes 0, 0 and 1.
            indexes.TryGetValue(path, out var i);
            indexes[path] = i + 1;
            sources.Add(new PageSource(path, i));
        }
        return sources;
    }
}
