using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;
namespace Studio.Formats.Natives.Viewers;

/// <summary>Writes pixel data out as a PNG file, one shape of pixel at a time.</summary>
internal static class PngWriter
{
    private static readonly uint[] CrcTable = MakeTable();

    /// <summary>The kinds of pixel rows the encoder accepts: 1 bit per pixel, an 8-bit brightness, 8-bit color, or 8-bit color with transparency.</summary>
    public enum Kind : int { BlackWhite, Gray, Rgb, Rgba }

    /// <summary>Encodes pixels already arranged row after row; <paramref name="pixels"/> is read top row first.</summary>
    public static byte[] Encode(int width, int height, Kind kind, ReadOnlySpan<byte> pixels, int stride)
    {
        // Bytes per row: 1-bit rows pack 8 pixels per byte, rounded up, so width 10 takes 2 bytes.
        var rowBytes = kind switch { Kind.BlackWhite => (width + 7) / 8, Kind.Gray => width, Kind.Rgb => width * 3, _ => width * 4 };
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
        // Bit depth, then colour type: 0 for gray (also used for 1-bit), 2 for RGB, 6 for RGBA.
        // Bytes 10–12 stay zero: deflate, standard filtering, no interlace.
        ihdr[8] = (byte)(kind == Kind.BlackWhite ? 1 : 8);
        ihdr[9] = (byte)(kind switch { Kind.BlackWhite => 0, Kind.Gray => 0, Kind.Rgb => 2, _ => 6 });
        Chunk(png, "IHDR", ihdr);
        // Every row, prefixed with the byte that says how it relates to the one before (up: the row above).
        using var shrunk = new MemoryStream();
        // leaveOpen keeps shrunk readable after the zlib stream is disposed. Disposing flushes the
        // last block before ToArray below.
        using (var zlib = new ZLibStream(shrunk, CompressionLevel.Fastest, leaveOpen: true))
        {
            var row = new byte[rowBytes + 1];
            // Filter 2 (Up) is used for every row. The first row has nothing above it, so it is
            // stored as is, the same as subtracting zero.
            row[0] = 2;
            for (var y = 0; y < height; y++)
            {
                // stride may be larger than rowBytes, and only rowBytes of each row are read.
                var over = pixels.Slice(y * stride, rowBytes);
                if (y == 0) over.CopyTo(row.AsSpan(1));
                else
                {
                    var above = pixels.Slice((y - 1) * stride, rowBytes);
                    // Byte subtraction wraps modulo 256, as the Up filter expects. It works per
                    // byte, not per pixel.
                    for (var x = 0; x < rowBytes; x++) row[x + 1] = (byte)(over[x] - above[x]);
                }
                zlib.Write(row);
            }
        }
        // All rows go into a single IDAT chunk.
        Chunk(png, "IDAT", shrunk.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>Writes one PNG chunk — its length, type, the body, and a checksum over both.</summary>
    private static void Chunk(Stream png, string type, byte[] body)
    {
        Span<byte> four = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(four, body.Length);
        png.Write(four);
        var name = Encoding.ASCII.GetBytes(type);
        png.Write(name);
        png.Write(body);
        // The checksum covers the type and body but not the length. It starts at all ones and is
        // inverted at the end.
        BinaryPrimitives.WriteUInt32BigEndian(four, Crc(Crc(uint.MaxValue, name), body) ^ uint.MaxValue);
        png.Write(four);
    }

    /// <summary>Builds the 256-entry table the chunk checksum is composed from.</summary>
    private static uint[] MakeTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            // Reflected CRC-32 with polynomial 0xEDB88320.
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    /// <summary>Feeds bytes into a running chunk checksum.</summary>
    private static uint Crc(uint crc, ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }
}
