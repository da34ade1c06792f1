using System.Buffers.Binary;

namespace Studio.Formats.Natives.Viewers;

/// <summary>
/// Photoshop (.psd) files.
/// </summary>
/// <remarks>
/// The outer shell of a layered picture, read only far enough to take out what was already saved when it
/// was closed: the stored preview, or the finished picture.
/// </remarks>
internal static class PsdReader
{
    /// <summary>The picture as Photoshop's saved copy renders it.</summary>
    public static PicturePage? Read(string path, int maxSide, out string? note)
    {
        var data = File.ReadAllBytes(path);
        note = null;
        // The 26-byte header is: signature, version, reserved bytes, channels at 12, height at 14,
        // width at 18, depth at 22, mode at 24.
        if (data.Length < 26 || data[0] != '8' || data[1] != 'B' || data[2] != 'P' || data[3] != 'S') return null;
        var version = BE16(data, 4);
        // Versions 1 and 2 differ later only in the width of some length fields.
        if (version is not (1 or 2)) return null;
        var channels = BE16(data, 12); var height = (int)BE32(data, 14); var width = (int)BE32(data, 18);
        var depth = BE16(data, 22); var mode = BE16(data, 24);
        // Only depths 1 and 8 are accepted. Anything else returns null and the caller explains
        // why.
        if (width is < 1 or > 60000 || height is < 1 or > 60000 || channels is < 1 or > 64 || depth is not (1 or 8)) return null;
        long at = 26;
        for (var i = 0; i < 3; i++)    // colour mode data, resources, layers
        {
            var size = version == 2 && i == 2 ? 8 : 4;    // large documents give the layers an 8-byte length
            // An 8-byte length must have a zero high half, so it still fits in 32 bits.
            if (at + size > data.Length || (size == 8 && BE32(data, (int)at) != 0)) return null;
            // Moves past the length field and the section it measures. For example, at 26 with a
            // 4-byte length of 0 lands at 30.
            at += size + BE32(data, (int)at + size - 4);
        }
        // The compression code of the merged picture must fit before the end.
        if (at + 2 > data.Length) return null;
        return Composite(data, (int)at, width, height, channels, mode, version, maxSide);
    }

    /// <summary>Reads the finished picture saved after the layered data, stored raw or run-length packed, and scales it to fit <paramref name="maxSide"/>.</summary>
    private static PicturePage? Composite(byte[] data, int at, int width, int height, int channels, int mode, int version, int maxSide)
    {
        var compression = BE16(data, at);
        at += 2;
        // Mode 3 is read as three colour planes and mode 1 as one gray plane. Every other mode
        // reads four planes and uses the fourth as alpha.
        var needed = mode == 3 ? 3 : mode == 1 ? 1 : 4;
        if (channels < needed) return null;
        // width × height fits an int, so plane sizes and indexes stay in range.
        if ((long)width * height > Array.MaxLength) return null;
        var planes = new byte[needed][];
        if (compression == 0)
        {
            // Raw planes are stored one after another, each width × height bytes.
            if (at + (long)needed * width * height > data.Length) return null;
            for (var i = 0; i < needed; i++)
                planes[i] = data.AsSpan(at + i * width * height, width * height).ToArray();
        }
        else if (compression == 1)
        {
            // Run-length data starts with a byte count for every row of every channel: 2 bytes
            // each in version 1, 4 in version 2.
            var size = version == 2 ? 4 : 2;
            if (at + (long)channels * height * size > data.Length) return null;
            var lengths = new int[channels * height];
            for (var i = 0; i < lengths.Length; i++)
                lengths[i] = size == 2 ? BE16(data, at + i * 2) : (int)BE32(data, at + i * 4);
            var p = at + lengths.Length * size;
            for (var c = 0; c < channels; c++)
            {
                // Only the needed planes are unpacked. Rows of the other channels are skipped by
                // their lengths.
                var plane = c < needed ? new byte[width * height] : null;
                for (var y = 0; y < height; y++)
                {
                    var length = lengths[c * height + y];
                    if (length < 0 || (long)p + length > data.Length) return null;
                    if (plane != null) Unpack(data, p, length, plane, y * width, width);
                    p += length;
                }
                if (plane != null) planes[c] = plane;
            }
        }
        else return null; // ZIP-compressed finished pictures are rare and not decompressed here.

        // Scales down only, never up: 4000×3000 with maxSide 1600 gives ratio 0.4, so 1600×1200.
        // Pixels are picked nearest-neighbour.
        var ratio = Math.Min(1d, (double)maxSide / Math.Max(width, height));
        var w = Math.Max(1, (int)(width * ratio)); var h = Math.Max(1, (int)(height * ratio));
        var rgb = new byte[w * h * 3];
        for (var y = 0; y < h; y++)
        {
            var source = Math.Min(height - 1, (int)(y / ratio));
            for (var x = 0; x < w; x++)
            {
                var sx = Math.Min(width - 1, (int)(x / ratio));
                byte r, g, b;
                if (mode == 1) r = g = b = planes[0][source * width + sx];
                else if (mode == 3)
                {
                    r = planes[0][source * width + sx];
                    g = planes[1][source * width + sx];
                    b = planes[2][source * width + sx];
                }
                else
                {
                    // The fourth plane scales the colour, so fully transparent areas come out
                    // black.
                    var alpha = planes[3][source * width + sx] / 255d;
                    r = (byte)(planes[0][source * width + sx] * alpha);
                    g = (byte)(planes[1][source * width + sx] * alpha);
                    b = (byte)(planes[2][source * width + sx] * alpha);
                }
                var at2 = (y * w + x) * 3;
                rgb[at2] = r; rgb[at2 + 1] = g; rgb[at2 + 2] = b;
            }
        }
        return new PicturePage(PngWriter.Encode(w, h, PngWriter.Kind.Rgb, rgb, w * 3), w, h);
    }

    /// <summary>Undoes Photoshop's run-length squeeze for one row of a composite channel.</summary>
    private static void Unpack(byte[] data, int at, int length, byte[] output, int outAt, int width)
    {
        var end = at + length;
        var written = 0;
        while (at < end && written < width)
        {
            // Packed rows use a control byte. 0..127 copies the next n+1 bytes, -1..-127 repeats
            // the next byte 1−n times, and -128 is skipped. Output never goes past width.
            var control = (sbyte)data[at++];
            if (control >= 0)
            {
                var count = Math.Min(control + 1, width - written);
                if (at + count > end) break;
                Array.Copy(data, at, output, outAt + written, count);
                at += control + 1;
                written += count;
            }
            else if (control != -128)
            {
                if (at >= end) break;
                var count = Math.Min(1 - control, width - written);
                output.AsSpan(outAt + written, count).Fill(data[at++]);
                written += count;
            }
        }
    }

    /// <summary>The small JPEG preview Photoshop keeps among the picture's resources when it saves.</summary>
    private static PicturePage? Thumbnail(byte[] data, int at, int length)
    {
        var end = Math.Min(data.Length, at + length);
        while (at + 12 <= end && data[at] == '8' && data[at + 1] == 'B' && data[at + 2] == 'I' && data[at + 3] == 'M')
        {
            var id = BE16(data, at + 4);
            var nameLength = data[at + 6];
            var p = at + 6 + 1 + nameLength;
            if ((p - at) % 2 == 1) p++; // the name pads to an even length, counted from the start of the block.
            if (p + 4 > end) break;
            var resource = (int)BE32(data, p);
            p += 4;
            if (resource < 0 || (long)p + resource > data.Length) break;
            if ((id == 1033 || id == 1036) && resource > 28 && p + resource <= data.Length)
            {
                // The first 28 bytes describe the picture's shape; what follows them is the picture itself.
                var jpeg = data.AsSpan(p + 28, resource - 28).ToArray();
                var width = (int)BE32(data, p + 4);
                var height = (int)BE32(data, p + 8);
                if (jpeg.Length > 2 && jpeg[0] == 0xFF && jpeg[1] == 0xD8) return new PicturePage(jpeg, width, height);
            }
            at = p + resource + (resource % 2);
        }
        return null;
    }

    /// <summary>Reads a big-endian 16-bit number out of a byte array.</summary>
    private static int BE16(byte[] d, int at) => BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(at));

    /// <summary>Reads a big-endian 32-bit number out of a byte array.</summary>
    private static uint BE32(byte[] d, int at) => BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(at));
}
