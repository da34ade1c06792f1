using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CompoundFile = Studio.Formats.Natives.CompoundFile;

namespace Studio.Natives;

/// <summary>
/// The text of documents saved by older Office versions in the compound (OLE) file format: the Word 6 to Word 2003 .doc
/// and the PowerPoint 97 to 2003 .ppt, read from their published binary layouts.
/// </summary>
internal static class OldOfficeText
{
    private const ushort DocumentContainer = 1000;
    private const ushort SlideContainer = 1006;
    private const ushort NotesContainer = 1008;
    private const ushort SlidePersistAtom = 1011;
    private const ushort SlideListWithText = 4080;
    private const ushort TextCharsAtom = 4000;
    private const ushort TextBytesAtom = 4008;
    private const ushort UserEditAtom = 4085;
    private const ushort PersistDirectoryAtom = 6002;
    private const ushort CryptSession = 12052;
    private const ushort MainMaster = 1016;

    static OldOfficeText() =>
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>The prose of a .doc — Word 6 through 2003, in the Word 6/95 layout or in the FIB of the Word 97 era:
    /// the characters of the text pieces, fields reduced to their results, table cells split by tabs and rows by line
    /// ends, and the field codes handed to the date check. Throws when the file is locked with a password.</summary>
    public static string Word(CompoundFile file, ISet<string> autoDates)
    {
        byte[] doc = file.TopStream("WordDocument")
            ?? throw new InvalidDataException("The Word document stream is missing.");
        if (doc.Length < 34)
            throw new InvalidDataException("The Word document's header isn't valid.");

        ushort id = BinaryPrimitives.ReadUInt16LittleEndian(doc);
        ushort ver = BinaryPrimitives.ReadUInt16LittleEndian(doc.AsSpan(2));
        ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(doc.AsSpan(10));
        // Bit 8 of the FIB flags marks an encrypted document; it is checked before the version so
        // locked files of any version report as locked.
        if ((flags & 0x100) != 0)
            throw new LockedException();
        // The 0xA5DC signature or a version between 101 and 192 is the Word 6/95 layout, which
        // this reader takes apart separately.
        if (id == 0xA5DC || (ver >= 101 && ver < 193))
            return Word95(doc, flags, autoDates);
        if (id != 0xA5EC || ver < 101)
            throw new TooOldException();

        // Bit 9 of the flags picks which table stream holds the piece table and the bin tables.
        byte[] table = file.TopStream((flags & 0x200) != 0 ? "1Table" : "0Table")
            ?? throw new InvalidDataException("The Word table stream is missing.");

        // FIB: the base (32 bytes), the csw shorts behind their count, the cslw longs behind theirs — where the text
        // counts sit — and the cbRgFcLcb offset and length pairs, the Clx's at 264; a Word 97 - 2003 file's text pieces
        // are in its piece table
        int p = 32, csw = BinaryPrimitives.ReadUInt16LittleEndian(doc.AsSpan(p));
        p += 2 + csw * 2;
        int cslw = BinaryPrimitives.ReadUInt16LittleEndian(doc.AsSpan(p)), lcb = p + 2;
        p = lcb + cslw * 4;
        int cbFib = BinaryPrimitives.ReadUInt16LittleEndian(doc.AsSpan(p)), rgFcLcb = p + 2;
        // The rgFcLcb block must reach past the Clx pair at 264 and its eight bytes, so 272 bytes
        // are required before reading it.
        if (cbFib < 34 || rgFcLcb + 272 > doc.Length)
            throw new InvalidDataException("The Word document's header is cut short.");
        long expected = 0;
        // These FibRgLw entries hold the main, footnote, header, annotation, endnote, textbox and
        // header-textbox character counts; negative counts are treated as zero so a damaged count
        // can't shrink the total.
        foreach (int pair in new[] {3, 4, 5, 7, 8, 9, 10})
            if (pair < cslw) expected += Math.Max(0, BinaryPrimitives.ReadInt32LittleEndian(doc.AsSpan(lcb + pair * 4)));
        uint clxOffset = BinaryPrimitives.ReadUInt32LittleEndian(doc.AsSpan(rgFcLcb + 264));
        uint clxLength = BinaryPrimitives.ReadUInt32LittleEndian(doc.AsSpan(rgFcLcb + 264 + 4));
        if (clxLength == 0 || (long)clxOffset + clxLength > table.Length)
            throw new InvalidDataException("The Word document's list of text pieces is missing.");
        Span<byte> clx = table.AsSpan((int)clxOffset, (int)clxLength);
        int q = 0;
        while (q + 3 <= clx.Length && clx[q] == 1)  // Prc (0x01): formatting changes between the text pieces
        {
            short prcSize = BinaryPrimitives.ReadInt16LittleEndian(clx[(q + 1)..]);
            // A negative Prc size ends the skip, and the Pcdt check that follows then reports the
            // list as damaged.
            if (prcSize < 0)
                break;
            q += 3 + prcSize;
        }
        if (q + 5 > clx.Length || clx[q] != 2)    // Pcdt, then its PlcPcd
            throw new InvalidDataException("The Word document's list of text pieces is damaged.");
        // The declared PlcPcd length is clamped to what is left of the Clx, so a length larger
        // than the table never slices past it.
        int plcLength = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(clx[(q + 1)..]), (uint)(clx.Length - q - 5));
        Span<byte> plc = clx.Slice(q + 5, Math.Min(plcLength, clx.Length - q - 5));
        // A PlcPcd holds n+1 four-byte character positions and n eight-byte descriptors, so n is
        // (length - 4) / 12; a 28-byte list holds two pieces.
        int pieces = (plc.Length - 4) / 12;
        if (pieces <= 0)
            throw new InvalidDataException("The Word document has no text pieces.");

        StringBuilder text = new();
        Encoding latin = Encoding.GetEncoding(1252);

        RowEnds rows = new(doc, table, rgFcLcb, cbFib);
        HashSet<int> rowEnds = [];
        // Reading stops once the counted text plus its final mark is gathered, so pieces beyond
        // the prose are not decoded.
        for (int i = 0; i < pieces && text.Length < expected + 1; i++)
        {
            int cpStart = BinaryPrimitives.ReadInt32LittleEndian(plc[(i * 4)..]);
            int characters = BinaryPrimitives.ReadInt32LittleEndian(plc[((i + 1) * 4)..]) - cpStart;
            if (characters <= 0)
                continue;
            // The descriptors start after all n+1 positions; the fc sits two bytes into each
            // descriptor.
            Span<byte> descriptor = plc[((pieces + 1) * 4 + i * 8)..];
            uint fc = BinaryPrimitives.ReadUInt32LittleEndian(descriptor[2..]);
            // Bit 30 marks a piece stored one byte per character in code page 1252; its byte
            // offset is then the fc with that bit cleared, divided by two, e.g. 0x40000800 reads
            // from byte 0x400.
            bool compressed = (fc & 0x40000000) != 0;      // the fc names the first of the piece's bytes, halved
            long at = fc & 0x3FFFFFFF;
            int start = text.Length;
            if (compressed)
            {
                at /= 2;
                int read = (int)Math.Min(characters, doc.Length - at);
                if (read > 0)
                    text.Append(latin.GetString(doc, (int)at, read));
            }
            else
            {
                // Unicode pieces take two bytes per character; the count is clamped to the stream
                // and rounded down to even so a truncated piece never splits a UTF-16 unit.
                int read = (int)Math.Min(characters * 2L, doc.Length - at) / 2 * 2;
                if (read > 0)
                    text.Append(Encoding.Unicode.GetString(doc, (int)at, read));
            }
            for (int j = start; j < text.Length; j++)
                if (text[j] == '\a' && rows.IsRowEnd(at + (j - start) * (compressed ? 1 : 2)))
                    rowEnds.Add(j);
        }
        if (expected > 0 && text.Length > expected + 1)  // keep the mark that ends the prose; the rest is bookkeeping
            text.Length = (int)expected + 1;
        return WordChars(text.ToString(), autoDates, rowEnds);
    }

    private static string Word95(byte[] doc, ushort flags, ISet<string> autoDates)
    {
        // Word 6/95: the counts of the main, footnote, header, annotation, endnote, textbox and header-textbox text,
        // at 52 to 80, fix the text's extent
        if (doc.Length < 0x1AA)
            throw new InvalidDataException("The Word document's header is cut short.");
        long expected = 0;
        // The counts run in four-byte steps from 52 to 80; the value at 64 is skipped because it
        // is not one of the text counts.
        for (int o = 52; o <= 80; o += 4)
            if (o != 64)
                expected += Math.Max(0, BinaryPrimitives.ReadInt32LittleEndian(doc.AsSpan(o)));
        Encoding latin = Encoding.GetEncoding(1252);
        // A file saved in complex form keeps the Clx — the list of text pieces, which a file's editing history can put
        // anywhere rather than at the start of the text — located by the fcClx and lcbClx pair.
        const int fcClx = 418, lcbClx = 422;
        // Bit 2 of the flags marks complex form; without it, or with a Clx that doesn't fit the
        // stream, the text is read as one run between the offsets at 24 and 28.
        bool clx = (flags & 0x4) != 0;
        uint clxOffset = BinaryPrimitives.ReadUInt32LittleEndian(doc.AsSpan(fcClx));
        uint clxLength = BinaryPrimitives.ReadUInt32LittleEndian(doc.AsSpan(lcbClx));
        if (clx && clxLength > 0 && (long)clxOffset + clxLength <= doc.Length)
        {
            Span<byte> plc = doc.AsSpan((int)clxOffset, (int)clxLength);
            int q = 0;
            while (q + 3 <= plc.Length && plc[q] == 1)  // Prc: formatting changes between the text pieces
            {
                short prcSize = BinaryPrimitives.ReadInt16LittleEndian(plc[(q + 1)..]);
                if (prcSize < 0)
                    break;
                q += 3 + prcSize;
            }
            if (q + 5 <= plc.Length && plc[q] == 2)     // Pcdt, then its PlcPcd
            {
                int listLength = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(plc[(q + 1)..]), (uint)(plc.Length - q - 5));
                Span<byte> list = plc.Slice(q + 5, Math.Min(listLength, plc.Length - q - 5));
                int pieces = (list.Length - 4) / 12;
                StringBuilder pieced = new();
                for (int i = 0; i < pieces && pieced.Length < expected + 1; i++)
                {
                    int cpStart = BinaryPrimitives.ReadInt32LittleEndian(list[(i * 4)..]);
                    int characters = BinaryPrimitives.ReadInt32LittleEndian(list[((i + 1) * 4)..]) - cpStart;
                    uint fc = BinaryPrimitives.ReadUInt32LittleEndian(list[((pieces + 1) * 4 + i * 8 + 2)..]);
                    // The Word 6/95 piece offsets are used as plain byte offsets, one byte per
                    // character.
                    int read = (int)Math.Min(characters, doc.Length - fc);
                    if (characters > 0 && read > 0)
                        pieced.Append(latin.GetString(doc, (int)fc, read));
                }
                if (expected > 0 && pieced.Length > expected + 1)
                    pieced.Length = (int)expected + 1;
                return WordChars(pieced.ToString(), autoDates);
            }
        }
        uint start = BinaryPrimitives.ReadUInt32LittleEndian(doc.AsSpan(24));
        uint end = BinaryPrimitives.ReadUInt32LittleEndian(doc.AsSpan(28));
        // The length is the smallest of the counted text plus one, the stated text extent and what
        // is left of the stream.
        int length = (int)Math.Min(Math.Min(expected + 1, (long)end - start), doc.Length - start);
        if (start >= doc.Length || length <= 0)
            throw new InvalidDataException("The Word document's text can't be found.");
        return WordChars(latin.GetString(doc, (int)start, length), autoDates);
    }

    /// <summary>Maps a Word stream's special characters to the text they stand for: fields keep their results, and
    /// their codes are handed to the date check.</summary>
    internal static string WordChars(string raw, ISet<string> autoDates,
        IReadOnlySet<int>? rowEnds = null)
    {
        StringBuilder sb = new(raw.Length);
        // Fields can nest, so each open field keeps whether it is still in its code part; text
        // inside a code is gathered, not shown.
        Stack<(bool Code, StringBuilder Field)> fields = [];
        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            switch (c)
            {
                case '\x13'  /*fldChar begin*/:
                    fields.Push((true, new StringBuilder())); continue;
                case '\x14'  /* separator */:
                    if (fields.Count > 0)
                    {
                        (bool code, StringBuilder field) = fields.Pop();
                        // At the separator the code is complete, so it goes to the date check and
                        // the field switches to showing its result.
                        OpenXmlText.DateField(field.ToString(), autoDates);
                        fields.Push((false, field));
                    }
                    continue;
                case '\x15'  /*fldChar end*/:
                    if (fields.Count > 0)
                    {
                        (bool code, StringBuilder field) = fields.Pop();
                        // A field that ends without a separator has only a code; it still goes to
                        // the date check, and nothing of it is shown.
                        if (code)
                            OpenXmlText.DateField(field.ToString(), autoDates);
                    }
                    continue;
            }

            if (fields.Count > 0 && fields.Peek().Code)
            {
                fields.Peek().Field.Append(c);
                continue;
            }

            switch (c)
            {
                case '\x07'  /* ends a cell or a table row */:
                    if (rowEnds is not null && rowEnds.Contains(i))
                    {
                        // Cells end with a tab, so the mark ending a row replaces the tab its last
                        // cell left with a line end.
                        if (sb.Length > 0 && sb[^1] == '\t')  // the row's last cell mark ends the line
                            sb[^1] = '\n';
                        else
                            sb.Append('\n');
                    }
                    else
                        sb.Append('\t');
                    break;
                case '\t':                                                           sb.Append(c); break;
                case '\r' or '\v' or '\f'  /*paragraph, line, page*/:                sb.Append('\n'); break;
                case '\x1E' /*non-breaking hyphen*/:                                 sb.Append('-'); break;
                case '\xA0' /*non-breaking space*/:                                  sb.Append(' '); break;
                case < ' '  /* picture, note marks, optional hyphen and the other marks that draw nothing */:
                    break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>The prose of a .ppt — PowerPoint 97 through 2003: the Current User stream locates the newest user edit,
    /// whose persist directories locate the document; each slide's text is taken from the slide list, joined by the
    /// text of the slide's own shapes and of its notes. Throws when the file is encrypted.</summary>
    public static string PowerPoint(CompoundFile file)
    {
        byte[] doc = file.TopStream("PowerPoint Document")
            ?? throw new InvalidDataException("The PowerPoint document stream is missing.");
        byte[]? current = file.TopStream("Current User");
        // Bytes 2 to 3 of the stream must be the Current User atom type 0xFF6; anything else,
        // including a stream under 20 bytes, is treated as too old to read.
        if (current is null || current.Length < 20 || BinaryPrimitives.ReadUInt16LittleEndian(current.AsSpan(2)) != 0xFF6)
            throw new TooOldException();                   // not a Current User atom

        // The user edits, newest first, each adding to the persist directory; an offset already seen ends a chain
        // that loops.
        Dictionary<uint, uint> persist = [];
        uint offset = BinaryPrimitives.ReadUInt32LittleEndian(current.AsSpan(16));
        HashSet<uint> seen = [];
        uint persistOffset = 0;
        // A user edit needs its 8-byte header and at least 20 bytes of body inside the stream; an
        // offset seen before stops the walk so a looped chain ends.
        while (offset + 8L + 20 <= doc.Length && seen.Add(offset))
        {
            if (Type(doc, (int)offset) != UserEditAtom)
                return WholeStream(doc);
            Span<byte> edit = doc.AsSpan((int)offset + 8);
            uint previous = BinaryPrimitives.ReadUInt32LittleEndian(edit[8..]);
            uint directory = BinaryPrimitives.ReadUInt32LittleEndian(edit[12..]);
            // Only the newest edit's document persist reference is kept; older edits only add
            // directory entries.
            if (persistOffset == 0)
                persistOffset = BinaryPrimitives.ReadUInt32LittleEndian(edit[16..]);
            // An atom of 32 bytes or more carries an encryption session reference in its tail.
            if (Length(doc, (int)offset) >= 32)
                throw new LockedException();                // an encrypt session in the atom's tail
            // TryAdd keeps the first offset for each persist id, and edits are read newest first,
            // so newer entries win.
            ReadPersistDirectory(doc, directory, persist);
            if (previous == 0)
                break;
            offset = previous;
        }

        if (!persist.TryGetValue(persistOffset, out uint editOffset) || Type(doc, (int)editOffset) != DocumentContainer)
            return WholeStream(doc);
        List<(uint Id, StringBuilder Primary)> slides = [];
        List<(uint Id, uint At)> notes = [];
        foreach ((int childOffset, ushort childType, int childInstance, uint childLength) in Children(doc, (int)editOffset))
            switch (childType)
            {
                case SlideListWithText:
                    (uint Id, StringBuilder Primary)? stack = null;
                    foreach ((int atomOffset, ushort atomType, _, uint atomLength) in Children(doc, childOffset))
                        if (atomType == SlidePersistAtom && atomLength >= 20)
                        {
                            uint recordOffset = BinaryPrimitives.ReadUInt32LittleEndian(doc.AsSpan(atomOffset + 8));
                            uint idRef = BinaryPrimitives.ReadUInt32LittleEndian(doc.AsSpan(atomOffset + 8 + 12));
                            // Instance 0 of the slide list holds slides and instance 2 notes; text
                            // atoms only count toward a slide after its persist atom.
                            if (childInstance == 0)
                            {
                                stack = (recordOffset, new StringBuilder());
                                slides.Add(stack.Value);
                            }
                            else if (childInstance == 2)
                                notes.Add((idRef, recordOffset));
                        }
                        else if (childInstance == 0 && stack is not null && AtomText(doc, atomOffset, atomType, atomLength) is { } chars)
                            Paragraph(stack.Value.Primary, chars);
                    break;
            }

        StringBuilder result = new();
        for (int n = 0; n < slides.Count; n++)
        {
            StringBuilder body = slides[n].Primary;
            StringBuilder notesText = new();
            if (persist.TryGetValue(slides[n].Id, out uint slideAt) && Type(doc, (int)slideAt) == SlideContainer)
            {
                // The slide's own shapes add the lines its entry in the slide list doesn't already hold.
                HashSet<string> skip = new(from l in body.ToString().Split('\n') select l.Trim() into t where t.Length > 0 select t);
                StringBuilder chosen = new();
                Collect(doc, (int)slideAt, chosen);
                foreach (string line in chosen.ToString().Split('\n'))
                    if (line.Trim().Length > 0 && !skip.Contains(line.Trim()))
                        body.Append(line.TrimEnd()).Append('\n');
                // A notes id of zero means the slide has no notes.
                if (NotesIdOf(doc, (int)slideAt) is { } note && note > 0)
                    foreach ((uint id, uint at) in notes)
                        if (id == note && persist.TryGetValue(at, out uint notesAt) && Type(doc, (int)notesAt) == NotesContainer)
                            Collect(doc, (int)notesAt, notesText);
            }
            if (notesText.ToString().Trim().Length > 0)
                body.Append('\n').Append(notesText.ToString().Trim()).Append('\n');
            if (result.Length > 0)
                result.Append('\n');
            result.Append(body.ToString().Trim()).Append('\n');
        }
        return result.ToString();
    }

    /// <summary>The notes id a slide's SlideAtom (type 1007) names, or <c>null</c> when the slide has none.</summary>
    private static uint? NotesIdOf(byte[] doc, int slide)
    {
        foreach ((int offset, ushort type, _, uint length) in Children(doc, slide))
            if (type == 1007 && length >= 24)
                return BinaryPrimitives.ReadUInt32LittleEndian(doc.AsSpan(offset + 8 + 16));
        return null;
    }

    /// <summary>A PowerPoint 97 persist directory: after the record header, runs of a 32-bit word holding a 20-bit first
    /// persist id and a 12-bit count, each followed by that many stream offsets.</summary>
    private static void ReadPersistDirectory(byte[] doc, uint offset, Dictionary<uint, uint> persist)
    {
        if (offset + 8L > doc.Length || Type(doc, (int)offset) != PersistDirectoryAtom)
            return;
        // The directory is bounded by its declared length and the end of the stream, whichever
        // comes first.
        int end = (int)Math.Min(doc.Length, offset + 8L + Length(doc, (int)offset));
        for (int p = (int)offset + 8; p + 4 <= end;)
        {
            uint header = BinaryPrimitives.ReadUInt32LittleEndian(doc.AsSpan(p));
            // The low 20 bits are the first persist id and the top 12 bits the count, so
            // 0x00300005 covers ids 5, 6 and 7.
            uint id = header & 0xFFFFF, count = header >> 20;
            p += 4;
            for (int i = 0; i < count && p + 4 <= end; i++, p += 4)
                persist.TryAdd(id + (uint)i, BinaryPrimitives.ReadUInt32LittleEndian(doc.AsSpan(p)));
        }
    }

    /// <summary>Collects the text of every atom beneath a container, descending into the containers it holds.</summary>
    private static void Collect(byte[] doc, int container, StringBuilder sb, int depth = 0)
    {
        // Nesting is capped at 32 levels so a record that contains itself cannot recurse without
        // end.
        if (depth > 32)
            return;
        foreach ((int offset, ushort type, _, uint length) in Children(doc, container))
        {
            if (AtomText(doc, offset, type, length) is { } chars)
                Paragraph(sb, chars);
            else if (IsContainer(doc, offset))
                Collect(doc, offset, sb, depth + 1);
        }
    }

    /// <summary>The text an atom type reads as: UTF-16LE for TextCharsAtom, one byte per character for TextBytesAtom;
    /// <c>null</c> for everything else.</summary>
    private static string? AtomText(byte[] doc, int offset, ushort type, uint length)
    {
        // The atom's declared length is clamped to what remains of the stream, and to zero when
        // the start is already past its end.
        int start = offset + 8, count = (int)Math.Min(length, Math.Max(0, doc.Length - start));
        return type switch
        {
            TextCharsAtom => Encoding.Unicode.GetString(doc, start, count / 2 * 2),
            TextBytesAtom => Encoding.Latin1.GetString(doc, start, count),  // one byte per character
            _ => null,
        };
    }

    /// <summary>Appends a text as a paragraph of its own, its breaks turned into line ends; a blank text or a lone
    /// asterisk is left out.</summary>
    private static void Paragraph(StringBuilder sb, string text)
    {
        text = text.Replace('\r', '\n').Replace('\v', '\n');
        // A text made only of spaces or a lone asterisk is skipped, so placeholder text does not
        // become a paragraph.
        if (text.Trim() is "" or "*")
            return;
        if (sb.Length > 0 && sb[^1] != '\n')
            sb.Append('\n');
        sb.Append(text.TrimEnd()).Append('\n');
    }

    /// <summary>The fallback for a stream whose edit chain can't be followed: each distinct text of the stream's atoms in
    /// order, leaving the main masters out. Throws when the stream is encrypted.</summary>
    private static string WholeStream(byte[] doc)
    {
        StringBuilder sb = new();
        HashSet<string> seen = [];
        void Walk(int from, int to, int depth)
        {
            for (int c = from; c + 8 <= to;)
            {
                ushort type = Type(doc, c);
                uint length = Length(doc, c);
                if (type == CryptSession)
                    throw new LockedException();
                // Main masters are stepped over whole, so template text from them never appears.
                if (type == MainMaster)
                {
                    c += 8 + (int)Math.Min(length, (uint)(to - c - 8));
                    continue;
                }
                // Repeated texts are shown only once, in the order they are first met.
                if (AtomText(doc, c, type, length) is { } chars && seen.Add(chars))
                    Paragraph(sb, chars);
                else if (IsContainer(doc, c) && depth < 32)
                    Walk(c + 8, (int)Math.Min(to, c + 8 + length), depth + 1);
                // A declared length that runs past the enclosing range ends this level rather than
                // stepping outside it.
                if (length > (uint)(to - c - 8))
                    break;
                c += 8 + (int)length;
            }
        }
        Walk(0, doc.Length, 0);
        return sb.ToString();
    }

    /// <summary>Each child record of a container: its offset, type, instance and declared length — stopping where the
    /// declared lengths run past the container's own.</summary>
    private static IEnumerable<(int Offset, ushort Type, int Instance, uint Length)> Children(byte[] doc, int container)
    {
        if (container + 8 > doc.Length)
            yield break;
        // A container's length counts its body only, so the children end 8 bytes plus that length
        // after the header.
        int end = (int)Math.Min(doc.Length, container + 8L + Length(doc, container));
        for (int p = container + 8; p + 8 <= end;)
        {
            uint length = Length(doc, p);
            // The first word's low four bits are the version and the top twelve bits the instance.
            yield return (p, Type(doc, p), BinaryPrimitives.ReadUInt16LittleEndian(doc.AsSpan(p)) >> 4, length);
            if (length > (uint)(end - p - 8))
                yield break;
            p += 8 + (int)length;
        }
    }

    /// <summary>Whether a record is a container: its version nibble is 0xF.</summary>
    private static bool IsContainer(byte[] doc, int offset) => (doc[offset] & 0xF) == 0xF;

    /// <summary>
    /// A record whose 8-byte header doesn't fit reads as type 0, which matches no known type.
    /// </summary>
    private static ushort Type(byte[] doc, int offset) => (uint)offset + 8L > doc.Length ? (ushort)0 : BinaryPrimitives.ReadUInt16LittleEndian(doc.AsSpan(offset + 2));

    private static uint Length(byte[] doc, int offset) => (uint)offset + 8L > doc.Length ? 0 : BinaryPrimitives.ReadUInt32LittleEndian(doc.AsSpan(offset + 4));

    internal sealed class LockedException : Exception
    {
        public LockedException() : base("The file is locked with a password.")
        {
        }
    }

    internal sealed class TooOldException : Exception
    {
        public TooOldException() : base("The file was saved by an Office version older than this reader handles.")
        {
        }
    }

    /// <summary>Which cell marks of a Word 97 - 2003 document end a table row: the paragraph properties that the bin
    /// table of paragraph formatting leads to carry the row-end flag.</summary>
    private sealed class RowEnds
    {
        private const int Page = 512;
        private readonly byte[] _doc;
        private readonly uint[] _fcs = [];
        private readonly uint[] _pages = [];
        private readonly Dictionary<long, bool> _known = [];

        public RowEnds(byte[] doc, byte[] table, int fcLcb, int cbRgFcLcb)
        {
            _doc = doc;
            // Without at least 14 rgFcLcb pairs the bin table entry at 104 isn't present, so no
            // cell mark ever reads as a row end.
            if (cbRgFcLcb <= 13)
                return;
            // fcPlcfBtePapx and lcbPlcfBtePapx: the bin table of paragraph formatting
            uint plcOffset = BinaryPrimitives.ReadUInt32LittleEndian(doc.AsSpan(fcLcb + 104));
            uint plcLength = BinaryPrimitives.ReadUInt32LittleEndian(doc.AsSpan(fcLcb + 104 + 4));
            if (plcLength < 8 || (long)plcOffset + plcLength > table.Length)
                return;
            int count = (int)((plcLength - 4) / 8);
            _fcs = new uint[count + 1];
            _pages = new uint[count];
            for (int i = 0; i <= count; i++)
                _fcs[i] = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan((int)plcOffset + i * 4));
            for (int i = 0; i < count; i++)
                _pages[i] = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan((int)plcOffset + (count + 1) * 4 + i * 4)) & 0x3FFFFF;
        }

        public bool IsRowEnd(long fc)
        {
            if (_known.TryGetValue(fc, out bool known))
                return known;
            bool rowEnd = false;
            try
            {
                rowEnd = Look(fc);
            }
            catch (Exception e) when (e is ArgumentOutOfRangeException or IndexOutOfRangeException)
            {
                // a damaged formatting page reads as no row end
            }
            // Results are cached per fc, since a table row's marks repeat lookups into the same
            // page.
            _known[fc] = rowEnd;
            return rowEnd;
        }

        private bool Look(long fc)
        {
            for (int i = 0; i < _pages.Length; i++)
            {
                if (fc < _fcs[i] || fc >= _fcs[i + 1])
                    continue;
                // Page numbers count 512-byte pages from the start of the Word stream.
                long at = _pages[i] * (long)Page;
                if (at + Page > _doc.Length)
                    return false;
                Span<byte> page = _doc.AsSpan((int)at, Page);
                // The last byte of a formatting page holds its run count.
                byte runs = page[Page - 1];
                for (int r = 0; r < runs; r++)
                {
                    uint first = BinaryPrimitives.ReadUInt32LittleEndian(page[(r * 4)..]);
                    uint limit = BinaryPrimitives.ReadUInt32LittleEndian(page[((r + 1) * 4)..]);
                    if (fc < first || fc >= limit)
                        continue;
                    // Each run's bx entry is 13 bytes and follows the runs+1 fc boundaries; its
                    // first byte is a word offset into the page, so doubling it gives the byte
                    // offset, e.g. 0x40 points at byte 128.
                    int papx = page[(runs + 1) * 4 + r * 13] * 2;
                    if (papx == 0)
                        return false;
                    int length;
                    byte cb = page[papx];
                    if (cb != 0)
                    {
                        // A nonzero count byte counts words including itself, so the properties
                        // that follow take cb * 2 - 1 bytes; a zero count byte puts a byte-sized
                        // word count in the next byte instead.
                        length = cb * 2 - 1;
                        papx++;
                    }
                    else
                    {
                        length = page[papx + 1] * 2;
                        papx += 2;
                    }
                    // The length is clamped to the page so a count running past the 512-byte page
                    // ends the read at the page edge rather than in the next page.
                    return HasTtp(page.Slice(papx, Math.Min(length, Page - papx)));
                }
                return false;
            }
            return false;
        }

        private static bool HasTtp(ReadOnlySpan<byte> grpprl)
        {
            for (int p = 2; p + 2 <= grpprl.Length;)  // past the style index
            {
                ushort sprm = BinaryPrimitives.ReadUInt16LittleEndian(grpprl[p..]);
                p += 2;
                // Only these two flags decide the answer; the first one met ends the walk,
                // whatever follows it.
                if (sprm is 0x2417 or 0x244C)  // the row-end flags of outer and nested tables
                    return p < grpprl.Length && grpprl[p] != 0;
                int operand;
                // The top three bits of a sprm give its operand size; the default case covers the
                // variable-length kind, whose first byte is the count that follows it.
                switch (sprm >> 13)
                {
                    case 0 or 1:
                        operand = 1;
                        break;
                    case 2 or 4 or 5:
                        operand = 2;
                        break;
                    case 3:
                        operand = 4;
                        break;
                    case 7:
                        operand = 3;
                        break;
                    default:
                        if (p >= grpprl.Length)
                            return false;
                        // 0xD608 is the one variable sprm here whose count is a 16-bit word, so it
                        // reads two bytes and adds one for the count's own byte as the other case
                        // does.
                        operand = sprm == 0xD608 && p + 2 <= grpprl.Length
                            ? BinaryPrimitives.ReadUInt16LittleEndian(grpprl[p..]) + 1
                            : grpprl[p] + 1;
                        break;
                }
                p += operand;
            }
            return false;
        }
    }
}
