namespace Studio.Core.Storage;

/// <summary>
/// A redaction marked on a document's native spreadsheet: an area of a sheet ("B4", "B4:D9", "*"), or a text
/// blacked out wherever it appears (<see cref="Text"/>; <see cref="Area"/> then says where it was found).
/// </summary>
public sealed record NativeRedaction(long Id, long RowId, string Sheet, string Area, string? Text, string Label, string Source)
{
    /// <summary>The sheet and the area, e.g. "Pay B4:D9".</summary>
    public string Where => Area.Length == 0 ? Sheet : $"{Sheet} {Area}";
}

/// <summary>The redactions marked on native files, by document row.</summary>
public sealed class NativeRedactionStore
{
    private readonly Project _project;
    private bool _ready;

    internal NativeRedactionStore(Project project) => _project = project;

    private Project P
    {
        get
        {
            if (!_ready)
            {
                _project.Execute("""
                    CREATE TABLE IF NOT EXISTS native_redactions (
                        id          INTEGER PRIMARY KEY,
                        document_id INTEGER NOT NULL,
                        sheet       TEXT NOT NULL,
                        area        TEXT NOT NULL,
                        text        TEXT,
                        label       TEXT NOT NULL,
                        source      TEXT NOT NULL);
                    CREATE UNIQUE INDEX IF NOT EXISTS native_redactions_mark ON native_redactions(document_id, sheet, area, IFNULL(text, ''));
                    """);
                _ready = true;
            }
            return _project;
        }
    }

    /// <summary>The document's marks, in the order they were made.</summary>
    public IReadOnlyList<NativeRedaction> For(long rowId)
    {
        using var command = P.Command("SELECT id, document_id, sheet, area, text, label, source FROM native_redactions WHERE document_id = $d ORDER BY id", ("$d", rowId));
        using var reader = command.ExecuteReader();
        var marks = new List<NativeRedaction>();
        while (reader.Read())
            marks.Add(new NativeRedaction(reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4), reader.GetString(5), reader.GetString(6)));
        return marks;
    }

    /// <summary>Every mark with the id of its document, in document order.</summary>
    public IReadOnlyList<(NativeRedaction Mark, string DocId)> AllWithDocIds()
    {
        using var command = P.Command("SELECT r.id, r.document_id, r.sheet, r.area, r.text, r.label, r.source, d.doc_id " +
                                      "FROM native_redactions r JOIN documents d ON d.id = r.document_id ORDER BY d.load_order, r.id");
        using var reader = command.ExecuteReader();
        var marks = new List<(NativeRedaction, string)>();
        while (reader.Read())
            marks.Add((new NativeRedaction(reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4), reader.GetString(5), reader.GetString(6)), reader.GetString(7)));
        return marks;
    }

    /// <summary>Removes the marks with these ids.</summary>
    public void RemoveMany(IReadOnlyCollection<long> ids)
    {
        using var transaction = P.Begin();
        foreach (var id in ids) _project.Execute("DELETE FROM native_redactions WHERE id = $i", ("$i", id));
        transaction.Commit();
    }

    /// <summary>The rows that have at least one mark.</summary>
    public IReadOnlySet<long> Documents()
    {
        using var command = P.Command("SELECT DISTINCT document_id FROM native_redactions");
        using var reader = command.ExecuteReader();
        var rows = new HashSet<long>();
        while (reader.Read()) rows.Add(reader.GetInt64(0));
        return rows;
    }

    /// <summary>Marks an area of a sheet (once).</summary>
    public void AddArea(long rowId, string sheet, string area, string label, string source) =>
        P.Execute("INSERT OR IGNORE INTO native_redactions (document_id, sheet, area, text, label, source) VALUES ($d, $s, $a, NULL, $l, $o)",
            ("$d", rowId), ("$s", sheet), ("$a", area), ("$l", label), ("$o", source));

    /// <summary>Marks a text found in a place of a sheet (once).</summary>
    public void AddText(long rowId, string sheet, string area, string text, string label, string source) =>
        P.Execute("INSERT OR IGNORE INTO native_redactions (document_id, sheet, area, text, label, source) VALUES ($d, $s, $a, $t, $l, $o)",
            ("$d", rowId), ("$s", sheet), ("$a", area), ("$t", text), ("$l", label), ("$o", source));

    /// <summary>Removes the marks made by one source on the given rows; returns how many went.</summary>
    public long Clear(string source, IReadOnlyCollection<long> rowIds)
    {
        long removed = 0;
        using var transaction = P.Begin();
        foreach (var row in rowIds)
            removed += _project.Execute("DELETE FROM native_redactions WHERE document_id = $d AND source = $s", ("$d", row), ("$s", source));
        transaction.Commit();
        return removed;
    }
}
