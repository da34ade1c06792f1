using Studio.Core.Model;

namespace Studio.Core.Storage;

/// <summary>The grid's own columns: the document's record, its files, and the ones worked out from the documents.</summary>
public enum BuiltInColumn
{
    /// <summary>No column: the order the documents were loaded in.</summary>
    LoadOrder, RowOrder = LoadOrder,
    DocId, DocumentId = DocId, Control = DocId,
    ParentDocId, BegBates, EndBates, PageCount,
    NativePath, NativeFile = NativePath,
    TextPath,
    /// <summary>Whether the native file is on disk.</summary>
    FileExists,
    /// <summary>Whether the row is checked.</summary>
    Selected,
    HasNative, HasText, HasImages, IsParent, IsAttach, NumAttach, AttachIDs, GroupID, FileExt, Volume,
}

public sealed partial record GridColumn
{
    /// <summary>The built-in column this is (null: a field).</summary>
    public BuiltInColumn? BuiltIn { get; init; }

    /// <summary>The built-in column, named as the grid heads it.</summary>
    public static GridColumn Of(BuiltInColumn column) => new(column switch
    {
        BuiltInColumn.DocId => "DocID", BuiltInColumn.ParentDocId => "ParentDocID", BuiltInColumn.PageCount => "Pages",
        BuiltInColumn.NativePath => "Native", BuiltInColumn.TextPath => "Text", _ => column.ToString(),
    }) { BuiltIn = column };
}

public sealed partial record GridSort
{
    /// <summary>Numbers inside text sort by value ("DOC2" before "DOC10").</summary>
    public bool Natural { get; init; }

    /// <summary>The keys that order rows whose earlier keys are the same.</summary>
    public IReadOnlyList<GridSort> Then { get; init; } = [];

    /// <summary>The field sorted on (null: a built-in column or load order).</summary>
    public string? FieldName
    {
        get => Column is { BuiltIn: null } c ? c.FieldName : null;
        init { if (value is not null) Column = GridColumn.Field(value); }
    }

    /// <summary>The built-in column sorted on: <see cref="BuiltInColumn.LoadOrder"/> without a column, null for a field.</summary>
    public BuiltInColumn? BuiltIn => Column is null ? BuiltInColumn.LoadOrder : Column.BuiltIn;

    /// <summary>This key and the keys after it, each on its own.</summary>
    public IEnumerable<GridSort> Keys() => [this with { Then = [] }, .. Then];

    public static GridSort By(BuiltInColumn column, bool descending = false) =>
        column == BuiltInColumn.LoadOrder ? new(null, descending) : new(GridColumn.Of(column), descending);

    public static GridSort ByField(string name) => new(GridColumn.Field(name));
}

public sealed partial record GridRow
{
    public long PageCount { get; init; }
    public string? NativePath { get; init; }
    public string? TextPath { get; init; }

    /// <summary>The values of <see cref="SystemColumns.All"/>, in that order (empty unless asked for).</summary>
    public object?[] System { get; init; } = [];
}

/// <summary>A column worked out from the documents.</summary>
public sealed record SystemColumn(string Name, BuiltInColumn BuiltIn, FieldType Type, string Meaning);

/// <summary>The columns worked out from the documents, which can be shown, sorted and filtered like fields.</summary>
public static class SystemColumns
{
    public static IReadOnlyList<SystemColumn> All { get; } =
    [
        new("HasNative", BuiltInColumn.HasNative, FieldType.Flag, "Has a native file"),
        new("HasText", BuiltInColumn.HasText, FieldType.Flag, "Has a text file"),
        new("HasImages", BuiltInColumn.HasImages, FieldType.Flag, "Has page images"),
        new("IsParent", BuiltInColumn.IsParent, FieldType.Flag, "Has attachments"),
        new("IsAttach", BuiltInColumn.IsAttach, FieldType.Flag, "Is an attachment"),
        new("NumAttach", BuiltInColumn.NumAttach, FieldType.Integer, "Number of attachments"),
        new("AttachIDs", BuiltInColumn.AttachIDs, FieldType.Text, "DocIDs of the attachments"),
        new("GroupID", BuiltInColumn.GroupID, FieldType.Text, "DocID at the top of the family"),
        new("FileExt", BuiltInColumn.FileExt, FieldType.Text, "The native file's extension"),
        new("Volume", BuiltInColumn.Volume, FieldType.Text, "The volume of the first page"),
    ];

    public static SystemColumn? Find(string name) => All.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static SystemColumn? Find(BuiltInColumn column) => All.FirstOrDefault(c => c.BuiltIn == column);
}

public sealed partial class GridStore
{
    /// <summary>The rows with their page counts, native and text paths, and the worked-out values when asked.</summary>
    public IReadOnlyList<GridRow> Rows(IEnumerable<long> rowIds, bool system)
    {
        var rows = Rows(rowIds);
        var list = System.Text.Json.JsonSerializer.Serialize(rows.Select(r => r.RowId));
        var pages = new Dictionary<long, long>();
        var files = new Dictionary<(long, long), string>();
        using (var command = _project.Command("SELECT id, page_count FROM documents WHERE id IN (SELECT value FROM json_each($ids))", ("$ids", list)))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) pages[reader.GetInt64(0)] = reader.GetInt64(1);
        using (var command = _project.Command("SELECT document_id, kind, path FROM files WHERE kind IN (0, 1) AND document_id IN (SELECT value FROM json_each($ids)) ORDER BY seq", ("$ids", list)))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) files.TryAdd((reader.GetInt64(0), reader.GetInt64(1)), reader.GetString(2));
        var values = system ? SystemValues(list) : null;
        return [.. rows.Select(r => r with
        {
            PageCount = pages.GetValueOrDefault(r.RowId),
            NativePath = files.GetValueOrDefault((r.RowId, (long)FileKind.Native)),
            TextPath = files.GetValueOrDefault((r.RowId, (long)FileKind.Text)),
            System = values?.GetValueOrDefault(r.RowId) ?? [],
        })];
    }

    /// <summary>The row ids that pass the filter, with the rest of their families when asked, in the order asked for.</summary>
    public long[] RowIds(GridSort sort, FilterNode? filter, bool families)
    {
        if (!families || filter is null) return RowIds(sort, filter);
        var wanted = WithFamilies(Match(filter)).ToHashSet();
        return RowIds(sort).Where(wanted.Contains).ToArray();
    }

    /// <summary>The rows ordered by the sort's keys in turn (load order when it has none).</summary>
    private List<long> Order(List<long> rows, GridSort sort)
    {
        if (sort.Column is null && sort.Then.Count == 0) return sort.Descending ? Enumerable.Reverse(rows).ToList() : rows;
        IOrderedEnumerable<long>? ordered = null;
        foreach (var key in sort.Keys())
        {
            if (key.Column is null) continue;
            var values = ColumnValues(key.Column);
            var natural = key.Natural;
            var comparer = Comparer<object?>.Create((a, b) => natural && a is not null && b is not null
                ? NaturalOrder.Instance.Compare(ValueCodec.Text(a), ValueCodec.Text(b)) : CompareValues(a, b));
            Func<long, object?> value = r => values.GetValueOrDefault(r);
            ordered = ordered is null
                ? (key.Descending ? rows.OrderByDescending(value, comparer) : rows.OrderBy(value, comparer))
                : (key.Descending ? ordered.ThenByDescending(value, comparer) : ordered.ThenBy(value, comparer));
        }
        return ordered?.ToList() ?? rows;
    }

    /// <summary>Every row's value in a built-in column other than the document's own four.</summary>
    private Dictionary<long, object?>? BuiltInValues(GridColumn column)
    {
        var builtIn = column.BuiltIn ?? (_project.Fields.Find(column.FieldName) is null
            && Enum.TryParse<BuiltInColumn>(column.FieldName, true, out var named) ? named : null);
        if (builtIn is null or BuiltInColumn.DocId or BuiltInColumn.ParentDocId or BuiltInColumn.BegBates or BuiltInColumn.EndBates) return null;
        if (SystemColumns.Find(builtIn.Value) is { } system)
        {
            var at = SystemColumns.All.ToList().IndexOf(system);
            return SystemValues(null).ToDictionary(v => v.Key, v => v.Value[at]);
        }
        var rows = RowIds(GridSort.LoadOrder).ToDictionary(r => r, _ => (object?)null);
        foreach (var row in Rows(rows.Keys, false))
            rows[row.RowId] = builtIn switch
            {
                BuiltInColumn.PageCount => row.PageCount,
                BuiltInColumn.NativePath => row.NativePath,
                BuiltInColumn.TextPath => row.TextPath,
                BuiltInColumn.FileExists => row.NativePath is { } path && File.Exists(path),
                _ => null,
            };
        return rows;
    }

    /// <summary>The worked-out values of the rows in the JSON list (every row with none), in the order of <see cref="SystemColumns.All"/>.</summary>
    private Dictionary<long, object?[]> SystemValues(string? rowList)
    {
        var values = new Dictionary<long, object?[]>();
        var roots = FamilyRoots();
        var docIds = new Dictionary<long, string>();
        using (var command = _project.Command("SELECT id, doc_id FROM documents"))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) docIds[reader.GetInt64(0)] = reader.GetString(1);
        using (var command = _project.Command("""
            SELECT d.id,
              EXISTS(SELECT 1 FROM files f WHERE f.document_id = d.id AND f.kind = 0),
              EXISTS(SELECT 1 FROM files f WHERE f.document_id = d.id AND f.kind = 1),
              EXISTS(SELECT 1 FROM pages p WHERE p.document_id = d.id AND COALESCE(p.image_path, '') <> ''),
              COALESCE(d.parent_doc_id, '') <> '',
              (SELECT COUNT(*) FROM documents c WHERE c.parent_doc_id = d.doc_id),
              (SELECT group_concat(c.doc_id, '; ') FROM documents c WHERE c.parent_doc_id = d.doc_id),
              (SELECT f.path FROM files f WHERE f.document_id = d.id AND f.kind = 0 ORDER BY f.seq LIMIT 1),
              (SELECT p.volume FROM pages p WHERE p.document_id = d.id ORDER BY p.seq LIMIT 1)
            FROM documents d WHERE $ids IS NULL OR d.id IN (SELECT value FROM json_each($ids))
            """, ("$ids", rowList)))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                long row = reader.GetInt64(0), attachments = reader.GetInt64(5);
                string? Text(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
                var extension = Path.GetExtension(Text(7) ?? "").TrimStart('.');
                values[row] =
                [
                    reader.GetInt64(1) != 0, reader.GetInt64(2) != 0, reader.GetInt64(3) != 0, attachments > 0, reader.GetInt64(4) != 0,
                    attachments, Text(6), docIds.GetValueOrDefault(roots.GetValueOrDefault(row, row)),
                    extension.Length == 0 ? null : extension, Text(8),
                ];
            }
        return values;
    }
}
