/*
 * Reads and counts the project's documents, and changes them through a DocumentWriter. Read builds
 * each document from up to four queries: the document rows, then values, pages and files, which
 * are attached by row id through a dictionary. A writer opens a transaction when it is made and
 * journals each change. It keeps the rows it has touched and counts of what it did. Complete
 * resolves those rows' parents, writes one history entry and commits; disposing first drops the
 * transaction and reloads the field list.
 */
using Microsoft.Data.Sqlite;
using Studio.Core.Model;

namespace Studio.Core.Storage;

/// <summary>The project's documents: read them, count them, and change them through a <see cref="DocumentWriter"/>.</summary>
public sealed partial class DocumentStore
{
    private readonly Project _project;

    internal DocumentStore(Project project) => _project = project;

    internal Project Project => _project;

    public long Count => (long)_project.Scalar("SELECT COUNT(*) FROM documents")!;

    public long PageCount => (long)_project.Scalar("SELECT COUNT(*) FROM pages")!;

    /// <summary>How many files of that kind the documents link.</summary>
    public long FileCount(FileKind kind) => (long)_project.Scalar("SELECT COUNT(*) FROM files WHERE kind = $k", ("$k", (int)kind))!;

    /// <summary>Documents whose parent isn't in the project.</summary>
    public int OrphanCount => (int)(long)_project.Scalar("""
        SELECT COUNT(*) FROM documents c
        WHERE c.parent_doc_id IS NOT NULL AND c.parent_doc_id <> ''
          AND NOT EXISTS (SELECT 1 FROM documents p WHERE p.doc_id = c.parent_doc_id)
        """)!;

    public bool Contains(string docId) =>
        _project.Scalar("SELECT 1 FROM documents WHERE doc_id = $d", ("$d", docId)) is not null;

    /// <summary>Every document id, in load order.</summary>
    public IReadOnlyList<string> DocIds()
    {
        // The row id breaks ties between equal load orders.
        using var command = _project.Command("SELECT doc_id FROM documents ORDER BY load_order, id");
        using var reader = command.ExecuteReader();
        var ids = new List<string>();
        while (reader.Read()) ids.Add(reader.GetString(0));
        return ids;
    }

    /// <summary>The highest row id so far (0 for none): rows above it were added later.</summary>
    public long LastRowId() => (long)_project.Scalar("SELECT COALESCE(MAX(id), 0) FROM documents")!;

    /// <summary>Every document in load order, with its values and the parts asked for.</summary>
    public IReadOnlyList<Document> All(DocumentParts parts = DocumentParts.All) => Read(null, parts);

    /// <summary>One document with all its parts, or null.</summary>
    public Document? Find(string docId) => Read(docId, DocumentParts.All).FirstOrDefault();

    /// <summary>Starts a change; it's kept (and written to the history as <paramref name="description"/>) when completed.</summary>
    public DocumentWriter BeginWrite(string description) => new(_project, description);

    /// <summary>
    /// A null docId reads every document; otherwise only that one. Only the pages and files bits of
    /// parts are checked, and values are always read.
    /// </summary>
    private List<Document> Read(string? docId, DocumentParts parts)
    {
        // The filter is applied twice: as a WHERE on the documents query, and as a join that
        // limits the values, pages and files queries to that document. All of them share the same
        // args.
        var where = docId is null ? "" : " WHERE d.doc_id = $d";
        var only = docId is null ? " " : " JOIN documents d ON d.id = x.document_id AND d.doc_id = $d ";
        var args = docId is null ? [] : new[] { ("$d", (object?)docId) };

        var documents = new List<Document>();
        // Maps row id to document, so rows from the later queries are attached to their document
        // and rows for unread documents are skipped.
        var byRow = new Dictionary<long, Document>();
        using (var command = _project.Command("SELECT d.id, d.doc_id, d.parent_doc_id, d.load_order, d.beg_bates, d.end_bates FROM documents d"
                                              + where + " ORDER BY d.load_order, d.id", args))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                var document = new Document(reader.GetString(1))
                {
                    RowId = reader.GetInt64(0),
                    ParentDocId = reader.IsDBNull(2) ? null : reader.GetString(2),
                    LoadOrder = reader.GetInt64(3),
                    StoredBeg = reader.IsDBNull(4) ? null : reader.GetString(4),
                    StoredEnd = reader.IsDBNull(5) ? null : reader.GetString(5),
                };
                documents.Add(document);
                byRow[document.RowId] = document;
            }
        // An unknown docId returns here without the other queries, so Find returns null.
        if (documents.Count == 0) return documents;

        // Values are keyed by field name. A stored value whose field id is not in the field list
        // is dropped.
        var fields = _project.Fields.All.ToDictionary(f => f.Id);
        using (var command = _project.Command("SELECT x.document_id, x.field_id, x.value FROM document_values x" + only, args))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                if (byRow.TryGetValue(reader.GetInt64(0), out var document) && fields.TryGetValue(reader.GetInt64(1), out var field))
                    document.Values[field.Name] = ValueCodec.Decode(field.Type, reader.GetValue(2));

        // Pages, FilesAndTags, Statuses and All carry this bit; None and its aliases read no
        // pages.
        if ((parts & DocumentParts.Pages) != 0)
        {
            // Ordering by seq gives the pages in the order WritePages numbered them.
            using var command = _project.Command("SELECT x.document_id, x.identifier, x.image_path, x.volume FROM pages x" + only + "ORDER BY x.document_id, x.seq", args);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                if (byRow.TryGetValue(reader.GetInt64(0), out var document))
                    document.Pages.Add(new Page
                    {
                        Identifier = reader.GetString(1),
                        ImagePath = reader.IsDBNull(2) ? null : reader.GetString(2),
                        Volume = reader.IsDBNull(3) ? null : reader.GetString(3),
                    });
        }

        if ((parts & DocumentParts.Files) != 0)
        {
            using var command = _project.Command("SELECT x.document_id, x.kind, x.path FROM files x" + only + "ORDER BY x.document_id, x.seq", args);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                if (byRow.TryGetValue(reader.GetInt64(0), out var document))
                    document.Files.Add(new LinkedFile((FileKind)reader.GetInt32(1), reader.GetString(2)));
        }
        return documents;
    }
}

/// <summary>Summary of a completed write.</summary>
public sealed record WriteSummary(long Added, long Updated, long Removed, long PagesWritten, long UnresolvedParents);

/// <summary>
/// One change to the documents, made in a transaction: nothing is kept until <see cref="Complete"/>,
/// and disposing the writer before that drops it all.
/// </summary>
public sealed class DocumentWriter : IDisposable
{
    private readonly Project _project;
    private readonly string _description;
    private readonly Project.Transaction _transaction;
    /// <summary>
    /// Rows added or changed in this write; Complete checks only these rows' parents.
    /// </summary>
    private readonly HashSet<long> _touched = [];
    private long _added, _updated, _removed, _pages;
    /// <summary>
    /// Set by Complete or Dispose, so Complete throws a second time and Dispose after Complete does
    /// nothing.
    /// </summary>
    private bool _done;

    internal DocumentWriter(Project project, string description)
    {
        _project = project;
        _description = description;
        // Begun here, so everything from BeginWrite to Complete shares one transaction.
        _transaction = project.Begin();
    }

    /// <summary>Whether the project (as this write leaves it so far) has the document.</summary>
    public bool Contains(string docId) => RowOf(docId) is not null;

    /// <summary>Adds a new document with its values, pages and files.</summary>
    public void Add(Document document)
    {
        if (string.IsNullOrWhiteSpace(document.DocId)) throw new ArgumentException("A document needs an id.");
        if (Contains(document.DocId)) throw new InvalidOperationException($"There's already a document “{document.DocId}”.");
        // The row is inserted with load order 0, and the next line sets it to the new row id, so a
        // new document sorts after existing ones. For example, row 57 gets load order 57. An empty
        // parent is stored as null.
        _project.Execute("INSERT INTO documents (doc_id, parent_doc_id, load_order) VALUES ($d, $p, 0)",
            ("$d", document.DocId), ("$p", string.IsNullOrEmpty(document.ParentDocId) ? null : document.ParentDocId));
        long row = _project.Connection.LastInsertRowId();
        _project.Execute("UPDATE documents SET load_order = id WHERE id = $r", ("$r", row));
        document.RowId = row;
        document.LoadOrder = row;
        _project.Journal.Record(row, document.DocId, null, Journal.Added, null, null);
        WriteValues(row, document.Values);
        WritePages(row, document.Pages);
        WriteFiles(row, document.Files);
        // An added row goes straight into _touched, so a later Touch on it does not also count it
        // as updated.
        _touched.Add(row);
        _added++;
    }

    /// <summary>Sets the given fields' values (an empty or null value clears one); false when there's no such document.</summary>
    public bool SetValues(string docId, IDictionary<string, object?> values)
    {
        // Returns false on an unknown id, where SetParent and the replace methods throw through
        // Need.
        if (RowOf(docId) is not { } row) return false;
        WriteValues(row, values);
        Touch(row);
        return true;
    }

    public void SetParent(string docId, string? parentDocId)
    {
        var row = Need(docId);
        _project.Journal.SetParent(row, string.IsNullOrEmpty(parentDocId) ? null : parentDocId);
        Touch(row);
    }

    /// <summary>Replaces the document's pages with these.</summary>
    public void ReplacePages(string docId, IEnumerable<Page> pages)
    {
        var row = Need(docId);
        _project.Execute("DELETE FROM pages WHERE document_id = $r", ("$r", row));
        // WritePages also rewrites page_count and the first and last page identifiers, so they
        // follow the new pages.
        WritePages(row, pages.ToList());
        Touch(row);
    }

    /// <summary>Replaces the document's files of one kind with these paths.</summary>
    public void ReplaceFiles(string docId, FileKind kind, IEnumerable<string> paths)
    {
        var row = Need(docId);
        // Files of other kinds are kept, the new paths are appended, and blank paths are dropped.
        // All rows are deleted and rewritten, which renumbers seq from 0. For example, native a,
        // text b, native c with native replaced by [d] becomes text b, native d.
        var kept = ReadFiles(row).Where(f => f.Kind != kind).ToList();
        kept.AddRange(paths.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => new LinkedFile(kind, p)));
        _project.Execute("DELETE FROM files WHERE document_id = $r", ("$r", row));
        WriteFiles(row, kept);
        Touch(row);
    }

    public void Remove(string docId)
    {
        // An unknown id is ignored. The row leaves _touched, so Complete does not look up its
        // parent. A document added and removed in one write counts in both _added and _removed.
        if (RowOf(docId) is not { } row) return;
        _project.Journal.Remove(row);
        _touched.Remove(row);
        _removed++;
    }

    /// <summary>Gives a document another id; its children follow. The new id must be free.</summary>
    public void Rename(string docId, string newDocId)
    {
        var row = Need(docId);
        if (string.IsNullOrWhiteSpace(newDocId)) throw new ArgumentException("A document needs an id.");
        // Renaming to the document's own id is allowed.
        if (RowOf(newDocId) is { } other && other != row)
            throw new InvalidOperationException($"There's already a document “{newDocId}”.");
        _project.Journal.Rename(row, docId, newDocId);
        Touch(row);
    }

    /// <summary>
    /// Keeps the change. A parent named by its first page (BegBates) rather than its id is pointed at
    /// that document; parents that name no document are counted as unresolved.
    /// </summary>
    public WriteSummary Complete()
    {
        if (_done) throw new InvalidOperationException("This write is already finished.");
        long unresolved = 0;
        foreach (var row in _touched)
        {
            // A document with no parent, or with a parent id that exists, needs nothing. Otherwise
            // the parent text is matched against documents' first page (beg_bates), taking the
            // lowest row id. For example, a parent "P0001" that is the first page of document
            // "D12" becomes "D12".
            if (_project.Scalar("SELECT parent_doc_id FROM documents WHERE id = $r", ("$r", row)) is not string parent || parent.Length == 0)
                continue;
            if (_project.Scalar("SELECT 1 FROM documents WHERE doc_id = $p", ("$p", parent)) is not null) continue;
            if (_project.Scalar("SELECT doc_id FROM documents WHERE beg_bates = $p ORDER BY id LIMIT 1", ("$p", parent)) is string owner)
                _project.Journal.SetParent(row, owner);
            else
                unresolved++;
        }
        // A write that changed no documents leaves no history entry; pages written are not part of
        // this test.
        if (_added + _updated + _removed > 0) _project.History.Add(_description, Describe());
        _transaction.Commit();
        _done = true;
        return new WriteSummary(_added, _updated, _removed, _pages, unresolved);
    }

    /// <summary>
    /// Before Complete, this drops the transaction. It then reloads the field list, since
    /// WriteValues may have added fields inside that transaction.
    /// </summary>
    public void Dispose()
    {
        if (_done) return;
        _done = true;
        _transaction.Dispose();
        _project.Fields.Reload();
    }

    /// <summary>
    /// Joins the non-zero counts with group separators from the current culture. For example, 1234
    /// added and 2 removed gives "1,234 added, 2 removed".
    /// </summary>
    private string Describe()
    {
        var parts = new List<string>();
        if (_added > 0) parts.Add($"{_added:N0} added");
        if (_updated > 0) parts.Add($"{_updated:N0} changed");
        if (_removed > 0) parts.Add($"{_removed:N0} removed");
        return string.Join(", ", parts);
    }

    private void Touch(long row)
    {
        // HashSet.Add returns false for a row already touched, so each row counts as updated at
        // most once per write.
        if (_touched.Add(row)) _updated++;
    }

    /// <summary>
    /// Runs on the writer's connection, so it sees rows inserted earlier in this write. It is null
    /// when no row matches.
    /// </summary>
    private long? RowOf(string docId) => _project.Scalar("SELECT id FROM documents WHERE doc_id = $d", ("$d", docId)) as long?;

    private long Need(string docId) =>
        RowOf(docId) ?? throw new InvalidOperationException($"There's no document “{docId}” in this project.");

    private void WriteValues(long row, IEnumerable<KeyValuePair<string, object?>> values)
    {
        // Reserved names are skipped. A name with no field creates one whose type comes from
        // TypeOf of this value.
        foreach (var (name, value) in values)
        {
            if (FieldStore.ReservedNames.Contains(name)) continue;
            StoreValue(_project, row, _project.Fields.Find(name) ?? _project.Fields.Add(name, TypeOf(value)), value);
        }
    }

    /// <summary>
    /// Keeps one value of one document in its field's form; an empty value clears it. The change goes in the
    /// journal; false when the document already held that value.
    /// </summary>
    internal static bool StoreValue(Project project, long row, Field field, object? value) =>
        project.Journal.Store(row, field.Id, ValueCodec.Encode(field.Type, value));

    /// <summary>The type a field gets when a value arrives for a field the project doesn't have yet.</summary>
    internal static FieldType TypeOf(object? value) => value switch
    {
        bool => FieldType.YesNo,
        long or int => FieldType.Integer,
        decimal or double => FieldType.Decimal,
        DateOnly => FieldType.Date,
        DateTime => FieldType.DateTime,
        TimeOnly => FieldType.Time,
        string s when s.Contains('\n') || s.Length > 255 => FieldType.Memo,
        string => FieldType.Text,
        System.Collections.IEnumerable => FieldType.MultiValue,
        _ => FieldType.Text
    };

    private void WritePages(long row, IReadOnlyList<Page> pages)
    {
        // The command and its parameters are made once and reused for every page. seq is the
        // page's index, and a null identifier is stored as an empty string.
        using (var insert = _project.Command("INSERT INTO pages (document_id, seq, identifier, image_path, volume) VALUES ($r, $s, $i, $p, $v)"))
        {
            var s = insert.Parameters.Add("$s", SqliteType.Integer);
            var i = insert.Parameters.Add("$i", SqliteType.Text);
            var p = insert.Parameters.Add("$p", SqliteType.Text);
            var v = insert.Parameters.Add("$v", SqliteType.Text);
            insert.Parameters.AddWithValue("$r", row);
            for (int n = 0; n < pages.Count; n++)
            {
                s.Value = n;
                i.Value = pages[n].Identifier ?? "";
                p.Value = (object?)pages[n].ImagePath ?? DBNull.Value;
                v.Value = (object?)pages[n].Volume ?? DBNull.Value;
                insert.ExecuteNonQuery();
            }
        }
        // page_count, beg_bates and end_bates come from the list's first and last page, and are
        // null when there are no pages.
        _project.Execute("UPDATE documents SET page_count = $n, beg_bates = $b, end_bates = $e WHERE id = $r",
            ("$n", pages.Count), ("$b", pages.Count > 0 ? pages[0].Identifier : null),
            ("$e", pages.Count > 0 ? pages[^1].Identifier : null), ("$r", row));
        // Counts every page written in this write, including replacements.
        _pages += pages.Count;
    }

    private void WriteFiles(long row, IReadOnlyList<LinkedFile> files)
    {
        // seq is each file's index in the list, which ReadFiles and Read sort by.
        for (int n = 0; n < files.Count; n++)
            _project.Execute("INSERT INTO files (document_id, seq, kind, path) VALUES ($r, $s, $k, $p)",
                ("$r", row), ("$s", n), ("$k", (int)files[n].Kind), ("$p", files[n].Path));
    }

    private List<LinkedFile> ReadFiles(long row)
    {
        using var command = _project.Command("SELECT kind, path FROM files WHERE document_id = $r ORDER BY seq", ("$r", row));
        using var reader = command.ExecuteReader();
        var files = new List<LinkedFile>();
        while (reader.Read()) files.Add(new LinkedFile((FileKind)reader.GetInt32(0), reader.GetString(1)));
        return files;
    }
}
