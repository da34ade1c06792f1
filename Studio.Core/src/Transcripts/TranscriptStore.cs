/*
 * Keeps the transcript tables in the project's SQLite connection and reads and writes them through
 * small helpers that all pass through Command, which creates every table the first time any
 * statement is built. Public writes run inside InTransaction, so a transcript row, its lines, its
 * videos and the exhibit keys its lines name are stored together, or the commit is never reached.
 * WriteLines replaces a transcript's lines as a whole set, while ApplySync only sets times on rows
 * already present, keyed by page and line.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Studio.Core.Storage;

namespace Studio.Core.Transcripts;

/// <summary>
/// The project's transcripts, their lines and videos, and everything marked on them: designations
/// with their counters, objections and rulings, notes, issues, and exhibit links.
/// </summary>
public sealed partial class TranscriptStore
{
    private readonly Project _project;
    private readonly SqliteConnection _db;
    /// <summary>
    /// Whether the schema has been run; Command sets it before running the schema, so the CREATE
    /// statements are sent at most once per store.
    /// </summary>
    private bool _ready;

    /// <summary>
    /// The store uses the project's connection and opens none of its own; _project is kept for
    /// beginning transactions.
    /// </summary>
    internal TranscriptStore(Project project)
    {
        _project = project;
        _db = project.Connection;
    }

    /// <summary>
    /// Each statement is IF NOT EXISTS, so running the block on a project that already has these
    /// tables changes nothing. Ranges are kept as four integer columns, nullable on responses and
    /// rulings that have no range.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS transcripts (id INTEGER PRIMARY KEY, deponent TEXT NOT NULL, taken_on TEXT NOT NULL,
            volume TEXT NOT NULL, case_name TEXT NOT NULL, reporter TEXT NOT NULL, source_file TEXT NOT NULL,
            source_format TEXT NOT NULL, lines_per_page INTEGER NOT NULL, first_page INTEGER NOT NULL,
            last_page INTEGER NOT NULL, line_count INTEGER NOT NULL, has_sync INTEGER NOT NULL, revision INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS transcript_lines (transcript_id INTEGER NOT NULL, page INTEGER NOT NULL, line INTEGER NOT NULL,
            text TEXT NOT NULL, clock TEXT, time_ms INTEGER, stream INTEGER, PRIMARY KEY (transcript_id, page, line));
        CREATE TABLE IF NOT EXISTS transcript_media (transcript_id INTEGER NOT NULL, stream INTEGER NOT NULL, path TEXT NOT NULL,
            duration_ms INTEGER, PRIMARY KEY (transcript_id, stream));
        CREATE TABLE IF NOT EXISTS designation_types (id INTEGER PRIMARY KEY, name TEXT NOT NULL, color TEXT NOT NULL,
            kind INTEGER NOT NULL, party TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS designations (id INTEGER PRIMARY KEY, transcript_id INTEGER NOT NULL, type_id INTEGER NOT NULL,
            from_page INTEGER NOT NULL, from_line INTEGER NOT NULL, to_page INTEGER NOT NULL, to_line INTEGER NOT NULL, note TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS designation_responses (id INTEGER PRIMARY KEY, designation_id INTEGER NOT NULL,
            type_id INTEGER NOT NULL, kind INTEGER NOT NULL, from_page INTEGER, from_line INTEGER, to_page INTEGER, to_line INTEGER,
            basis TEXT NOT NULL, note TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS designation_rulings (response_id INTEGER PRIMARY KEY, outcome INTEGER NOT NULL,
            from_page INTEGER, from_line INTEGER, to_page INTEGER, to_line INTEGER, note TEXT NOT NULL, ruled_on TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS transcript_notes (id INTEGER PRIMARY KEY, transcript_id INTEGER NOT NULL,
            from_page INTEGER NOT NULL, from_line INTEGER NOT NULL, to_page INTEGER NOT NULL, to_line INTEGER NOT NULL,
            text TEXT NOT NULL, color TEXT NOT NULL, issue_ids TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS transcript_issues (id INTEGER PRIMARY KEY, name TEXT NOT NULL, color TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS exhibits (key TEXT PRIMARY KEY, label TEXT NOT NULL, description TEXT NOT NULL,
            document_id INTEGER, file_path TEXT NOT NULL DEFAULT '', linked INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS transcript_exhibit_index (transcript_id INTEGER NOT NULL, key TEXT NOT NULL, label TEXT NOT NULL,
            description TEXT NOT NULL, bates TEXT NOT NULL, page INTEGER, line INTEGER);
        CREATE TABLE IF NOT EXISTS transcript_exhibit_links (transcript_id INTEGER NOT NULL, page INTEGER NOT NULL,
            line INTEGER NOT NULL, col INTEGER NOT NULL, length INTEGER NOT NULL, key TEXT NOT NULL, document_id INTEGER,
            linked INTEGER NOT NULL);
        """;

    // ---- SQL helpers ------------------------------------------------------------------------------

    private SqliteCommand Command(string sql, object?[] args)
    {
        if (!_ready)
        {
            _ready = true;
            using var create = _db.CreateCommand();
            create.CommandText = Schema;
            create.ExecuteNonQuery();
        }
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        // Arguments bind by position as $0, $1 and so on, which is why the SQL names parameters by
        // index; a null argument is sent as SQL NULL.
        for (var i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("$" + i, args[i] ?? DBNull.Value);
        return cmd;
    }

    private int Exec(string sql, params object?[] args)
    {
        using var cmd = Command(sql, args);
        // Returns the number of rows changed, which ApplySync adds up as its count of timed lines.
        return cmd.ExecuteNonQuery();
    }

    private long Insert(string sql, params object?[] args)
    {
        // The appended SELECT reads the row id of this INSERT on the same connection; SQLite
        // integers come back as long, so the cast holds.
        using var cmd = Command(sql + "; SELECT last_insert_rowid();", args);
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Reads every row into a list, so the reader and command are closed before callers see the
    /// results.
    /// </summary>
    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params object?[] args)
    {
        using var cmd = Command(sql, args);
        using var r = cmd.ExecuteReader();
        var list = new List<T>();
        while (r.Read()) list.Add(read(r));
        return list;
    }

    /// <summary>Runs the writes as one transaction (a savepoint inside one already open).</summary>
    private T InTransaction<T>(Func<T> work)
    {
        // Building a command here, without running it, makes Command create the tables before the
        // transaction opens, so the schema statements stay outside the caller's writes.
        Command("SELECT 1", []).Dispose();
        using var tx = _project.Begin();
        // Commit is reached only when work returns; if it throws, the exception leaves through the
        // using without Commit being called.
        var result = work();
        tx.Commit();
        return result;
    }

    private static string? Text(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
    private static long? Long(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetInt64(i);

    /// <summary>A range kept in four columns from <paramref name="i"/>; null when they are empty.</summary>
    private static LineRange? Range(SqliteDataReader r, int i) => r.IsDBNull(i) ? null
        : new LineRange(new PageLine(r.GetInt32(i), r.GetInt32(i + 1)), new PageLine(r.GetInt32(i + 2), r.GetInt32(i + 3)));

    /// <summary>
    /// The four values follow Range's column order: from page, from line, to page, to line; a null
    /// range gives four nulls, which bind as SQL NULL.
    /// </summary>
    private static object?[] Ends(LineRange? range) => range is { } x
        ? [x.From.Page, x.From.Line, x.To.Page, x.To.Line] : [null, null, null, null];

    // ---- transcripts and lines --------------------------------------------------------------------

    private const string TranscriptColumns = "id, deponent, taken_on, volume, case_name, reporter, source_file, source_format, lines_per_page, first_page, last_page, line_count, has_sync, revision";

    /// <summary>
    /// Reads by position, so the indexes must stay in step with TranscriptColumns; has_sync is
    /// stored as 0 or 1.
    /// </summary>
    private static Transcript ReadTranscript(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), Deponent = r.GetString(1), TakenOn = r.GetString(2), Volume = r.GetString(3),
        CaseName = r.GetString(4), Reporter = r.GetString(5), SourceFile = r.GetString(6), SourceFormat = r.GetString(7),
        LinesPerPage = r.GetInt32(8), FirstPage = r.GetInt32(9), LastPage = r.GetInt32(10), LineCount = r.GetInt32(11),
        HasSync = r.GetInt64(12) != 0, Revision = r.GetInt32(13),
    };

    public IReadOnlyList<Transcript> All() => Query($"SELECT {TranscriptColumns} FROM transcripts ORDER BY id", ReadTranscript);

    public Transcript? Get(long id) => Query($"SELECT {TranscriptColumns} FROM transcripts WHERE id = $0", ReadTranscript, id).FirstOrDefault();

    /// <summary>Stores a transcript with its lines and videos; the exhibits its lines name join the workspace's list.</summary>
    public Transcript Add(Transcript details, IReadOnlyList<TranscriptLine> lines, IReadOnlyList<TranscriptMedia> media)
    => InTransaction(() =>
    {
        // A new transcript starts at revision 1. First and last page come from the lowest and
        // highest page among the lines, and the details' values are used only when there are no
        // lines. Example: lines on pages 4 to 57 store 4 and 57 whatever details says.
        var id = Insert("""
            INSERT INTO transcripts (deponent, taken_on, volume, case_name, reporter, source_file, source_format, lines_per_page,
                first_page, last_page, line_count, has_sync, revision) VALUES ($0, $1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, 1)
            """, details.Deponent, details.TakenOn, details.Volume, details.CaseName, details.Reporter, details.SourceFile,
            details.SourceFormat, details.LinesPerPage, lines.Count > 0 ? lines.Min(l => l.Page) : details.FirstPage,
            lines.Count > 0 ? lines.Max(l => l.Page) : details.LastPage, lines.Count, lines.Any(l => l.TimeMs is not null) ? 1 : 0);
        WriteLines(id, lines);
        WriteMedia(id, media);
        // Read back inside the same transaction, so the returned record carries the generated id.
        return Get(id)!;
    });

    private void WriteLines(long id, IReadOnlyList<TranscriptLine> lines)
    {
        // Deleting first makes the given list the whole set of lines; INSERT OR REPLACE then keeps
        // only the last of any lines sharing a page and line, since those form the primary key.
        Exec("DELETE FROM transcript_lines WHERE transcript_id = $0", id);
        foreach (var l in lines)
            Exec("INSERT OR REPLACE INTO transcript_lines VALUES ($0, $1, $2, $3, $4, $5, $6)", id, l.Page, l.Line, l.Text, l.Clock, l.TimeMs, l.Stream);
        // Each exhibit key is added once; INSERT OR IGNORE leaves a key already in the table with
        // its existing label and description.
        foreach (var m in ExhibitFinder.Find(lines).DistinctBy(m => m.Key))
            Exec("INSERT OR IGNORE INTO exhibits (key, label, description) VALUES ($0, $1, '')", m.Key, m.Label);
    }

    private void WriteMedia(long id, IReadOnlyList<TranscriptMedia> media)
    {
        // An empty list leaves the transcript's existing videos in place; a non-empty list
        // replaces them all.
        if (media.Count == 0) return;
        Exec("DELETE FROM transcript_media WHERE transcript_id = $0", id);
        foreach (var m in media)
            Exec("INSERT OR REPLACE INTO transcript_media VALUES ($0, $1, $2, $3)", id, m.Stream, m.Path, m.DurationMs);
    }

    /// <summary>
    /// Ordered by page and then line, so list position follows reading order; ReplaceText's
    /// alignment pairs lines by these positions.
    /// </summary>
    public IReadOnlyList<TranscriptLine> Lines(long id) => Query(
        "SELECT page, line, text, clock, time_ms, stream FROM transcript_lines WHERE transcript_id = $0 ORDER BY page, line",
        r => new TranscriptLine(r.GetInt32(0), r.GetInt32(1), r.GetString(2), Text(r, 3), Long(r, 4), (int?)Long(r, 5)), id);

    public IReadOnlyList<TranscriptMedia> Media(long id) => Query(
        "SELECT stream, path, duration_ms FROM transcript_media WHERE transcript_id = $0 ORDER BY stream",
        r => new TranscriptMedia(r.GetInt32(0), r.GetString(1), Long(r, 2)), id);

    /// <summary>Puts the video times of the given lines on the transcript's lines at the same page:line, and sets its videos. Returns the lines timed.</summary>
    public int ApplySync(long id, IReadOnlyList<TranscriptLine> lines, IReadOnlyList<TranscriptMedia> media)
    => InTransaction(() =>
    {
        var synced = 0;
        // Only lines with a time are applied, matched on page and line; a line with no stored row
        // at that page:line updates nothing and adds zero. A missing stream is stored as 0.
        foreach (var l in lines.Where(l => l.TimeMs is not null))
            synced += Exec("UPDATE transcript_lines SET time_ms = $3, stream = $4 WHERE transcript_id = $0 AND page = $1 AND line = $2",
                id, l.Page, l.Line, l.TimeMs, l.Stream ?? 0);
        WriteMedia(id, media);
        // has_sync is recomputed from every stored line, so it stays 1 while any line has a time,
        // including lines not in this call.
        Exec("UPDATE transcripts SET has_sync = EXISTS (SELECT 1 FROM transcript_lines WHERE transcript_id = $0 AND time_ms IS NOT NULL) WHERE id = $0", id);
        return synced;
    });
}
