using System.Globalization;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Formats;

/// <summary>The doc ids of the documents already in the workspace, keyed by the column a load file is matched on
/// (BegBates or another field), for importing overlays and relationships.</summary>
internal sealed class OverlayLookup
{
    private readonly Dictionary<string, string> _byKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _ambiguous = new(StringComparer.OrdinalIgnoreCase); // more than one document bears this key
    private readonly Dictionary<string, Dictionary<string, object?>> _current = new(StringComparer.OrdinalIgnoreCase);
    private readonly Field? _matchField;                            // normalises a match column's date/datetime/number
    private readonly DateOrder _order;

    private OverlayLookup(ColumnMapping matchColumn, string matchName, Field? matchField, DateOrder order)
    { MatchColumn = matchColumn; MatchName = matchName; _matchField = matchField; _order = order; }

    public ColumnMapping MatchColumn { get; }
    public string MatchName { get; }

    /// <summary>Reads the existing documents' keys and, for the fields the import adds to, their current values;
    /// <c>null</c> when there is neither a match field nor a field to add to.</summary>
    public static OverlayLookup? Read(Project project, ImportSettings settings)
    {
        if (settings.MatchField is null && settings.AppendFields.Count == 0) return null;
        var fields = project.Fields.All;
        // BegBates is read straight off each row, so it is never looked up in the field list and
        // idx stays -1.
        var isBates = settings.MatchField?.Equals("BegBates", StringComparison.OrdinalIgnoreCase) ?? false; // every grid row carries BegBates itself, not in the field list
        // A match field that isn't BegBates and isn't in the project leaves idx at -1, so no keys
        // are collected and every lookup comes back NotFound.
        int idx = settings.MatchField is null || isBates ? -1 : fields.ToList().FindIndex(f => f.Name.Equals(settings.MatchField, StringComparison.OrdinalIgnoreCase));
        var lookup = new OverlayLookup(settings.MatchColumn(), settings.MatchField ?? "DocID",
            idx >= 0 ? fields[idx] : null, settings.DateOrder);
        var appended = settings.AppendFields
            .Select(n => (Name: n, Index: fields.ToList().FindIndex(f => f.Name.Equals(n, StringComparison.OrdinalIgnoreCase))))
            .Where(a => a.Index >= 0).ToList();
        // Rows are fetched 2000 ids at a time in load order, so on a duplicate key the first
        // document loaded holds the dictionary entry, though Find reports it as ambiguous either
        // way.
        foreach (var chunk in project.Grid.RowIds(GridSort.LoadOrder).Chunk(2000))
            foreach (var row in project.Grid.Rows(chunk))
            {
                // A row with fewer values than the field index yields no key, so it can't be
                // matched.
                var key = isBates ? row.BegBates : idx >= 0 && idx < row.Values.Length ? Key(row.Values[idx]) : null;
                // A second document with the same key marks the key ambiguous and leaves the first
                // entry in place; empty keys are never indexed.
                if (!string.IsNullOrEmpty(key) && !lookup._byKey.TryAdd(key, row.DocId)) lookup._ambiguous.Add(key);
                if (appended.Count > 0)
                {
                    var v = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    foreach (var (name, i) in appended) v[fields[i].Name] = i < row.Values.Length ? row.Values[i] : null;
                    lookup._current[row.DocId] = v;
                }
            }
        return lookup;
    }

    /// <summary>How the file's reference turned out — <see cref="Ambiguous"/> stops the load rather than picking a document at random.</summary>
    public enum Outcome { Found, NotFound, Ambiguous }

    /// <summary>Looks <paramref name="text"/> up, trimmed — for a typed match field in the form its parsed value is keyed by — and sets
    /// <paramref name="docId"/> to the document's id when there is exactly one.</summary>
    public Outcome Find(string text, out string docId)
    {
        docId = "";
        var key = text.Trim();
        // A typed match field's text is parsed and re-keyed so the file's form matches the stored
        // form, since stored dates and numbers are keyed in the invariant culture. File sizes and
        // images keep their raw text, and text that fails to parse is looked up trimmed.
        if (_matchField is { Type: not (FieldType.FileSize or FieldType.Image) } f
            && ValueParser.TryParse(f.Type, key, _order, ';', out var v, out _) && v is not null) key = Key(v) ?? key;
        // Ambiguity is checked first because the dictionary still holds one of the clashing ids.
        if (_ambiguous.Contains(key)) return Outcome.Ambiguous;
        if (_byKey.TryGetValue(key, out var id)) { docId = id; return Outcome.Found; }
        return Outcome.NotFound;
    }

    public object? Current(string docId, string field)
        => _current.TryGetValue(docId, out var v) ? v.GetValueOrDefault(field) : null;

    /// <summary>Keeps what the file just wrote, so a later row for the same document combines with it.</summary>
    public void Remember(string docId, IReadOnlyDictionary<string, object?> values, IEnumerable<string> appendFields)
    {
        // A document with no stored values gets a fresh slot, so a later row for it still combines
        // with this one.
        if (!_current.TryGetValue(docId, out var slot)) _current[docId] = slot = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in appendFields) if (values.TryGetValue(name, out var v)) slot[name] = v;
    }

    /// <summary>A value in the form a match column is matched on — <c>null</c> when there is none.</summary>
    private static string? Key(object? value) => value switch
    {
        null => null,
        string s => s.Trim(),
        string[] choices => string.Join(";", choices), // a choice list matches as the file writes it
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture), // dates &c. in the invariant culture
        _ => value.ToString()
    };

    /// <summary><paramref name="add"/> on top of <paramref name="old"/> for a field this load file names: a missing <paramref name="add"/>
    /// keeps <paramref name="old"/>; a choice list keeps what it has and gains what the file adds; a text field keeps what it has and
    /// appends the new text unless the same text is there already; everything else — or a missing old value — simply becomes <paramref name="add"/>.</summary>
    public static object? Combine(FieldType type, object? old, object? add, string separator)
    {
        // An empty string or empty choice list counts as missing, so blank cells in an overlay
        // never erase existing values.
        if (add is null or "" or string[] { Length: 0 }) return old;
        if (old is null or "" or string[] { Length: 0 }) return add;
        if (type == FieldType.MultiChoice && old is string[] o && add is string[] n)
            return o.Concat(n).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (type.IsText() && old is string os && add is string ns)
        {
            // The existing text is split on the trimmed separator to test for a duplicate. For
            // example, "a; b" with separator "; " and add "B" stays "a; b", while add "c" gives
            // "a; b; c". A separator of only whitespace can't be split on, so only the whole old
            // text is compared.
            string[] parts = separator.Trim().Length > 0 ? os.Split(separator.Trim(), StringSplitOptions.TrimEntries) : [os];
            return parts.Contains(ns.Trim(), StringComparer.OrdinalIgnoreCase) ? os : os + separator + ns;
        }
        return add;
    }
}
