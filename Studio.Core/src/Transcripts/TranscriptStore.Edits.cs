/*
 * Makes the hand edits from the transcript view: transcript details, media paths, search, and
 * updates and deletes of designation types, designations, responses, rulings, notes, issues and
 * exhibit links. Values go to Exec and Insert as positional parameters, with $0 taking the first
 * argument. Deletes run child first. Delete removes each designation through DeleteDesignation,
 * which removes each response through DeleteResponse, which clears that response's ruling first.
 * The transcript's other tables go next and its own row last, all in one InTransaction call.
 */
namespace Studio.Core.Transcripts;

/// <summary>A line of a transcript that holds what was searched for.</summary>
public sealed record TranscriptHit(long TranscriptId, string Transcript, PageLine At, string Text);

/// <summary>The changes the transcript view makes by hand.</summary>
public sealed partial class TranscriptStore
{
    /// <summary>
    /// Every field is trimmed before it is stored. The id is passed first so that it binds to $0 in
    /// the WHERE clause.
    /// </summary>
    public void UpdateDetails(long id, string deponent, string takenOn, string volume, string caseName)
        => Exec("UPDATE transcripts SET deponent = $1, taken_on = $2, volume = $3, case_name = $4 WHERE id = $0",
            id, deponent.Trim(), takenOn.Trim(), volume.Trim(), caseName.Trim());

    /// <summary>Takes the transcript out of the project with everything marked on it.</summary>
    public void Delete(long id) => InTransaction(() =>
    {
        // Designations go one at a time through DeleteDesignation so that their responses and
        // rulings go with them. A plain DELETE on the designations table would leave those rows
        // behind.
        foreach (var d in Designations(id)) DeleteDesignation(d.Id);
        // The table names come only from this fixed list, and each of these tables is keyed by
        // transcript_id.
        foreach (var table in new[] { "transcript_lines", "transcript_media", "transcript_notes", "transcript_exhibit_index", "transcript_exhibit_links" })
            Exec($"DELETE FROM {table} WHERE transcript_id = $0", id);
        // The transcript row goes last, after every row that points at it. Its delete count is the
        // value the transaction lambda returns.
        return Exec("DELETE FROM transcripts WHERE id = $0", id);
    });

    /// <summary>
    /// Adds a media row with a NULL duration. If the transcript already has a row for this stream,
    /// only the path changes and the stored duration is kept.
    /// </summary>
    public void SetMediaPath(long id, int stream, string path)
        => Exec("INSERT INTO transcript_media VALUES ($0, $1, $2, NULL) ON CONFLICT (transcript_id, stream) DO UPDATE SET path = $2", id, stream, path);

    /// <summary>Lines holding the words, in one transcript or (with no id) in all.</summary>
    public IReadOnlyList<TranscriptHit> Search(string query, long? transcriptId, int limit) => Query("""
        SELECT l.transcript_id, t.deponent, t.volume, t.taken_on, l.page, l.line, l.text FROM transcript_lines l
        JOIN transcripts t ON t.id = l.transcript_id
        WHERE ($1 IS NULL OR l.transcript_id = $1) AND l.text LIKE '%' || $0 || '%' ESCAPE '\'
        ORDER BY l.transcript_id, l.page, l.line LIMIT $2
        """, r => new TranscriptHit(r.GetInt64(0), new Transcript { Deponent = r.GetString(1), Volume = r.GetString(2), TakenOn = r.GetString(3) }.Title,
            new PageLine(r.GetInt32(4), r.GetInt32(5)), r.GetString(6)),
        query.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_"), transcriptId, limit);

    // ---- types, designations, responses and rulings -------------------------------------------------

    public void UpdateType(long id, string name, string color, string party)
        => Exec("UPDATE designation_types SET name = $1, color = $2, party = $3 WHERE id = $0", id, name, color, party);

    /// <summary>Removes a type nothing uses; false while a designation, counter or objection is of it.</summary>
    public bool DeleteType(long id)
        => Query("SELECT 1 FROM designations WHERE type_id = $0 UNION ALL SELECT 1 FROM designation_responses WHERE type_id = $0", r => 1, id).Count == 0
           && Exec("DELETE FROM designation_types WHERE id = $0", id) > 0;

    /// <summary>
    /// Ends(range) spreads into four values between typeId and note, filling $2 to $5 as from_page,
    /// from_line, to_page and to_line.
    /// </summary>
    public void UpdateDesignation(long id, long typeId, LineRange range, string note)
        => Exec("UPDATE designations SET type_id = $1, from_page = $2, from_line = $3, to_page = $4, to_line = $5, note = $6 WHERE id = $0",
            [id, typeId, .. Ends(range), note]);

    /// <summary>Removes a designation with the counters and objections that answer it.</summary>
    public void DeleteDesignation(long id) => InTransaction(() =>
    {
        // Each response goes through DeleteResponse so that its ruling is cleared before the
        // response row goes.
        foreach (var r in Query("SELECT id FROM designation_responses WHERE designation_id = $0", r => r.GetInt64(0), id)) DeleteResponse(r);
        // The designation itself is deleted only after everything that answers it.
        return Exec("DELETE FROM designations WHERE id = $0", id);
    });

    /// <summary>
    /// Unlike a designation, a response's range is optional, and Ends takes the nullable range
    /// here.
    /// </summary>
    public void UpdateResponse(long id, long typeId, LineRange? range, string basis, string note)
        => Exec("UPDATE designation_responses SET type_id = $1, from_page = $2, from_line = $3, to_page = $4, to_line = $5, basis = $6, note = $7 WHERE id = $0",
            [id, typeId, .. Ends(range), basis, note]);

    /// <summary>
    /// Has no transaction of its own. When DeleteDesignation calls it, it runs inside that call's
    /// transaction.
    /// </summary>
    public void DeleteResponse(long id)
    {
        // The ruling is keyed by response_id, so it is removed before the response it belongs to.
        ClearRuling(id);
        Exec("DELETE FROM designation_responses WHERE id = $0", id);
    }

    /// <summary>
    /// Removes the ruling row keyed by this response. When there is no ruling, it deletes nothing.
    /// </summary>
    public void ClearRuling(long responseId) => Exec("DELETE FROM designation_rulings WHERE response_id = $0", responseId);

    // ---- notes, issues and exhibits -------------------------------------------------------------------

    public void UpdateNote(long id, string text, string color, IReadOnlyList<long> issueIds)
        => Exec("UPDATE transcript_notes SET text = $1, color = $2, issue_ids = $3 WHERE id = $0", id, text, color, string.Join(",", issueIds));

    /// <summary>
    /// Removes notes and highlights alike, since both are rows of transcript_notes.
    /// </summary>
    public void DeleteNote(long id) => Exec("DELETE FROM transcript_notes WHERE id = $0", id);

    /// <summary>
    /// Insert returns the new row id, which becomes the tag's Id. The name and color are stored as
    /// given, untrimmed.
    /// </summary>
    public IssueTag AddIssue(string name, string color)
        => new(Insert("INSERT INTO transcript_issues (name, color) VALUES ($0, $1)", name, color), name, color);

    /// <summary>Takes away the exhibit's link for the whole workspace.</summary>
    public void UnlinkWorkspaceExhibit(string key)
        => Exec("UPDATE exhibits SET document_id = NULL, file_path = '', linked = 0 WHERE key = $0", key);

    /// <summary>
    /// Keys by the normalized label, so "PX-3" and "Plaintiff's Exhibit 3" both become P3 and reach
    /// the same row. A new row keeps the label as given, while an existing row changes only its
    /// description, which is trimmed.
    /// </summary>
    public void SetExhibitDescription(string label, string description)
        => Exec("INSERT INTO exhibits (key, label, description) VALUES ($0, $1, $2) ON CONFLICT (key) DO UPDATE SET description = $2",
            ExhibitFinder.Normalize(label), label, description.Trim());

    /// <summary>The fields whose name says they hold exhibit numbers.</summary>
    public IReadOnlyList<string> ExhibitFields()
        => Query("SELECT name FROM fields WHERE name LIKE '%exhibit%' ORDER BY name", r => r.GetString(0));
}
