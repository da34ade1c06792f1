using System.Text;

namespace Studio.Formats;

/// <summary>
/// Text files arrive in every encoding—UTF-8, UTF-16, legacy ANSI code pages.
/// .NET ships more than 150 code pages; this app chooses that list by hand, how to
/// show each one, and what a good guess looks like.
/// </summary>
public static class TextEncodings
{
    /// <summary>
    /// Utf8 and Utf8NoBom are separate instances with the same settings; ForWriting and DisplayName
    /// tell them apart only by reference, so the two must stay distinct objects.
    /// </summary>
    public static Encoding Utf8 { get; } = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    public static Encoding Utf8WithBom { get; } = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
    /// <summary>
    /// Works only after the static constructor has registered the code-pages provider; it returns a
    /// fresh lookup on every read, so reference checks against it never match.
    /// </summary>
    public static Encoding Windows1252 => Encoding.GetEncoding(1252);
    public static Encoding Utf16 { get; } = new UnicodeEncoding(bigEndian: false, byteOrderMark: true);
    public static Encoding Utf16BigEndian { get; } = new UnicodeEncoding(bigEndian: true, byteOrderMark: true);
    public static Encoding Utf8NoBom { get; } = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    public static Encoding Ascii => Encoding.ASCII;

    static TextEncodings()
    {
        // Makes Encoding.GetEncoding(<code page>) available beyond the built-in set.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// What to write with. A BOM on a UTF-8 file is the right default for UTF-8 data:
    /// Excel, older SQL Server bulk-load tools and Windows classic apps all assume an
    /// ANSI code page without it. UTF-8 *without BOM* is what Linux tools and many
    /// loaders want — the user decides by picking <see cref="Utf8NoBom"/>.
    /// </summary>
    public static Encoding ForWriting(Encoding e)
        => ReferenceEquals(e, Utf8NoBom) ? Utf8 :
           e.CodePage == Encoding.UTF8.CodePage ? Utf8WithBom :
           e;

    /// <summary>Names for pickers.</summary>
    public static string DisplayName(Encoding e)
        => ReferenceEquals(e, Utf8NoBom) ? "UTF-8 without BOM" : e.CodePage switch
        {
            65001 => "UTF-8",
            1252 => "Western European (ANSI)",
            1200 => "Unicode (UTF-16)",
            1201 => "Unicode (UTF-16 big-endian)",
            20127 => "ASCII",
            28591 => "Latin-1 (ISO 8859-1)",
            1250 => "Central European (ANSI)",
            1251 => "Cyrillic (ANSI)",
            932 => "Japanese (Shift-JIS)",
            936 => "Chinese Simplified (GBK)",
            950 => "Chinese Traditional (Big5)",
            949 => "Korean",
            _ => e.EncodingName
        };

    /// <summary>The encodings this app offers by default, in pick order.</summary>
    public static IReadOnlyList<Encoding> Common =>
    [
        Utf8, Windows1252, Utf16, Utf16BigEndian, Ascii,
        Encoding.GetEncoding(28591), Encoding.GetEncoding(1250), Encoding.GetEncoding(1251),
        Encoding.GetEncoding(932), Encoding.GetEncoding(936), Encoding.GetEncoding(950), Encoding.GetEncoding(949)
    ];

    /// <summary>
    /// What to offer when exporting or writing: UTF-8 (written with a BOM), UTF-8
    /// without BOM, then the rest of <see cref="Common"/>.
    /// </summary>
    public static IReadOnlyList<Encoding> ForExport =>
        [Utf8, Utf8NoBom, .. Common.Skip(1)];

    /// <summary>
    /// True when every character can be written in the encoding without falling back
    /// to a replacement character.
    /// </summary>
    public static bool CanHold(Encoding e, IEnumerable<char> chars)
    {
        // UTF-8 and UTF-16 are Unicode encodings and can hold all chars.
        if (e.CodePage is 65001 or 1200 or 1201)
        {
            return true;
        }

        // A copy that throws instead of substituting, so one unmappable char shows up as an
        // exception rather than a silent replacement character.
        Encoding check = Encoding.GetEncoding(e.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        foreach (char ch in chars)
        {
            // Chars are encoded one at a time, so a surrogate pair is split and each half fails on
            // its own in every non-Unicode code page.
            try { check.GetBytes(new[] { ch }); }
            catch (EncoderFallbackException) { return false; }
        }
        return true;
    }

    /// <summary>
    /// A BOM is decisive. Then: NUL bytes in a Latin-looking head usually mean UTF-16.
    /// Then: bytes that are valid UTF-8 are UTF-8. Everything else is Windows-1252.
    /// </summary>
    public static Encoding Detect(string path)
    {
        using FileStream f = File.OpenRead(path);
        // Sniffs at most the first 1 MiB (1 << 20 = 1,048,576 bytes); a file shorter than that is
        // read whole.
        byte[] head = new byte[1 << 20];
        int n = f.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        // A read that came back short of the buffer reached end of file, so the span is the whole
        // file and is never trimmed.
        return Detect(head.AsSpan(0, n), isWholeFile: n < head.Length);
    }

    internal static Encoding Detect(ReadOnlySpan<byte> start, bool isWholeFile)
    {
        if (start.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) return Utf8;
        if (start.StartsWith(new byte[] { 0xFF, 0xFE })) return Utf16;
        // Builds a new instance rather than returning Utf16BigEndian, so callers comparing by
        // reference will not see the property.
        if (start.StartsWith(new byte[] { 0xFE, 0xFF })) return new UnicodeEncoding(bigEndian: true, byteOrderMark: true);

        // UTF-16 without a BOM: alternating nulls—on ASCII text every other byte is 0.
        ReadOnlySpan<byte> sample = start[..Math.Min(start.Length, 4096)];
        int nulls = 0;
        // Checks only odd offsets, the high bytes of little-endian UTF-16; big-endian text with no
        // BOM has its zeros at even offsets and is not caught here.
        for (int i = 1; i < sample.Length; i += 2)
        {
            if (sample[i] == 0) nulls++;
        }

        // At least 17 bytes, and over a quarter of them zero at odd offsets: a 4096-byte sample
        // needs more than 1024, about half of the 2048 odd positions, as plain ASCII in UTF-16LE
        // would give.
        if (sample.Length > 16 && nulls > sample.Length / 4) return Utf16;

        // The 1 MiB we sniff is a hard prefix, not the file: cutting it mid-way through
        // one multi-byte character (every accented letter in French text) would make a
        // whole UTF-8 file "invalid". Forgive a few dangling continuation bytes at the
        // cut and take off the unfinished character's lead byte.
        if (!isWholeFile)
        {
            int end = start.Length;
            while (end > 0 && start.Length - end < 4 && (start[end - 1] & 0b1100_0000) == 0b1000_0000) end--;
            // A byte of 0xC0 or more is a multi-byte lead whose character was cut off at the end
            // of the prefix.
            if (end > 0 && start[end - 1] >= 0xC0) end--;
            start = start[..end];
        }

        // An empty or fully trimmed span counts as valid UTF-8, so an empty file detects as UTF-8.
        return System.Text.Unicode.Utf8.IsValid(start) ? Utf8 : Windows1252;
    }
}
