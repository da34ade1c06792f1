using Studio.Core.Model;

namespace Studio.Core.Transcripts;

public sealed partial class TranscriptStore
{
    /// <summary>Replaces the reporter's exhibit index of a transcript; its exhibits join the workspace's list.</summary>
    public void SetExhibitIndex(long transcriptId, IReadOnlyList<ExhibitIndexEntry> entries) => InTransaction(() =>
    {
        Exec("DELETE FROM transcript_exhibit_index WHERE transcript_id = $0", transcriptId);
        foreach (var e in entries)
        {
            var key = ExhibitFinder.Normalize(e.Label);
            Exec("INSERT INTO transcript_exhibit_index VALUES ($0, $1, $2, $3, $4, $5, $6)",
                transcriptId, key, e.Label, e.Description, e.Bates, e.MarkedAt?.Page, e.MarkedAt?.Line);
            Exec("INSERT OR IGNORE INTO exhibits (key, label, description) VALUES ($0, $1, $2)", key, e.Label, e.Description);
        }
        return entries.Count;
    });

    private IReadOnlyList<ExhibitIndexEntry> ExhibitIndex(long transcriptId) => Query(
        "SELECT label, description, bates, page, line FROM transcript_exhibit_index WHERE transcript_id = $0",
        r => new ExhibitIndexEntry(r.GetString(0), r.GetString(1), r.GetString(2), r.IsDBNull(3) ? null : new PageLine(r.GetInt32(3), r.GetInt32(4))),
        transcriptId);

    /// <summary>Every exhibit the transcript's lines name (read from the store when no lines are given).</summary>
    public IReadOnlyList<ExhibitMention> Mentions(long transcriptId, IReadOnlyList<TranscriptLine>? lines)
        => ExhibitFinder.Find(lines ?? Lines(transcriptId));

    /// <summary>
    /// What each mention opens: a link made on this transcript's mention, else the exhibit's link for
    /// the whole workspace; a mention with neither comes back not linked.
    /// </summary>
    public IReadOnlyList<ExhibitLink> ResolvedLinks(long transcriptId, IReadOnlyList<ExhibitMention> mentions)
    {
        var here = Query("SELECT page, line, col, document_id, linked FROM transcript_exhibit_links WHERE transcript_id = $0",
            r => (At: new PageLine(r.GetInt32(0), r.GetInt32(1)), Column: r.GetInt32(2), Doc: Long(r, 3), Linked: r.GetInt64(4) != 0), transcriptId);
        var workspace = Query("SELECT key, document_id, file_path, linked FROM exhibits",
            r => (Key: r.GetString(0), Doc: Long(r, 1), File: r.GetString(2), Linked: r.GetInt64(3) != 0)).ToDictionary(w => w.Key);
        var links = new List<ExhibitLink>();
        foreach (var m in mentions)
        {
            var at = here.FindIndex(h => h.At == m.At && h.Column == m.Column);
            if (at >= 0 && here[at] is var own)
                links.Add(new ExhibitLink(m.At, m.Column, m.Length, own.Doc, DocIdOf(own.Doc), "", own.Linked && own.Doc is not null, false));
            else if (workspace.TryGetValue(m.Key, out var all) && (all.Doc is not null || all.File.Length > 0))
                links.Add(new ExhibitLink(m.At, m.Column, m.Length, all.Doc, DocIdOf(all.Doc), all.File, all.Linked, true));
            else
                links.Add(new ExhibitLink(m.At, m.Column, m.Length, null, "", "", false, false));
        }
        return links;
    }

    /// <summary>
    /// The transcript's exhibits, in the order they are first named, then those only the reporter's
    /// index lists: where each was marked, its description and Bates, its mentions and what it opens.
    /// </summary>
    public IReadOnlyList<ExhibitEntry> ExhibitCatalog(long transcriptId, IReadOnlyList<TranscriptLine>? lines = null)
    {
        lines ??= Lines(transcriptId);
        var mentions = Mentions(transcriptId, lines);
        var links = ResolvedLinks(transcriptId, mentions);
        var index = ExhibitIndex(transcriptId);
        var described = Query("SELECT key, description FROM exhibits", r => (Key: r.GetString(0), Text: r.GetString(1)))
            .ToDictionary(d => d.Key, d => d.Text);
        var text = lines.ToDictionary(l => l.At, l => l.Flat);
        var keys = mentions.Select(m => m.Key).Concat(index.Select(e => ExhibitFinder.Normalize(e.Label))).Distinct();
        return keys.Select(key =>
        {
            var said = mentions.Where(m => m.Key == key).ToList();
            var row = index.FirstOrDefault(e => ExhibitFinder.Normalize(e.Label) == key);
            var marked = row?.MarkedAt ?? said.FirstOrDefault(m => text[m.At].Contains("marked", StringComparison.OrdinalIgnoreCase))?.At;
            var link = links.Where(l => said.Any(m => m.At == l.At && m.Column == l.Column))
                .OrderByDescending(l => l.IsLinked).FirstOrDefault();
            var description = row?.Description is { Length: > 0 } d ? d : described.GetValueOrDefault(key, "");
            return new ExhibitEntry(key, said.FirstOrDefault()?.Label ?? row!.Label, description, row?.Bates ?? "", marked, row, said, link);
        }).ToList();
    }

    /// <summary>Takes away this transcript's own links for the exhibit, so its workspace link (if any) applies again.</summary>
    public void ClearTranscriptLinks(long transcriptId, string key)
        => Exec("DELETE FROM transcript_exhibit_links WHERE transcript_id = $0 AND key = $1", transcriptId, key);

    /// <summary>Links these mentions, in this transcript only, to a workspace document.</summary>
    public void LinkExhibit(long transcriptId, IReadOnlyList<ExhibitMention> mentions, long? documentRowId, bool linked) => InTransaction(() =>
    {
        foreach (var m in mentions)
            Exec("INSERT INTO transcript_exhibit_links VALUES ($0, $1, $2, $3, $4, $5, $6, $7)",
                transcriptId, m.At.Page, m.At.Line, m.Column, m.Length, m.Key, documentRowId, linked ? 1 : 0);
        return mentions.Count;
    });

    /// <summary>Links the exhibit by its label, so every mention of it in every transcript opens the document or file.</summary>
    public void LinkWorkspaceExhibit(string label, long? documentRowId, string filePath, bool linked)
        => Exec("""
            INSERT INTO exhibits (key, label, description, document_id, file_path, linked) VALUES ($0, $1, '', $2, $3, $4)
            ON CONFLICT (key) DO UPDATE SET document_id = $2, file_path = $3, linked = $4
            """, ExhibitFinder.Normalize(label), label, documentRowId, filePath, linked ? 1 : 0);

    /// <summary>Links every match for the whole workspace; returns how many were linked.</summary>
    public int LinkWorkspaceExhibits(IReadOnlyList<ExhibitMatch> matches) => InTransaction(() =>
    {
        foreach (var m in matches) LinkWorkspaceExhibit(m.Label, m.RowId, m.FilePath, true);
        return matches.Count;
    });

    private string DocIdOf(long? rowId) => rowId is null ? ""
        : Query("SELECT doc_id FROM documents WHERE id = $0", r => r.GetString(0), rowId).FirstOrDefault() ?? "";

    /// <summary>The document holding a Bates number, with the page that carries it: the one with that page, else the one
    /// named for it or whose range takes it in (page 0).</summary>
    public BatesTarget? FindBates(string bates)
        => Query("""
                SELECT d.id, d.doc_id, p.seq FROM pages p JOIN documents d ON d.id = p.document_id
                WHERE p.identifier = $0 COLLATE NOCASE ORDER BY d.load_order, p.seq
                """, r => new BatesTarget(r.GetInt64(0), r.GetString(1), r.GetInt32(2)), bates.Trim()).FirstOrDefault()
            ?? Query("""
                SELECT id, doc_id FROM documents WHERE doc_id = $0
                    OR (length(beg_bates) = length($0) AND upper(beg_bates) <= upper($0) AND upper(end_bates) >= upper($0))
                ORDER BY doc_id <> $0, beg_bates
                """, r => new BatesTarget(r.GetInt64(0), r.GetString(1), 0), bates.Trim()).FirstOrDefault();

    /// <summary>Documents whose field holds an exhibit's number ("12", "PX-12", "Exhibit 12"; several split by ; or ,).</summary>
    public IReadOnlyList<ExhibitMatch> MatchByField(string field, IReadOnlyList<(string Key, string Label)> wanted)
    {
        var values = Query("""
            SELECT d.id, d.doc_id, v.value FROM document_values v JOIN fields f ON f.id = v.field_id
            JOIN documents d ON d.id = v.document_id WHERE f.name = $0 COLLATE NOCASE AND v.value IS NOT NULL ORDER BY d.load_order, d.id
            """, r => (Row: r.GetInt64(0), DocId: r.GetString(1), Value: Convert.ToString(r.GetValue(2), System.Globalization.CultureInfo.InvariantCulture) ?? ""), field);
        var byKey = values.SelectMany(v => v.Value.Split(';', ',').Select(p => (Key: ExhibitFinder.Normalize(p), v.Row, v.DocId)))
            .Where(v => v.Key.Length > 0).GroupBy(v => v.Key).ToDictionary(g => g.Key, g => g.First());
        return wanted.Where(w => byKey.ContainsKey(w.Key))
            .Select(w => new ExhibitMatch(w.Key, w.Label, byKey[w.Key].Row, byKey[w.Key].DocId, "")).ToList();
    }

    /// <summary>Documents stamped as an exhibit, matched by the label on the stamp.</summary>
    public IReadOnlyList<ExhibitMatch> MatchByStamps(IReadOnlyList<(string Key, string Label)> wanted)
    {
        var stamped = _project.ExhibitStamps.All().OrderBy(s => s.Key)
            .GroupBy(s => ExhibitFinder.Normalize(s.Value.Label)).ToDictionary(g => g.Key, g => g.First().Key);
        return wanted.Where(w => stamped.ContainsKey(w.Key))
            .Select(w => new ExhibitMatch(w.Key, w.Label, stamped[w.Key], DocIdOf(stamped[w.Key]), "")).ToList();
    }

    /// <summary>Files in the folder named for an exhibit ("Exhibit 12.pdf", "PX012.pdf").</summary>
    public IReadOnlyList<ExhibitMatch> MatchFolder(string folder, IReadOnlyList<(string Key, string Label)> wanted)
    {
        var files = Directory.EnumerateFiles(folder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .GroupBy(f => ExhibitFinder.Normalize(Path.GetFileNameWithoutExtension(f))).ToDictionary(g => g.Key, g => g.First());
        return wanted.Where(w => files.ContainsKey(w.Key))
            .Select(w => new ExhibitMatch(w.Key, w.Label, null, "", files[w.Key])).ToList();
    }
}
