namespace Studio.Core.Storage;

public sealed partial class Project
{
    private RedactionStore? _redactions;
    private ExhibitStampStore? _exhibitStamps;

    /// <summary>The redaction boxes marked on the documents' pages, and the words marked in their text.</summary>
    public RedactionStore Redactions => _redactions ??= new RedactionStore(this);

    /// <summary>The exhibit stamp each stamped document carries.</summary>
    public ExhibitStampStore ExhibitStamps => _exhibitStamps ??= new ExhibitStampStore(this);
}

/// <summary>
/// A box marked on one page of a document, in fractions of the page from its top left. A text box
/// (<see cref="Kind"/> "text") is white with its label; any other is blacked out.
/// </summary>
public sealed record Redaction(long Id, long RowId, int Page, double Left, double Top, double Width, double Height,
    string Label, string Source, string Layer, string Kind)
{
    public bool IsTextBox => string.Equals(Kind, "text", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Words marked for redaction in a document's text, and what they are replaced with.</summary>
public sealed record TextRedactionMark(long RowId, string Value, string Label, string Layer);

/// <summary>
/// The redaction boxes of a project. Layers group boxes; "Every layer" names them all, and no
/// layer ("") names none.
/// </summary>
public sealed class RedactionStore
{
    public const string EveryLayer = "Every layer";

    private readonly Project _project;
    private bool _ready;

    internal RedactionStore(Project project)
    {
        _project = project;
        Text = new TextRedactionStore(this);
    }

    /// <summary>The words marked in the documents' text.</summary>
    public TextRedactionStore Text { get; }

    internal void Ready()
    {
        if (_ready) return;
        _ready = true;
        _project.Execute("""
            CREATE TABLE IF NOT EXISTS redactions (id INTEGER PRIMARY KEY AUTOINCREMENT, row_id INTEGER NOT NULL, page INTEGER NOT NULL,
                x REAL NOT NULL, y REAL NOT NULL, width REAL NOT NULL, height REAL NOT NULL, label TEXT NOT NULL DEFAULT '',
                source TEXT NOT NULL DEFAULT '', layer TEXT NOT NULL DEFAULT '', kind TEXT NOT NULL DEFAULT '');
            CREATE INDEX IF NOT EXISTS redactions_row ON redactions (row_id);
            CREATE TABLE IF NOT EXISTS text_redactions (id INTEGER PRIMARY KEY AUTOINCREMENT, row_id INTEGER NOT NULL, value TEXT NOT NULL,
                label TEXT NOT NULL DEFAULT '', layer TEXT NOT NULL DEFAULT '', UNIQUE (row_id, value, layer));
            """);
    }

    internal Project Project => _project;

    /// <summary>How many boxes the project holds.</summary>
    public int Count
    {
        get { Ready(); return Convert.ToInt32(_project.Scalar("SELECT COUNT(*) FROM redactions")); }
    }

    /// <summary>Every box, in the order they were marked.</summary>
    public IReadOnlyList<Redaction> All() => Read("SELECT * FROM redactions ORDER BY id");

    /// <summary>The boxes of one document.</summary>
    public IReadOnlyList<Redaction> For(long rowId) => Read("SELECT * FROM redactions WHERE row_id = $row ORDER BY id", ("$row", rowId));

    /// <summary>The boxes on a layer: all of them for "Every layer", none for no layer.</summary>
    public IReadOnlyList<Redaction> OnLayer(string layer) =>
        layer.Length == 0 ? [] : layer == EveryLayer ? All() : Read("SELECT * FROM redactions WHERE layer = $layer COLLATE NOCASE ORDER BY id", ("$layer", layer));

    /// <summary>The documents that have any box.</summary>
    public IReadOnlySet<long> Documents()
    {
        Ready();
        using var command = _project.Command("SELECT DISTINCT row_id FROM redactions");
        using var reader = command.ExecuteReader();
        var rows = new HashSet<long>();
        while (reader.Read()) rows.Add(reader.GetInt64(0));
        return rows;
    }

    /// <summary>How many boxes each layer holds.</summary>
    public IReadOnlyDictionary<string, long> CountByLayer()
    {
        Ready();
        using var command = _project.Command("SELECT layer, COUNT(*) FROM redactions GROUP BY layer");
        using var reader = command.ExecuteReader();
        var counts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read()) counts[reader.GetString(0)] = reader.GetInt64(1);
        return counts;
    }

    /// <summary>Marks a box; gives its id, or null when it covers nothing or the same box is already there.</summary>
    public string? Add(long rowId, int page, double left, double top, double width, double height, string label,
        string source = "", string layer = "", string kind = "")
    {
        Ready();
        if (width <= 0 || height <= 0) return null;
        var same = _project.Scalar("""
            SELECT COUNT(*) FROM redactions WHERE row_id = $row AND page = $page AND abs(x - $x) < 1e-6 AND abs(y - $y) < 1e-6
                AND abs(width - $w) < 1e-6 AND abs(height - $h) < 1e-6 AND layer = $layer
            """, ("$row", rowId), ("$page", page), ("$x", left), ("$y", top), ("$w", width), ("$h", height), ("$layer", layer));
        if (Convert.ToInt64(same) > 0) return null;
        _project.Execute("""
            INSERT INTO redactions (row_id, page, x, y, width, height, label, source, layer, kind)
            VALUES ($row, $page, $x, $y, $w, $h, $label, $source, $layer, $kind)
            """, ("$row", rowId), ("$page", page), ("$x", left), ("$y", top), ("$w", width), ("$h", height),
            ("$label", label), ("$source", source), ("$layer", layer), ("$kind", kind));
        return Convert.ToString(_project.Scalar("SELECT last_insert_rowid()"), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Takes one box off.</summary>
    public void Remove(long id)
    {
        Ready();
        _project.Execute("DELETE FROM redactions WHERE id = $id", ("$id", id));
    }

    /// <summary>Takes off the boxes of these documents that came from <paramref name="source"/>, or from
    /// anywhere when it is null; gives how many went.</summary>
    public long Clear(string? source, IReadOnlyCollection<long> rowIds)
    {
        Ready();
        long removed = 0;
        using var transaction = _project.Begin();
        foreach (var row in rowIds)
            removed += source is null
                ? _project.Execute("DELETE FROM redactions WHERE row_id = $row", ("$row", row))
                : _project.Execute("DELETE FROM redactions WHERE row_id = $row AND source = $source", ("$row", row), ("$source", source));
        transaction.Commit();
        return removed;
    }

    /// <summary>Gives a layer's boxes and words another layer name.</summary>
    public void RenameLayer(string from, string to)
    {
        Ready();
        _project.Execute("UPDATE redactions SET layer = $to WHERE layer = $from COLLATE NOCASE", ("$from", from), ("$to", to));
        _project.Execute("UPDATE OR IGNORE text_redactions SET layer = $to WHERE layer = $from COLLATE NOCASE", ("$from", from), ("$to", to));
    }

    /// <summary>Deletes a layer's boxes and words.</summary>
    public void DeleteLayer(string layer)
    {
        Ready();
        _project.Execute("DELETE FROM redactions WHERE layer = $layer COLLATE NOCASE", ("$layer", layer));
        _project.Execute("DELETE FROM text_redactions WHERE layer = $layer COLLATE NOCASE", ("$layer", layer));
    }

    private List<Redaction> Read(string sql, params (string Name, object? Value)[] values)
    {
        Ready();
        using var command = _project.Command(sql, values);
        using var reader = command.ExecuteReader();
        var list = new List<Redaction>();
        while (reader.Read())
            list.Add(new Redaction(reader.GetInt64(0), reader.GetInt64(1), reader.GetInt32(2), reader.GetDouble(3), reader.GetDouble(4),
                reader.GetDouble(5), reader.GetDouble(6), reader.GetString(7), reader.GetString(8), reader.GetString(9), reader.GetString(10)));
        return list;
    }
}

/// <summary>Words marked for redaction in the documents' text.</summary>
public sealed class TextRedactionStore
{
    private readonly RedactionStore _store;

    internal TextRedactionStore(RedactionStore store) => _store = store;

    /// <summary>Marks words in a document's text; false when they are marked already.</summary>
    public bool Add(long rowId, string value, string label, string layer = "")
    {
        _store.Ready();
        return value.Length > 0 && _store.Project.Execute(
            "INSERT OR IGNORE INTO text_redactions (row_id, value, label, layer) VALUES ($row, $value, $label, $layer)",
            ("$row", rowId), ("$value", value), ("$label", label), ("$layer", layer)) > 0;
    }

    /// <summary>The words on a layer: all of them for "Every layer", none for no layer.</summary>
    public IReadOnlyList<TextRedactionMark> OnLayer(string layer)
    {
        _store.Ready();
        if (layer.Length == 0) return [];
        using var command = layer == RedactionStore.EveryLayer
            ? _store.Project.Command("SELECT row_id, value, label, layer FROM text_redactions ORDER BY id")
            : _store.Project.Command("SELECT row_id, value, label, layer FROM text_redactions WHERE layer = $layer COLLATE NOCASE ORDER BY id", ("$layer", layer));
        using var reader = command.ExecuteReader();
        var list = new List<TextRedactionMark>();
        while (reader.Read()) list.Add(new TextRedactionMark(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3)));
        return list;
    }
}

/// <summary>A document's exhibit stamp: its label (the number as written) and its style, as JSON.</summary>
public sealed record ExhibitMark(string Label, string Style)
{
    /// <summary>The row of the stamped document.</summary>
    public long RowId { get; init; }
}

/// <summary>The exhibit stamps of a project, one a document.</summary>
public sealed class ExhibitStampStore
{
    private readonly Project _project;
    private bool _ready;

    internal ExhibitStampStore(Project project) => _project = project;

    private void Ready()
    {
        if (_ready) return;
        _ready = true;
        _project.Execute("CREATE TABLE IF NOT EXISTS exhibit_stamps (row_id INTEGER PRIMARY KEY, label TEXT NOT NULL, style TEXT NOT NULL, note TEXT NOT NULL DEFAULT '')");
    }

    /// <summary>How many documents carry a stamp.</summary>
    public int Count
    {
        get { Ready(); return Convert.ToInt32(_project.Scalar("SELECT COUNT(*) FROM exhibit_stamps")); }
    }

    /// <summary>Every stamp, by the document's row id.</summary>
    public IReadOnlyDictionary<long, ExhibitMark> All()
    {
        Ready();
        using var command = _project.Command("SELECT row_id, label, style FROM exhibit_stamps");
        using var reader = command.ExecuteReader();
        var stamps = new Dictionary<long, ExhibitMark>();
        while (reader.Read()) stamps[reader.GetInt64(0)] = new ExhibitMark(reader.GetString(1), reader.GetString(2)) { RowId = reader.GetInt64(0) };
        return stamps;
    }

    /// <summary>One document's stamp, or null when it has none.</summary>
    public ExhibitMark? For(long rowId)
    {
        Ready();
        using var command = _project.Command("SELECT label, style FROM exhibit_stamps WHERE row_id = $row", ("$row", rowId));
        using var reader = command.ExecuteReader();
        return reader.Read() ? new ExhibitMark(reader.GetString(0), reader.GetString(1)) { RowId = rowId } : null;
    }

    /// <summary>Puts a stamp on one document, replacing any it had, and gives it back.</summary>
    public ExhibitMark Set(long rowId, string label, string style)
    {
        SetMany([(rowId, label, style)], label);
        return new ExhibitMark(label, style) { RowId = rowId };
    }

    /// <summary>Keeps these documents' stamps, replacing any they had; <paramref name="note"/> says which run put them on.</summary>
    public void SetMany(IReadOnlyList<(long RowId, string Label, string Style)> stamps, string note)
    {
        Ready();
        using var transaction = _project.Begin();
        foreach (var (row, label, style) in stamps)
            _project.Execute("INSERT OR REPLACE INTO exhibit_stamps (row_id, label, style, note) VALUES ($row, $label, $style, $note)",
                ("$row", row), ("$label", label ?? ""), ("$style", style ?? ""), ("$note", note));
        transaction.Commit();
    }

    /// <summary>Takes one document's stamp off.</summary>
    public void Remove(long rowId)
    {
        Ready();
        _project.Execute("DELETE FROM exhibit_stamps WHERE row_id = $row", ("$row", rowId));
    }

    /// <summary>Takes off the stamps of these documents, or of every document when null; gives how many went.</summary>
    public long Clear(IReadOnlyCollection<long>? rowIds)
    {
        Ready();
        if (rowIds is null) return _project.Execute("DELETE FROM exhibit_stamps");
        long removed = 0;
        using var transaction = _project.Begin();
        foreach (var row in rowIds) removed += _project.Execute("DELETE FROM exhibit_stamps WHERE row_id = $row", ("$row", row));
        transaction.Commit();
        return removed;
    }
}
