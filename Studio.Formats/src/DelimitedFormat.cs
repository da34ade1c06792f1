using System.Text;

namespace Studio.Formats;

/// <summary>
/// One tabular file's layout: a delimiter, an optional quote, the newline marker
/// for values that contain one, a multi-value separator, the encoding, header or
/// no header, and the line ending written on save. The presets below are always
/// offered; which one a file actually is comes from Detect, which only proposes.
/// </summary>
public sealed record DelimitedFormat
{
    /// <summary>The concordance field delimiter, U+0014, written ⟨DC4⟩ in the menus.</summary>
    public const char ConcordanceDelimiter = '\u0014';
    /// <summary>The concordance quote, U+00FE, written ⟨þ⟩ in the menus.</summary>
    public const char ConcordanceQuote = 'þ';
    /// <summary>The concordance newline marker, U+00AE, written ⟨®⟩ in the menus.</summary>
    public const char ConcordanceNewline = '®';

    /// <summary>The program's default layout: concordance .dat, þ-quoted, UTF-8.</summary>
    public static DelimitedFormat Concordance { get; } = new();

    /// <summary>CSV (RFC 4180): commas, double-quoted, newlines written raw.</summary>
    public static DelimitedFormat Csv { get; } = new()
    {
        Delimiter = ',',
        Quote = '"',
        NewlineInValue = null,
    };

    /// <summary>Tabs, newlines written raw.</summary>
    public static DelimitedFormat Tab { get; } = new()
    {
        Delimiter = '\t',
        Quote = null,
        NewlineInValue = null,
    };

    /// <summary>Every preset the program recognises.</summary>
    public static IReadOnlyList<DelimitedPreset> Presets { get; } =
    [
        new DelimitedPreset("Concordance", ".dat", Concordance),
        new DelimitedPreset("CSV", ".csv", Csv),
        new DelimitedPreset("Tab", ".txt", Tab with { NewlineInValue = ConcordanceNewline }),
        new DelimitedPreset("Tab with quotes", ".txt",
            Tab with { Quote = '"', NewlineInValue = ConcordanceNewline }),
        new DelimitedPreset("Pipe", ".dat", new DelimitedFormat
        {
            Delimiter = '|', Quote = null, NewlineInValue = ConcordanceNewline,
        }),
        new DelimitedPreset("Pipe and caret", ".dat", new DelimitedFormat
        {
            Delimiter = '|', Quote = '^', NewlineInValue = ConcordanceNewline,
        }),
        new DelimitedPreset("Semicolon", ".csv", new DelimitedFormat
        {
            Delimiter = ';', Quote = '"', NewlineInValue = null,
            MultiValueSeparator = ',',
        }),
        new DelimitedPreset("Tilde", ".txt", new DelimitedFormat
        {
            Delimiter = '~', Quote = null, NewlineInValue = ConcordanceNewline,
        }),
    ];

    /// <summary>Candidate delimiters the detector tries, in order.</summary>
    private static readonly char[] CandidateDelimiters =
        [ConcordanceDelimiter, '\t', '|', ',', ';', '~', '^'];

    /// <summary>Field delimiter.</summary>
    public char Delimiter { get; init; } = ConcordanceDelimiter;

    /// <summary>Quote character wrapping values, or null for none.</summary>
    public char? Quote { get; init; } = ConcordanceQuote;

    /// <summary>
    /// The character standing in for an embedded newline, or null where a newline
    /// is simply written.
    /// </summary>
    public char? NewlineInValue { get; init; } = ConcordanceNewline;

    /// <summary>Separator inside a value holding several ("a;b;c").</summary>
    public char MultiValueSeparator { get; init; } = ';';

    /// <summary>Character and byte encoding.</summary>
    public Encoding Encoding { get; init; } = TextEncodings.Utf8;

    /// <summary>Whether the first row is a header.</summary>
    public bool HasHeader { get; init; } = true;

    /// <summary>Line terminator written on save.</summary>
    public string LineEnding { get; init; } = "\r\n";

    /// <summary>What an embedded delimiter or newline means on reading.</summary>
    public QuoteInValue QuoteInValue { get; init; }

    /// <summary>
    /// The name a preset goes by if one matches this layout — what the status bar
    /// says a file is, not the characters spelled out.
    /// </summary>
    public DelimitedPreset? MatchingPreset() =>
        Presets.FirstOrDefault(p => p.Format.Delimiter == Delimiter
            && p.Format.Quote == Quote && p.Format.NewlineInValue == NewlineInValue
            && p.Format.MultiValueSeparator == MultiValueSeparator);

    /// <summary>One character as the menus say it — delegates to DelimiterChars.</summary>
    public static string Describe(char? c) => DelimiterChars.Label(c);

    /// <summary>A preset's name, or the characters spelled out, with the encoding's name.</summary>
    public override string ToString()
    {
        // The glyph and its name together, for a layout that matches no preset.
        static string Short(char c) => (DelimiterChars.Glyph(c) + " " + DelimiterChars.NameOf(c)).Trim();

        var encoding = TextEncodings.DisplayName(Encoding);
        // A layout matching a preset is named by it; the encoding is always shown since presets do
        // not compare it.
        if (MatchingPreset() is { } preset) return $"{preset.Name} layout, {encoding}";
        return $"fields split by {Short(Delimiter)}, "
            + $"{(Quote is { } q ? "quoted with " + Short(q) : "no quotes")}, {encoding}";
    }

    /// <summary>
    /// Reads the start of a file and proposes a layout, with the encoding
    /// detected from the file.
    /// </summary>
    public static DelimitedFormat Detect(string path)
    {
        var encoding = TextEncodings.Detect(path);
        using var reader = new StreamReader(path, encoding, detectEncodingFromByteOrderMarks: true);
        // Only the first 65536 characters are sampled, so a long file's layout rests on its
        // opening rows.
        var buffer = new char[65536];
        var read = reader.ReadBlock(buffer, 0, buffer.Length);
        // The detected encoding replaces DetectText's default, which knows nothing of bytes.
        return DetectText(new string(buffer, 0, read)) with { Encoding = encoding };
    }

    /// <summary>
    /// The reading-and-splitting step on its own, apart from Detect's encoding
    /// detection and reading from disk, so it can be tested with nothing but text.
    /// </summary>
    internal static DelimitedFormat DetectText(string start)
    {
        // A byte order mark left in the text would hide a leading quote from the check below.
        start = start.TrimStart('\uFEFF');

        var first = start.Length > 0 ? start[0] : '\0';
        // A leading " or þ is taken as the quote at once; other characters need the first-line
        // test below.
        char? quote = first is '"' or ConcordanceQuote ? first : null;

        // A first line that starts and ends with the same punctuation or symbol
        // character is taken as quoted with it.
        if (quote == null && (char.IsPunctuation(first) || char.IsSymbol(first)))
        {
            var lineEnd = start.IndexOfAny(['\r', '\n']);
            var firstLine = (lineEnd < 0 ? start : start[..lineEnd]).TrimEnd();
            // More than two characters means a line like "||" cannot pass as a quoted empty field.
            if (firstLine.Length > 2 && firstLine[^1] == first) quote = first;
        }

        // Lines are split outside quotes so a value holding a newline stays one line; blank lines
        // are dropped so they cannot pull the count.
        var lines = SplitLines(start, quote).Take(25).Where(l => l.Length > 0).ToList();
        // A full buffer probably cut its last line off partway through, so that
        // line is dropped when there are others to count on.
        if (lines.Count > 1 && start.Length >= 65535) lines.RemoveAt(lines.Count - 1);

        // Score each candidate by how many lines agree with the first line's
        // count, weighted by 1000, plus that count.
        var best = CandidateDelimiters[0];
        // Starting below zero lets any candidate that appears at all win; if none appears in the
        // first line, the concordance delimiter is kept.
        var bestScore = -1;
        foreach (var candidate in CandidateDelimiters)
        {
            // The quote character cannot also be the delimiter.
            if (candidate == quote) continue;
            var counts = lines.Select(l => CountOutsideQuotes(l, candidate, quote)).ToList();
            // A candidate absent from the first line is not considered, since every other line is
            // measured against it.
            if (counts.Count == 0 || counts[0] == 0) continue;
            // Agreement outweighs count: 25 lines agreeing on 2 score 25002, ahead of 24 lines
            // agreeing on 40 at 24040.
            var score = (counts.Count(c => c == counts[0]) * 1000) + counts[0];
            if (score > bestScore) { bestScore = score; best = candidate; }
        }

        // A quote confirmed by the chosen delimiter being followed by þ, or else by ".
        if (quote == null && first != '\0')
        {
            // þ is checked first, so a file holding both ⟨DC4⟩þ and ," runs is taken as
            // concordance.
            if (start.Contains(best + "" + ConcordanceQuote)) quote = ConcordanceQuote;
            else if (start.Contains(best + "\"")) quote = '"';
        }

        // Concordance quote or delimiter implies the ® newline marker even when none appears in
        // the sample.
        var newline = quote == ConcordanceQuote || best == ConcordanceDelimiter
            ? (char?)ConcordanceNewline : null;
        // A file already carrying ⟨®⟩ keeps it as the newline marker.
        if (newline == null && start.Contains(ConcordanceNewline)) newline = ConcordanceNewline;

        return new DelimitedFormat
        {
            Delimiter = best, Quote = quote, NewlineInValue = newline,
            MultiValueSeparator = best == ';' ? ',' : ';',
        };
    }

    /// <summary>
    /// Splits text on line ends that are not inside quotes — CR or LF, an
    /// embedded one wrapped in quotes staying part of the value.
    /// </summary>
    private static IEnumerable<string> SplitLines(string text, char? quote)
    {
        var sb = new StringBuilder();
        var inQuote = false;
        foreach (var c in text)
        {
            // The quote toggles before the line-end test, so a line end right after a closing
            // quote splits again.
            if (quote is { } q && c == q) inQuote = !inQuote;
            if (!inQuote && (c == '\n' || c == '\r'))
            {
                // CR LF gives one split with no empty line between, since an empty builder is not
                // returned.
                if (sb.Length > 0) yield return sb.ToString();
                sb.Clear();
                continue;
            }
            sb.Append(c);
        }
        if (sb.Length > 0) yield return sb.ToString();
    }

    /// <summary>How many of a line's delimiters fall outside a quoted region.</summary>
    private static int CountOutsideQuotes(string line, char delimiter, char? quote)
    {
        var count = 0;
        var inQuote = false;
        foreach (var c in line)
        {
            if (quote is { } q && c == q)
            {
                // Quote characters are never counted as delimiters even when they are the
                // candidate, though DetectText already skips that case.
                inQuote = !inQuote;
                continue;
            }
            if (c == delimiter && !inQuote) count++;
        }
        return count;
    }
}
