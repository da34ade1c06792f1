using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Studio.Core.Model;

namespace Studio.Relativity.Json;

// Reading typed values back out of the ObjectManager's JSON.
//
// Relativity hands every empty field back as JSON null regardless of its type, and every non-empty field back as a
// normal JSON value: currency as a number or a monetary string; a date as an ISO timestamp; a yes/no field as a real
// boolean or as "Yes"/"No" text. These helpers accept all of those, so the rest of the app never has to know which
// shape a given workspace's schema happened to produce.
//
// They return null for anything that doesn't look like a value of the requested shape.
internal static class ObjectValues
{
    // Relativity's placeholder in place of a long-text cell.
    public const string LongTextToken = "#KCURA99DF2F0FEB88420388879F1282A55760#";

    /// <summary>
    /// Compares the whole string exactly, so a cell that merely contains the placeholder among
    /// other text is not treated as one.
    /// </summary>
    public static bool IsLongTextToken(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) && s == LongTextToken;

    // Any scalar as text: a number as the JSON writes it, a boolean as "Yes" or "No", a linked object by its name and a
    // list as its names joined together.
    public static string? String(this JsonNode? node) => node switch
    {
        null => null,
        JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(),
        JsonValue v when v.GetValueKind() == JsonValueKind.Number => v.ToJsonString(),
        JsonValue v when v.GetValueKind() is JsonValueKind.True or JsonValueKind.False => v.GetValue<bool>() ? "Yes" : "No",
        JsonValue v when v.GetValueKind() == JsonValueKind.Null => null,
        JsonObject o => NameOf(o),
        JsonArray a => string.Join("; ", a.Select(String).Where(s => !string.IsNullOrEmpty(s))),
        _ => null,
    };

    // A linked object's reasonable name: its Name or FullName if it has one, else the number it links to.
    public static string? NameOf(JsonObject o)
    {
        // Keys are tried in this order and the first non-empty string wins, so an object carrying
        // both Name and EmailAddress is shown by its Name.
        foreach (var key in new[] { "Name", "FullName", "Filename", "FileName", "EmailAddress", "Email Address" })
        {
            if (o[key] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrEmpty(s)) return s;
        }
        // Falls back to the linked artifact's ID as text; null when the object carries neither a
        // name nor a readable ID.
        return ArtifactId(o)?.ToString(CultureInfo.InvariantCulture);
    }

    public static int? ArtifactId(JsonNode? node)
    {
        // Accepts either a bare ID or an object holding one under any of three spellings of the
        // key.
        var value = node is JsonObject o ? o["ArtifactID"] ?? o["ArtifactId"] ?? o["artifactID"] : node;
        if (value is not JsonValue v) return null;
        if (v.TryGetValue<int>(out var i)) return i;
        // A long outside the int range yields null rather than a truncated ID.
        if (v.TryGetValue<long>(out var l) && l is >= int.MinValue and <= int.MaxValue) return (int)l;
        // Digits sent as text, such as "1234567", are parsed with the invariant culture so the
        // machine's locale can't change the result.
        return v.TryGetValue<string>(out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : null;
    }

    public static decimal? Decimal(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        // A JSON number is taken as it is, before any text handling.
        if (v.TryGetValue<decimal>(out var d)) return d;
        // A currency amount as text often carries the symbol and thousands separators.
        return v.TryGetValue<string>(out var s)
            && decimal.TryParse(s.Replace("$", "", StringComparison.Ordinal), NumberStyles.Any, CultureInfo.GetCultureInfo("en-US"), out var p)
                ? p
                : null;
    }

    /// <summary>
    /// Anything not recognised, including "1", "0" or "Y", returns null rather than guessing.
    /// </summary>
    public static bool? Bool(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        if (v.TryGetValue<bool>(out var b)) return b;
        if (v.TryGetValue<string>(out var s))
        {
            if (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("yes", StringComparison.OrdinalIgnoreCase)) return true;
            if (s.Equals("false", StringComparison.OrdinalIgnoreCase) || s.Equals("no", StringComparison.OrdinalIgnoreCase)) return false;
        }
        return null;
    }

    public static DateTime? Date(JsonNode? node)
    {
        // Only text is read as a date; a JSON number is never taken as a timestamp.
        if (node is not JsonValue v || !v.TryGetValue<string>(out var s) || string.IsNullOrWhiteSpace(s)) return null;
        // Text with an offset becomes the UTC wall time with Unspecified kind, so
        // "2024-01-01T10:00:00+02:00" reads as 08:00. Text without one keeps the time as written.
        return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dto)
            // A timestamp ending in Z or carrying an offset says exactly where it happened; honour that rather than
            // the machine's own clock.
            ? (s.EndsWith('Z') || s.EndsWith("z", StringComparison.Ordinal) || System.Text.RegularExpressions.Regex.IsMatch(s, @"[+-]\d\d:?\d\d$")
                ? DateTime.SpecifyKind(dto.UtcDateTime, DateTimeKind.Unspecified)
                : dto.DateTime)
            : null;
    }

    // A multiple-choice or multi-object value as the list of names it represents.
    public static string[]? Names(JsonNode? node) => node switch
    {
        JsonArray a => a.Select(String).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!).ToArray() is { Length: > 0 } names ? names : null,
        JsonObject o => NameOf(o) is { } n ? [n] : null,
        JsonValue v when v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) => [s],
        _ => null,
    };

    // Converts a value as Relativity sent it into the CLR shape a matrix cell of the given type expects.
    //
    // Returns false when the value is present but can't honestly be converted to that type.
    public static bool TryToProject(JsonNode? node, FieldType target, out object? value)
    {
        value = null;
        // A missing node and a JSON null both count as a successful empty cell, whatever the
        // target type.
        if (node is null || (node is JsonValue nullValue && nullValue.GetValueKind() == JsonValueKind.Null)) return true;   // empty is empty

        switch (target)
        {
            case FieldType.Text:
            case FieldType.LongText:
                value = String(node);
                return true;
            case FieldType.SingleChoice:
                // A single-object field sent as an array keeps only its first non-blank name.
                value = node is JsonArray ? Names(node)?.FirstOrDefault() : String(node);
                return true;
            case FieldType.MultiChoice:
                value = Names(node);
                return true;
            case FieldType.WholeNumber:
                value = Long(node);
                // Blank text is an empty cell; any other value that fails to parse makes the
                // conversion report false.
                return value is not null || IsBlank(node);
            case FieldType.Decimal:
                value = Decimal(node);
                return value is not null || IsBlank(node);
            case FieldType.YesNo:
                value = Bool(node);
                return value is not null || IsBlank(node);
            case FieldType.DateTime:
                value = Date(node);
                return value is not null || IsBlank(node);
            case FieldType.Date:
                // The time of day is dropped after the same offset handling as DateTime, so the
                // date is the UTC date whenever an offset was given.
                value = Date(node) is { } d1 ? DateOnly.FromDateTime(d1) : (DateOnly?)null;
                return value is not null || IsBlank(node);
            case FieldType.Time:
                value = Date(node) is { } d2 ? TimeOnly.FromDateTime(d2) : (TimeOnly?)null;
                return value is not null || IsBlank(node);
            default:
                // An unrecognised field type always fails, even for a value that could be read as
                // text.
                return false;
        }
    }

    /// <summary>
    /// Only whitespace-only text counts as blank; a missing node or JSON null is handled before
    /// this is reached.
    /// </summary>
    private static bool IsBlank(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) && string.IsNullOrWhiteSpace(s);

    public static long? Long(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        if (v.TryGetValue<long>(out var l)) return l;
        // A whole-valued double such as 42.0 is accepted, while 42.5 gives null. Very large
        // doubles are cast unchecked.
        if (v.TryGetValue<double>(out var d) && Math.Abs(d % 1) < double.Epsilon) return (long)d;
        // Text such as "1,234" or "-5" is accepted; decimal points and currency symbols are not.
        return v.TryGetValue<string>(out var s) && long.TryParse(s, NumberStyles.AllowThousands | NumberStyles.AllowLeadingSign | NumberStyles.Integer, CultureInfo.InvariantCulture, out var p)
            ? p
            : null;
    }
}
