using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Studio.Formats.Natives.Sheets;

/// <summary>Shows a cell's value the way its number format code does: the section for the value's sign (or the
/// condition that matches), its colour, dates and times, digits, thousands, percent and scientific notation, and the
/// text around them.</summary>
internal static partial class SheetNumberFormat
{
    /// <summary>
    /// Ids missing here (0, 23 to 36, 41 to 44, above 49) make BuiltIn return null.
    /// </summary>
    private static readonly Dictionary<int, string> BuiltIns = new()
    {
        [1] = "0", [2] = "0.00", [3] = "#,##0", [4] = "#,##0.00",
        [5] = "$#,##0_);($#,##0)", [6] = "$#,##0_);[Red]($#,##0)", [7] = "$#,##0.00_);($#,##0.00)", [8] = "$#,##0.00_);[Red]($#,##0.00)",
        [9] = "0%", [10] = "0.00%", [11] = "0.00E+00", [12] = "# ?/?", [13] = "# ??/??",
        [14] = "m/d/yyyy", [15] = "d-mmm-yy", [16] = "d-mmm", [17] = "mmm-yy", [18] = "h:mm AM/PM", [19] = "h:mm:ss AM/PM",
        [20] = "h:mm", [21] = "h:mm:ss", [22] = "m/d/yyyy h:mm",
        [37] = "#,##0_);(#,##0)", [38] = "#,##0_);[Red](#,##0)", [39] = "#,##0.00_);(#,##0.00)", [40] = "#,##0.00_);[Red](#,##0.00)",
        [45] = "mm:ss", [46] = "[h]:mm:ss", [47] = "mm:ss.0", [48] = "##0.0E+0", [49] = "@",
    };

    /// <summary>
    /// Ignoring case lets [red] match; a tag such as [Color10] finds no entry here and is dropped
    /// in Tags without a colour.
    /// </summary>
    private static readonly Dictionary<string, string> Colors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Black"] = "#000000", ["White"] = "#FFFFFF", ["Red"] = "#FF0000", ["Green"] = "#00FF00",
        ["Blue"] = "#0000FF", ["Yellow"] = "#FFFF00", ["Magenta"] = "#FF00FF", ["Cyan"] = "#00FFFF",
    };

    /// <summary>The code of a built-in format id, or null for General and ids with no fixed code.</summary>
    public static string? BuiltIn(int id) => BuiltIns.GetValueOrDefault(id);

    /// <summary>
    /// Null, empty, whitespace-only and "General" in any case all count as General, and callers
    /// then skip section parsing altogether.
    /// </summary>
    public static bool IsGeneral(string? code) => string.IsNullOrWhiteSpace(code) || code.Trim().Equals("General", StringComparison.OrdinalIgnoreCase);

    /// <summary>A number in the General format: up to 11 characters, switching to scientific notation when it won't fit.</summary>
    public static string General(double value)
    {
        // Without this, zero would fall under the 1e-9 test below and print as "0E+00".
        if (value == 0) return "0";
        double size = Math.Abs(value);
        // Values outside [1e-9, 1e11) use scientific notation with up to five decimals, e.g.
        // 123456789012 gives "1.23457E+11".
        if (size >= 1e11 || size < 1e-9)
            return value.ToString("0.#####E+00", CultureInfo.InvariantCulture);
        // Counts digits before the point, counting values under 1 as one, so the decimals fill out
        // ten digits: 12345.678912345 has whole 5, rounds to 5 decimals and gives "12345.67891".
        int whole = size < 1 ? 1 : (int)Math.Floor(Math.Log10(size)) + 1;
        return Math.Round(value, Math.Max(0, 10 - whole)).ToString("0.##########", CultureInfo.InvariantCulture);
    }

    /// <summary>A text cell under its format: the text section (or a lone section with @) places the text.</summary>
    public static FormattedValue Text(string text, string? code)
    {
        if (IsGeneral(code)) return new(text, null, false);
        var sections = Sections(code!);
        // Only a fourth section or a lone section holding @ places text, so with "0;-0" or
        // "0;-0;0" the text is shown unchanged.
        string? section = sections.Count >= 4 ? sections[3] : sections.Count == 1 && sections[0].Contains('@') ? sections[0] : null;
        if (section is null) return new(text, null, false);
        var (body, color, _) = Tags(section);
        return new(Literal(body).Replace("\u0001", text), color, false);
    }

    public static FormattedValue Number(double value, string? code, bool date1904)
    {
        if (IsGeneral(code)) return new(General(value), null, false);
        var sections = Sections(code!);
        string section = sections[0];
        // Stays true unless the negative section is chosen; that section writes its own sign, so
        // "0;(0)" with -5 gives "(5)" from the absolute value.
        bool signed = true;
        // Conditions ([>100]) choose their section; otherwise positive;negative;zero.
        var conditioned = sections.Select(s => (s, c: Tags(s).Condition)).ToList();
        // Once any section has a condition, sign order no longer counts: the first matching
        // section wins, else the first without a condition, else the last; "[>100]0;0.00" with 50
        // uses "0.00".
        if (conditioned.Any(x => x.c is not null))
        {
            // With no match, FirstOrDefault gives a default tuple whose s is null, which lets the
            // fallbacks run.
            var match = conditioned.FirstOrDefault(x => x.c is { } c && c(value));
            section = match.s ?? conditioned.FirstOrDefault(x => x.c is null).s ?? sections[^1];
        }
        else if (value < 0 && sections.Count >= 2) { section = sections[1]; signed = false; }
        else if (value == 0 && sections.Count >= 3) section = sections[2];

        // The colour found here goes with every branch below, including dates and literal-only
        // sections.
        var (body, color, _) = Tags(section);
        if (IsDate(body))
        {
            // Adding 1462 puts a 1904-system serial onto the 1900 system that FromOADate reads.
            double serial = date1904 ? value + 1462 : value;
            // Serials outside this range show as eight # characters and never reach FromOADate.
            if (serial < 0 || serial > 2958465) return new(new string('#', 8), color, true);
            return new(Date(body, serial), color, true);
        }
        // A section with no 0, # or ? prints its literal text with @ removed, e.g. "\"Nil\"" as
        // the zero section shows "Nil".
        if (!body.Any(c => c is '0' or '#' or '?'))
            return new(Literal(body).Replace("\u0001", ""), color, false);
        return new(Digits(body, signed ? value : Math.Abs(value)), color, false);
    }

    /// <summary>
    /// Splits on semicolons outside quotes and brackets; at least one section comes back, and a
    /// trailing ";" adds an empty one, so "0;" gives "0" and "".
    /// </summary>
    private static List<string> Sections(string code)
    {
        var sections = new List<string>();
        var current = new StringBuilder();
        bool quoted = false, bracket = false;
        for (int i = 0; i < code.Length; i++)
        {
            char c = code[i];
            // An escaped character is copied with its backslash and skipped, so "\;" stays inside
            // its section; inside quotes a backslash is ordinary.
            if (c == '\\' && i + 1 < code.Length && !quoted) { current.Append(c).Append(code[++i]); continue; }
            if (c == '"') quoted = !quoted;
            else if (!quoted && c == '[') bracket = true;
            else if (!quoted && c == ']') bracket = false;
            if (c == ';' && !quoted && !bracket) { sections.Add(current.ToString()); current.Clear(); continue; }
            current.Append(c);
        }
        sections.Add(current.ToString());
        return sections;
    }

    /// <summary>Takes the [tags] off a section: its colour, its condition, and locale tags (a currency symbol stays).</summary>
    private static (string Body, string? Color, Func<double, bool>? Condition) Tags(string section)
    {
        string? color = null;
        Func<double, bool>? condition = null;
        // Each [..] tag is handled once; if a section has two colours or two conditions, the later
        // one wins.
        var body = Tag().Replace(section, m =>
        {
            var tag = m.Groups[1].Value;
            if (Colors.TryGetValue(tag, out var named)) { color = named; return ""; }
            if (tag.StartsWith("Color", StringComparison.OrdinalIgnoreCase)) return "";
            // A currency tag keeps only its symbol before the dash: "[$€-407]" becomes "€", and a
            // locale-only "[$-409]" becomes nothing.
            if (tag.StartsWith('$')) return tag[1..].Split('-')[0];
            if (Condition().Match(tag) is { Success: true } c
                && double.TryParse(c.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var limit))
            {
                // The regex only lets "=" reach the default arm, which tests equality.
                condition = c.Groups[1].Value switch
                {
                    ">" => v => v > limit, ">=" => v => v >= limit, "<" => v => v < limit, "<=" => v => v <= limit,
                    "<>" => v => v != limit, _ => v => v == limit,
                };
                return "";
            }
            // Elapsed-time tags are left in the body for Date to read.
            return m.Value; // elapsed time: [h], [mm], [ss]
        });
        return (body, color, condition);
    }

    private static bool IsDate(string body)
    {
        // With keepBrackets set, Literal drops quoted and escaped text, so "0 \"days\"" does not
        // count as a date; any unquoted y, d, h, s or m does.
        var plain = Literal(body, keepBrackets: true);
        return plain.IndexOfAny(['y', 'Y', 'd', 'D', 'h', 'H', 's', 'S']) >= 0 || plain.Contains('m') || plain.Contains('M');
    }

    /// <summary>The section with quotes, escapes, spacing (_x) and fill (*x) turned to plain text; @ becomes \u0001.</summary>
    private static string Literal(string body, bool keepBrackets = false)
    {
        var text = new StringBuilder();
        for (int i = 0; i < body.Length; i++)
        {
            char c = body[i];
            // An unterminated quote runs to the end of the body.
            if (c == '"') { int end = body.IndexOf('"', i + 1); if (end < 0) end = body.Length; if (!keepBrackets) text.Append(body, i + 1, end - i - 1); i = end; }
            else if (c == '\\' && i + 1 < body.Length) { if (!keepBrackets) text.Append(body[i + 1]); i++; }
            else if (c == '_' && i + 1 < body.Length) { text.Append(' '); i++; }
            else if (c == '*' && i + 1 < body.Length) i++;
            else if (c == '@') text.Append('\u0001');
            else text.Append(c);
        }
        return text.ToString();
    }

    /// <summary>
    /// FromOADate gives the calendar fields, while the TimeSpan built from the same serial gives
    /// the running totals that bracket units need.
    /// </summary>
    private static string Date(string body, double serial)
    {
        var when = DateTime.FromOADate(serial);
        // Whole hours, minutes and seconds for elapsed time and rounding.
        var span = TimeSpan.FromDays(serial);
        // Twelve-hour hours apply when AM/PM or A/P appears anywhere in the body, not only next to
        // the h.
        bool twelve = body.Contains("AM/PM", StringComparison.OrdinalIgnoreCase) || body.Contains("A/P", StringComparison.OrdinalIgnoreCase);
        var text = new StringBuilder();
        for (int i = 0; i < body.Length; i++)
        {
            char c = body[i];
            // The run counts the same letter ignoring case, so "yyyy" is one step of length 4; the
            // i += run - 1 at the end skips it, and branches that continue skip that step.
            int run = 1;
            while (i + run < body.Length && char.ToLowerInvariant(body[i + run]) == char.ToLowerInvariant(c)) run++;
            switch (char.ToLowerInvariant(c))
            {
                case '"': int end = body.IndexOf('"', i + 1); if (end < 0) end = body.Length; text.Append(body, i + 1, end - i - 1); i = end; continue;
                case '\\': if (i + 1 < body.Length) text.Append(body[++i]); continue;
                case '_': text.Append(' '); i++; continue;
                case '*': i++; continue;
                case '[':
                    int close = body.IndexOf(']', i);
                    if (close < 0) { text.Append(c); continue; }
                    var unit = body[(i + 1)..close].ToLowerInvariant();
                    // [h] and [m..] truncate total hours or minutes, seconds are rounded, and the
                    // result is zero-padded to the tag's length: serial 1.5 with [h] gives "36".
                    long elapsed = unit[0] == 'h' ? (long)span.TotalHours : unit[0] == 'm' ? (long)span.TotalMinutes : (long)Math.Round(span.TotalSeconds);
                    text.Append(elapsed.ToString(new string('0', unit.Length), CultureInfo.InvariantCulture));
                    i = close; continue;
                // One or two y give a two-digit year, three or more the four-digit year.
                case 'y': text.Append(run <= 2 ? when.ToString("yy", CultureInfo.InvariantCulture) : when.Year.ToString("0000", CultureInfo.InvariantCulture)); break;
                case 'd':
                    // Day names come from the invariant culture, so "ddd" and "dddd" are always
                    // English.
                    text.Append(run switch { 1 => when.Day.ToString(CultureInfo.InvariantCulture), 2 => when.Day.ToString("00", CultureInfo.InvariantCulture),
                        3 => when.ToString("ddd", CultureInfo.InvariantCulture), _ => when.ToString("dddd", CultureInfo.InvariantCulture) });
                    break;
                case 'h':
                    // Hours 0 and 12 both show as 12 in twelve-hour mode, and 13 shows as 1.
                    int hour = twelve ? (when.Hour % 12 == 0 ? 12 : when.Hour % 12) : when.Hour;
                    text.Append(hour.ToString(run >= 2 ? "00" : "0", CultureInfo.InvariantCulture)); break;
                case 's': text.Append(when.Second.ToString(run >= 2 ? "00" : "0", CultureInfo.InvariantCulture)); break;
                case 'm':
                    // An m or mm is minutes only where IsMinute says so; otherwise 1 and 2 give
                    // the month number, 3 the short name, 5 the first letter ("mmmmm" in January
                    // gives "J"), and 4 or 6+ the full name.
                    if (run <= 2 && IsMinute(body, i, run)) text.Append(when.Minute.ToString(run == 2 ? "00" : "0", CultureInfo.InvariantCulture));
                    else text.Append(run switch { 1 => when.Month.ToString(CultureInfo.InvariantCulture), 2 => when.Month.ToString("00", CultureInfo.InvariantCulture),
                        3 => when.ToString("MMM", CultureInfo.InvariantCulture), 5 => when.ToString("MMMM", CultureInfo.InvariantCulture)[..1],
                        _ => when.ToString("MMMM", CultureInfo.InvariantCulture) });
                    break;
                // The marker is copied in its fixed upper-case form and its remaining letters are
                // skipped.
                case 'a' when body.Length >= i + 5 && body.Substring(i, 5).Equals("AM/PM", StringComparison.OrdinalIgnoreCase):
                    text.Append(when.Hour < 12 ? "AM" : "PM"); i += 4; continue;
                case 'a' when body.Length >= i + 3 && body.Substring(i, 3).Equals("A/P", StringComparison.OrdinalIgnoreCase):
                    text.Append(when.Hour < 12 ? "A" : "P"); i += 2; continue;
                case '.' when i + 1 < body.Length && body[i + 1] == '0':
                    int zeros = 0; while (i + 1 + zeros < body.Length && body[i + 1 + zeros] == '0') zeros++;
                    // Each 0 after the point is one decimal of the second: 250 ms with ".00"
                    // formats 0.25 as "0.25" and keeps "25" after the point.
                    text.Append('.').Append((when.Millisecond / 1000.0).ToString("F" + zeros, CultureInfo.InvariantCulture)[2..]);
                    i += zeros; continue;
                // Separators such as ':', '/' and '-' and any other character are copied as the
                // whole run.
                default: text.Append(body, i, run); break;
            }
            i += run - 1;
        }
        return text.ToString();
    }

    /// <summary>An m or mm right after hours or right before seconds is minutes.</summary>
    private static bool IsMinute(string body, int at, int run)
    {
        // Colons, spaces and brackets are trimmed first, so "h:mm", "[h]:mm" and "mm:ss" read as
        // minutes while "m/d/yyyy" reads as a month.
        var before = body[..at].TrimEnd(':', ' ', '[', ']');
        var after = body[(at + run)..].TrimStart(':', ' ', '[', ']');
        return before.EndsWith('h') || before.EndsWith('H') || after.StartsWith('s') || after.StartsWith('S');
    }

    /// <summary>A number under a digit section: the text before the first placeholder, the number, and the text after.</summary>
    private static string Digits(string body, double value)
    {
        var plain = Literal(body);
        int first = plain.IndexOfAny(['0', '#', '?']), last = plain.LastIndexOfAny(['0', '#', '?']);
        // For "$#,##0.00 \"USD\"" this gives prefix "$", pattern "#,##0.00" and suffix " USD".
        string pattern = plain[first..(last + 1)], prefix = plain[..first], suffix = plain[(last + 1)..];
        // Commas after the last digit scale by a thousand each.
        while (suffix.StartsWith(',')) { value /= 1000; suffix = suffix[1..]; }
        // Each % anywhere scales by 100 while the sign stays as text: "0.0%" with 0.125 gives
        // "12.5%".
        int percents = plain.Count(c => c == '%');
        value *= Math.Pow(100, percents);
        string number;
        int e = pattern.IndexOfAny(['E', 'e']);
        if (e >= 0)
        {
            var mantissa = pattern[..e];
            var point = mantissa.IndexOf('.');
            int decimals = point < 0 ? 0 : mantissa.Length - point - 1;
            int exponentDigits = pattern[(e + 1)..].TrimStart('+', '-').Length;
            // Decimals come from the mantissa and the exponent gets at least one digit: "0.00E+00"
            // with 12345 gives "1.23E+04".
            number = value.ToString((decimals > 0 ? "0." + new string('0', decimals) : "0") + "E+" + new string('0', Math.Max(1, exponentDigits)), CultureInfo.InvariantCulture);
        }
        else if (pattern.Contains('/'))
            number = General(value);
        else
        {
            var point = pattern.IndexOf('.');
            var whole = point < 0 ? pattern : pattern[..point];
            var fraction = point < 0 ? "" : pattern[(point + 1)..];
            // Builds a .NET format: grouping if the whole part has a comma, one 0 per 0 there, and
            // a fraction where 0 stays and # or ? become #; "#,##0.00" comes out unchanged.
            var net = (whole.Contains(',') ? "#,##" : "") + new string('0', Math.Max(0, whole.Count(c => c == '0')))
                + (fraction.Length > 0 ? "." + string.Concat(fraction.Where(c => c is '0' or '#' or '?').Select(c => c == '0' ? '0' : '#')) : "");
            // A pattern with only # or ? in its whole part and no fraction still needs a digit
            // specifier.
            if (!net.Contains('0') && !net.Contains('#')) net = "#";
            // Grouping with no forced digit after it gets one more #: "#,###.##" becomes "#,##.##"
            // above and "#,###.##" here.
            if (net.StartsWith("#,##") && !net[4..].StartsWith('0')) net = "#,##" + "#" + net[4..];
            number = value.ToString(net, CultureInfo.InvariantCulture);
            if (number.EndsWith('.')) number = number[..^1];
            // Text between the whole number's digits (000-00-0000) takes the digits from the right.
            if (whole.Any(c => c is not ('0' or '#' or '?' or ',')))
            {
                var dot = number.IndexOf('.');
                // Only the whole part goes through Spread; the point and decimals are added back
                // unchanged.
                number = Spread(whole, dot < 0 ? number : number[..dot]) + (dot < 0 ? "" : number[dot..]);
            }
        }
        // An @ in a number section prints nothing.
        return prefix.Replace("\u0001", "") + number + suffix.Replace("\u0001", "");
    }

    /// <summary>The digits laid into a whole-number pattern from the right; digits left over go in front.</summary>
    private static string Spread(string pattern, string digits)
    {
        // The sign is kept apart and only digits go on, so grouping commas from the formatted
        // number are dropped.
        var sign = digits.StartsWith('-') ? "-" : "";
        var left = new string([.. digits.Where(char.IsDigit)]);
        var text = new StringBuilder();
        int next = left.Length - 1;
        for (int i = pattern.Length - 1; i >= 0; i--)
        {
            char c = pattern[i];
            if (c is '0' or '#' or '?')
            {
                // Past the digits, 0 pads with "0", ? with a space, and # with nothing:
                // "000-00-0000" with "12345" gives "000-01-2345".
                if (next >= 0) text.Insert(0, left[next--]);
                else if (c == '0') text.Insert(0, '0');
                else if (c == '?') text.Insert(0, ' ');
            }
            else if (c != ',') text.Insert(0, c);
        }
        // Digits that found no placeholder go in front: "0-0" with "1234" gives "123-4".
        return sign + (next >= 0 ? left[..(next + 1)] : "") + text;
    }

    /// <summary>
    /// One bracket group with no ']' inside; group 1 is the text between the brackets.
    /// </summary>
    [GeneratedRegex(@"\[([^\]]*)\]")]
    private static partial Regex Tag();

    /// <summary>
    /// The two-character operators come first in the alternation so "&gt;=" is not read as "&gt;"
    /// followed by "=".
    /// </summary>
    [GeneratedRegex(@"^(>=|<=|<>|>|<|=)\s*(-?[\d.]+)$")]
    private static partial Regex Condition();
}
