using System.Globalization;
using System.Text;

namespace Studio.Formats;

/// <summary>A saved delimited format the drop-down can offer.</summary>
public sealed record DelimitedPreset(string Name, string Extension, DelimitedFormat Format)
{
    /// <summary>The preset's name followed by its three characters as glyphs: the drop-down's text for the preset.</summary>
    public string Text => $"{Name}  ({DelimiterChars.Glyph(Format.Delimiter)} " +
                          $"{DelimiterChars.Glyph(Format.Quote)} {DelimiterChars.Glyph(Format.NewlineInValue)})";
}

/// <summary>
/// The characters a delimited format offers, what each one shows as, and how typed text names one.
/// </summary>
public static class DelimiterChars
{
    /// <summary>Glyphs for the first 32 code points, as on a DOS PC.</summary>
    private const string DosSymbols = "␀☺☻♥♦♣♠•◘→◙♂♀♪♫☼►◄↕‼¶§▬↨↑↓␚←∟↔▲▼";

    /// <summary>Names of the characters a format commonly uses.</summary>
    private static readonly Dictionary<char, string> Names = new()
    {
        ['\x14'] = "pilcrow",
        ['þ'] = "thorn",
        ['®'] = "registered",
        [','] = "comma", ['\t'] = "tab", ['|'] = "pipe", [';'] = "semicolon",
        ['"'] = "double quote", ['\''] = "single quote", ['~'] = "tilde", ['^'] = "caret", ['\\'] = "backslash",
        [' '] = "space", ['\x1'] = "start of heading", ['\x7'] = "bell",
        ['\xB'] = "vertical tab", ['\x13'] = "device control 3"
    };

    /// <summary>What a character shows as: its glyph, or the word none.</summary>
    public static string Glyph(char? c) => c switch {
        null => "none",
        ' ' => "␠",
        < ' ' => DosSymbols[c.Value].ToString(),
        '\x7F' => "⌂",
        _ => c.Value.ToString()
    };

    /// <summary>What the word for a character says, or an empty string where it has none.</summary>
    public static string NameOf(char c) => Names.GetValueOrDefault(c, "");

    /// <summary>A character's glyph, its name and its code, or <c>None</c>.</summary>
    public static string Label(char? c)
    {
        // A missing character reads as None, the same word TryParse accepts for it.
        if (c is not { } ch) return "None";
        // A control character that has no name of its own is still called a control character; any
        // other unnamed character gets no name.
        string name = Names.TryGetValue(ch, out string? n) ? n : char.IsControl(ch) ? "control character" : "";
        // The label for a comma is ",  comma (44)". TryParse reads the code back out of the
        // trailing parentheses.
        return name.Length > 0 ? $"{Glyph(c)}  {name} ({(int)ch})" : $"{Glyph(c)}  ({(int)ch})";
    }

    /// <summary>The control character a DOS glyph or Control Pictures symbol stands for; <c>§</c> and all else stand for themselves.</summary>
    private static char Dos(char c)
    {
        // Each DosSymbols glyph's index is its code, so ¶ gives 20 and → gives 9 (tab).
        int i = DosSymbols.IndexOf(c);
        // § is kept as itself rather than read as code 21, because it is also an ordinary
        // printable character.
        if (i >= 0 && c != '§') return (char)i;
        // Control Pictures run from U+2400 for code 0 through U+241F for code 31.
        return c is >= '\u2400' and <= '\u241F' ? (char)(c - '\u2400') : c;
    }

    /// <summary>
    /// A character from a label's code in parentheses, a "code N" text, a single character or glyph, one of the
    /// words, or a number (decimal, or hex after <c>0x</c>, <c>\x</c> or <c>U+</c>) from 1 to 0xFFFF.
    /// </summary>
    /// <remarks>An empty box or <c>none</c> is valid only where <paramref name="allowNone"/> is set.</remarks>
    public static bool TryParse(string? text, bool allowNone, out char? value)
    {
        // Every false or None result leaves value null.
        value = null;
        // A null text counts as an empty box.
        if (text is null) return allowNone;
        // the code in a label's parentheses, or after "code "
        string keep = text.TrimEnd();
        // The '(' has to come after the label's glyph, so a text that starts with '(' isn't read
        // as a label. A length above 2 keeps ")" and "()" for the later checks.
        int paren = keep.LastIndexOf('(');
        string? code = keep.Length > 2 && keep.EndsWith(')') && paren > 0 ? keep[(paren + 1)..^1]
            : text.LastIndexOf("code ", StringComparison.OrdinalIgnoreCase) is >= 0 and var i ? text[(i + 5)..].Trim()
            : null;
        // Codes are decimal and must be 1 to 0xFFFF. A non-number in the parentheses falls through
        // to the other forms.
        if (code is not null && int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) &&
            parsed is >= 1 and <= 0xFFFF)
        {
            value = (char)parsed;
            return true;
        }
        // This is tested before trimming, so a lone space or tab is a character and not an empty
        // box.
        if (text.Length == 1) // exactly one character, even whitespace
        {
            value = Dos(text[0]);
            return true;
        }

        // Once trimmed, an empty box means None.
        string t = text.Trim();
        if (t.Length == 0) return allowNone;
        // One character padded with spaces, such as " | ".
        if (t.Length == 1)
        {
            value = Dos(t[0]);
            return true;
        }

        // The words are matched without regard to case.
        switch (t.ToLowerInvariant())
        {
            // Where None isn't allowed, this fails with value still null.
            case "none": return allowNone;
            case "tab" or "\\t" or "→": value = '\t'; return true;
            case "space" or "␠": value = ' '; return true;
            case "comma": value = ','; return true;
            case "pipe": value = '|'; return true;
            case "semicolon": value = ';'; return true;
            case "tilde": value = '~'; return true;
            case "caret": value = '^'; return true;
            case "thorn": value = 'þ'; return true;
            case "quote" or "double quote": value = '"'; return true;
            case "concordance" or "pilcrow": value = '\x14'; return true;
        }
        // A leading # is ignored, so "#44" and "#0x2C" both give a comma.
        string hex = t.TrimStart('#');
        // "0x2C", "\x2C" and "U+002C" are hex; a plain "44" is decimal. All four give a comma.
        bool isHex = hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ||
                     hex.StartsWith("\\x", StringComparison.OrdinalIgnoreCase);
        bool numeric = isHex
            ? int.TryParse(hex[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed)
            : hex.StartsWith("U+", StringComparison.OrdinalIgnoreCase)
                ? int.TryParse(hex[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed)
                : int.TryParse(hex, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed);
        if (numeric)
        {
            // Out-of-range numbers fail rather than being cut down to a char.
            if (parsed is < 1 or > 0xFFFF) return false;
            value = (char)parsed;
            return true;
        }
        return false;
    }

    /// <summary>The text with its line breaks and control characters shown as glyphs, for a box that won't take real ones.</summary>
    public static string Visible(string text)
    {
        // The 16 spare characters are room for lone \n, each of which grows by one.
        var s = new StringBuilder(text.Length + 16);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // A CRLF or a lone \n becomes ↵ followed by a real \n, so the box still shows the
            // lines. A lone \r shows as its DOS glyph.
            if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') { s.Append("↵\n"); i++; }
            else if (c == '\n') s.Append("↵\n");
            else s.Append(c < ' ' ? DosSymbols[c] : c);
        }
        return s.ToString();
    }

    /// <summary>What a combination of characters can't do, before anything is read or written.</summary>
    public static List<string> Check(DelimitedFormat f)
    {
        // An empty list means the combination can be used.
        var warnings = new List<string>();
        if (f.Quote is { } q && q == f.Delimiter)
            warnings.Add("The quote can't be the same character as the separator.");
        if (f.NewlineInValue is { } n && (n == f.Delimiter || n == f.Quote))
            warnings.Add("The line-break stand-in can't be the separator or the quote.");
        if (f.Delimiter is '\n' or '\r' || f.Quote is '\n' or '\r')
            warnings.Add("A line break can't be used as the separator or quote.");
        if (f.MultiValueSeparator == f.Delimiter)
            warnings.Add("Several values in one cell can't be split by the separator itself.");
        return warnings;
    }

    /// <summary>The offered separators; Concordance's comes first.</summary>
    public static IReadOnlyList<char> Separators { get; } =
        ['\x14', ',', '\t', '|', ';', '~', '^', '\x1', '\x7'];

    /// <summary>The offered quotes, or None; Concordance's <c>þ</c> leads.</summary>
    public static IReadOnlyList<char?> Quotes { get; } = ['þ', '"', '^', '~', '\'', null];

    /// <summary>The offered stand-ins for a newline in a value, or None.</summary>
    public static IReadOnlyList<char?> Newlines { get; } = ['®', '~', '\x0B', '\x13', null];

    /// <summary>The offered separators for several values in one cell.</summary>
    public static IReadOnlyList<char> MultiValues { get; } = [';', ',', '|', '~', '\\'];
}
