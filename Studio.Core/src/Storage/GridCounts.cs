namespace Studio.Core.Storage;

/// <summary>The values of the grouped-by columns one group of documents shares, and how many documents it holds.</summary>
public sealed record GroupCount(IReadOnlyList<object?> Values, long Count);

public sealed partial class GridStore
{
    /// <summary>How many documents pass the filter (every document without one), with their families when asked.</summary>
    public long Count(FilterNode? filter = null, bool families = false)
    {
        if (filter is null) return (long)_project.Scalar("SELECT COUNT(*) FROM documents")!;
        var rows = Match(filter);
        return families ? WithFamilies(rows).Count : rows.Count;
    }

    /// <summary>Every document's row, in load order.</summary>
    public IEnumerable<long> EnumerateActive() => RowIds(GridSort.LoadOrder);

    /// <summary>The rows with every document of their families (the rows under the same top parent).</summary>
    public IReadOnlyCollection<long> WithFamilies(IReadOnlyCollection<long> rows)
    {
        var roots = FamilyRoots();
        var wanted = rows.Where(roots.ContainsKey).Select(r => roots[r]).ToHashSet();
        var all = new HashSet<long>(rows);
        foreach (var (row, root) in roots)
            if (wanted.Contains(root)) all.Add(row);
        return all;
    }

    /// <summary>Whether any document has Bates numbers, a parent, a native and a text file.</summary>
    public (bool Bates, bool Parent, bool Native, bool Text) BuiltInsInUse()
    {
        bool Any(string sql, params (string, object?)[] args) => _project.Scalar(sql, args) is not null;
        return (Any("SELECT 1 FROM documents WHERE COALESCE(beg_bates, '') <> '' OR COALESCE(end_bates, '') <> '' LIMIT 1"),
            Any("SELECT 1 FROM documents WHERE COALESCE(parent_doc_id, '') <> '' LIMIT 1"),
            Any("SELECT 1 FROM files WHERE kind = $k LIMIT 1", ("$k", (int)Model.FileKind.Native)),
            Any("SELECT 1 FROM files WHERE kind = $k LIMIT 1", ("$k", (int)Model.FileKind.Text)));
    }

    /// <summary>How many documents hold a value in each field, by field name.</summary>
    public IReadOnlyDictionary<string, long> FilledCounts()
    {
        var counts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var names = _project.Fields.All.ToDictionary(f => f.Id, f => f.Name);
        using var command = _project.Command("SELECT field_id, COUNT(*) FROM document_values WHERE value IS NOT NULL AND value <> '' GROUP BY field_id");
        using var reader = command.ExecuteReader();
        while (reader.Read())
            if (names.TryGetValue(reader.GetInt64(0), out var name)) counts[name] = reader.GetInt64(1);
        return counts;
    }

    /// <summary>
    /// The documents that pass the filter (with their families when asked), grouped by their values in the
    /// columns, one group for each combination of values held.
    /// </summary>
    public IReadOnlyList<GroupCount> Groups(IReadOnlyList<GridColumn> columns, FilterNode? filter, bool families)
    {
        IReadOnlyCollection<long> rows = filter is null ? RowIds(GridSort.LoadOrder) : Match(filter);
        if (families && filter is not null) rows = WithFamilies(rows);
        var values = columns.Select(ColumnValues).ToList();
        var groups = new Dictionary<string, (object?[] Values, long Count)>();
        foreach (var row in rows)
        {
            var held = values.Select(v => v.GetValueOrDefault(row)).ToArray();
            var key = string.Join("\u0001", held.Select(v => v is null ? "\u0002" : ValueCodec.Text(v).ToUpperInvariant()));
            groups[key] = groups.TryGetValue(key, out var g) ? (g.Values, g.Count + 1) : (held, 1);
        }
        return [.. groups.Values.Select(g => new GroupCount(g.Values, g.Count))];
    }
}
