using System.Text.RegularExpressions;

namespace Studio.Core.Transcripts;

public sealed partial class TranscriptStore
{
    /// <summary>
    /// Replaces a transcript's text with a corrected version, keeping the record. The old and new
    /// lines are matched by their words; designations, counters, objections, carved-out rulings,
    /// notes and exhibit links move to where their lines went, and the video times stay on the
    /// lines they were on. The report names every mark and what became of it.
    /// </summary>
    public RemapReport ReplaceText(long transcriptId, IReadOnlyList<TranscriptLine> lines, Transcript details) => InTransaction(() =>
    {
        var old = Lines(transcriptId);
        var map = Align(old, lines, out var same);
        var at = old.Select((l, i) => (l.At, i)).ToDictionary(x => x.At, x => x.i);
        var entries = new List<RemapEntry>();

        // Where a range's lines went, and how they fared: moved, corrected or gone.
        (LineRange Range, LineFate Fate) Move(LineRange range)
        {
            var covered = old.Select((l, i) => (l, i)).Where(x => range.Contains(x.l.At)).Select(x => x.i).ToList();
            var kept = covered.Where(i => map[i] is not null).ToList();
            if (kept.Count == 0) return (range, covered.Count == 0 ? LineFate.Unchanged : LineFate.Removed);
            var moved = new LineRange(lines[map[kept[0]]!.Value].At, lines[map[kept[^1]]!.Value].At);
            var fate = kept.Count < covered.Count ? LineFate.Removed
                : covered.Any(i => !same[i]) ? LineFate.ChangedText
                : moved != range ? LineFate.Moved : LineFate.Unchanged;
            return (moved, fate);
        }
        LineRange? Report(string what, LineRange range, string detail)
        {
            var (moved, fate) = Move(range);
            entries.Add(new RemapEntry(what, range.ToString(), moved == range ? null : moved.ToString(), fate, detail));
            return moved == range ? null : moved;
        }

        var set = DesignationSet(transcriptId);
        foreach (var d in set.Designations)
            if (Report("Designation", d.Range, set.Type(d.TypeId).Name) is { } to)
                Exec("UPDATE designations SET from_page = $1, from_line = $2, to_page = $3, to_line = $4 WHERE id = $0", [d.Id, .. Ends(to)]);
        foreach (var r in set.Responses.Where(r => r.Range is not null))
            if (Report(r.Kind.ToString(), r.Range!.Value, r.Basis.Length > 0 ? r.Basis : set.Type(r.TypeId).Name) is { } to)
                Exec("UPDATE designation_responses SET from_page = $1, from_line = $2, to_page = $3, to_line = $4 WHERE id = $0", [r.Id, .. Ends(to)]);
        foreach (var g in set.Rulings.Values.Where(g => g.Excluded is not null))
            if (Report("Ruling", g.Excluded!.Value, DesignationRuling.Describe(g.Outcome)) is { } to)
                Exec("UPDATE designation_rulings SET from_page = $1, from_line = $2, to_page = $3, to_line = $4 WHERE response_id = $0", [g.ResponseId, .. Ends(to)]);
        foreach (var n in Notes(transcriptId))
            if (Report(n.IsHighlight ? "Highlight" : "Note", n.Range, n.Text) is { } to)
                Exec("UPDATE transcript_notes SET from_page = $1, from_line = $2, to_page = $3, to_line = $4 WHERE id = $0", [n.Id, .. Ends(to)]);
        var links = Query("SELECT rowid, page, line, key FROM transcript_exhibit_links WHERE transcript_id = $0",
            r => (Row: r.GetInt64(0), At: new PageLine(r.GetInt32(1), r.GetInt32(2)), Key: r.GetString(3)), transcriptId);
        foreach (var l in links)
            if (Report("Exhibit link", new LineRange(l.At, l.At), ExhibitFinder.Name(l.Key)) is { } to)
                Exec("UPDATE transcript_exhibit_links SET page = $1, line = $2 WHERE rowid = $0", l.Row, to.From.Page, to.From.Line);

        // A corrected text without times keeps the times its lines had.
        var timed = lines.ToList();
        for (var i = 0; i < old.Count; i++)
            if (map[i] is { } j && timed[j].TimeMs is null && old[i].TimeMs is not null)
                timed[j] = timed[j] with { TimeMs = old[i].TimeMs, Stream = old[i].Stream };
        WriteLines(transcriptId, timed);
        Exec("""
            UPDATE transcripts SET source_file = $1, source_format = $2, lines_per_page = $3, first_page = $4, last_page = $5,
                line_count = $6, has_sync = $7, revision = revision + 1 WHERE id = $0
            """, transcriptId, details.SourceFile, details.SourceFormat, details.LinesPerPage,
            timed.Count > 0 ? timed.Min(l => l.Page) : 0, timed.Count > 0 ? timed.Max(l => l.Page) : 0, timed.Count,
            timed.Any(l => l.TimeMs is not null) ? 1 : 0);

        int unchanged = 0, moved = 0, corrected = 0, removed = 0;
        for (var i = 0; i < old.Count; i++)
        {
            if (map[i] is not { } j) removed++;
            else if (!same[i]) corrected++;
            else if (lines[j].At != old[i].At) moved++;
            else unchanged++;
        }
        var added = lines.Count - map.Count(m => m is not null);
        var marksMoved = entries.Count(e => e.Fate != LineFate.Unchanged);
        return new RemapReport(
            $"{unchanged:N0} lines unchanged, {moved:N0} moved, {corrected:N0} corrected, {removed:N0} removed, {added:N0} added. " +
            $"{marksMoved:N0} of {entries.Count:N0} marks moved or need a look.", entries);
    });

    /// <summary>
    /// Pairs each old line with the new line holding the same words, walking both in order: where
    /// they differ, the nearer of the two within a short look-ahead is taken as inserted or removed
    /// lines, and otherwise the two lines are one line with its words corrected.
    /// </summary>
    private static int?[] Align(IReadOnlyList<TranscriptLine> old, IReadOnlyList<TranscriptLine> lines, out bool[] same)
    {
        const int ahead = 40;
        static string Key(TranscriptLine l) => Regex.Replace(l.Flat, @"\s+", " ").Trim().ToLowerInvariant();
        var a = old.Select(Key).ToList();
        var b = lines.Select(Key).ToList();
        var map = new int?[old.Count];
        same = new bool[old.Count];
        int i = 0, j = 0;
        while (i < a.Count && j < b.Count)
        {
            if (a[i] == b[j]) { map[i] = j; same[i] = true; i++; j++; continue; }
            var inserted = a[i].Length == 0 ? -1 : b.IndexOf(a[i], j, Math.Min(ahead, b.Count - j));
            var dropped = b[j].Length == 0 ? -1 : a.IndexOf(b[j], i, Math.Min(ahead, a.Count - i));
            if (inserted >= 0 && (dropped < 0 || inserted - j <= dropped - i)) j = inserted;
            else if (dropped >= 0) i = dropped;
            else { map[i] = j; i++; j++; }
        }
        return map;
    }
}
