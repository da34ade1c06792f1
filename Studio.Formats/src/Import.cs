using Studio.Core.Model;

namespace Studio.Formats;

/// <summary>
/// One column of the header and how it is read.
/// </summary>
public sealed class ColumnMapping
{
    /// <summary>Position in the header.</summary>
    public required int Index { get; init; }
    /// <summary>Header text exactly as written, for the mapping table.</summary>
    public required string SourceName { get; init; }

    /// <summary>How the cell is read.</summary>
    public ColumnRole Role { get; set; }

    public string FieldName { get; set; } = "";
    public FieldType FieldType { get; set; } = FieldType.Text;

    /// <summary>
    /// Whether this mapping stores the column as a field. A document field always does. Any other
    /// role does when the column is not skipped and a field name is given.
    /// </summary>
    public bool SavedAsField =>
        Role == ColumnRole.Field || (Role != ColumnRole.Skip && FieldName.Trim().Length > 0);

    public override string ToString() => $"{SourceName} → {Role}";
}

/// <summary>
/// A rewrite of the start of a locator path, tried in order before the resolver's own search.
/// The comparison ignores case, and forward slashes count as backslashes. <c>From</c> must end at
/// a path-component boundary, or at a drive colon. A blank <c>To</c> leaves only the tail.
/// </summary>
public sealed record PathRemap(string From, string To)
{
    public bool TryApply(string path, out string changed)
    {
        changed = path;
        // A trailing separator is removed so "X:\old\" and "X:\old" match the same paths.
        var from = From.Trim().Replace('/', '\\').TrimEnd('\\');
        if (from.Length == 0)
        {
            return false;
        }

        var p = path.Replace('/', '\\');

        // Must land on a component boundary, so that a prefix such as "share\Data" does not
        // match a path under "share\DataArchive".
        if (!p.StartsWith(from, StringComparison.OrdinalIgnoreCase) ||
                p.Length > from.Length && p[from.Length] != '\\' && from[^1] != ':')
        {
            return false;
        }

        var to = To.Trim().Replace('/', '\\').TrimEnd('\\');
        var tail = p[from.Length..].TrimStart('\\');
        // "X:\old" to "Y:\new" turns "X:\old\a\b.tif" into "Y:\new\a\b.tif"; an exact match gives
        // To alone.
        changed = to.Length == 0 ? tail : tail.Length == 0 ? to : to + "\\" + tail;
        return true;
    }
}
