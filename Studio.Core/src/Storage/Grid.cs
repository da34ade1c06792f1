using Studio.Core.Model;

namespace Studio.Core.Storage;

/// <summary>A column of the document grid: a field, or one of the document's own columns (DocId, BegBates ...).</summary>
public sealed partial record GridColumn(string FieldName)
{
    public static GridColumn Field(string name) => new(name);
}

/// <summary>The order grid rows come in: load order, or by a column.</summary>
public sealed partial record GridSort(GridColumn? Column = null, bool Descending = false)
{
    public static GridSort LoadOrder { get; } = new();
}

/// <summary>How a condition compares a column's value with its own (text compares ignore case).</summary>
public enum FilterOp
{
    Equals, NotEquals, Contains, NotContains, StartsWith, NotStartsWith, EndsWith,
    /// <summary>A pattern with * (or %) for any run of characters and ? (or _) for one.</summary>
    Like,
    Regex,
    GreaterThan, GreaterOrEqual, LessThan, LessOrEqual,
    /// <summary>From Value to Value2, both included.</summary>
    Between,
    Before, After,
    IsBlank, IsNotBlank,
    /// <summary>Equal to any of <see cref="FilterCondition.Values"/>.</summary>
    OneOf,
}

/// <summary>A filter over the grid's rows.</summary>
[System.Text.Json.Serialization.JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(FilterGroup), "group")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(FilterCondition), "condition")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(RowSetFilter), "rows")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(FolderFilter), "folder")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(SavedSearchFilter), "search")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(TextSearchFilter), "text")]
public abstract record FilterNode
{
    /// <summary>The filter in words.</summary>
    public abstract string Describe();
}

/// <summary>Rows that pass every item (or, with <see cref="Any"/>, any item); with <see cref="Not"/>, the rows that don't.</summary>
public sealed record FilterGroup(IReadOnlyList<FilterNode> Items, bool Any = false, bool Not = false) : FilterNode
{
    public override string Describe() => (Not ? "not " : "") + (Items.Count == 0 ? "every document"
        : string.Join(Any ? " or " : " and ", Items.Select(i => i is FilterGroup { Items.Count: > 1 } ? "(" + i.Describe() + ")" : i.Describe())));
}

/// <summary>Rows whose value in the column passes the comparison (a multiple choice passes when any of its values does,
/// and a "not" comparison when none does).</summary>
public sealed record FilterCondition(GridColumn? Column, FilterOp Op, string? Value = null, string? Value2 = null) : FilterNode
{
    public IReadOnlyList<string>? Values { get; init; }

    public override string Describe()
    {
        string Q(string? s) => "“" + s + "”";
        var what = Op switch
        {
            FilterOp.Equals => "is " + Q(Value),
            FilterOp.NotEquals => "isn't " + Q(Value),
            FilterOp.Contains => "contains " + Q(Value),
            FilterOp.NotContains => "doesn't contain " + Q(Value),
            FilterOp.StartsWith => "starts with " + Q(Value),
            FilterOp.NotStartsWith => "doesn't start with " + Q(Value),
            FilterOp.EndsWith => "ends with " + Q(Value),
            FilterOp.Like => "is like " + Q(Value),
            FilterOp.Regex => "matches " + Q(Value),
            FilterOp.GreaterThan => "is more than " + Q(Value),
            FilterOp.GreaterOrEqual => "is at least " + Q(Value),
            FilterOp.LessThan => "is less than " + Q(Value),
            FilterOp.LessOrEqual => "is at most " + Q(Value),
            FilterOp.Between => "is between " + Q(Value) + " and " + Q(Value2),
            FilterOp.Before => "is before " + Q(Value),
            FilterOp.After => "is after " + Q(Value),
            FilterOp.IsBlank => "is blank",
            FilterOp.IsNotBlank => "isn't blank",
            FilterOp.OneOf => "is one of " + string.Join(", ", (Values ?? []).Select(Q)),
            _ => Op.ToString(),
        };
        return (Column?.FieldName ?? "(no column)") + " " + what;
    }
}

/// <summary>A fixed set of rows.</summary>
public sealed record RowSetFilter(IReadOnlyCollection<long> Rows, string Description) : FilterNode
{
    public override string Describe() => Description;
}

/// <summary>The rows in a folder and the folders under it.</summary>
public sealed record FolderFilter(long FolderId, string? Path = null) : FilterNode
{
    public override string Describe() => $"in the folder “{Path ?? FolderId.ToString(System.Globalization.CultureInfo.InvariantCulture)}”";
}

/// <summary>A grid row: the document's own columns and its values in the order of <see cref="FieldStore.All"/>.</summary>
public sealed partial record GridRow(long RowId, string DocId, string? ParentDocId, string? BegBates, string? EndBates, object?[] Values);

/// <summary>One value of a column and how many documents hold it (null: how many hold none).</summary>
public sealed record TallyItem(object? Value, long Count);

/// <summary>The documents as a grid of rows and columns: row ids in order, rows, and column tallies.</summary>
public sealed partial class GridStore
{
    private readonly Project _project;

    internal GridStore(Project project) => _project = project;

    /// <summary>The row ids that pass the filter, in the order asked for.</summary>
    public long[] RowIds(GridSort sort, FilterNode? filter = null)
    {
        var rows = new List<long>();
        using (var command = _project.Command("SELECT id FROM documents ORDER BY load_order, id"))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) rows.Add(reader.GetInt64(0));
        if (filter is not null)
        {
            var passing = Match(filter);
            rows = rows.Where(passing.Contains).ToList();
        }
        return Order(rows, sort).ToArray();
    }

    /// <summary>The rows for these ids, in the order given (ids not in the project are left out).</summary>
    public IReadOnlyList<GridRow> Rows(IEnumerable<long> rowIds)
    {
        var ids = rowIds.ToList();
        var fields = _project.Fields.All;
        var index = fields.Select((f, i) => (f.Id, i)).ToDictionary(x => x.Id, x => x.i);
        var rows = new Dictionary<long, GridRow>();
        foreach (var chunk in ids.Distinct().Chunk(500))
        {
            var list = System.Text.Json.JsonSerializer.Serialize(chunk);
            using (var command = _project.Command("SELECT id, doc_id, parent_doc_id, beg_bates, end_bates FROM documents WHERE id IN (SELECT value FROM json_each($ids))", ("$ids", list)))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    rows[reader.GetInt64(0)] = new GridRow(reader.GetInt64(0), reader.GetString(1),
                        reader.IsDBNull(2) ? null : reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3),
                        reader.IsDBNull(4) ? null : reader.GetString(4), new object?[fields.Count]);
            using (var command = _project.Command("SELECT document_id, field_id, value FROM document_values WHERE document_id IN (SELECT value FROM json_each($ids))", ("$ids", list)))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    if (rows.TryGetValue(reader.GetInt64(0), out var row) && index.TryGetValue(reader.GetInt64(1), out var i))
                        row.Values[i] = ValueCodec.Decode(fields[i].Type, reader.GetValue(2));
        }
        return ids.Where(rows.ContainsKey).Select(id => rows[id]).ToList();
    }

    /// <summary>Each value the column holds with how many documents hold it, most first.</summary>
    public IReadOnlyList<TallyItem> Tally(GridColumn column)
    {
        var values = ColumnValues(column);
        var total = (long)_project.Scalar("SELECT COUNT(*) FROM documents")!;
        var counts = new Dictionary<string, (object Value, long Count)>();
        foreach (var value in values.Values)
        {
            if (value is null) continue;
            var key = value is string[] many ? "\u0001" + string.Join('\u0002', many) : value.GetType().Name + ":" + ValueCodec.Text(value);
            counts[key] = counts.TryGetValue(key, out var c) ? (c.Value, c.Count + 1) : (value, 1);
        }
        var items = counts.Values.OrderByDescending(c => c.Count).Select(c => new TallyItem(c.Value, c.Count)).ToList();
        long blank = total - values.Values.Count(v => v is not null);
        if (blank > 0) items.Add(new TallyItem(null, blank));
        return items;
    }

    /// <summary>Each row's family root: the row at the top of its chain of parents.</summary>
    public IReadOnlyDictionary<long, long> FamilyRoots()
    {
        var rowOf = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var parentOf = new Dictionary<long, string?>();
        using (var command = _project.Command("SELECT id, doc_id, parent_doc_id FROM documents"))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                rowOf[reader.GetString(1)] = reader.GetInt64(0);
                parentOf[reader.GetInt64(0)] = reader.IsDBNull(2) ? null : reader.GetString(2);
            }
        var roots = new Dictionary<long, long>();
        foreach (var row in parentOf.Keys)
        {
            long at = row;
            var seen = new HashSet<long> { at };
            while (parentOf[at] is { } parent && rowOf.TryGetValue(parent, out var up) && seen.Add(up)) at = up;
            roots[row] = at;
        }
        return roots;
    }

    /// <summary>The rows a filter lets through.</summary>
    internal HashSet<long> Match(FilterNode filter)
    {
        switch (filter)
        {
            case RowSetFilter set:
                return [.. set.Rows];
            case FolderFilter folder:
                return _project.Folders.RowsUnder(folder.FolderId);
            case SavedSearchFilter search:
                return _project.SavedSearches.Rows(search);
            case FilterGroup group:
                HashSet<long>? result = null;
                foreach (var item in group.Items)
                {
                    var rows = Match(item);
                    if (result is null) result = rows;
                    else if (group.Any) result.UnionWith(rows);
                    else result.IntersectWith(rows);
                }
                result ??= [.. RowIds(GridSort.LoadOrder)];
                return group.Not ? RowIds(GridSort.LoadOrder).Where(r => !result.Contains(r)).ToHashSet() : result;
            case TextSearchFilter text:
                return [.. (SavedSearchStore.WordSearch ?? throw new InvalidOperationException("A text search needs the search index."))(_project, text.Words)];
            case InlineSearch inline:
                return [.. _project.SavedSearches.Run(inline.Search)];
            case FilterCondition condition:
                var passing = new HashSet<long>();
                if (condition.Column is null) return passing;
                var test = Test(condition);
                foreach (var (row, value) in ColumnValues(condition.Column))
                    if (test(value)) passing.Add(row);
                return passing;
            default:
                throw new NotSupportedException($"A {filter.GetType().Name} can't be used here.");
        }
    }

    /// <summary>Every row's value in the column (null where it has none).</summary>
    private Dictionary<long, object?> ColumnValues(GridColumn column)
    {
        if (BuiltInValues(column) is { } builtIn) return builtIn;
        var values = new Dictionary<long, object?>();
        string? own = column.FieldName.ToLowerInvariant() switch
        {
            "docid" => "doc_id", "parentdocid" => "parent_doc_id", "begbates" => "beg_bates", "endbates" => "end_bates", _ => null
        };
        var field = own is null ? _project.Fields.Get(column.FieldName) : null;
        using (var command = _project.Command("SELECT id FROM documents"))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) values[reader.GetInt64(0)] = null;
        using (var command = own is not null
                   ? _project.Command($"SELECT id, {own} FROM documents")
                   : _project.Command("SELECT document_id, value FROM document_values WHERE field_id = $f", ("$f", field!.Id)))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                values[reader.GetInt64(0)] = field is null ? (reader.IsDBNull(1) ? null : reader.GetString(1)) : ValueCodec.Decode(field.Type, reader.GetValue(1));
        return values;
    }

    /// <summary>The condition as a test of one value.</summary>
    private static Func<object?, bool> Test(FilterCondition c)
    {
        var wanted = c.Value?.Trim() ?? "";
        Func<string, bool> text = c.Op switch
        {
            FilterOp.Equals or FilterOp.NotEquals => t => t.Trim().Equals(wanted, StringComparison.OrdinalIgnoreCase),
            FilterOp.Contains or FilterOp.NotContains => t => t.Contains(wanted, StringComparison.OrdinalIgnoreCase),
            FilterOp.StartsWith or FilterOp.NotStartsWith => t => t.StartsWith(wanted, StringComparison.OrdinalIgnoreCase),
            FilterOp.EndsWith => t => t.EndsWith(wanted, StringComparison.OrdinalIgnoreCase),
            FilterOp.Like => Pattern("^" + System.Text.RegularExpressions.Regex.Escape(wanted).Replace("%", ".*").Replace("_", ".").Replace(@"\*", ".*").Replace(@"\?", ".") + "$"),
            FilterOp.Regex => Pattern(c.Value ?? ""),
            FilterOp.OneOf => t => c.Values?.Any(v => t.Trim().Equals(v.Trim(), StringComparison.OrdinalIgnoreCase)) == true,
            _ => _ => false,
        };
        return c.Op switch
        {
            FilterOp.IsBlank => v => Texts(v).All(t => t.Trim().Length == 0),
            FilterOp.IsNotBlank => v => Texts(v).Any(t => t.Trim().Length > 0),
            FilterOp.NotEquals or FilterOp.NotContains or FilterOp.NotStartsWith => v => !Texts(v).Any(text),
            FilterOp.GreaterThan or FilterOp.After => v => Order(v, c.Value) is > 0,
            FilterOp.GreaterOrEqual => v => Order(v, c.Value) is >= 0,
            FilterOp.LessThan or FilterOp.Before => v => Order(v, c.Value) is < 0,
            FilterOp.LessOrEqual => v => Order(v, c.Value) is <= 0,
            FilterOp.Between => v => Order(v, c.Value) is >= 0 && Order(v, c.Value2) is <= 0,
            _ => v => v is not null && Texts(v).Any(text),
        };
    }

    private static Func<string, bool> Pattern(string pattern)
    {
        var regex = new System.Text.RegularExpressions.Regex(pattern,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline, TimeSpan.FromSeconds(2));
        return regex.IsMatch;
    }

    private static IEnumerable<string> Texts(object? value) => value switch
    {
        null => [""],
        string[] many => many.Length == 0 ? [""] : many,
        _ => [ValueCodec.Text(value)],
    };

    /// <summary>
    /// How a value stands against the text of a bound: as numbers, dates or times when it is one and the text
    /// reads as one, else as text in natural order; null when there's no value or no bound.
    /// </summary>
    private static int? Order(object? value, string? bound)
    {
        if (value is null || string.IsNullOrWhiteSpace(bound)) return null;
        bound = bound.Trim();
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        switch (value)
        {
            case long or decimal or double when decimal.TryParse(bound, System.Globalization.NumberStyles.Number, invariant, out var number):
                return Convert.ToDecimal(value, invariant).CompareTo(number);
            case DateOnly date when DateTime.TryParse(bound, invariant, System.Globalization.DateTimeStyles.None, out var day):
                return date.CompareTo(DateOnly.FromDateTime(day));
            case DateTime moment when DateTime.TryParse(bound, invariant, System.Globalization.DateTimeStyles.None, out var other):
                return moment.CompareTo(other);
            case TimeOnly time when TimeOnly.TryParse(bound, invariant, out var clock):
                return time.CompareTo(clock);
            case string[] many:
                return many.Select(m => NaturalOrder.Instance.Compare(m, bound)).DefaultIfEmpty().Max();
            default:
                return NaturalOrder.Instance.Compare(ValueCodec.Text(value), bound);
        }
    }

    private static int CompareValues(object? a, object? b)
    {
        if (a is null || b is null) return a is null ? (b is null ? 0 : 1) : -1;
        if (a.GetType() == b.GetType() && a is IComparable comparable) return comparable.CompareTo(b);
        return NaturalOrder.Instance.Compare(ValueCodec.Text(a), ValueCodec.Text(b));
    }
}
