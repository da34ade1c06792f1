using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats;

namespace Studio.App;

/// <summary>The wording a <see cref="FilterOp"/> shows wherever a rule is written out; keep this one
/// list so the same rule always reads the same.</summary>
public static class FilterText
{
    /// <summary>
    /// Choices read as "has", and date and time kinds read as after or before rather than more or
    /// less. Any op not listed falls back to its enum name.
    /// </summary>
    public static string OpText(FilterOp op, Studio.Core.Model.FieldType type) => op switch
    {
        FilterOp.Equals => type == Studio.Core.Model.FieldType.MultiValue ? "has" : "is",
        FilterOp.NotEquals => type == Studio.Core.Model.FieldType.MultiValue ? "doesn't have" : "is not",
        FilterOp.Contains => "contains",
        FilterOp.NotContains => "doesn't contain",
        FilterOp.StartsWith => "starts with",
        FilterOp.EndsWith => "ends with",
        FilterOp.NotStartsWith => "doesn't start with",
        FilterOp.Like => "is like (* and ?)",
        FilterOp.GreaterThan when type is Studio.Core.Model.FieldType.DateTime or Studio.Core.Model.FieldType.Time or Studio.Core.Model.FieldType.Date => "is after",
        FilterOp.GreaterThan => "is more than",
        FilterOp.GreaterOrEqual when type is Studio.Core.Model.FieldType.DateTime or Studio.Core.Model.FieldType.Time or Studio.Core.Model.FieldType.Date => "is on or after",
        FilterOp.GreaterOrEqual => "is at least",
        FilterOp.LessThan when type is Studio.Core.Model.FieldType.DateTime or Studio.Core.Model.FieldType.Time or Studio.Core.Model.FieldType.Date => "is before",
        FilterOp.LessThan => "is less than",
        FilterOp.LessOrEqual when type is Studio.Core.Model.FieldType.DateTime or Studio.Core.Model.FieldType.Time or Studio.Core.Model.FieldType.Date => "is on or before",
        FilterOp.LessOrEqual => "is at most",
        FilterOp.Between => "is between",
        FilterOp.IsBlank => "is blank",
        FilterOp.IsNotBlank => "is not blank",
        FilterOp.Regex => "matches pattern",
        _ => op.ToString()
    };

    /// <summary>Whether this op is one a person types a value for, as opposed to "is blank" and
    /// "is not blank", which are complete on their own.</summary>
    public static bool NeedsValue(FilterOp op) => op is not (FilterOp.IsBlank or FilterOp.IsNotBlank);

    /// <summary>Whether this op takes the typed text as it is written, whatever the column's type.</summary>
    public static bool TakesText(FilterOp op) =>
        op is FilterOp.Contains or FilterOp.NotContains or FilterOp.StartsWith or FilterOp.EndsWith
        or FilterOp.NotStartsWith or FilterOp.Regex or FilterOp.Like;

    /// <summary>Turns what a person typed into the right kind of value for the column.</summary>
    public static bool TryValue(ColumnInfo column, FilterOp op, string text, out object? value, out string? problem)
    {
        problem = null;
        // The wording ops take the text as it's written, whatever the column's type is.
        if (TakesText(op) || column.Type == Studio.Core.Model.FieldType.MultiValue)
        {
            value = text.Trim();
            // Trimmed text that comes out empty is rejected through Blank, which sets the same
            // problem text as the other empty cases.
            return value is string s && s.Length > 0 || Blank(out problem);
        }
        // Dates are read in day-month-year order, and `;` is the list separator.
        if (!ValueParser.TryParse(column.Type, text, DateOrder.DayFirst,
                ';', out value, out problem))
            return false;
        // The parser can succeed with no value, as with empty text; a comparison needs something
        // to compare against, so that counts as a failure.
        if (value == null) { problem = "Type a value."; return false; }
        // A date written without a time means that day, so "creation is on 1 May 2020" catches the
        // clip filed at 09:14 that day rather than only one created at exactly midnight.
        if (column.Type == Studio.Core.Model.FieldType.Date && value is DateTime d
            && d.TimeOfDay == TimeSpan.Zero && !text.Contains(':'))
            value = DateOnly.FromDateTime(d);
        // For other kinds the parsed value is kept as it came back; dates typed with a time stay a
        // DateTime.
        return true;
    }

    /// <summary>Reads the quick box: a leading sign does what it says — ">0" means more than nought,
    /// "!fail" means not fail — and "a..b" on a column that isn't text is a range. Anything else is one
    /// word, and what it means depends on the column.</summary>
    public static bool TryQuick(ColumnInfo column, string text, out FilterNode? node, out string? problem)
    {
        node = null;
        problem = null;
        var s = text.Trim();
        // Empty or all-space input is a success with no node, meaning no filter rather than an
        // error.
        if (s.Length == 0) return true;
        // "blank" and "not blank" are checked before signs, so "!blank" means not blank instead of
        // not containing the word "blank".
        if (s.Equals("blank", StringComparison.OrdinalIgnoreCase) || s == "(blank)")
        { node = new FilterCondition(column.Column, FilterOp.IsBlank); return true; }
        if (s.Equals("not blank", StringComparison.OrdinalIgnoreCase) || s.Equals("!blank", StringComparison.OrdinalIgnoreCase))
        { node = new FilterCondition(column.Column, FilterOp.IsNotBlank); return true; }
        var isText = column.Type.IsText();
        // Two-character signs are tried before their one-character prefixes, or ">=5" would read
        // as more than "=5".
        var (op, rest) = s switch
        {
            _ when s.StartsWith(">=") => (FilterOp.GreaterOrEqual, s[2..]),
            _ when s.StartsWith("<=") => (FilterOp.LessOrEqual, s[2..]),
            _ when s.StartsWith("<>") || s.StartsWith("!=") => (FilterOp.NotEquals, s[2..]),
            _ when s.StartsWith('>') => (FilterOp.GreaterThan, s[1..]),
            _ when s.StartsWith('<') => (FilterOp.LessThan, s[1..]),
            _ when s.StartsWith('=') => (FilterOp.Equals, s[1..]),
            _ when s.StartsWith('!') => (isText ? FilterOp.NotContains : FilterOp.NotEquals, s[1..]),
            _ => (isText ? FilterOp.Contains : FilterOp.Equals, s),
        };
        // On a choices field a sign means "is" and "isn't", not arithmetic — which would never parse.
        if (column.Type == Studio.Core.Model.FieldType.MultiValue && op is FilterOp.GreaterThan or FilterOp.GreaterOrEqual or FilterOp.LessThan or FilterOp.LessOrEqual)
        { problem = "Choices can't be compared as more or less."; return false; }
        // A bare word on a choices field becomes Contains on the whole text, not on rest; only a
        // leading "=" keeps Equals.
        if (column.Type == Studio.Core.Model.FieldType.MultiValue && op == FilterOp.Equals && !s.StartsWith('='))
            (op, rest) = (FilterOp.Contains, s);   // a bare value is "has"
        // Only a bare value on a non-text column is tried as a range; "=a..b" stays a single
        // value, and text columns keep ".." as words. Split with a limit of 2, so "1..5..9" reads
        // as 1 to "5..9", and that second half then fails as a value.
        var range = !isText && op == FilterOp.Equals && !s.StartsWith('=') ? rest.Split("..", 2) : null;
        if (range is { Length: 2 })
        {
            // Between is not a wording op, so each end is parsed as the column's type; a blank end
            // such as "5.." gives "Type a value." and no filter.
            if (!TryValue(column, FilterOp.Between, range[0], out var low, out problem)) return false;
            if (!TryValue(column, FilterOp.Between, range[1], out var high, out problem)) return false;
            node = new FilterCondition(column.Column, FilterOp.Between, ValueCodec.Text(low), ValueCodec.Text(high));
            return true;
        }
        // Here rest has had its sign removed, so ">=5" parses only "5".
        if (!TryValue(column, op, rest, out var v, out problem)) return false;
        node = new FilterCondition(column.Column, op, ValueCodec.Text(v));
        return true;
    }

    /// <summary>A value for the pill (or its menu), written out plainly.</summary>
    public static string Show(object? value) => value == null ? "(blank)" : CellFormat.Format(value) ?? "(blank)";

    /// <summary>"1 row" or "4 rows" — every tab's count, so they read alike.</summary>
    public static string Count(long n, string word) => $"{n:N0} {word}{(n == 1 ? "" : word.EndsWith('s') || word.EndsWith('x') || word.EndsWith("ch", StringComparison.Ordinal) || word.EndsWith("sh", StringComparison.Ordinal) ? "es" : "s")}";

    /// <summary>
    /// Always returns false, so a caller can write "ok || Blank(out problem)" and fail with the
    /// message in one expression.
    /// </summary>
    internal static bool Blank(out string? p) { p = "Type a value."; return false; }
}
