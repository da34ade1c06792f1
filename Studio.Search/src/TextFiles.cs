using System.Text;
using System.Text.Unicode;

namespace Studio.Search;

/// <summary>
/// Reads a text file as text: ingesting a .txt, decoding a candidate's text layer, and reading a term
/// list for the report. One encoding guess for all of them, so a byte-order mark or a Windows-1252 byte
/// means the same thing wherever the file is read.
/// </summary>
/// <remarks>
/// The marks decide first, and a byte that is not valid UTF-8 is Windows-1252, not an unreadable file.
/// </remarks>
static class TextFiles
{
    /// <summary>
    /// The most one text file is read as: a file past it is read up to this length, so one oversized
    /// file is not allocated whole.
    /// </summary>
    public const long MaxBytes = 256L * 1024 * 1024;

    static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    static readonly Encoding Western;

    static TextFiles()
    {
        // Code page 1252 is not built into .NET; GetEncoding(1252) throws unless the code-pages
        // provider is registered first.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Western = Encoding.GetEncoding(1252);
    }

    /// <summary>
    /// The file's text, decoded by its byte-order mark or, without one, by a guess; at most
    /// <see cref="MaxBytes"/> of it.
    /// </summary>
    public static string Read(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: 1, FileOptions.SequentialScan);
        // The cast to int holds, since MaxBytes is below int.MaxValue; a larger file is read only
        // up to its first MaxBytes bytes.
        var bytes = new byte[(int)Math.Min(stream.Length, MaxBytes)];
        // If the file shrinks while it is being read, ReadExactly throws rather than returning a
        // shorter buffer.
        stream.ReadExactly(bytes);
        return Decode(bytes);
    }

    internal static string Decode(ReadOnlySpan<byte> bytes)
    {
        // The marks are checked in this order and stripped, so the text never starts with U+FEFF.
        if (bytes.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) return Encoding.UTF8.GetString(bytes[3..]);
        if (bytes.StartsWith(new byte[] { 0xFF, 0xFE })) return Encoding.Unicode.GetString(bytes[2..]);
        if (bytes.StartsWith(new byte[] { 0xFE, 0xFF })) return Encoding.BigEndianUnicode.GetString(bytes[2..]);

        // No mark: a mark-less little-endian UTF-16 file shows as a zero in many of its odd bytes.
        var head = bytes[..Math.Min(bytes.Length, 4096)];
        int zeros = 0;
        for (int i = 1; i < head.Length; i += 2) if (head[i] == 0) zeros++;
        // Over 16 bytes and more than a quarter of the odd bytes zero; an ASCII UTF-16LE head has
        // every odd byte zero.
        if (head.Length > 16 && zeros > head.Length / 4) return Encoding.Unicode.GetString(bytes);

        if (Utf8.IsValid(bytes)) return Encoding.UTF8.GetString(bytes);
        // Reached only when the bytes are not valid UTF-8, so the strict decoder throws and the
        // text falls to Windows-1252.
        try { return StrictUtf8.GetString(bytes); }
        catch (DecoderFallbackException)
        {
            // CP1252, not Latin-1: Windows text with curly quotes decodes to the quotes that were typed.
            return Western.GetString(bytes);
        }
    }
}
