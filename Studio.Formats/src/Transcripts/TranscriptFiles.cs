using System.Text.RegularExpressions;
using Studio.Core.Transcripts;

namespace Studio.Formats.Transcripts;

/// <summary>What the transcript handling needs to know about a single file, without running the parsers.</summary>
public static partial class TranscriptFiles
{
    /// <summary>
    /// Is this user's file one the court reporter's software has encrypted? Such a file starts with a
    /// small header table followed by bytes that are essentially random noise: high entropy that none
    /// of the readable formats show. <c>.ptx</c> is that format outright, but a copy that lost its
    /// extension reads the same way, so for any other name the content must also not look like text.
    /// </summary>
    public static bool IsLocked(byte[] bytes, string name) =>
        TranscriptReader.IsProtectedETranscript(bytes) ||
        LockedShapeOf(bytes, bytes.Length) &&
        (Path.GetExtension(name).Equals(".ptx", StringComparison.OrdinalIgnoreCase) || !LooksLikeText(bytes));

    /// <summary>
    /// Bits per byte of the sample: 8.0 for perfectly even bytes, far lower for text. Samples under
    /// 128 bytes score 0, so too little data never passes as noise.
    /// </summary>
    private static double Entropy(byte[] b, int from, int to)
    {
        if (to - from < 128) return 0;
        Span<int> hist = stackalloc int[256];
        for (var i = from; i < to; i++) hist[b[i]]++;
        double n = to - from, h = 0;
        foreach (var c in hist) if (c > 0) h -= c / n * Math.Log2(c / n);
        return h;
    }

    /// <summary>
    /// Counts control bytes other than tab through carriage return in the first 4096 bytes. Text
    /// must have fewer than one in fifty: a full 4096-byte sample fails at 81.
    /// </summary>
    private static bool LooksLikeText(byte[] b)
    {
        var n = Math.Min(b.Length, 4096);
        var tab = 0;
        for (var i = 0; i < n; i++) if (b[i] is < 9 or > 13 and < 32) tab++;
        return tab < n / 50;                               // text carries the odd NUL, not a run of them
    }

    /// <summary>Text the import can show without knowing whether media was involved.</summary>
    public static string LockedMessage(string name, string? readableCopy, string? pdfCopy)
    {
        if (readableCopy is not null)
            return $"{name} is locked by the court reporter's software, so Begdocs can't read it. " +
                   $"A readable copy of the same transcript is in the same folder: {Path.GetFileName(readableCopy)}.";
        var msg = $"{name} is locked by the court reporter's software, so Begdocs can't read it. " +
                  "Ask the court reporter for the plain text (ASCII, .txt) version of the transcript. Most reporters include it at no extra cost.";
        return pdfCopy is null
            ? msg
            : msg + $" The PDF copy in the same folder ({Path.GetFileName(pdfCopy)}) can't stand in for it: a PDF doesn't keep the page and line numbers exactly.";
    }

    /// <summary>The exception for a locked file, naming whatever copy of the same transcript is already on disk.</summary>
    public static LockedTranscriptException Locked(string path)
    {
        var readable = FindReadableCopy(path);
        var pdf = readable is null ? FindCopy(path, [".pdf"]) : null;
        return new LockedTranscriptException(path, readable, LockedMessage(Path.GetFileName(path), readable, pdf));
    }

    /// <summary>
    /// Is the file at this path one the court reporter's software has encrypted? Decided from its
    /// first sixteen kilobytes; a file that can't be opened counts as not locked.
    /// </summary>
    public static bool IsLocked(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // The header table plus up to about 16 KB of body is enough for the entropy test
            // without reading a whole transcript.
            var head = new byte[(int)Math.Min(stream.Length, 16400)];
            var read = stream.Read(head, 0, head.Length);
            // Read may return fewer bytes than asked; trimming keeps the zero padding out of the
            // header and entropy checks.
            if (read < head.Length) Array.Resize(ref head, read);
            // The stream's full length, not the sample's, is what the header's size and address
            // are checked against.
            return TranscriptReader.IsProtectedETranscript(head) ||
                   LockedShapeOf(head, stream.Length) &&
                   (Path.GetExtension(path).Equals(".ptx", StringComparison.OrdinalIgnoreCase) || !LooksLikeText(head));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;                                  // unreadable is no evidence of lock; the open will say why
        }
    }

    private static bool LockedShapeOf(byte[] head, long length)
    {
        // Checks that the first twelve bytes form a plausible header table: the body starts at 64
        // or later and before the stated size, and neither the size nor the address runs past the
        // end of the file.
        if (head.Length < 256) return false;
        var offset = BitConverter.ToUInt32(head, 0);       // where the encrypted body begins
        var size = BitConverter.ToUInt32(head, 4);
        var address = BitConverter.ToUInt32(head, 8);
        if (offset < 64 || offset >= size || size > length || address >= length) return false;
        // Only the bytes between the table and the body start are measured, capped at what was
        // read. Above 7.0 bits per byte is noise that no readable format reaches.
        return Entropy(head, 16, (int)Math.Min(Math.Min(offset, 16400u), head.Length)) > 7.0;
    }

    /// <summary>A transcript of the same case shipped next to a locked one, whichever format it's in.</summary>
    public static string? FindReadableCopy(string lockedPath) => FindCopy(lockedPath, Readable);

    private static string? FindCopy(string lockedPath, string[] extensions)
    {
        // Full path first, so a bare file name still yields the folder it sits in.
        var folder = Path.GetDirectoryName(Path.GetFullPath(lockedPath));
        if (folder is null || !Directory.Exists(folder)) return null;
        var (words, dates) = NameParts(Path.GetFileNameWithoutExtension(lockedPath));
        // A name made only of filler words carries nothing to match a copy by.
        if (words.Count == 0 && dates.Count == 0) return null;
        IReadOnlyList<string> files;
        try { files = Directory.EnumerateFiles(folder).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        // The locked file itself is left out. Ties on score go to the extension listed earlier, so
        // .txt wins, and then to a name without "mini" or "condensed".
        var best = files
            .Where(f => !f.Equals(Path.GetFullPath(lockedPath), StringComparison.OrdinalIgnoreCase))
            .Select(f => (Path: f, Ext: Array.IndexOf(extensions, Path.GetExtension(f).ToLowerInvariant())))
            .Where(f => f.Ext >= 0)
            .Select(f => (f.Path, f.Ext, Score: Score(words, dates, Path.GetFileNameWithoutExtension(f.Path))))
            .Where(f => f.Score > 0)
            // a same-case mini-script with the same marks is not better than the transcript, and many cases
            // deliver both; the mini only wins when it is what is on disk.
            .OrderByDescending(f => f.Score).ThenBy(f => f.Ext)
            .ThenBy(f => Regex.IsMatch(Path.GetFileName(f.Path), "mini|condensed", RegexOptions.IgnoreCase) ? 1 : 0)
            .FirstOrDefault();
        // what is on disk may be locked as well, and then it is no readable copy
        return best.Path is not null && extensions == Readable && IsLocked(best.Path) ? null : best.Path;
    }

    /// <summary>
    /// Every word of the locked name must appear somewhere in the candidate's letters, and each
    /// word is worth 10. Shared dates add 20, but a date clash on both sides rules the candidate
    /// out. For example, "Smith Jones 2021-04-03" against "SmithJones_040321" scores 40.
    /// </summary>
    private static int Score(IReadOnlyList<string> words, IReadOnlySet<string> dates, string candidate)
    {
        var (words2, dates2) = NameParts(candidate);
        var letters = string.Concat(words2).ToLowerInvariant();
        if (words.Count > 0 && !words.All(w => letters.Contains(w, StringComparison.OrdinalIgnoreCase))) return 0;
        var score = words.Count * 10;
        if (dates.Count > 0 && dates2.Count > 0)
        {
            if (!dates.Overlaps(dates2)) return 0;
            score += 20;
        }
        else if (words.Count == 0) return 0;              // dates alone don't identify a case
        return score;
    }

    /// <summary>The words a file name carries, dates left out, and the dates it carries, in ISO form.</summary>
    internal static (IReadOnlyList<string> Words, IReadOnlySet<string> Dates) NameParts(string name)
    {
        var dates = new HashSet<string>(StringComparer.Ordinal);
        var rest = name;
        // Dashed dates are cut out of the name first, so their digits aren't read again as a run.
        foreach (Match m in DashedDate().Matches(name))
        {
            AddDate(dates, m.Groups["a"].Value, m.Groups["b"].Value, m.Groups["c"].Value);
            rest = rest.Replace(m.Value, " ");
        }
        // a run of 6 or 8 digits is read as a date; an 8-digit run is tried both as yyyymmdd and as a
        // two-digit day and month followed by a four-digit year.
        foreach (Match m in RunOfDigits().Matches(rest))
        {
            var n = m.Value;
            if (n.Length == 6) AddDate(dates, n[..2], n[2..4], n[4..]);
            if (n.Length == 8) AddDate(dates, n[..4], n[4..6], n[6..]);
            // For "20210403" the first reading gives 2021-04-03. This second reading yields year
            // 403 and is dropped by the range check.
            if (n.Length == 8) AddDate(dates, n[..2], n[2..4], n[4..]);
        }
        var words = new List<string>();
        // Splits camelCase, so "SmithJones" gives smith and jones. One-letter pieces and filler
        // words are dropped.
        foreach (Match m in Letters().Matches(rest))
            foreach (var t in Regex.Split(m.Value, @"(?<=[a-z])(?=[A-Z])"))
                if (t.Length >= 2 && !Filler.Contains(t)) words.Add(t.ToLowerInvariant());
        return (words, dates);
    }

    private static void AddDate(HashSet<string> dates, string a, string b, string c)
    {
        // A failed parse leaves 0, which Record always rejects.
        int.TryParse(a, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var x);
        int.TryParse(b, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var y);
        int.TryParse(c, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var z);
        // A three-digit first group also falls to the default case.
        switch (a.Length)
        {
            case 4: Record(x, y, z); return;                               // yyyymmdd
            default:
                // shorter runs arrive as dd-mm-yy or mm-dd-yy whatever the separator; record both readings
                var year = c.Length == 2 ? 2000 + z : z;
                if (c.Length == 2 && z > 60) year = 1900 + z;
                Record(year, y, x);
                Record(year, x, y);
                return;
        }
        void Record(int year, int month, int day)
        {
            // Impossible month or day readings are dropped, so usually only one of the two
            // readings survives.
            if (year is < 1950 or > 2100 || month is < 1 or > 12 || day is < 1 or > 31) return;
            dates.Add($"{year:0000}-{month:00}-{day:00}");
        }
    }

    // a date stamp delimits its runs with punctuation or nothing; the number easiest to mistake for
    // a case is a hearing date, ddmmyy or ddmmyyyy. Folders run yyyy-mm-dd.
    [GeneratedRegex(@"(?<!\d)(?<a>\d{1,4})[-_.](?<b>\d{1,2})[-_.](?<c>\d{2,4})(?!\d)")]
    private static partial Regex DashedDate();

    [GeneratedRegex(@"(?<!\d)\d{6}(?:\d{2})?(?!\d)")]
    private static partial Regex RunOfDigits();

    [GeneratedRegex("[A-Za-z]+")]
    private static partial Regex Letters();

    private static readonly string[] Readable = [".txt", ".ptf", ".xmptf", ".asc", ".ami", ".trn", ".prn", ".pcf", ".lef", ".xmef"];

    private static readonly HashSet<string> Filler = new(StringComparer.OrdinalIgnoreCase)
    {
        "confidential","highly","attorneys","eyes","only","aeo","depo","deposition","dep",
        "transcript","tr","vol","volume","final","rough","certified","condensed","full","mini","minuscript",
        "of","and","the","exhibits","errata","copy","txt","ascii","word","index","signed","unsigned","draft",
        "video","videotaped","remote","zoom","taken","on","with","i","ii","iii",
    };

    /// <summary>What dropping or opening these files would take in, once locked ones are swapped for their readable copies.</summary>
    public sealed record PlannedFile(string Path, string? Note);

    /// <summary>
    /// Swaps locked files for readable copies of the same case and drops repeats, so the note can
    /// say what was really read instead of that the user's file couldn't be.
    /// </summary>
    public static IReadOnlyList<PlannedFile> Plan(IEnumerable<string> paths)
    {
        // Duplicate drops of the same file, differing only in case or relative form, collapse to
        // one.
        var files = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var planned = new List<PlannedFile>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            // `seen` also holds copies already taken in for locked files, so a readable file
            // dropped next to its locked twin appears once.
            if (!IsLocked(f)) { if (seen.Add(f)) planned.Add(new(f, null)); continue; }
            var copy = FindReadableCopy(f);
            // A locked file with no copy stays in the plan so that opening it reports the lock.
            if (copy is null) { planned.Add(new(f, null)); continue; }
            var note = $"{Path.GetFileName(f)} is locked by the court reporter's software; its readable copy {Path.GetFileName(copy)} was used.";
            if (seen.Add(copy)) planned.Add(new(copy, note));
            else
            {
                var i = planned.FindIndex(r => r.Path.Equals(copy, StringComparison.OrdinalIgnoreCase));
                // The copy was dropped on its own and planned without a note. It gains the note,
                // but an earlier note is kept.
                if (i >= 0 && planned[i].Note is null) planned[i] = planned[i] with { Note = note };
            }
        }
        return planned;
    }
}
