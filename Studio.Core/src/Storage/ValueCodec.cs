/*
 * Converts field values between their in-memory form and what the file keeps. Encode flattens a
 * value to null, text, a long or a double. Decode rebuilds the form the field type calls for, and
 * hands back text whenever the stored value doesn't parse as that type. Multiple choices are kept
 * as a JSON array of strings, and Text renders each list item before it goes into that array.
 */
using System.Collections;
using System.Globalization;
using System.Text.Json;
using Studio.Core.Model;

namespace Studio.Core.Storage;

/// <summary>
/// How a field value is kept in the file and read back in the form its field type gives it: text,
/// string[] for multiple choices, bool, long, decimal, DateOnly, DateTime and TimeOnly.
/// </summary>
internal static class ValueCodec
{
    private static readonly CultureInfo I = CultureInfo.InvariantCulture;

    /// <summary>The value as the file keeps it; null (or nothing) when there's no value.</summary>
    public static object? Encode(FieldType type, object? value)
    {
        // String cases must come before the IEnumerable case, because a string is itself
        // enumerable and would otherwise be split into characters.
        switch (value)
        {
            case null or DBNull: return null;
            // An empty string counts as no value, just like null.
            case string s when s.Length == 0: return null;
            // A single string for a multi-value field becomes a one-item array, so "Red" is kept
            // as ["Red"] and reads back like any other list.
            case string s when type == FieldType.MultiValue: return JsonSerializer.Serialize(new[] { s });
            case string s: return s;
            // Booleans are kept as 1 or 0; Decode's YesNo case treats any nonzero long as true.
            case bool b: return b ? 1L : 0L;
            case long or int or short or byte: return Convert.ToInt64(value, I);
            case double d: return d;
            case float f: return (double)f;
            case decimal m: return m.ToString(I);
            case DateOnly d: return d.ToString("yyyy-MM-dd", I);
            case TimeOnly t: return t.ToString("HH:mm:ss.FFFFFFF", I);
            // A midnight value in a Date field is kept as the date alone; any other time keeps up
            // to seven fraction digits, and F drops trailing zeros.
            case DateTime t: return t.ToString(type == FieldType.Date && t.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-ddTHH:mm:ss.FFFFFFF", I);
            // The offset is not kept: the value is converted to UTC first.
            case DateTimeOffset t: return t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFF", I);
            case TimeSpan t: return t.ToString("c", I);
            case IEnumerable list:
                // Items are flattened through Text and empty ones are dropped, so {"A", "", true}
                // becomes ["A","Yes"]; a list with nothing left is kept as null.
                var items = list.Cast<object?>().Select(x => Text(x)).Where(x => x.Length > 0).ToArray();
                return items.Length == 0 ? null : JsonSerializer.Serialize(items);
            default: return Convert.ToString(value, I);
        }
    }

    /// <summary>The kept value in its field type's form; what doesn't read as that type stays text.</summary>
    public static object? Decode(FieldType type, object? stored)
    {
        if (stored is null or DBNull) return null;
        var text = stored as string;
        switch (type)
        {
            case FieldType.MultiValue:
                if (text is null) return new[] { Text(stored) };
                // Malformed JSON falls through to the semicolon split, where "A; B;;" gives
                // ["A","B"].
                if (text.StartsWith('['))
                    try { return JsonSerializer.Deserialize<string[]>(text); } catch (JsonException) { }
                return text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            case FieldType.YesNo:
                if (stored is long b) return b != 0;
                if (bool.TryParse(text, out var yes)) return yes;
                break;
            case FieldType.Integer:
            case FieldType.FileSize:
                if (stored is long l) return l;
                // Only whole doubles are accepted, so 3.0 gives 3; 3.5 falls through and comes
                // back as the text "3.5".
                if (stored is double dl && dl == Math.Truncate(dl)) return (long)dl;
                if (long.TryParse(text, NumberStyles.Integer, I, out var parsedLong)) return parsedLong;
                break;
            case FieldType.Decimal:
                if (stored is long dec) return (decimal)dec;
                if (stored is double dbl) return (decimal)dbl;
                if (decimal.TryParse(text, NumberStyles.Number, I, out var parsedDecimal)) return parsedDecimal;
                break;
            case FieldType.Date:
                if (DateOnly.TryParseExact(text, "yyyy-MM-dd", I, DateTimeStyles.None, out var date)) return date;
                // Date text that carries a time stays a DateTime unless that time is midnight.
                if (DateTime.TryParse(text, I, DateTimeStyles.None, out var dateTime)) return dateTime.TimeOfDay == TimeSpan.Zero ? DateOnly.FromDateTime(dateTime) : dateTime;
                break;
            case FieldType.DateTime:
                if (DateTime.TryParse(text, I, DateTimeStyles.None, out var moment)) return moment;
                break;
            case FieldType.Time:
                if (TimeOnly.TryParse(text, I, out var time)) return time;
                break;
            default:
                return text ?? Text(stored);
        }
        return text ?? Text(stored);
    }

    /// <summary>Any value as invariant text.</summary>
    public static string Text(object? value) => value switch
    {
        null => "",
        string s => s,
        bool b => b ? "Yes" : "No",
        DateOnly d => d.ToString("yyyy-MM-dd", I),
        TimeOnly t => t.ToString("HH:mm:ss", I),
        DateTime t => t.TimeOfDay == TimeSpan.Zero ? t.ToString("yyyy-MM-dd", I) : t.ToString("yyyy-MM-dd HH:mm:ss", I),
        string[] many => string.Join("; ", many),
        _ => Convert.ToString(value, I) ?? ""
    };
}
