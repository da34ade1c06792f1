using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Studio.Formats;

/// <summary>
/// Finds the file that a row of a delimited file points to when the path as written does not
/// lead to the file.
/// <para>
/// A path is first rewritten by the first <see cref="PathRemap"/> that applies. A fully qualified
/// path is then tested as written. If that fails, its tail is searched under the chosen folders
/// and under every base folder and its ancestors, with up to <see cref="MaxDropped"/> leading
/// segments dropped. When a volume is given, it is also tried as a folder under each root.
/// Existence checks are cached for the lifetime of the resolver.
/// </para>
/// </summary>
internal sealed class PathResolver
{
    private bool _preferChosen;
    private const int MaxDropped = 6;

    /// <summary>Creates a resolver with no roots.</summary>
    /// <param name="remaps">Prefix mappings, tried in order before any search; the first that applies is used.</param>
    /// <param name="preferChosen">
    /// For a fully qualified path, look under the chosen folders before testing the path as written.
    /// </param>
    public PathResolver(System.Collections.Generic.IReadOnlyList<PathRemap>? remaps = null,
        bool preferChosen = false)
    {
        _preferChosen = preferChosen;
        _remaps = remaps ?? Array.Empty<PathRemap>();
        _bases = [];
        _roots = [];
        _files = new(StringComparer.OrdinalIgnoreCase);
        _folders = new(StringComparer.OrdinalIgnoreCase);
        _chosen = [];
    }

    /// <summary>Non-blank paths handed to <see cref="Resolve"/>.</summary>
    public long Looked { get; private set; }
    /// <summary>Of those, how many could not be resolved.</summary>
    public long Missing { get; private set; }

    private readonly IReadOnlyList<PathRemap> _remaps;
    private readonly List<string> _bases;
    private readonly List<string> _roots;
    private readonly Dictionary<string, bool> _files;     // does this path exist
    private readonly Dictionary<string, bool> _folders;    // does this folder exist
    /// <summary>
    /// Reused first by Find, so a load whose rows share one layout costs one probe per path once
    /// the first hit is made.
    /// </summary>
    private (string Root, int Drop, bool Volume)? _lastHit;
    private readonly List<string> _chosen;

    /// <summary>
    /// Names a folder the user has chosen as a place where the delimited file's paths may be.
    /// Its subfolders, up to two levels down, are added as chosen folders too. The listing is
    /// limited to 200 subfolders per folder and 400 per level.
    /// </summary>
    public void AddChosen(string folder)
    {
        // A folder already present, including one added as a subfolder of another, is not listed
        // again.
        if (_chosen.Contains(folder, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        _chosen.Add(folder);

        // An export root folder may itself hold a folder per volume, with the delimited file's
        // paths one level further in.
        var level = new List<string> { folder };
        for (var d = 0; d < 2 && level.Count > 0; d++)
        {
            var next = new List<string>();
            foreach (var root in level)
            {
                try
                {
                    // At most 200 subfolders per folder, so one huge folder cannot flood the
                    // chosen list.
                    next.AddRange(Directory.EnumerateDirectories(root).Take(200));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                }
            }

            // Only the first 400 of a level become chosen, but all of next is listed at the
            // following level.
            foreach (var deeper in next.Take(400))
            {
                if (!_chosen.Contains(deeper, StringComparer.OrdinalIgnoreCase))
                {
                    _chosen.Add(deeper);
                }
            }

            level = next;
        }
    }

    /// <remarks>Bases are searched in the order given, together with their ancestors, so a share that was remounted under another drive letter needs no rewriting first.</remarks>
    public void AddBase(string folder, bool first = false)
    {
        if (_bases.Contains(folder, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        if (first)
        {
            _bases.Insert(0, folder);
        }
        else
        {
            _bases.Add(folder);
        }

        // The folder and its ancestors, from the folder upwards.
        var ancestors = new List<string>();
        for (var p = folder; !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
        {
            ancestors.Add(p);
        }

        // These go in at the front or at the end of the roots and keep their order among
        // themselves. The order of the roots decides which file an ambiguous path lands on.
        var at = first ? 0 : _roots.Count;
        foreach (var p in ancestors)
        {
            if (!_roots.Contains(p, StringComparer.OrdinalIgnoreCase))
            {
                // Math.Min keeps the index in range once an ancestor already present is skipped
                // and at stops matching the list length.
                _roots.Insert(Math.Min(at++, _roots.Count), p);
            }
        }
    }

    /// <summary>
    /// Resolves <paramref name="raw"/> the way the delimited file wrote it. Returns null for a
    /// blank path. When nothing is found, it returns the path as written, made absolute against
    /// the first base when it is relative.
    /// </summary>
    /// <param name="raw">The link cell exactly as the delimited file has it.</param>
    /// <param name="volume">A volume name that is also tried as a folder under each root.</param>
    public string? Resolve(string raw, string? volume = null)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        Looked++;
        var p = Tidy(raw);
        // Only the first remap that applies is used; later ones are not tried on the rewritten
        // path.
        foreach (var remap in _remaps)
        {
            if (remap.TryApply(p, out var changed))
            {
                p = Tidy(changed);
                break;
            }
        }

        // Only a path that is fully qualified in this host's terms is tested as written.
        string? fallback;
        string[] parts;
        if (Path.IsPathFullyQualified(Native(p)))
        {
            p = Native(p);
            if (_preferChosen)
            {
                // The root is cut off so only the tail is searched; for "C:\a\b.tif" the parts are
                // "a" and "b.tif".
                var s = FindChosen(Split(p[(Path.GetPathRoot(p) ?? "").Length..]), volume);
                if (s != null)
                {
                    return s;
                }
            }

            if (FileExists(p))
            {
                return p;
            }

            // Not found as written: this path is what is returned if the search fails too, and
            // the search uses its tail without the root.
            fallback = p;
            var root = Path.GetPathRoot(p) ?? "";
            parts = Split(p[root.Length..]);
        }
        else
        {
            // A relative path, without a leading ".\" or leading backslashes.
            string relSource;
            // Only the first ".\" is stripped; any later "." segments are removed by Split.
            if (p.StartsWith(@".\", StringComparison.Ordinal))
            {
                relSource = p[2..];
            }
            else
            {
                relSource = p.TrimStart('\\');
            }

            var relative = relSource;
            fallback = null;
            parts = Split(relative);
            if (parts.Length == 0)
            {
                Missing++;
                return p;
            }

            // A path with ".." is combined with each base as written, because dropping leading
            // segments would change what ".." points to.
            if (parts.Contains(".."))
            {
                foreach (var x in _bases)
                {
                    var cand = Path.GetFullPath(Path.Combine(x, Native(relative)));
                    if (FileExists(cand))
                    {
                        return cand;
                    }
                }

                Missing++;
                // This miss returns early, so the fallback below is never used for a ".." path.
                return Path.GetFullPath(Path.Combine(_bases.FirstOrDefault() ?? "", Native(relative)));
            }
        }

        // A volume of blanks or only backslashes counts as no volume.
        var volume2 = string.IsNullOrWhiteSpace(volume) ? null : volume.Trim().Trim('\\');
        // A relative path may be tried with nothing dropped; a fully qualified one already failed
        // as written, so drop 0 is skipped.
        var hit = Find(parts, volume2, relativeToo: fallback == null);
        if (hit != null)
        {
            return hit;
        }

        Missing++;

        // Nothing resolved: return the path as the spreadsheet wrote it (with the
        // first configured base applied when it was relative), so the caller records
        // what it was given rather than a guessed location.
        return fallback ?? Path.GetFullPath(Path.Combine(_bases.FirstOrDefault() ?? "", string.Join(Path.DirectorySeparatorChar, parts)));
    }

    // Searches the chosen folders only.
    private string? FindChosen(string[] parts, string? volume) =>
        _chosen.Count == 0 || parts.Length == 0 ? null : Find(parts, volume, false, chosenOnly: true);

    /// <summary>
    /// First tries the root and the dropped segment count of the last hit. Then it searches every
    /// chosen folder with any number of leading segments dropped. Unless
    /// <paramref name="chosenOnly"/> is set, it then searches every root, fewest segments dropped
    /// first.
    /// </summary>
    private string? Find(string[] parts, string? volume, bool relativeToo, bool chosenOnly = false)
    {
        // At least two segments are kept; with parts "a", "b", "c.tif" high is 1, so "b\c.tif" is
        // the shortest tail tried.
        var high = Math.Min(MaxDropped, parts.Length - 2);
        // A lone file name of a relative path is tried only with nothing dropped; with one part
        // high would be -1 and no root searched.
        if (parts.Length == 1 & relativeToo)
        {
            high = 0;
        }

        if (chosenOnly)
        {
            // -1 stops the root loop, leaving only the last hit and the chosen folders.
            high = -1;
        }

        if (_lastHit is { } last && (!last.Volume || volume != null)) // a hit under a volume is reused only when a volume is given
        {
            // A remembered root that is not chosen is reused only within the drop range the root
            // loop would allow for this call.
            if (last.Drop < parts.Length && (_chosen.Contains(last.Root, StringComparer.OrdinalIgnoreCase) || last.Drop >= (relativeToo ? 0 : 1) && last.Drop <= high)
                    && Candidate(last.Root, parts, last.Drop, last.Volume ? volume : null) is { } remembered && FileExists(remembered))
            {
                return remembered;
            }
        }

        foreach (var root in _chosen)
        {
            // Chosen folders are tried with every drop up to a lone file name, unlike roots, which
            // are capped by high.
            for (var drop = 0; drop < parts.Length; drop++)
            {
                if (Probe(root, drop) is { } hit)
                {
                    return hit;
                }
            }
        }

        // Drop is the outer loop, so a longer tail under any root wins over a shorter tail under
        // an earlier root.
        for (var drop = relativeToo ? 0 : 1; drop <= high; drop++)
        {
            foreach (var root in _roots)
            {
                if (Probe(root, drop) is { } hit)
                {
                    return hit;
                }
            }
        }

        return null;

        // Tries the path under this root without the volume and then with it, and remembers a hit.
        string? Probe(string root, int drop)
        {
            // Without a volume this runs once with false; with one, the plain path is tried before
            // the volume folder.
            foreach (var withVolume in volume == null ? new bool[1] : new[] { false, true })
            {
                var candidate = Candidate(root, parts, drop, withVolume ? volume : null);
                if (candidate != null && FileExists(candidate))
                {
                    _lastHit = (root, drop, withVolume);
                    return candidate;
                }
            }

            return null;
        }
    }

    // The path's segments from the drop index onwards under the root, optionally under the volume's folder.
    private static string? Candidate(string root, string[] parts, int drop, string? volume)
    {
        if (drop >= parts.Length)
        {
            return null;
        }

        var rest = string.Join(Path.DirectorySeparatorChar, parts[drop..]);
        try
        {
            // GetFullPath also folds any ".." left in the tail; a path it rejects counts as not
            // found instead of throwing.
            return Path.GetFullPath(volume == null ? Path.Combine(root, rest) : Path.Combine(root, volume, rest));
        }
        catch (Exception e) when (e is ArgumentException or PathTooLongException or NotSupportedException)
        {
            return null;
        }
    }

    private static string Tidy(string raw)
    {
        var p = raw.Trim().Trim('"').Replace('/', '\\');
        // The leading double backslash of a UNC path is kept while doubled separators inside the
        // path are collapsed.
        var unc = p.StartsWith(@"\\", StringComparison.Ordinal);
        var tail = unc ? p[2..] : p;
        while (tail.Contains(@"\\", StringComparison.Ordinal))
        {
            tail = tail.Replace(@"\\", @"\");
        }

        return unc ? @"\\" + tail : tail;
    }

    /// <summary>A path written with Windows separators, in this host's separators.</summary>
    private static string Native(string p) => p.Replace('\\', Path.DirectorySeparatorChar);

    private static string[] Split(string s) =>
        s.Split(['\\', Path.DirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries).Where(x => x != ".").ToArray();

    // The file is only tested once its directory is known to exist.
    private bool FileExists(string path)
    {
        if (_files.TryGetValue(path, out var known))
        {
            return known;
        }

        var dir = Path.GetDirectoryName(path);
        // A missing folder is cached, so every file under it is answered without touching the disk
        // again.
        if (dir != null && !FolderExists(dir))
        {
            return _files[path] = false;
        }

        return _files[path] = File.Exists(path);
    }

    private bool FolderExists(string folder) =>
        _folders.TryGetValue(folder, out var known) ? known : _folders[folder] = Directory.Exists(folder);
}
