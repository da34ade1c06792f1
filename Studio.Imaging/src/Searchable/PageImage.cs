using System.IO.Compression;
using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace Studio.Imaging.Searchable;

/// <summary>A page image in one of its two honest forms – either in the source's own lossless encoding, or the RGB recompression.</summary>
public sealed record PageImage(byte[] Data, int Width, int Height, int BitsPerComponent, string ColorSpace, string? Filter, bool Invert, bool AsIs)
{
    /// <summary>Put an OCR'ed page out as it is.</summary>
    public static PageImage For(PageSource source, PagePicture decoded)
    {
        try
        {
            // The whole source file is read, because both parsers below work on the raw bytes, not
            // the decoded bitmap.
            var bytes = File.ReadAllBytes(source.Path);
            // Each of these is checked back against the decoded raster: if anything about the stream
            // is not what this claims, the page still comes out – through the recompression – and never from here.
            var copied = Jpeg(bytes, source);
            // The size check keeps the stored stream aligned with the raster that was OCR'd;
            // otherwise the text layer would drift off the picture.
            if (copied is not null && copied.Width == decoded.Bitmap.Width && copied.Height == decoded.Bitmap.Height) return copied;

            var group4 = Group4(bytes, source.Frame);
            if (group4 is not null && group4.Width == decoded.Bitmap.Width && group4.Height == decoded.Bitmap.Height) return group4;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or IndexOutOfRangeException or ArgumentException) { }
        // Reached when neither pass-through applies or when parsing throws on truncated or
        // malformed headers.
        return Lossless(decoded.Bitmap, decoded.Bilevel);
    }

    /// <summary>A baseline JPEG in – as its own DCT data, so it cannot come out better.</summary>
    internal static PageImage? Jpeg(byte[] b, PageSource source)
    {
        var ext = Path.GetExtension(source.Path).ToLowerInvariant();
        var ok = source.Frame == 0 && (ext is ".jpg" or ".jpeg" or ".jfif" or ".jpe");
        if (!ok) return null;

        // The bytes themselves have to agree: an Adobe APP14 segment on a four-component file says the samples run in reverse.
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;

        // Set as soon as any APP14 segment starts with "Adobe". The flag matters only when the
        // frame turns out to have four components.
        var adobe = false;
        for (var i = 2; i + 4 <= b.Length;)
        {
            if (b[i] != 0xFF) return null;
            var m = b[i + 1];
            // Runs of FF before a marker are padding and are skipped one byte at a time.
            if (m == 0xFF) { i++; continue; } // a fill byte
            // TEM, SOI and the RST markers carry no length field, so only the two marker bytes are
            // stepped over.
            if (m is 0x01 or 0xD8 || m is >= 0xD0 and <= 0xD7) { i += 2; continue; }
            // A segment's length is big-endian and includes its own two bytes but not the marker,
            // so the next marker starts at i + 2 + len.
            var len = (b[i + 2] << 8) | b[i + 3];
            if (m == 0xEE && i + 9 <= b.Length && b[i + 4] == 'A' && b[i + 5] == 'd' && b[i + 6] == 'o' && b[i + 7] == 'b' && b[i + 8] == 'e')
                adobe = true;
            if (m is >= 0xC0 and <= 0xC2) // SOF0/1/2 – nothing else may be wrapped up like this
            {
                var precision = b[i + 4];
                var rows = (b[i + 5] << 8) | b[i + 6];
                var columns = (b[i + 7] << 8) | b[i + 8];
                var components = b[i + 9];
                // Only 8-bit samples are accepted. A frame with zero rows would need a DNL marker
                // later, and that is never followed.
                if (precision != 8 || columns == 0 || rows == 0) return null;
                var colors = components switch
                {
                    1 => "DeviceGray",
                    3 => "DeviceRGB",
                    4 => "DeviceCMYK",
                    _ => null,
                };
                if (colors is null) return null;
                return new PageImage(b, columns, rows, 8, colors, "DCTDecode", Invert: components == 4 && adobe, AsIs: true);
            }
            // DHT, JPG and DAC share this marker range without being frames, so they are skipped
            // rather than rejected.
            if (m is >= 0xC3 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC)) return null; // not baseline or progressive DCT
            i += 2 + len;
        }
        return null;
    }

    /// <summary>One picture, in the form it is stored in every scanner file – whatever the source's own wrapping.</summary>
    internal static PageImage? Group4(byte[] b, int frame)
    {
        bool little;
        if (b.Length < 8) return null;
        if (b[0] == 'I' && b[1] == 'I') little = true;
        else if (b[0] == 'M' && b[1] == 'M') little = false;
        else return null;
        ushort U16(int at) => little ? BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at)) : BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at));
        uint U32(int at) => little ? BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at)) : BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at));
        if (U16(2) != 42) return null;

        long offset = U32(4);
        for (var i = 0; i < frame; i++)
        {
            if (offset <= 0 || offset + 2 > b.Length) return null;
            offset = U32((int)offset + 2 + 12 * U16((int)offset));
        }
        if (offset <= 0 || offset + 2 > b.Length) return null;
        var entries = U16((int)offset);
        var tags = new Dictionary<int, long[]>();
        for (var i = 0; i < entries; i++)
        {
            var at = (int)offset + 2 + 12 * i;
            var tag = U16(at);
            var type = U16(at + 2);
            var count = U32(at + 4);
            var size = type switch { 3 => 2, 4 => 4, _ => 0 };
            // Only SHORT and LONG values are read, and other types are skipped. A count over
            // 100000 is skipped as well, so a corrupt header cannot allocate huge arrays.
            if (size == 0 || count <= 0 || count > 100_000) continue;
            // Values that fit in four bytes sit inline in the entry; anything longer is found at
            // the offset stored there.
            var place = count * size <= 4 ? at + 8 : (int)U32(at + 8);
            if (place + count * size > b.Length) return null;
            var values = new long[count];
            for (var j = 0; j < count; j++) values[j] = size == 2 ? U16(place + j * 2) : U32(place + j * 4);
            tags[tag] = values;
        }
        long One(int tag, long fallback) => tags.TryGetValue(tag, out var v) && v.Length > 0 ? v[0] : fallback;

        // Exactly the scanner shape – anything else is recompressed, not stretched into looking like one.
        if (One(259, 1) != 4 || One(258, 1) != 1 || One(277, 1) != 1 || One(266, 1) != 1) return null;
        if (tags.ContainsKey(322)) return null;               // tiled
        if ((One(293, 0) & 2) != 0) return null;              // an uncompressed block ahead of the first line
        // The bytes are copied as a single block, so the page must be stored as exactly one strip.
        if (!tags.TryGetValue(273, out var places) || !tags.TryGetValue(279, out var counts) || places.Length != 1 || counts.Length != 1) return null;
        var columns = (int)One(256, 0);
        var rows = (int)One(257, 0);
        if (columns <= 0 || rows <= 0 || places[0] + counts[0] > b.Length) return null;

        // Photometric 1 means black is zero, the opposite of DeviceGray's fax default, so this
        // case is flagged for inversion.
        return new PageImage(b.AsSpan((int)places[0], (int)counts[0]).ToArray(), columns, rows, 1, "DeviceGray", "CCITTFaxDecode", Invert: One(262, 0) == 1, AsIs: true);
    }

    /// <summary>A drawn-over page: kept lossless when it has no colour, otherwise put in as a JPEG.</summary>
    public static PageImage Drawn(Bitmap picture)
    {
        // Gray pages stay lossless; only coloured ones pay JPEG's loss.
        if (!RasterEditor.HasColour(picture)) return Lossless(picture, bilevel: false);

        using var ms = new MemoryStream();
        var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var quality = new EncoderParameters(1);
        quality.Param[0] = new EncoderParameter(Encoder.Quality, 85L);
        // The JPEG encoder is always handed 24-bit RGB; other pixel formats are converted first,
        // and the copy is disposed afterwards.
        using var flat = picture.PixelFormat == PixelFormat.Format24bppRgb ? null
            : picture.Clone(new Rectangle(0, 0, picture.Width, picture.Height), PixelFormat.Format24bppRgb);
        (flat ?? picture).Save(ms, jpeg, quality);
        return new PageImage(ms.ToArray(), picture.Width, picture.Height, 8, "DeviceRGB", "DCTDecode", Invert: false, AsIs: false);
    }

    /// <summary>The picture, Flate-compressed: one bit a pixel when bilevel, one byte when every pixel is gray, three otherwise.</summary>
    internal static PageImage Lossless(Bitmap picture, bool bilevel)
    {
        var w = picture.Width; var h = picture.Height;
        // Locking as 24bpp gives every source format the same BGR byte layout, whatever its native
        // format.
        var data = picture.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            var row = new byte[Math.Abs(data.Stride)];
            var gray = !bilevel;
            // Any pixel whose three channels differ rules out the one-byte gray form. Bilevel
            // pages skip this scan.
            for (var y = 0; y < h && gray; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (var x = 0; x < w * 3; x += 3)
                    if (row[x] != row[x + 1] || row[x] != row[x + 2]) { gray = false; break; }
            }

            var bits = bilevel ? 1 : 8;
            // Example: a 1700-pixel-wide page gives 213 bytes per row bilevel, 1700 bytes gray and
            // 5100 bytes RGB.
            var stride = bilevel ? (w + 7) / 8 : gray ? w : w * 3;
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true))
                {
                    var line = new byte[stride];
                    for (var y = 0; y < h; y++)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                        if (bilevel)
                        {
                            // The buffer is reused across rows, so bits set by the previous row
                            // must be cleared first.
                            Array.Clear(line);
                            // Samples at 128 or above become a 1 bit, most significant bit first.
                            // In DeviceGray, 1 is white.
                            for (var x = 0; x < w; x++) if (row[x * 3] >= 128) line[x >> 3] |= (byte)(0x80 >> (x & 7));
                        }
                        else if (gray) { for (var x = 0; x < w; x++) line[x] = row[x * 3]; }
                        else for (var x = 0; x < w * 3; x += 3) { line[x] = row[x + 2]; line[x + 1] = row[x + 1]; line[x + 2] = row[x]; }
                        z.Write(line);
                    }
                }
                return new PageImage(ms.ToArray(), w, h, bits, gray | bilevel ? "DeviceGray" : "DeviceRGB", "FlateDecode", Invert: false, AsIs: false);
            }
        }
        finally { picture.UnlockBits(data); }
    }
}
