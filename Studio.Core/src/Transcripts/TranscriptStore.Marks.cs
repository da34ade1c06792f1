/*
 * Reads and adds designation types, designations, the responses that answer them, rulings, notes
 * and issue tags. Range(r, i) reads four columns starting at i as a page:line range, and
 * Ends(range) writes one. Responses and rulings carry no transcript id, so they are found by
 * joining back to their designation. DesignationSet gathers types, designations, responses and
 * rulings for one transcript. Each Add method returns a record built from its arguments and the
 * new row id rather than reading the row back.
 */
using Microsoft.Data.Sqlite;

namespace Studio.Core.Transcripts;

public sealed partial class TranscriptStore
{
    // ---- designations --------------------------------------------------------------------------------

    private static DesignationType ReadType(SqliteDataReader r)
        => new(r.GetInt64(0), r.GetString(1), r.GetString(2), (DesignationKind)r.GetInt32(3), r.GetString(4));

    /// <summary>
    /// Returned in id order, so types come back in the order they were added.
    /// </summary>
    public IReadOnlyList<DesignationType> Types()
        => Query("SELECT id, name, color, kind, party FROM designation_types ORDER BY id", ReadType);

    /// <summary>
    /// Kind is stored as its int value, and ReadType casts it back. Party defaults to empty.
    /// </summary>
    public DesignationType AddType(string name, string color, DesignationKind kind, string party = "")
        => new(Insert("INSERT INTO designation_types (name, color, kind, party) VALUES ($0, $1, $2, $3)", name, color, (int)kind, party),
            name, color, kind, party);

    /// <summary>
    /// Every designation has a range, so the nullable result of Range is unwrapped. Designations
    /// that start on the same line keep id order.
    /// </summary>
    public IReadOnlyList<Designation> Designations(long transcriptId) => Query(
        "SELECT id, transcript_id, type_id, from_page, from_line, to_page, to_line, note FROM designations WHERE transcript_id = $0 ORDER BY from_page, from_line, id",
        r => new Designation(r.GetInt64(0), r.GetInt64(1), r.GetInt64(2), Range(r, 3)!.Value, r.GetString(7)), transcriptId);

    /// <summary>
    /// The note is stored as given. The returned record repeats the arguments with the new id.
    /// </summary>
    public Designation AddDesignation(long transcriptId, long typeId, LineRange range, string note = "")
        => new(Insert("INSERT INTO designations (transcript_id, type_id, from_page, from_line, to_page, to_line, note) VALUES ($0, $1, $2, $3, $4, $5, $6)",
            [transcriptId, typeId, .. Ends(range), note]), transcriptId, typeId, range, note);

    /// <summary>
    /// Joins through designations because responses have no transcript column. Range(r, 4) stays
    /// nullable, so a response may cover no lines.
    /// </summary>
    private IReadOnlyList<DesignationResponse> Responses(long transcriptId) => Query("""
        SELECT r.id, r.designation_id, r.type_id, r.kind, r.from_page, r.from_line, r.to_page, r.to_line, r.basis, r.note
        FROM designation_responses r JOIN designations d ON d.id = r.designation_id WHERE d.transcript_id = $0 ORDER BY r.id
        """, r => new DesignationResponse(r.GetInt64(0), r.GetInt64(1), r.GetInt64(2), (DesignationKind)r.GetInt32(3), Range(r, 4), r.GetString(8), r.GetString(9)),
        transcriptId);

    /// <summary>
    /// Ends(range) fills the four range columns from $3 to $6, and kind is stored as an int.
    /// </summary>
    public DesignationResponse AddResponse(long designationId, long typeId, DesignationKind kind, LineRange? range, string basis, string note)
        => new(Insert("INSERT INTO designation_responses (designation_id, type_id, kind, from_page, from_line, to_page, to_line, basis, note) VALUES ($0, $1, $2, $3, $4, $5, $6, $7, $8)",
            [designationId, typeId, (int)kind, .. Ends(range), basis, note]), designationId, typeId, kind, range, basis, note);

    /// <summary>Records (or replaces) the ruling on an objection.</summary>
    public void SetRuling(long responseId, RulingOutcome outcome, LineRange? excluded, string note, string ruledOn)
        => Exec("INSERT OR REPLACE INTO designation_rulings VALUES ($0, $1, $2, $3, $4, $5, $6, $7)",
            [responseId, (int)outcome, .. Ends(excluded), note, ruledOn]);

    /// <summary>
    /// Keyed by response id so that a caller can look up an objection's ruling directly.
    /// </summary>
    private Dictionary<long, DesignationRuling> Rulings(long transcriptId) => Query("""
        SELECT g.response_id, g.outcome, g.from_page, g.from_line, g.to_page, g.to_line, g.note, g.ruled_on
        FROM designation_rulings g JOIN designation_responses r ON r.id = g.response_id JOIN designations d ON d.id = r.designation_id
        WHERE d.transcript_id = $0
        """, r => new DesignationRuling(r.GetInt64(0), (RulingOutcome)r.GetInt32(1), Range(r, 2), r.GetString(6), r.GetString(7)), transcriptId)
        .ToDictionary(g => g.ResponseId);

    /// <summary>
    /// Four separate reads with no transaction. Types are not filtered by transcript, so every type
    /// in the store is included.
    /// </summary>
    public DesignationSet DesignationSet(long transcriptId)
        => new(Types(), Designations(transcriptId), Responses(transcriptId), Rulings(transcriptId));

    // ---- notes and issues ----------------------------------------------------------------------------

    public IReadOnlyList<TranscriptNote> Notes(long transcriptId) => Query(
        "SELECT id, transcript_id, from_page, from_line, to_page, to_line, text, color, issue_ids FROM transcript_notes WHERE transcript_id = $0 ORDER BY from_page, from_line, id",
        r => new TranscriptNote(r.GetInt64(0), r.GetInt64(1), Range(r, 2)!.Value, r.GetString(6), r.GetString(7),
            r.GetString(8).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToList()), transcriptId);

    /// <summary>A note on the lines; with no text it is a highlight.</summary>
    public TranscriptNote AddNote(long transcriptId, LineRange range, string text, string color, IReadOnlyList<long>? issueIds = null)
    {
        // A null issueIds becomes an empty list, which is stored as an empty string that Notes
        // reads back as no issues.
        var issues = issueIds ?? [];
        // Issue ids are stored joined by commas, so [3, 7] is saved as "3,7" and parsed back by
        // Notes with long.Parse.
        var id = Insert("INSERT INTO transcript_notes (transcript_id, from_page, from_line, to_page, to_line, text, color, issue_ids) VALUES ($0, $1, $2, $3, $4, $5, $6, $7)",
            [transcriptId, .. Ends(range), text, color, string.Join(",", issues)]);
        // Kind follows from the text, so an empty text returns a Highlight.
        return new TranscriptNote(id, transcriptId, range, text, color, issues);
    }

    /// <summary>
    /// Ordered by name, unlike types, which come back in id order.
    /// </summary>
    public IReadOnlyList<IssueTag> Issues()
        => Query("SELECT id, name, color FROM transcript_issues ORDER BY name", r => new IssueTag(r.GetInt64(0), r.GetString(1), r.GetString(2)));
}
