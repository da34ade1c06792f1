using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Studio.Formats.Chat;

/// <summary>
/// Small things the readers share: JSON that may be any type or missing, the
/// different ways platforms write a time, and putting a name on the file a
/// conversation comes out as.
/// </summary>
public static partial class ChatText
{
    /// <summary>A value as text, whatever type it is, or null where there is none.</summary>
    public static string? Str(JsonNode? node) =>
        node is not JsonValue v ? null
            : v.TryGetValue<string>(out string? s) ? s : v.ToString();

    public static bool Bool(JsonNode? node)
    {
        if (node is not JsonValue v) return false;
        // Takes a JSON true or the string "true" in any case; anything else is false.
        return v.TryGetValue(out bool b)
            ? b
            : v.TryGetValue(out string? s) && bool.TryParse(s, out b) && b;
    }

    public static long Long(JsonNode? node)
    {
        if (node is not JsonValue v) return 0;
        // A missing or unreadable number comes back as 0, so 0 cannot be told apart from absent.
        return v.TryGetValue(out long n)
            || (v.TryGetValue(out string? s) && long.TryParse(s, out n))
                ? n : 0;
    }

    public static System.Collections.Generic.IEnumerable<JsonNode> Items(JsonNode? node) =>
        node is JsonArray a ? a.OfType<JsonNode>() : [];

    /// <summary>
    /// A timestamp the way a platform writes it: a string with an offset on the end,
    /// or a string without one, which is taken as UTC. Null where there is none.
    /// </summary>
    public static DateTimeOffset? Time(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Narrow and ordinary no-break spaces, which some exports put before AM/PM, are turned
        // into plain spaces so the parse succeeds.
        text = text.Replace('\u202F', ' ').Replace('\u00A0', ' ').Trim();

        // An export does not tie itself to one machine's culture, so try the
        // invariant shape first and what this machine says second.
        if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, Money,
                                    out DateTimeOffset t)) return t;
        if (DateTimeOffset.TryParse(text, CultureInfo.CurrentCulture, Money,
                                    out t)) return t;
        return null;
    }

    /// <summary>
    /// With AssumeUniversal, a time with no offset is read as UTC.
    /// </summary>
    private const DateTimeStyles Money = DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal;

    /// <summary>A number of seconds since 1 January 1970, fractions allowed.</summary>
    public static DateTimeOffset? UnixTime(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double ms)
            ? DateTimeOffset.FromUnixTimeMilliseconds((long)(ms * 1000)) : null;

    /// <summary>
    /// Text out of the little HTML Teams puts a message in: the editor's own paragraphs
    /// and line breaks, not a web page. Tags are dropped and entities decoded.
    /// </summary>
    public static string FromHtml(string html)
    {
        // Break and closing block tags become newlines before the other tags are stripped, or
        // lines would run together.
        string t = BreakTags().Replace(html, "\n");
        t = Tags().Replace(t, "");
        t = WebUtility.HtmlDecode(t);
        // Three or more newlines in a row collapse to one blank line.
        t = BlankLines().Replace(t, "\n\n");
        return t.Trim();
    }

    /// <summary>
    /// A message's text as HTML: its own characters, its own line breaks, nothing else.
    /// </summary>
    public static string Html(string text) =>
        WebUtility.HtmlEncode(text).Replace("\n", "<br>");

    /// <summary>
    /// A file name for a conversation, kept short enough to be one, with the
    /// characters Windows will not keep taken out. A too-long name is cut down
    /// and given a little of itself to still be told apart by.
    /// </summary>
    public static string SafeName(string name)
    {
        char[] bad = Path.GetInvalidFileNameChars();
        // Characters Windows will not allow become _, so "a:b" and "a?b" both become "a_b".
        string cut = new([.. name.Select(c => bad.Contains(c) ? '_' : c)]);
        cut = cut.Trim().TrimEnd('.');

        if (cut.Length > 120)
        {
            // Path.GetExtension would take the last word-with-a-dot of a sentence
            // as a file extension. An extension is short and has no space in it.
            string ext = Path.GetExtension(cut);
            if (ext.Length > 12 || ext.Length == 0 || ext.Contains(' ')) ext = "";
            // The hash is taken over the name as given, so two long names that cut down alike
            // still differ by their first 8 hex characters.
            string original = System.Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(name))).AsSpan(0, 8).ToString().ToLowerInvariant();

            // Nine characters are kept back for the _ and the 8-character hash, so the result is
            // at most 120 characters, extension included.
            cut = cut.Substring(0, 120 - ext.Length - 9).TrimEnd(' ', '.') + "_" + original + ext;
        }
        return cut.Length == 0 ? "chat" : cut;
    }

    public static string Show(DateTimeOffset? t, TimeZoneInfo zone) =>
        t.HasValue ? TimeZoneInfo.ConvertTime(t.Value, zone).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "";

    [GeneratedRegex(@"<\s*(br|/p|/div|/li)\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex BreakTags();
    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex Tags();
    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex BlankLines();
}
