using System.Globalization;
using System.Text.Json;
using Studio.Core.Model;

namespace Studio.Core.Storage;

/// <summary>One entry of the change history with how much it changed; <see cref="CanGoBack"/> when what it did is kept.</summary>
public sealed record ChangeStep(long Id, DateTime At, string Action, string? Detail, long Records, long Documents, bool CanGoBack);

/// <summary>Which entries of the change history to list.</summary>
public sealed record ChangeFilter
{
    /// <summary>Words the entry's action or detail holds.</summary>
    public string? Text { get; init; }
    public DateTime? From { get; init; }
    /// <summary>Entries before this moment.</summary>
    public DateTime? To { get; init; }
    /// <summary>Entries that changed this field.</summary>
    public string? FieldName { get; init; }
    /// <summary>Entries that changed this document.</summary>
    public long? DocumentRowId { get; init; }
    /// <summary>Leaves out the entries that changed nothing kept.</summary>
    public bool OnlyChanges { get; init; }
}

/// <summary>One value (or document) an entry changed: in which document, what, from what to what.</summary>
public sealed record ChangeLine(string DocId, string What, string? Before, string? After);

/// <summary>What one entry did: a line a kind of change, and its first changes.</summary>
public sealed record ChangeDetails(IReadOnlyList<string> Summary, IReadOnlyList<ChangeLine> Lines, long TotalLines);

/// <summary>Names the change history gives its entries.</summary>
public static class ChangeJournal
{
    /// <summary>Whether the action brought documents into the workspace (an import of any kind).</summary>
    public static bool IsBringIn(string action) => action.StartsWith("Brought in", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The change journal: every value, parent, DocID, added and removed document that a change writes is kept
/// (change_lines) with what it was before, under the history entry that made it. An entry can be undone on its
/// own when nothing after it touched the same things, and the workspace can go back to before any entry kept;
/// both are entries of their own, which can be undone in turn.
/// </summary>
public sealed partial class Journal
{
    internal const string Added = "Added", Removed = "Removed", Parent = "Parent", DocId = "DocID";

    /// <summary>The first history entry whose changes are kept (entries before it came from before the journal).</summary>
    public long FirstStep => long.TryParse(_project.GetMeta("journal_from"), CultureInfo.InvariantCulture, out var first) ? first : 1;

    /// <summary>History entries, newest first unless asked otherwise, with how much each changed.</summary>
    public IReadOnlyList<ChangeStep> Steps(ChangeFilter? filter = null, int limit = 200, bool newestFirst = true)
    {
        var where = new List<string>();
        var args = new List<(string, object?)> { ("$n", limit) };
        if (filter?.Text is { Length: > 0 } text)
        {
            where.Add("instr(lower(h.action || ' ' || COALESCE(h.detail, '')), lower($t)) > 0");
            args.Add(("$t", text));
        }
        if (filter?.From is { } from)
        {
            where.Add("h.at >= $from");
            args.Add(("$from", Stamp(from)));
        }
        if (filter?.To is { } to)
        {
            where.Add("h.at < $to");
            args.Add(("$to", Stamp(to)));
        }
        if (filter?.FieldName is { Length: > 0 } name)
        {
            where.Add("EXISTS (SELECT 1 FROM change_lines x WHERE x.step = h.id AND x.field_id = $f)");
            args.Add(("$f", _project.Fields.Find(name)?.Id ?? -1));
        }
        if (filter?.DocumentRowId is { } row)
        {
            where.Add("EXISTS (SELECT 1 FROM change_lines x WHERE x.step = h.id AND x.document_id = $d)");
            args.Add(("$d", row));
        }
        var sql = "SELECT h.id, h.at, h.action, h.detail, COUNT(c.id), COUNT(DISTINCT c.document_id) FROM history h "
                  + "LEFT JOIN change_lines c ON c.step = h.id"
                  + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "")
                  + " GROUP BY h.id" + (filter?.OnlyChanges == true ? " HAVING COUNT(c.id) > 0" : "")
                  + (newestFirst ? " ORDER BY h.id DESC" : " ORDER BY h.id") + " LIMIT $n";
        return ReadSteps(sql, args.ToArray());
    }

    /// <summary>One entry of the history.</summary>
    internal ChangeStep Step(long id) =>
        ReadSteps("SELECT h.id, h.at, h.action, h.detail, COUNT(c.id), COUNT(DISTINCT c.document_id) FROM history h "
                  + "LEFT JOIN change_lines c ON c.step = h.id WHERE h.id = $s GROUP BY h.id", ("$s", id)).FirstOrDefault()
        ?? throw new InvalidOperationException("That change isn't in the history any more.");

    /// <summary>What an entry did: a summary of every change, and the first <paramref name="limit"/> changes (to one field when named).</summary>
    public ChangeDetails Details(long stepId, int limit, string? fieldName = null)
    {
        var fields = _project.Fields.All.ToDictionary(f => f.Id);
        var summary = new List<string>();
        foreach (var row in Rows("SELECT field_id, what, COUNT(*), COUNT(DISTINCT document_id) FROM change_lines WHERE step = $s GROUP BY field_id, what ORDER BY MIN(id)", ("$s", stepId)))
        {
            long count = (long)row[2]!, documents = (long)row[3]!;
            summary.Add((row[0] as long?, (string)row[1]!) switch
            {
                ({ } f, _) => $"{Count(count, "value")} of {(fields.TryGetValue(f, out var field) ? field.Name : "a removed field")} changed in {Count(documents, "document")}",
                (_, Added) => $"{Count(count, "document")} added",
                (_, Removed) => $"{Count(count, "document")} removed",
                (_, Parent) => $"{Count(count, "parent")} changed",
                (_, var what) => $"{Count(count, what)} changed",
            });
        }
        var only = fieldName is null ? "" : " AND field_id = $f";
        var fieldId = fieldName is null ? null : (object?)(_project.Fields.Find(fieldName)?.Id ?? -1);
        var total = (long)_project.Scalar("SELECT COUNT(*) FROM change_lines WHERE step = $s" + only, ("$s", stepId), ("$f", fieldId))!;
        var lines = Rows("SELECT doc_id, field_id, what, before, after FROM change_lines WHERE step = $s" + only + " ORDER BY id LIMIT $n",
                ("$s", stepId), ("$f", fieldId), ("$n", limit))
            .Select(r =>
            {
                if (r[1] is long f)
                {
                    var field = fields.GetValueOrDefault(f);
                    string? Shown(object? raw) => raw is null ? null : field is null ? ValueCodec.Text(raw) : ValueCodec.Text(ValueCodec.Decode(field.Type, raw));
                    return new ChangeLine((string)r[0]!, field?.Name ?? "(a removed field)", Shown(r[3]), Shown(r[4]));
                }
                var what = (string)r[2]!;
                return what is Added or Removed
                    ? new ChangeLine((string)r[0]!, "Document " + what.ToLowerInvariant(), null, null)
                    : new ChangeLine((string)r[0]!, what, r[3] as string, r[4] as string);
            }).ToList();
        return new ChangeDetails(summary, lines, total);
    }

    /// <summary>Why the entry can't be undone on its own (a later entry changed the same things), or null when it can.</summary>
    public string? WhyNotAlone(long stepId)
    {
        if (_project.Scalar("SELECT 1 FROM change_lines WHERE step = $s LIMIT 1", ("$s", stepId)) is null)
            return "It didn't change anything that can be put back.";
        var later = _project.Scalar("""
            SELECT b.step FROM change_lines a JOIN change_lines b ON b.document_id = a.document_id AND b.step > a.step
            WHERE a.step = $s AND (a.field_id = b.field_id OR (a.field_id IS NULL AND b.field_id IS NULL)
                OR a.what IN ('Added', 'Removed', 'DocID') OR b.what IN ('Added', 'Removed', 'DocID'))
            ORDER BY b.step LIMIT 1
            """, ("$s", stepId)) as long?;
        return later is { } step ? $"A later change (“{Step(step).Action}”) changed the same values." : null;
    }

    /// <summary>Puts the workspace back to how it was just before the entry: it and every later change are undone.</summary>
    public ChangeStep GoBackTo(long stepId)
    {
        var step = Kept(stepId);
        return Undo(step, ">=", $"Went back to before “{step.Action}”");
    }

    /// <summary>Undoes the entry alone, leaving the later changes as they are.</summary>
    public ChangeStep UndoAlone(long stepId)
    {
        var step = Kept(stepId);
        if (WhyNotAlone(stepId) is { } why) throw new InvalidOperationException(why);
        return Undo(step, "=", $"Undid “{step.Action}”");
    }

    private ChangeStep Kept(long stepId)
    {
        var step = Step(stepId);
        return step.CanGoBack ? step
            : throw new InvalidOperationException(step.Id < FirstStep
                ? "Changes this old aren't kept, so the workspace can't go back past them."
                : "It didn't change anything that can be put back.");
    }

    private ChangeStep Undo(ChangeStep step, string which, string action)
    {
        long done;
        using (var transaction = _project.Begin())
        {
            foreach (var line in Rows($"SELECT document_id, field_id, what, before, after FROM change_lines WHERE step {which} $s ORDER BY id DESC", ("$s", step.Id)))
                Reverse((long)line[0]!, line[1] as long?, (string)line[2]!, line[3], line[4]);
            done = _project.History.Add(action, step.Detail);
            Claim(done);
            _project.Execute($"UPDATE change_steps SET undone_by = $d WHERE undone_by IS NULL AND id {which} $s", ("$d", done), ("$s", step.Id));
            _project.Execute("INSERT OR REPLACE INTO change_steps (id, kind) VALUES ($d, 'undo')", ("$d", done));
            transaction.Commit();
        }
        _project.Fields.Reload();
        return Step(done);
    }

    /// <summary>Puts back what one kept change replaced; the putting back is kept in its turn.</summary>
    private void Reverse(long row, long? fieldId, string what, object? before, object? after)
    {
        var exists = _project.Scalar("SELECT 1 FROM documents WHERE id = $r", ("$r", row)) is not null;
        if (fieldId is { } field) { if (_project.Fields.All.Any(f => f.Id == field)) Store(row, field, before); }
        else if (what == Added) { if (exists) Remove(row); }
        else if (what == Removed) { if (!exists) Restore(row, (string)before!); }
        else if (!exists) return;
        else if (what == Parent) SetParent(row, before as string);
        else if (what == DocId) Rename(row, (string)after!, (string)before!);
    }

    // ----- recording: every write of a document goes through these -----

    /// <summary>Keeps a change with what it replaced; it belongs to the next history entry.</summary>
    internal void Record(long row, string docId, long? fieldId, string what, object? before, object? after) =>
        _project.Execute("INSERT INTO change_lines (document_id, doc_id, field_id, what, before, after) VALUES ($r, $d, $f, $w, $b, $a)",
            ("$r", row), ("$d", docId), ("$f", fieldId), ("$w", what), ("$b", before), ("$a", after));

    /// <summary>Sets one stored value (null clears it); false when the document isn't there or already held it.</summary>
    internal bool Store(long row, long fieldId, object? stored)
    {
        var found = Rows("SELECT d.doc_id, v.value FROM documents d LEFT JOIN document_values v ON v.document_id = d.id AND v.field_id = $f WHERE d.id = $r",
            ("$r", row), ("$f", fieldId));
        if (found.Count == 0 || Equals(found[0][1], stored)) return false;
        if (stored is null)
            _project.Execute("DELETE FROM document_values WHERE document_id = $r AND field_id = $f", ("$r", row), ("$f", fieldId));
        else
            _project.Execute("INSERT INTO document_values (document_id, field_id, value) VALUES ($r, $f, $v) " +
                             "ON CONFLICT(document_id, field_id) DO UPDATE SET value = excluded.value",
                ("$r", row), ("$f", fieldId), ("$v", stored));
        Record(row, (string)found[0][0]!, fieldId, "", found[0][1], stored);
        return true;
    }

    internal void SetParent(long row, string? parent)
    {
        var found = Rows("SELECT doc_id, parent_doc_id FROM documents WHERE id = $r", ("$r", row));
        if (found.Count == 0 || string.Equals(found[0][1] as string, parent, StringComparison.OrdinalIgnoreCase)) return;
        _project.Execute("UPDATE documents SET parent_doc_id = $p WHERE id = $r", ("$p", parent), ("$r", row));
        Record(row, (string)found[0][0]!, null, Parent, found[0][1], parent);
    }

    /// <summary>Gives a document another id; its children follow.</summary>
    internal void Rename(long row, string docId, string newDocId)
    {
        _project.Execute("UPDATE documents SET doc_id = $n WHERE id = $r", ("$n", newDocId), ("$r", row));
        _project.Execute("UPDATE documents SET parent_doc_id = $n WHERE parent_doc_id = $o", ("$n", newDocId), ("$o", docId));
        Record(row, newDocId, null, DocId, docId, newDocId);
    }

    /// <summary>Removes a document with its values, pages, files and folder, keeping all of it to put back.</summary>
    internal void Remove(long row)
    {
        var document = Rows("SELECT doc_id, parent_doc_id, load_order, beg_bates, end_bates, page_count FROM documents WHERE id = $r", ("$r", row))[0];
        var kept = new KeptDocument(document,
            Rows("SELECT field_id, value FROM document_values WHERE document_id = $r", ("$r", row)),
            Rows("SELECT seq, identifier, image_path, volume FROM pages WHERE document_id = $r", ("$r", row)),
            Rows("SELECT seq, kind, path FROM files WHERE document_id = $r", ("$r", row)),
            _project.Scalar("SELECT folder_id FROM document_folders WHERE document_id = $r", ("$r", row)));
        foreach (var table in new[] { "document_values", "pages", "files", "document_folders" })
            _project.Execute($"DELETE FROM {table} WHERE document_id = $r", ("$r", row));
        _project.Execute("DELETE FROM documents WHERE id = $r", ("$r", row));
        Record(row, (string)document[0]!, null, Removed, JsonSerializer.Serialize(kept), null);
    }

    private void Restore(long row, string json)
    {
        var kept = JsonSerializer.Deserialize<KeptDocument>(json) ?? throw new InvalidDataException("A removed document's record is damaged.");
        var d = kept.Document.Select(Raw).ToArray();
        _project.Execute("INSERT INTO documents (id, doc_id, parent_doc_id, load_order, beg_bates, end_bates, page_count) VALUES ($r, $d, $p, $o, $b, $e, $n)",
            ("$r", row), ("$d", d[0]), ("$p", d[1]), ("$o", d[2]), ("$b", d[3]), ("$e", d[4]), ("$n", d[5]));
        foreach (var v in kept.Values.Select(x => x.Select(Raw).ToArray()))
            _project.Execute("INSERT INTO document_values (document_id, field_id, value) VALUES ($r, $f, $v)", ("$r", row), ("$f", v[0]), ("$v", v[1]));
        foreach (var p in kept.Pages.Select(x => x.Select(Raw).ToArray()))
            _project.Execute("INSERT INTO pages (document_id, seq, identifier, image_path, volume) VALUES ($r, $s, $i, $p, $v)",
                ("$r", row), ("$s", p[0]), ("$i", p[1]), ("$p", p[2]), ("$v", p[3]));
        foreach (var f in kept.Files.Select(x => x.Select(Raw).ToArray()))
            _project.Execute("INSERT INTO files (document_id, seq, kind, path) VALUES ($r, $s, $k, $p)", ("$r", row), ("$s", f[0]), ("$k", f[1]), ("$p", f[2]));
        if (Raw(kept.Folder) is { } folder)
            _project.Execute("INSERT INTO document_folders (document_id, folder_id) VALUES ($r, $f)", ("$r", row), ("$f", folder));
        Record(row, (string)d[0]!, null, Added, null, null);
    }

    /// <summary>A removed document as its rows held it.</summary>
    private sealed record KeptDocument(object?[] Document, List<object?[]> Values, List<object?[]> Pages, List<object?[]> Files, object? Folder);

    /// <summary>A value read back from a kept document in the form SQLite stored it.</summary>
    private static object? Raw(object? value) => value is not JsonElement e ? value : e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.TryGetInt64(out var n) ? n : e.GetDouble(),
        JsonValueKind.True => 1L,
        JsonValueKind.False => 0L,
        _ => null,
    };

    /// <summary>The changes kept since the last history entry become that entry's.</summary>
    internal void Claim(long stepId) => _project.Execute("UPDATE change_lines SET step = $s WHERE step IS NULL", ("$s", stepId));

    /// <summary>The outermost group closed: what it changed becomes one history entry under its label.</summary>
    private void CloseGroup(string label)
    {
        var pending = Rows("SELECT COUNT(*), COUNT(DISTINCT document_id) FROM change_lines WHERE step IS NULL")[0];
        if ((long)pending[0]! > 0)
            _project.History.Add(label, $"{Count((long)pending[0]!, "change")} in {Count((long)pending[1]!, "document")}");
    }

    // ----- helpers -----

    private static string Stamp(DateTime at) =>
        (at.Kind == DateTimeKind.Utc ? at : at.ToUniversalTime()).ToString("O", CultureInfo.InvariantCulture);

    private static string Count(long n, string noun) => $"{n:N0} {noun}{(n == 1 ? "" : "s")}";

    private List<object?[]> Rows(string sql, params (string Name, object? Value)[] args)
    {
        using var command = _project.Command(sql, args);
        using var reader = command.ExecuteReader();
        var rows = new List<object?[]>();
        while (reader.Read())
        {
            var row = new object?[reader.FieldCount];
            for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    private List<ChangeStep> ReadSteps(string sql, params (string Name, object? Value)[] args)
    {
        var first = FirstStep;
        return Rows(sql, args).Select(r =>
        {
            long id = (long)r[0]!, records = (long)r[4]!;
            return new ChangeStep(id, DateTime.Parse((string)r[1]!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                (string)r[2]!, r[3] as string, records, (long)r[5]!, id >= first && records > 0);
        }).ToList();
    }
}
