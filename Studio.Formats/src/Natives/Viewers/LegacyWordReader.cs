using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Studio.Formats.Natives.Viewers;

/// <summary>
/// The text of an old (.doc) document. `WordDocument` is the stream that holds the text: before
/// version 101 it lies between two offsets, one byte per character; from version 101 on, the
/// piece table in the other stream (`0Table` or `1Table`) says where each piece of it is, with a
/// flag each that says whether the piece is written one byte or two per character.
/// </summary>
internal static class LegacyWordReader
{
    static LegacyWordReader() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <param name="Encrypted">The document has a password; `Paragraphs` is then empty.</param>
    public sealed record WordText(List<string> Paragraphs, bool Encrypted);

    public static WordText Read(byte[] data)
    {
        var file = new CompoundFile(data);
        var word = file.Root.Child("WordDocument")?.Read()
                   ?? throw new InvalidDataException("The file has no Word document inside.");

        // Below 512 bytes the header fields read further down would be out of range.
        if (word.Length < 512 || BinaryPrimitives.ReadUInt16LittleEndian(word) is not (0xA5EC or 0xA5DC))
            throw new InvalidDataException("The Word document inside isn't one this reader knows.");

        var version = BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(2));
        var flags = BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(10));
        // Bit 0x0100 of the header flags marks an encrypted document, whose text is not readable
        // here.
        if ((flags & 0x0100) != 0)
            return new WordText([], true);

        // The main text's length in characters; anything past it is footnotes, headers and the
        // like, cut off below.
        var ccpText = BinaryPrimitives.ReadInt32LittleEndian(word.AsSpan(76));

        string text;
        if (version < 101)
        {
            var start = BinaryPrimitives.ReadInt32LittleEndian(word.AsSpan(24));
            var end = Math.Min(BinaryPrimitives.ReadInt32LittleEndian(word.AsSpan(28)), word.Length);
            text = start >= 0 && end > start ? Encoding.GetEncoding(1252).GetString(word, start, end - start) : "";
        }
        else
        {
            // Bit 0x0200 chooses which of the two table streams holds the piece table.
            var table = file.Root.Child((flags & 0x0200) != 0 ? "1Table" : "0Table")?.Read()
                        ?? throw new InvalidDataException("The document's table stream is missing.");

            var fcClx = BinaryPrimitives.ReadInt32LittleEndian(word.AsSpan(418));
            var lcbClx = BinaryPrimitives.ReadInt32LittleEndian(word.AsSpan(422));
            text = Pieces(word, table, fcClx, lcbClx);
        }

        if (ccpText > 0 && ccpText < text.Length) text = text[..ccpText];
        return new WordText(Clean(text), false);
    }

    /// <summary>The piece table: pieces folded into one text, every piece having a flag
    /// that says whether its text is one byte per character or two, and where it starts either way.</summary>
    private static string Pieces(byte[] word, byte[] table, int fcClx, int lcbClx)
    {
        if (fcClx < 0 || lcbClx <= 0 || fcClx + lcbClx > table.Length)
            throw new InvalidDataException("The document's text index is damaged.");

        var at = fcClx;
        var end = fcClx + lcbClx;
        // Blocks of type 1 hold formatting, each with a two-byte size after its type byte; they
        // are skipped until the piece table, type 2.
        while (at < end && table[at] == 0x01)
            at += 3 + BinaryPrimitives.ReadUInt16LittleEndian(table.AsSpan(at + 1));

        if (at >= end || table[at] != 0x02)
            throw new InvalidDataException("The document's text index is damaged.");

        var length = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(at + 1));
        at += 5;
        // The piece table is n+1 four-byte character positions then n eight-byte descriptors, so
        // its length is 4 + 12n; 40 bytes means 3 pieces.
        var pieceCount = (length - 4) / 12;

        var result = new StringBuilder();
        var cp1252 = Encoding.GetEncoding(1252);
        for (var i = 0; i < pieceCount; i++)
        {
            var start = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(at + i * 4));
            var next = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(at + (i + 1) * 4));
            var descriptor = at + (pieceCount + 1) * 4 + i * 8;              // 2 bytes, not needed
            var position = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(descriptor + 2));

            var chars = next - start;
            if (chars <= 0) continue;

            if ((position & 0x40000000) != 0)                                // one byte per character
            {
                // With bit 0x40000000 set, the bit is cleared and the rest halved to give the byte
                // offset; 0x40000800 reads one-byte text from 0x400.
                var offset = (int)((position & 0xBFFFFFFF) / 2);
                // A piece that runs past the stream is shortened to what is there.
                if (offset + chars > word.Length) chars = Math.Max(0, word.Length - offset);
                result.Append(cp1252.GetString(word, offset, chars));
            }
            else
            {
                var offset = (int)position;
                if (offset + chars * 2 > word.Length) chars = Math.Max(0, (word.Length - offset) / 2);
                result.Append(Encoding.Unicode.GetString(word, offset, chars * 2));
            }
        }
        return result.ToString();
    }

    /// <summary>A Word text has paragraph marks, tabs by way of a character code 0x07, and fields
    /// between 0x13 (their start, followed by the instructions) and 0x15 (their end) with the result
    /// in between; Word's own specials (anchors, footnote marks, hyphens, nonbreaking spaces) only
    /// clutter the text otherwise.</summary>
    internal static List<string> Clean(string text)
    {
        var paragraphs = new List<string>();
        var line = new StringBuilder();
        var inField = new Stack<bool>();     // true while inside the instructions, false after the result has begun

        foreach (var ch in text)
        {
            switch (ch)
            {
                case '\x13': inField.Push(true); continue;
                // A separator with no open field is left to the second switch, where it is dropped
                // as a control character.
                case '\x14' when inField.Count > 0: inField.Pop(); inField.Push(false); continue;
                case '\x15' when inField.Count > 0: inField.Pop(); continue;
            }
            // While a field is still in its instructions, everything is skipped; nested fields
            // keep their own entry on the stack.
            if (inField.Count > 0 && inField.Peek()) continue;

            switch (ch)
            {
                case '\x1F': break;
                // A page or section break ends a paragraph as a paragraph mark does.
                case '\r' or '\x0C': paragraphs.Add(line.ToString()); line.Clear(); break;
                case '\x07': line.Append('\t'); break;
                case '\x0B': line.Append('\n'); break;
                case '\x1E': line.Append('-'); break;
                case '\xA0': line.Append(' '); break;
                case '\t': line.Append(ch); break;
                default:
                    if (ch >= ' ') line.Append(ch);
                    break;
            }
        }
        // Text after the last paragraph mark is kept as a last paragraph, but only when not empty.
        if (line.Length > 0) paragraphs.Add(line.ToString());

        return paragraphs.Select(p => p.TrimEnd('\t')).ToList();
    }
}
