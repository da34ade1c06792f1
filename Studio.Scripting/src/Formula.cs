/*
 * Turns a formula's text into a small tree of records once, then works that tree out against each
 * ScriptDocument it is given. Parse removes one leading '=' and hands the rest to a
 * recursive-descent Parser, which reads precedence levels from OR down to single values. The
 * Parser checks function names against FunctionHelp, so an unknown name fails at parse time.
 * Argument counts are checked later, by Function, during evaluation. Eval dispatches on node type
 * to Normal, Op and Function, which share the converters Str, TryNum, Num, Int, Bool and Date.
 * Errors are FormulaExceptions: parse errors carry a character position, and evaluation errors
 * carry -1.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Studio.Formats;

namespace Studio.Scripting;

/// <summary>A formula field: a calculation over other fields, such as
/// =CONCAT(FIRST([Custodian]), " ", LAST([Custodian])). Parsed once and then run
/// for each document.
///
/// The names are the ones litigation-support people use: IF, AND, OR, NOT, LEFT,
/// RIGHT, MID, SUBSTITUTE, UPPER, TRIM, DATE, TODAY, DAYS, VALUE, ROUND,
/// CONCAT, JOIN. Fields are written in square brackets, [Date Sent]; a field
/// that was left empty is empty, and formatting it gives "".</summary>
public sealed class Formula
{
    /// <summary>
    /// The parsed tree. It is built once in the constructor; Evaluate only reads it, so one Formula
    /// serves any number of documents.
    /// </summary>
    private readonly Node _root;

    /// <summary>
    /// Fields is worked out here from the finished tree, so it never has to be recomputed per
    /// document.
    /// </summary>
    private Formula(string text, Node root)
    {
        Text = text;
        _root = root;
        // Collect walks the tree left to right, and Distinct keeps the first spelling it meets.
        // [Custodian] and [custodian] therefore give one entry. A field named as text, such as
        // PARENT("Custodian"), is a Literal and is not listed.
        Fields = Collect(root).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Keeps the caller's string exactly, with any leading whitespace and '=', not the trimmed
    /// source the parser read.
    /// </summary>
    public string Text { get; }

    /// <summary>Every field the formula names, so a mistyped one is found before
    /// the report is run.</summary>
    public IReadOnlyList<string> Fields { get; }

    public static Formula Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Only leading whitespace is trimmed before looking for '=', and only one '=' is removed,
        // so "==1" reaches the parser as "=1" and fails there.
        string source = text.TrimStart();
        if (source.StartsWith('='))
        {
            source = source[1..];
        }
        // Every error position the parser reports counts from the start of this source, after the
        // trim and the '=' are gone, not from the start of text.
        var parser = new Parser(source);
        Node root = parser.Expression();
        // Without this check, "1 2" would parse as 1 and quietly drop the rest.
        parser.End();
        return new Formula(text, root);
    }

    /// <summary>The result: a string, a number (decimal), a date (DateTime), a
    /// boolean, or null.</summary>
    public object? Evaluate(ScriptDocument doc) => Eval(_root, doc);

    // ---- evaluation --------------------------------------------------------

    private static object? Eval(Node n, ScriptDocument d) => n switch
    {
        Literal l => l.Value,
        FieldRef f => Normal(d.Get(f.Name)),
        Unary u => u.Op switch
        {
            "-" => -Num(Eval(u.Operand, d)),
            "NOT" => !Bool(Eval(u.Operand, d)),
            _ => throw new FormulaException("The formula couldn't be worked out.", -1),
        },
        Binary b => Op(b, d),
        Call c => Function(c, d),
        _ => throw new FormulaException("The formula couldn't be worked out.", -1),
    };

    /// <summary>A field's value as a formula sees it: integers and decimals are
    /// numbers, dates are dates, and an empty value is null.</summary>
    private static object? Normal(object? v) => v switch
    {
        long l => (decimal)l,
        int i => (decimal)i,
        double b => (decimal)b,
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        TimeOnly t => t.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
        string[] a => string.Join("; ", a),
        string s when s.Length == 0 => null,
        _ => v,
    };

    /// <summary>
    /// AND and OR are handled before both sides are evaluated, so the right side runs only when the
    /// left doesn't decide. A failing right side in "FALSE AND …" is never reached.
    /// </summary>
    private static object? Op(Binary b, ScriptDocument d)
    {
        if (b.Op == "AND")
            return Bool(Eval(b.Left, d)) && Bool(Eval(b.Right, d));
        if (b.Op == "OR")
            return Bool(Eval(b.Left, d)) || Bool(Eval(b.Right, d));

        // For every other operator both sides are evaluated first, left then right, and an error
        // in either stops the whole formula.
        object? l = Eval(b.Left, d);
        object? r = Eval(b.Right, d);

        switch (b.Op)
        {
            case "&":
                // An empty value's text is "", so [A] & "x" with [A] blank gives "x".
                return Str(l) + Str(r);
            case "+":
                // A date plus a number adds days, and fractions count: a date plus 1.5 moves it on
                // 36 hours. Any other pairing is added as numbers.
                return l is DateTime dl ? dl.AddDays((double)Num(r)) : Num(l) + Num(r);
            case "-":
                if (l is DateTime dl2 && r is DateTime dr2)
                {
                    // Two dates give the days between them as a decimal, so 10 Jan minus 8 Jan
                    // 12:00 is 1.5.
                    return (decimal)(dl2 - dr2).TotalDays;
                }
                if (l is DateTime dl3)
                {
                    // A date minus a number moves the date back that many days.
                    return dl3.AddDays(-(double)Num(r));
                }
                return Num(l) - Num(r);
            case "*":
                return Num(l) * Num(r);
            case "/":
                decimal divisor = Num(r);
                // Dividing by zero, or by an empty field (which Num reads as 0), gives null
                // instead of throwing, and null formats as "".
                return divisor == 0 ? null : Num(l) / divisor;
        }

        // Only the comparison operators get this far; every other operator returned above.
        int c = Compare(l, r);
        return b.Op switch
        {
            "=" => c == 0,
            "<>" => c != 0,
            "<" => c < 0,
            ">" => c > 0,
            "<=" => c <= 0,
            ">=" => c >= 0,
            _ => throw new FormulaException($"Unknown operator {b.Op}.", -1),
        };
    }

    /// <summary>Dates compare with dates, numbers with numbers; anything else is
    /// compared as text, so a date and its text form agree, and 9 comes before 10.</summary>
    private static int Compare(object? a, object? b)
    {
        // Two empty values are equal. With only one empty, the rules below apply: an empty value
        // against a number reads as 0, and against text it reads as "".
        if (a is null && b is null)
            return 0;

        // A number or boolean on the left, compared with anything that reads as a number, compares
        // numerically. So 10 > "9" is true, and TRUE = 1 is true.
        if ((a is decimal or bool) && TryNum(b, out decimal bn) && TryNum(a, out decimal an))
            return an.CompareTo(bn);
        // The mirror case, with the number on the right; TryNum turns an empty left side into 0,
        // so [Blank] = 0 is true.
        if (b is decimal && TryNum(a, out decimal an2))
            return an2.CompareTo((decimal)b);

        // A date against a date, or against text that ValueParser.TryDate reads with
        // DateOrder.MonthFirst, compares as dates.
        if (a is DateTime dt && Date(b) is { } db)
            return dt.CompareTo(db);
        if (b is DateTime dt2 && Date(a) is { } dba)
            return dba.CompareTo(dt2);

        // The fallback ignores case and compares character by character, so "abc" = "ABC". Two
        // texts such as "10" and "9" compare this way too, and "10" comes first.
        return string.Compare(Str(a), Str(b), StringComparison.OrdinalIgnoreCase);
    }

    private static object? Function(Call c, ScriptDocument d)
    {
        // A(i) evaluates its argument again on every call, and gives null for an argument that
        // wasn't supplied.
        object? A(int i) => i < c.Args.Count ? Eval(c.Args[i], d) : null;
        string S(int i) => Str(A(i));
        decimal N(int i) => Num(A(i));
        // Arguments are evaluated lazily as the sequence is read, so FIRST stops at the first
        // non-blank value.
        IEnumerable<object?> All() => c.Args.Select(a => Eval(a, d));
        // The message is built from the limits and the help text. LEFT with three values reads
        // "LEFT needs 1 to 2 values: LEFT(text, count).", and NOT with two reads "NOT needs 1
        // value: NOT(a).".
        void Args(int min, int max = int.MaxValue)
        {
            if (c.Args.Count < min || c.Args.Count > max)
            {
                throw new FormulaException(
                    $"{c.Name} needs {(min == max ? min.ToString(CultureInfo.InvariantCulture) : max == int.MaxValue ? $"at least {min}" : $"{min} to {max}")} value{(max == 1 ? "" : "s")}: {FunctionHelp.GetValueOrDefault(c.Name, c.Name)}.", -1);
            }
        }

        // Names arrive upper-cased from the parser, so the cases match exactly.
        switch (c.Name)
        {
            // ---- logic ----
            case "IF":
                Args(2, 3);
                // Only the chosen branch is evaluated, and a two-argument IF whose test is false
                // gives null.
                return Bool(A(0)) ? A(1) : A(2);
            case "AND":
                Args(1);
                // All stops at the first false argument and Any at the first true one, so later
                // arguments may never run.
                return c.Args.All(a => Bool(Eval(a, d)));
            case "OR":
                Args(1);
                return c.Args.Any(a => Bool(Eval(a, d)));
            case "NOT":
                Args(1, 1);
                return !Bool(A(0));
            case "ISBLANK":
                Args(1, 1);
                // An empty field is already null through Normal; this also counts whitespace-only
                // text as blank.
                return A(0) is null || Str(A(0)).Trim().Length == 0;
            case "FIRST":  // the first value that isn't blank, such as FIRST([Custodian])
                Args(1);
                // Gives the value itself, not its text, so a date stays a date; when every
                // argument is blank the result is null.
                return All().FirstOrDefault(v => v is not null && Str(v).Trim().Length > 0);

            // ---- text ----
            case "UPPER":
                Args(1, 1);
                return S(0).ToUpperInvariant();
            case "LOWER":
                Args(1, 1);
                return S(0).ToLowerInvariant();
            case "PROPER":
                Args(1, 1);
                // ToTitleCase leaves words that are all capitals unchanged, so lowering first is
                // what turns "JOHN SMITH" into "John Smith".
                return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(S(0).ToLowerInvariant());
            case "TRIM":
                Args(1, 1);
                // Trims both ends and turns runs of two or more whitespace characters into one
                // space, so "a   b" becomes "a b". A lone tab between words stays a tab.
                return Regex.Replace(S(0).Trim(), @"\s{2,}", " ");
            case "LEFT":
                Args(1, 2);
                string ls = S(0);
                // The count defaults to 1 and is clamped to the text's length, so LEFT("abc", 5)
                // is "abc" and LEFT("abc", -1) is "".
                int n = c.Args.Count > 1 ? Int(A(1)) : 1;
                return ls[..Math.Clamp(n, 0, ls.Length)];
            case "RIGHT":
                Args(1, 2);
                string rs = S(0);
                int m = c.Args.Count > 1 ? Int(A(1)) : 1;
                // Counts from the end: RIGHT("abcdef", 2) is "ef".
                return rs[^Math.Clamp(m, 0, rs.Length)..];
            case "MID":  // MID(text, start, count), with start counted from 1, as in a spreadsheet
                Args(3, 3);
                string ms = S(0);
                // The 1-based start becomes 0-based, and anything below 1 counts as 1.
                // MID("abcdef", 3, 2) starts at index 2 and gives "cd", while MID("abc", 2, 10)
                // clamps the count and gives "bc".
                int start = Math.Max(1, Int(A(1))) - 1;
                if (start >= ms.Length)
                    return "";
                return ms.Substring(start, Math.Clamp(Int(A(2)), 0, ms.Length - start));
            case "LEN":
                Args(1, 1);
                // This is the length of the value's text form, so an empty field gives 0.
                return (decimal)S(0).Length;
            case "FIND":  // position of one text in another, counted from 1; 0 when it's absent
                Args(2, 2);
                // The text searched is the second argument: FIND("b", "abc") is 2, and an empty
                // search text is found at 1.
                return (decimal)(S(1).IndexOf(S(0), StringComparison.Ordinal) + 1);
            case "SEARCH":
                Args(2, 2);
                return (decimal)(S(1).IndexOf(S(0), StringComparison.OrdinalIgnoreCase) + 1);
            case "CONTAINS":
                Args(2, 2);
                // The argument order is (text, what), the reverse of FIND and SEARCH.
                return S(0).Contains(S(1), StringComparison.OrdinalIgnoreCase);
            case "STARTSWITH":
                Args(2, 2);
                return S(0).StartsWith(S(1), StringComparison.OrdinalIgnoreCase);
            case "ENDSWITH":
                Args(2, 2);
                return S(0).EndsWith(S(1), StringComparison.OrdinalIgnoreCase);
            case "SUBSTITUTE":
                Args(3, 3);
                string old = S(1);
                // string.Replace throws on an empty old value, so the text is returned unchanged
                // in that case.
                return old.Length == 0 ? S(0) : S(0).Replace(old, S(2), StringComparison.Ordinal);
            case "CONCAT":
                Args(1);
                return string.Concat(All().Select(Str));
            case "JOIN":
                Args(2);
                // The first argument is the separator, and empty or whitespace-only parts are
                // dropped, so JOIN(", ", "a", "", "b") is "a, b".
                return string.Join(S(0), c.Args.Skip(1).Select(a => Str(Eval(a, d))).Where(s => s.Trim().Length > 0));

            // ---- patterns and values ----
            case "REGEX":  // REGEX(text, pattern[, group]) -> the matched text; group 0 is the whole match
                Args(2, 3);
                try
                {
                    // Matching ignores case and gives up after two seconds. A timeout raises
                    // RegexMatchTimeoutException, which the catch below does not take.
                    var match = Regex.Match(S(0), S(1), RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2));
                    int group = c.Args.Count > 2 ? Int(A(2)) : 0;
                    // A failed match, or a group number at or past the group count, gives null.
                    return match.Success && group < match.Groups.Count ? match.Groups[group].Value : null;
                }
                catch (ArgumentException ex)
                {
                    // A pattern the regex engine can't parse raises an ArgumentException, and that
                    // message is passed on in the FormulaException.
                    throw new FormulaException("The pattern in REGEX isn't valid: " + ex.Message, -1);
                }
            case "SPLIT":  // SPLIT(text, separator, n) -> the nth part, counted from 1
                Args(3, 3);
                // Each part is trimmed, so SPLIT("a; b; c", ";", 2) is "b"; an n outside 1 to the
                // part count gives null.
                var parts = S(0).Split(S(1), StringSplitOptions.TrimEntries);
                int index = Int(A(2));
                return index < 1 || index > parts.Length ? null : parts[index - 1];
            case "TEXT":  // TEXT(value, format), such as TEXT([Date Sent], "yyyy-MM-dd")
                Args(2, 2);
                object? value = A(0);
                string format = S(1);
                try
                {
                    // Text that reads as a number is formatted as a number before any date reading
                    // is tried, so TEXT("1234", "N0") is "1,234". Anything else comes back as its
                    // plain text, with the format ignored.
                    return value switch
                    {
                        DateTime dt => dt.ToString(format, CultureInfo.InvariantCulture),
                        decimal num => num.ToString(format, CultureInfo.InvariantCulture),
                        string txt when decimal.TryParse(txt.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal fromText)
                            => fromText.ToString(format, CultureInfo.InvariantCulture),
                        string txt when Date(txt.Trim()) is { } when_ => when_.ToString(format, CultureInfo.InvariantCulture),
                        _ => Str(value),
                    };
                }
                catch (FormatException)
                {
                    // Only a format string that .NET rejects lands here; many unusual custom
                    // formats are accepted and simply copied through.
                    throw new FormulaException($"“{format}” isn't a format TEXT understands.", -1);
                }
            case "VALUE":
                Args(1, 1);
                // An empty value reads as 0, and commas are dropped, so "1,234" gives 1234; text
                // that doesn't read as a number gives null.
                return TryNum(A(0), out decimal v) ? v : null;
            case "ROUND":
                Args(1, 2);
                // Places are clamped to 0 to 10, and halves round away from zero: ROUND(2.5) is 3
                // and ROUND(-2.5) is -3.
                return Math.Round(N(0), c.Args.Count > 1 ? Math.Clamp(Int(A(1)), 0, 10) : 0,
                    MidpointRounding.AwayFromZero);
            case "ABS":
                Args(1, 1);
                return Math.Abs(N(0));
            case "MIN":
                Args(1);
                // Empty values are skipped and an all-empty list gives 0; any non-empty value that
                // isn't a number throws through Num.
                return All().Where(v => v is not null).Select(Num).DefaultIfEmpty().Min();
            case "MAX":
                Args(1);
                return All().Where(v => v is not null).Select(Num).DefaultIfEmpty().Max();

            // ---- dates ----
            case "DATE":
                Args(3, 3);
                try
                {
                    // Starting from 1 January and adding months and days lets values past the end
                    // roll over. DATE(2020, 2, 30) is 1 March 2020, and DATE(2020, 0, 1) is 1
                    // December 2019. A year outside what DateTime allows gives null.
                    return new DateTime(Int(A(0)), 1, 1).AddMonths(Int(A(1)) - 1).AddDays(Int(A(2)) - 1);
                }
                catch (ArgumentOutOfRangeException)
                {
                    return null;
                }
            case "YEAR":
                Args(1, 1);
                // Accepts a date or text that Date reads as one; anything else gives null, not an
                // error.
                return Date(A(0)) is { } y ? (decimal)y.Year : null;
            case "MONTH":
                Args(1, 1);
                return Date(A(0)) is { } mo ? (decimal)mo.Month : null;
            case "DAY":
                Args(1, 1);
                return Date(A(0)) is { } dd ? (decimal)dd.Day : null;
            case "TODAY":
                Args(0, 0);
                // This is the local date at midnight, read again on each evaluation.
                return DateTime.Today;
            case "DAYS":
                Args(2, 2);
                // The first argument is the later date, so the result is positive when it really
                // is later; times of day give fractions. The result is null if either value isn't
                // a date.
                return Date(A(0)) is { } later && Date(A(1)) is { } earlier
                    ? (decimal)(later - earlier).TotalDays
                    : null;

            // ---- the document those fields describe, so a field can be worked
            // out from it: the Bates range, a parent's field, the way a file formats a number ----
            case "DOCID":
                Args(0, 0);
                return d.DocId;
            case "BEGBATES":
                Args(0, 0);
                return d.BegBates;
            case "ENDBATES":
                Args(0, 0);
                return d.EndBates;
            case "PAGES":
                Args(0, 0);
                // PAGES is cast to decimal so it compares and calculates like every other number
                // here.
                return (decimal)d.PageCount;
            case "PARENT":  // the parent document's value, or, asked with no field, its DocID
                Args(0, 1);
                ScriptDocument? parent = d.Parent;
                // The field name is an evaluated text argument, and the parent's value goes
                // through Normal like a field. With no parent the result is null.
                return parent is null ? null : c.Args.Count == 0 ? parent.DocId : Normal(parent.Get(S(0)));
            case "LEVEL":
                Args(0, 0);
                return (decimal)d.Level;
            case "NATIVE":
                Args(0, 0);
                return d.Native;
            case "FILENAME":  // the name part of a path or of a Windows-style \ path
                Args(1, 1);
                // Backslashes become forward slashes first, so both path styles are split the same
                // way.
                return Path.GetFileName(S(0).Replace('\\', '/'));
            case "EXTENSION":  // the file type, such as pdf
                Args(1, 1);
                // The leading dot is removed and the case lowered, so "Report.PDF" gives "pdf" and
                // a name without a dot gives "".
                return Path.GetExtension(S(0)).TrimStart('.').ToLowerInvariant();
        }

        // The parser already rejects names missing from FunctionHelp, so this is reached only for
        // a name listed there that has no case above.
        throw new FormulaException($"There's no function called {c.Name}.", -1);
    }

    // ---- values ------------------------------------------------------------

    private static string Str(object? v) => v switch
    {
        null => "",
        decimal d => d == decimal.Truncate(d)
            ? decimal.Truncate(d).ToString(CultureInfo.InvariantCulture)
            : d.ToString(CultureInfo.InvariantCulture),
        _ => ScriptDocument.Format(v),
    };

    /// <summary>
    /// An empty value reads as 0 and a boolean as 1 or 0. Everything else is read from its text
    /// form with commas removed, so " 1,234.50 " reads as 1234.50.
    /// </summary>
    private static bool TryNum(object? v, out decimal n)
    {
        switch (v)
        {
            case decimal d:
                n = d;
                return true;
            case bool b:
                n = b ? 1 : 0;
                return true;
            case null:
                n = 0;
                return true;
            default:
                return decimal.TryParse(Str(v).Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out n);
        }
    }

    /// <summary>
    /// Throws with the value's text in the message, for example “abc” isn't a number.
    /// </summary>
    private static decimal Num(object? v) =>
        TryNum(v, out decimal n) ? n : throw new FormulaException($"“{Str(v)}” isn't a number.", -1);

    /// <summary>
    /// Truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2, and clamps values beyond the
    /// int range instead of overflowing.
    /// </summary>
    private static int Int(object? v) => (int)Math.Clamp(Math.Truncate(Num(v)), int.MinValue, int.MaxValue);

    /// <summary>
    /// Only "yes", "y", "true" and "1" are true as text, ignoring case and surrounding spaces;
    /// "no", "2" and any other text are false. A non-null value of any other type, such as a date,
    /// is true.
    /// </summary>
    private static bool Bool(object? v) => v switch
    {
        bool b => b,
        null => false,
        decimal d => d != 0,
        string s => s.Trim().ToLowerInvariant() is "yes" or "y" or "true" or "1",
        _ => true,
    };

    /// <summary>
    /// Numbers are never read as dates; only DateTime values and text that ValueParser.TryDate
    /// accepts count.
    /// </summary>
    private static DateTime? Date(object? v) => v switch
    {
        DateTime d => d,
        string s when ValueParser.TryDate(s, DateOrder.MonthFirst, out DateTime parsed) => parsed,
        _ => null,
    };

    private static IEnumerable<string> Collect(Node n) => n switch
    {
        FieldRef f => [f.Name],
        Unary u => Collect(u.Operand),
        Binary b => Collect(b.Left).Concat(Collect(b.Right)),
        Call c => c.Args.SelectMany(Collect),
        _ => [],
    };

    /// <summary>Every function the formulas can use, with what it takes, for the help line.</summary>
    public static IReadOnlyDictionary<string, string> FunctionHelp { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["IF"] = "IF(test, then, otherwise)",
        ["AND"] = "AND(a, b, …) is true when all are true",
        ["OR"] = "OR(a, b, …) is true when any is true",
        ["NOT"] = "NOT(a)",
        ["ISBLANK"] = "ISBLANK(value) is true when it's empty",
        ["FIRST"] = "FIRST(a, b, …) gives the first value that isn't empty",
        ["UPPER"] = "UPPER(text)",
        ["LOWER"] = "LOWER(text)",
        ["PROPER"] = "PROPER(text) capitalises each word",
        ["TRIM"] = "TRIM(text)",
        ["LEFT"] = "LEFT(text, count)",
        ["RIGHT"] = "RIGHT(text, count)",
        ["MID"] = "MID(text, start, count) (start at 1)",
        ["LEN"] = "LEN(text)",
        ["FIND"] = "FIND(what, text) gives the position (1-based), or 0; upper and lower case must match",
        ["SEARCH"] = "SEARCH(what, text) gives the position (1-based), or 0, ignoring upper and lower case",
        ["CONTAINS"] = "CONTAINS(text, what)",
        ["STARTSWITH"] = "STARTSWITH(text, what)",
        ["ENDSWITH"] = "ENDSWITH(text, what)",
        ["SUBSTITUTE"] = "SUBSTITUTE(text, old, new); upper and lower case must match",
        ["CONCAT"] = "CONCAT(a, b, …)",
        ["JOIN"] = "JOIN(separator, a, b, …) skipping empty values",
        ["REGEX"] = "REGEX(text, pattern, group) gives the matched text (group 0 = whole match)",
        ["SPLIT"] = "SPLIT(text, separator, n) gives the nth part (1-based)",
        ["TEXT"] = "TEXT(value, format) such as TEXT([Date Sent], \"yyyy-MM-dd\") or TEXT([Size], \"N0\")",
        ["VALUE"] = "VALUE(text) as a number",
        ["ROUND"] = "ROUND(number, places)",
        ["ABS"] = "ABS(number)",
        ["MIN"] = "MIN(a, b, …)",
        ["MAX"] = "MAX(a, b, …)",
        ["DATE"] = "DATE(year, month, day); a month or day past the end rolls over, so DATE(2020, 13, 1) is 01/01/2021",
        ["YEAR"] = "YEAR(date)",
        ["MONTH"] = "MONTH(date)",
        ["DAY"] = "DAY(date)",
        ["TODAY"] = "TODAY()",
        ["DAYS"] = "DAYS(end, start) gives the days between two dates",
        ["DOCID"] = "DOCID() the document's DocID",
        ["BEGBATES"] = "BEGBATES() the first page",
        ["ENDBATES"] = "ENDBATES() the last page",
        ["PAGES"] = "PAGES() the number of pages",
        ["PARENT"] = "PARENT(\"Field\") the parent document's value (or its DocID with no field)",
        ["LEVEL"] = "LEVEL() 0 for a top-level document, 1 for an attachment …",
        ["NATIVE"] = "NATIVE() the native file path",
        ["FILENAME"] = "FILENAME(path) the file name from a path",
        ["EXTENSION"] = "EXTENSION(path) such as pdf",
    };

    // ---- the grammar -------------------------------------------------------

    private abstract record Node;
    /// <summary>
    /// The value is a decimal, a string or a bool, as the parser builds them.
    /// </summary>
    private sealed record Literal(object? Value) : Node;
    private sealed record FieldRef(string Name) : Node;
    private sealed record Unary(string Op, Node Operand) : Node;
    private sealed record Binary(string Op, Node Left, Node Right) : Node;
    /// <summary>
    /// Name is already upper-cased and known to FunctionHelp; Args is empty for calls such as
    /// TODAY().
    /// </summary>
    private sealed record Call(string Name, IReadOnlyList<Node> Args) : Node;

    /// <summary>
    /// The reader is single-use: _i only moves forward through s, and each level skips whitespace
    /// before it looks.
    /// </summary>
    private sealed class Parser
    {
        private string s;
        /// <summary>
        /// The index of the next unread character, which is also the position given in error
        /// messages.
        /// </summary>
        private int _i;

        public Parser(string s) => this.s = s;

        public void End()
        {
            Skip();
            // The message quotes at most ten characters of what is left over.
            if (_i < s.Length) throw new FormulaException("Didn't expect “" + s[_i..Math.Min(s.Length, _i + 10)] + "” here.", _i);
        }

        // or < and < not < comparison < & (text) < + - < * /
        public Node Expression() => Or();

        /// <summary>
        /// The loop makes OR left-associative: a OR b OR c becomes ((a OR b) OR c).
        /// </summary>
        private Node Or()
        {
            Node left = And();
            while (Word("OR"))
            {
                left = new Binary("OR", left, And());
            }
            return left;
        }

        private Node And()
        {
            Node left = Not();
            while (Word("AND"))
            {
                left = new Binary("AND", left, Not());
            }
            return left;
        }

        /// <summary>
        /// The recursion lets NOT NOT x work. NOT binds more loosely than comparison, so NOT [A] =
        /// 1 means NOT ([A] = 1).
        /// </summary>
        private Node Not() => Word("NOT") ? new Unary("NOT", Not()) : Comparison();

        /// <summary>
        /// Only one comparison is taken per level, so in "1 &lt; 2 &lt; 3" the leftover "&lt; 3" is
        /// rejected by End or Expect. Two-character operators are tried first, and "!=" is stored
        /// as "&lt;&gt;".
        /// </summary>
        private Node Comparison()
        {
            Node left = Concat();
            foreach (string sym in new[] { "<=", ">=", "<>", "!=", "=", "<", ">" })
            {
                if (Symbol(sym))
                {
                    return new Binary(sym == "!=" ? "<>" : sym, left, Concat());
                }
            }
            return left;
        }

        /// <summary>
        /// &amp; binds more loosely than arithmetic, so "a" &amp; 1 + 2 gives "a3".
        /// </summary>
        private Node Concat()
        {
            Node left = Sum();
            while (Symbol("&"))
            {
                left = new Binary("&", left, Sum());
            }
            return left;
        }

        /// <summary>
        /// The loop keeps subtraction left-associative: 10 - 2 - 3 is 5.
        /// </summary>
        private Node Sum()
        {
            Node left = Product();
            while (true)
            {
                if (Symbol("+")) left = new Binary("+", left, Product());
                else if (Symbol("-")) left = new Binary("-", left, Product());
                else return left;
            }
        }

        /// <summary>
        /// The same for division: 8 / 2 / 2 is 2.
        /// </summary>
        private Node Product()
        {
            Node left = Unit();
            while (true)
            {
                if (Symbol("*")) left = new Binary("*", left, Unit());
                else if (Symbol("/")) left = new Binary("/", left, Unit());
                else return left;
            }
        }

        private Node Unit()
        {
            Skip();
            if (_i >= s.Length) throw new FormulaException("The formula ends too soon.", _i);

            char ch = s[_i];

            // Unary minus sits below * and /, so -2 * 3 is (-2) * 3, and repeated signs nest: --1
            // is 1.
            if (ch == '-')
            {
                _i++;
                return new Unary("-", Unit());
            }

            if (ch == '(')
            {
                // The parentheses restart at the lowest precedence, so OR and comparisons fit
                // inside.
                _i++;
                Node inside = Expression();
                Expect(')');
                return inside;
            }

            if (ch == '"')
            {
                var text = new System.Text.StringBuilder();
                _i++;
                while (true)
                {
                    if (_i >= s.Length) throw new FormulaException("A piece of text in quotes isn't closed.", _i);
                    if (s[_i] == '"')
                    {
                        // A doubled quote inside quotes stands for one quote character, so "say
                        // ""hi""" reads as say "hi"; backslashes are ordinary characters.
                        if (_i + 1 < s.Length && s[_i + 1] == '"')
                        {
                            text.Append('"');
                            _i += 2;
                            continue;
                        }
                        _i++;
                        break;
                    }
                    text.Append(s[_i++]);
                }
                return new Literal(text.ToString());
            }

            if (ch == '[')
            {
                // The name runs to the first ']', so a field name cannot contain one; surrounding
                // spaces are trimmed, so [ Date Sent ] is "Date Sent".
                int close = s.IndexOf(']', _i);
                if (close < 0) throw new FormulaException("A field name in [ ] isn't closed.", _i);
                string name = s[(_i + 1)..close].Trim();
                _i = close + 1;
                if (name.Length == 0) throw new FormulaException("A field name is empty.", _i);
                return new FieldRef(name);
            }

            if (char.IsDigit(ch) || ch == '.')
            {
                int start = _i;
                while (_i < s.Length && (char.IsDigit(s[_i]) || s[_i] == '.')) _i++;
                // Digits and dots are taken greedily, so ".5" reads as 0.5 and "1.2.3" fails. A
                // comma ends the number, which keeps it free to separate arguments.
                if (!decimal.TryParse(s[start.._i], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal number))
                {
                    throw new FormulaException($"“{s[start.._i]}” isn't a number.", start);
                }
                return new Literal(number);
            }

            if (char.IsLetter(ch) || ch == '_')
            {
                int start = _i;
                while (_i < s.Length && (char.IsLetterOrDigit(s[_i]) || s[_i] == '_')) _i++;
                // Upper-casing makes function names and TRUE/FALSE case-insensitive.
                string name = s[start.._i].ToUpperInvariant();

                // Skipping before the '(' check lets "LEFT ([A], 2)" be read as a call.
                Skip();
                if (name == "TRUE") return new Literal(true);
                if (name == "FALSE") return new Literal(false);
                if (_i < s.Length && s[_i] == '(')
                {
                    _i++;
                    var args = new List<Node>();
                    Skip();
                    if (_i < s.Length && s[_i] == ')')
                    {
                        _i++;
                    }
                    else
                    {
                        do
                        {
                            // Each argument is a full expression, so comparisons and OR work
                            // inside calls.
                            args.Add(Expression());
                        } while (Symbol(","));
                        Expect(')');
                    }
                    // This is checked while parsing, so a mistyped function fails before any
                    // document is read.
                    if (!FunctionHelp.ContainsKey(name))
                        throw new FormulaException($"There's no function called {name}.", start);
                    return new Call(name, args);
                }

                // A bare word is neither a value nor a call, so the message suggests the bracketed
                // field form.
                throw new FormulaException(
                    $"“{s[start.._i]}” isn't a function or a value. Put field names in square brackets, like [{s[start.._i]}].", start);
            }

            throw new FormulaException($"Didn't expect “{ch}” here.", _i);
        }

        private void Skip()
        {
            while (_i < s.Length && char.IsWhiteSpace(s[_i])) _i++;
        }

        private bool Symbol(string sym)
        {
            Skip();
            // Compares sym with the text at _i exactly; at the end of the text nothing matches.
            if (string.CompareOrdinal(s, _i, sym, 0, sym.Length) != 0) return false;
            // A single < that's really the start of <= would be taken as < and then
            // break, so one longer operator wins.
            bool wouldLose = (sym == "<" || sym == ">") && _i + 1 < s.Length && (s[_i + 1] == '=' || s[_i + 1] == '>');
            if (wouldLose) return false;
            _i += sym.Length;
            return true;
        }

        private bool Word(string word)
        {
            Skip();
            if (_i + word.Length > s.Length || string.Compare(s, _i, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) != 0)
                return false;
            int after = _i + word.Length;
            // A word must end at a word boundary, so "ORDER" isn't OR followed by DER. "NOT(" or
            // "AND(" is left for Unit to read as a function call.
            if (after < s.Length && (char.IsLetterOrDigit(s[after]) || s[after] == '_' || s[after] == '('))
                return false;
            _i = after;
            return true;
        }

        private void Expect(char c)
        {
            Skip();
            // Whitespace before the expected character is allowed, and the end of the text counts
            // as missing it.
            if (_i >= s.Length || s[_i] != c)
            {
                throw new FormulaException($"A “{c}” is missing.", _i);
            }
            _i++;
        }
    }
}
