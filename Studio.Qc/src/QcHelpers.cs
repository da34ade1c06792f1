using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Qc;

internal static class QcHelpers
{
    /// <summary>
    /// The field a check should read: the one the options name if they do,
    /// else the first of the candidate names (matched ignoring case and
    /// punctuation) that exists. Null when nothing applies — the check
    /// then skips with its explanation rather than failing.
    /// </summary>
    public static Field? FindField(Project project, string? chosen, params string[] candidates)
    {
        // A named field must exist: a wrong name throws a setup error rather than quietly falling
        // back to the candidates.
        if (!string.IsNullOrWhiteSpace(chosen))
            return project.Fields.Find(chosen.Trim())
                   ?? throw new QcSetupException($"There is no field called “{chosen.Trim()}” in this project.");
        // Candidates are tried in order, so the first listed wins when several exist.
        foreach (var c in candidates)
        {
            var key = Squash(c);
            // Both sides are squashed, so "Doc_ID", "doc id" and "DocId" all match "docid".
            var field = project.Fields.All.FirstOrDefault(f => Squash(f.Name) == key);
            if (field is not null) return field;
        }
        return null;
    }

    /// <summary>
    /// Drops whitespace and the characters _ - . # and lower-cases the rest; "Page #" and "page"
    /// give the same key.
    /// </summary>
    public static string Squash(string s) =>
        new(s.Where(c => !char.IsWhiteSpace(c) && c != '_' && c != '-' && c != '.' && c != '#')
             .Select(char.ToLowerInvariant).ToArray());

    /// <summary>One value as the text it would be sorted, matched and reported as.</summary>
    public static string? Text(object? value) => value switch
    {
        null => null,
        string s => s,
        string[] row => string.Join("; ", row),
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        DateTime t => t.TimeOfDay == TimeSpan.Zero
            ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        TimeOnly t => t.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
        bool b => b ? "Yes" : "No",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    /// <summary>A run of printed pages: "5 – 12 (8 pages)" or "5 (1 page)".</summary>
    public static string Range(PageNumber first, long count)
    {
        // A count of zero or less also reads "1 page".
        if (count <= 1) return $"{first} (1 page)";
        // The last page is first stepped count minus one times; for first 5 and count 8 that gives
        // 12.
        var last = first.Next(count - 1);
        return $"{first} – {last} ({count:N0} pages)";
    }

    /// <summary>Two printed pages as "a – b", or just "a" when there is no end or both are the same page.</summary>
    public static string Span(string? beg, string? end)
    {
        if (beg is null) return "(no pages)";
        // Same begin and end, ignoring case, prints once: "iv" and "IV" give "iv".
        return end is not null && !string.Equals(beg, end, StringComparison.OrdinalIgnoreCase)
            ? beg + " – " + end
            : beg;
    }

    /// <summary>A key that groups page numbers into series: prefix and suffix upper-cased, with the digits between.</summary>
    public static string SeriesKey(PageNumber n) => $"{n.Prefix.ToUpperInvariant()}\u0001{n.Digits}\u0001{n.Suffix.ToUpperInvariant()}";

    public static string Plural(long n, string noun) => QcReport.Count(n, noun);

    /// <summary>A byte count the way a person reads one ("3.2 MB", "840 KB", "512 bytes") — for lists where the exact byte count is noise.</summary>
    public static string Size(long bytes) =>
        bytes < 1024 ? $"{bytes:N0} bytes"
        : bytes < 1024 * 1024 ? $"{bytes / 1024.0:0.#} KB"
        : $"{bytes / (1024.0 * 1024):0.#} MB";

    /// <summary>First N characters of a field value, with an ellipsis, for finding lists.</summary>
    public static string Clip(string s, int max = 120) => s.Length <= max ? s : s[..max] + "…";

    /// <summary>Normalises a path for comparison and reporting; resolves relative ones. Falls back to the trimmed path when it cannot.</summary>
    public static string NormalisePath(string path)
    {
        // On a path that cannot be resolved, the trimmed text is returned, so such paths are still
        // compared as given.
        try { return Path.GetFullPath(path.Trim()); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return path.Trim(); }
    }
}

/// <summary>
/// Caches directory and file existence for one run. With tens of thousands
/// of pages the same directories come up again and again, so the answers
/// are kept, and a file in a missing folder is known missing without
/// asking for it. Paths compare ignoring case.
/// </summary>
internal sealed class FileCache
{
    public bool Exists(string path)
    {
        // Answers are kept for the whole run, so a file made or removed after its first lookup
        // keeps its old answer.
        if (_files.TryGetValue(path, out var known)) return known;
        var dir = Path.GetDirectoryName(path);
        if (dir is not null)
        {
            if (!_folders.TryGetValue(dir, out var dirExists))
                _folders[dir] = dirExists = Directory.Exists(dir);
            // A missing folder settles the file without touching the disk.
            if (!dirExists) return _files[path] = false;
        }
        return _files[path] = File.Exists(path);
    }

    private readonly Dictionary<string, bool> _files = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> _folders = new(StringComparer.OrdinalIgnoreCase);
}
