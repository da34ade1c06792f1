using System.Buffers.Binary;
using System.Text;

namespace Studio.Imaging.Searchable;

/// <summary>
/// The one font a searchable image's find text is drawn in — glyph-less (every glyph empty), 1000
/// units to the em, every advance 500, ascent 800 over descent 200. Built in memory on first use.
/// </summary>
public static class GlyphlessFont
{
    /// <summary>The family name the font carries.</summary>
    public const string Name = "GlyphLessFont";

    /// <summary>Every glyph's advance, in font units.</summary>
    public const int Advance = 500;

    /// <summary>The font's ascent and descent, in font units.</summary>
    public const int Ascent = 800, Descent = -200;

    /// <summary>
    /// Not locked: two first calls may each build, but both produce identical bytes.
    /// </summary>
    private static byte[]? _bytes;

    /// <summary>The font file's bytes.</summary>
    public static byte[] Bytes => _bytes ??= Build();

    private static byte[] Build()
    {
        // Ordinal sorting keeps the directory in the binary tag order the format requires;
        // uppercase "OS/2" sorts before the lowercase tags.
        var tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["OS/2"] = Os2(), ["cmap"] = Cmap(), ["glyf"] = new byte[4], ["head"] = Head(),
            ["hhea"] = Hhea(), ["hmtx"] = Hmtx(), ["loca"] = new byte[6], ["maxp"] = Maxp(),
            ["name"] = NameTable(), ["post"] = Post(),
        };
        // Search range fields of the table directory: ten tables give r = 8, log2 = 3, so
        // searchRange 128 and rangeShift 10·16 − 128 = 32.
        int n = tables.Count, r = 1, log2 = 0;
        while (r * 2 <= n) { r *= 2; log2++; }
        r *= 16;
        using var ms = new MemoryStream();
        var dir = new byte[12 + 16 * n];
        BinaryPrimitives.WriteUInt32BigEndian(dir, 0x00010000);
        BinaryPrimitives.WriteUInt16BigEndian(dir.AsSpan(4), (ushort)n);
        BinaryPrimitives.WriteUInt16BigEndian(dir.AsSpan(6), (ushort)r);
        BinaryPrimitives.WriteUInt16BigEndian(dir.AsSpan(8), (ushort)log2);
        BinaryPrimitives.WriteUInt16BigEndian(dir.AsSpan(10), (ushort)(n * 16 - r));
        int offset = dir.Length, entry = 0, adjust = 0;
        foreach (var (tag, data) in tables)
        {
            var e = dir.AsSpan(12 + 16 * entry++);
            System.Text.Encoding.ASCII.GetBytes(tag).CopyTo(e);
            BinaryPrimitives.WriteUInt32BigEndian(e[4..], Checksum(data));
            BinaryPrimitives.WriteUInt32BigEndian(e[8..], (uint)offset);
            BinaryPrimitives.WriteUInt32BigEndian(e[12..], (uint)data.Length);
            if (tag == "head") adjust = offset;
            // Each table starts on a four-byte boundary: a 54-byte table advances the offset by
            // 56. The + binds before &, so this is (length + 3) & ~3.
            offset += data.Length + 3 & ~3;
        }
        ms.Write(dir);
        foreach (var data in tables.Values)
        {
            ms.Write(data);
            // Zero padding matching the rounding used for the offsets above, so the written layout
            // agrees with the directory.
            ms.Write(new byte[((data.Length + 3 & ~3) - data.Length)]);
        }
        byte[] font = ms.ToArray();
        // The whole-font checksum adjustment goes in head at byte 8; it is written last, after
        // every table's offset and checksum is fixed, and head's own directory checksum was taken
        // while that field was still zero.
        BinaryPrimitives.WriteUInt32BigEndian(font.AsSpan(adjust + 8), 0xB1B0AFBAu - Checksum(font));
        return font;
    }

    private static uint Checksum(byte[] data)
    {
        uint sum = 0;
        for (int i = 0; i < data.Length; i += 4)
        {
            uint v = 0;
            // Bytes are read big-endian in groups of four, a short tail padded with zeros.
            for (int j = 0; j < 4; j++) v = v << 8 | (uint)(i + j < data.Length ? data[i + j] : 0);
            sum += v;
        }
        return sum;
    }

    // head: unitsPerEm 1000, short loca.
    private static byte[] Head() => new Writer()
        .U32(0x00010000).U32(0x00010000).U32(0).U32(0x5F0F3CF5).U16(0b1011).U16(1000)
        .Zeros(16)
        .U16(0).U16(unchecked((ushort)-200))  // xMin/yMin
        .U16(Advance)                         // xMax
        .U16(Ascent)                          // yMax
        .U16(0).U16(8).U16(2).U16(0).U16(0).ToArray();

    // hhea: ascent 800, descent -200, every advance 500, one metric entry per glyph.
    private static byte[] Hhea() => new Writer()
        .U32(0x00010000).U16(Ascent).U16(unchecked((ushort)Descent)).U16(0).U16(Advance)
        .U16(0).U16(0).U16(Advance).U16(1).U16(0).U16(0).Zeros(8).U16(0).U16(2).ToArray();

    /// <summary>
    /// Two glyphs, .notdef and one other, each advance 500 with left bearing 0, matching hhea's two
    /// metrics and maxp's glyph count of 2.
    /// </summary>
    private static byte[] Hmtx() => new Writer().U16(Advance).U16(0).U16(Advance).U16(0).ToArray();

    private static byte[] Maxp() => new Writer()
        .U32(0x00010000).U16(2).U16(0).U16(0).U16(0).U16(0).U16(1).U16(0).U16(0).U16(0).U16(0).U16(0).U16(0).U16(0).U16(0).ToArray();

    // cmap: one Windows Unicode subtable, format 4, holding only the closing segment.
    private static byte[] Cmap() => new Writer()
        .U16(0).U16(1).U16(3).U16(1).U32(12)
        .U16(4).U16(24).U16(0).U16(2).U16(2).U16(0).U16(0).U16(0xFFFF).U16(0).U16(0xFFFF).U16(1).U16(0)
        .ToArray();

    // Family, style, full name and PostScript name.
    private static byte[] NameTable()
    {
        var ids = new[] { Name, "Regular", Name, Name };
        var nids = new[] { 1, 2, 4, 6 };
        byte[] strings;
        // The string storage starts right after the 6-byte header and one 12-byte record per name.
        var w = new Writer().U16(0).U16(ids.Length).U16(6 + 12 * ids.Length);
        using var ms = new MemoryStream();
        for (int i = 0; i < ids.Length; i++)
        {
            var b = Encoding.BigEndianUnicode.GetBytes(ids[i]);
            // Windows platform, Unicode BMP, US English; length and offset are in bytes of the
            // UTF-16BE text, each string's offset being the strings written before it.
            w.U16(3).U16(1).U16(0x0409).U16(nids[i]).U16(b.Length).U16((int)ms.Length);
            ms.Write(b);
        }
        strings = ms.ToArray();
        return w.Bytes(strings).ToArray();
    }

    private static byte[] Post() =>
        new Writer().U32(0x00030000).Zeros(28).ToArray();   // isFixedPitch zero though the advances are

    // OS/2 version 4: average width 500, weight 400, width class 5, vendor NONE, fsSelection REGULAR,
    // typographic lines 800 over -200.
    private static byte[] Os2() => new Writer()
        .U16(4).U16(500).U16(400).U16(5).U16(0).Zeros(16).U16(0).U16(0).U16(0)
        .Zeros(10).Zeros(16).Bytes(Encoding.ASCII.GetBytes("NONE")).U16(0x40).U16(0)
        .U16(0xFFFF).U16(800).U16(unchecked((ushort)-200)).U16(0).U16(800).U16(200).Zeros(8)
        .U16(0).U16(0).U16(0).U16(0).U16(0).ToArray();

    private sealed class Writer
    {
        private readonly MemoryStream _ms = new();

        public Writer U16(int v) { _ms.WriteByte((byte)(v >> 8)); _ms.WriteByte((byte)v); return this; }
        public Writer U32(uint v) => U16((int)(v >> 16)).U16((int)(v & 0xFFFF));
        public Writer Zeros(int n) { _ms.Write(new byte[n]); return this; }
        public Writer Bytes(byte[] b) { _ms.Write(b); return this; }
        public byte[] ToArray() => _ms.ToArray();
    }
}
