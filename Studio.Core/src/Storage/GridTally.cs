/*
 * Counts each distinct value of one column among the rows a filter matches, most frequent first
 * with blanks last; with no filter it defers to the one-argument Tally overload.
 */
namespace Studio.Core.Storage;

public sealed partial class GridStore
{
    /// <summary>Each value the column holds among the documents the filter lets through (all without one), most first.</summary>
    public IReadOnlyList<TallyItem> Tally(GridColumn column, FilterNode? filter)
    {
        if (filter is null) return Tally(column);
        var rows = Match(filter);
        var counts = new Dictionary<string, (object Value, long Count)>();
        long blank = 0;
        foreach (var (row, value) in ColumnValues(column))
        {
            if (!rows.Contains(row)) continue;
            if (value is null) { blank++; continue; }
            // Arrays are keyed by their joined parts behind a leading marker, and other values by
            // type name plus text, so an Int32 1 ("Int32:1") and a string "1" ("String:1") stay
            // separate tallies.
            var key = value is string[] many ? "\u0001" + string.Join('\u0002', many) : value.GetType().Name + ":" + ValueCodec.Text(value);
            counts[key] = counts.TryGetValue(key, out var c) ? (c.Value, c.Count + 1) : (value, 1);
        }
        var items = counts.Values.OrderByDescending(c => c.Count).Select(c => new TallyItem(c.Value, c.Count)).ToList();
        if (blank > 0) items.Add(new TallyItem(null, blank));
        return items;
    }
}
