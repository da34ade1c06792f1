using System.Globalization;
using Studio.Core.Model;

namespace Studio.Formats;

/// <summary>
/// A load file is untyped at rest—every column is text. This knows what a value is
/// supposed to be *before* it is stored, so a “Yes” in a number column, or a date
/// that can't be read, is caught as a column problem rather than discovered during
/// a review session.
/// </summary>
public static class ValueParser
{
    /// <summary>
    /// Looked up case-insensitively; "1" and "0" are here too, so GuessType has to test for a
    /// non-digit word to keep 0/1 columns numeric.
    /// </summary>
    private static readonly string[] TrueWords = ["y", "yes", "true", "t", "1"];
    private static readonly string[] FalseWords = ["n", "no", "false", "f", "0"];

    private static readonly string[] IsoDates = ["yyyy-MM-dd", "yyyyMMdd", "yyyy/MM/dd", "yyyy-M-d", "yyyy/M/d"];
    private static readonly string[] MonthFirstDates = ["MM/dd/yyyy", "M/d/yyyy", "MM-dd-yyyy", "M-d-yyyy", "MM/dd/yy", "M/d/yy", "MM.dd.yyyy"];
    private static readonly string[] DayFirstDates = ["dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "d-M-yyyy", "dd/MM/yy", "d/M/yy", "dd.MM.yyyy"];

    private static readonly NumberFormatInfo DollarFormat = new() { CurrencySymbol = "$" };

    private static readonly string[] Times =
        ["HH:mm:ss", "H:mm:ss", "HH:mm", "H:mm", "h:mm:ss tt", "h:mm tt", "hh:mm:ss tt", "hh:mm tt", "HH:mm:ss.fff", "HH:mm:ss.FFFFFFF"];

    /// <summary>An empty or blank value is no value, not an error.</summary>
    public static bool TryParse(FieldType type, string? text, DateOrder order, char multiValueSeparator, out object? value, out string? problem)
    {
        value = null;
        problem = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        // The trimmed copy feeds every type except Text and Memo, which keep the raw text.
        string s = text.Trim();
        switch (type)
        {
            case FieldType.Text:
            case FieldType.Memo:
            case FieldType.Choice:
                // Text is *not* trimmed - a reference or a document number can mean leading whitespace.
                value = type == FieldType.Choice ? s : text;
                return true;
            case FieldType.MultiValue:
                // Empty pieces and padding are dropped, so "a;;b " with ';' gives ["a", "b"]; a
                // value of only separators gives an empty array, not null.
                value = s.Split(multiValueSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                return true;
            case FieldType.YesNo:
                if (TrueWords.Contains(s, StringComparer.OrdinalIgnoreCase)) { value = true; return true; }
                if (FalseWords.Contains(s, StringComparer.OrdinalIgnoreCase)) { value = false; return true; }
                problem = $"“{Short(s)}” isn't Yes or No.";
                return false;
            case FieldType.Integer:
                // Invariant culture with thousands allowed: "1,234" gives 1234, while "1.5" and
                // values past the long range fail.
                if (long.TryParse(s, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out long l))
                {
                    value = l;
                    return true;
                }
                problem = $"“{Short(s)}” isn't a whole number.";
                return false;
            case FieldType.Decimal:
                // Invariant separators with a dollar sign: "$1,234.50" parses, "1.234,50" does not.
                if (decimal.TryParse(s, NumberStyles.Number | NumberStyles.AllowCurrencySymbol, DollarFormat, out decimal d))
                {
                    value = d;
                    return true;
                }
                problem = $"“{Short(s)}” isn't a number.";
                return false;
            case FieldType.Date:
                // The time part of a parsed value is discarded.
                if (TryDate(s, order, out DateTime dt))
                {
                    value = DateOnly.FromDateTime(dt);
                    return true;
                }

                problem = $"“{Short(s)}” isn't a date this app recognizes.";
                return false;
            case FieldType.Time:
                if (TryTime(s, out TimeOnly t))
                {
                    value = t;
                    return true;
                }

                problem = $"“{Short(s)}” isn't a time.";
                return false;
            case FieldType.DateTime:
                if (TryDate(s, order, out DateTime dateTime))
                {
                    value = dateTime;
                    return true;
                }

                problem = $"“{Short(s)}” isn't a date and time this app recognizes.";
                return false;
            default:
                value = text;
                return true;
        }
    }

    /// <summary>
    /// Tries ISO and the declared order's formats, then a date followed by a time, then
    /// whatever .NET can make sense of in a culture with the declared order.
    /// </summary>
    public static bool TryDate(string s, DateOrder order, out DateTime result)
    {
        string[] formats = order switch
        {
            DateOrder.MonthFirst => IsoDates.Concat(MonthFirstDates).ToArray(),
            _ => IsoDates.Concat(DayFirstDates).ToArray()
        };
        if (DateTime.TryParseExact(s, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out result))
        {
            return true;
        }

        // "2023-04-20 14:30" - a date with a time, with the date in any of the forms above.
        int space = s.IndexOfAny([' ', 'T']);
        // Splits at the first space or 'T' and needs text on both sides; the date part has to
        // match one of the exact formats.
        if (space > 0 && space < s.Length - 1
            && DateTime.TryParseExact(s[..space], formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime datePart)
            && TryTime(s[(space + 1)..].Trim(), out TimeOnly timePart))
        {
            result = datePart.Date + timePart.ToTimeSpan();
            return true;
        }

        // Last resort for forms the lists miss; the date order picks en-US or en-GB, so
        // "04/05/2023" is April 5 or 4 May.
        CultureInfo culture = CultureInfo.GetCultureInfo(order == DateOrder.MonthFirst ? "en-US" : "en-GB");
        // AdjustToUniversal converts a value that carries an offset to UTC, so such a result is
        // not local time the way the exact-format paths are.
        return DateTime.TryParse(s, culture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AdjustToUniversal, out result);
    }

    public static bool TryTime(string s, out TimeOnly result)
        => TimeOnly.TryParseExact(s, Times, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out result)
        || TimeOnly.TryParse(s, CultureInfo.InvariantCulture, out result);

    /// <summary>
    /// A guess, not a promise—the user can still pick any type. Yes/No wins only when
    /// some value is a word, so a column of 0s and 1s stays a whole number; values with
    /// a leading zero are identifiers, not numbers; anything else is plain text. Dates
    /// are deliberately not guessed here: “04/05/2023” is ambiguous enough that asking
    /// is better than being wrong silently.
    /// </summary>
    public static FieldType GuessType(IEnumerable<string?> samples, DateOrder order)
    {
        // Blank samples don't count; if every sample is blank the column is Text.
        List<string> values = samples.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!.Trim()).ToList();
        if (values.Count == 0)
        {
            return FieldType.Text;
        }

        // One line per record in a Concordance field - anything longer or multiline is a memo.
        if (values.Any(v => v.Length > 255 || v.Contains('\n')))
        {
            return FieldType.Memo;
        }

        if (values.All(v => TrueWords.Contains(v, StringComparer.OrdinalIgnoreCase) || FalseWords.Contains(v, StringComparer.OrdinalIgnoreCase)) &&
            values.Any(v => !v.All(char.IsAsciiDigit)))
        {
            return FieldType.YesNo;
        }

        // A leading zero blocks Integer ("007" stays Text) but a lone "0" is allowed; a mix of 0s
        // and 1s falls here, not YesNo.
        if (values.All(v => long.TryParse(v, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _) && (v.Length <= 1 || v[0] != '0')))
        {
            return FieldType.Integer;
        }

        return FieldType.Text;
    }

    /// <summary>
    /// Values over 40 chars become their first 37 plus "...", exactly 40 in all.
    /// </summary>
    private static string Short(string s) => s.Length > 40 ? s[..37] + "..." : s;
}
