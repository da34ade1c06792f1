/*
 * Reads camera make and model, capture date, image size and GPS position from a file's EXIF data
 * into a caller-supplied dictionary. Read loads the start of the file, Tiff finds the TIFF
 * structure inside it, and ReadTiff walks IFD0 plus the Exif and GPS sub-IFDs that IFD0 points to.
 * Tags indexes each directory's entries by tag id, and Ascii, Value32 and Degrees decode values in
 * the byte order taken from the TIFF header. Read16 and Read32 return 0 for positions past the
 * buffer instead of throwing, so truncated data usually just leaves fields unset.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace Studio.Formats.Metadata;

/// <summary>Reads the EXIF block out of JPEG, TIFF and PNG (eXIf) files - TIFFs ARE essentially EXIF: camera model, date taken and the GPS fix.</summary>
public static class ExifReader
{
    /// <summary>
    /// Default read cap of 1,048,576 bytes; the JPEG and PNG scans in Tiff only see this prefix.
    /// </summary>
    const int MaxHead = 1 << 20;
    /// <summary>
    /// One 12-byte IFD entry: its field type code, its value count, and where the entry starts in
    /// the blob, so the value field at EntryOffset + 8 can be read later.
    /// </summary>
    readonly record struct Tag(ushort Type, uint Count, int EntryOffset);

    /// <summary>
    /// Checks only the first four bytes, but demands at least eight.
    /// </summary>
    public static bool Looks(ReadOnlySpan<byte> head)
        => head.Length >= 8 && (head[0] == 0xFF && head[1] == 0xD8                                  // JPEG
            || head[0] == (byte)'I' && head[1] == (byte)'I' && head[2] == 42 && head[3] == 0        // TIFF, little-endian
            || head[0] == (byte)'M' && head[1] == (byte)'M' && head[2] == 0 && head[3] == 42        // TIFF, big-endian
            || head[0] == 0x89 && head[1] == (byte)'P' && head[2] == (byte)'N' && head[3] == (byte)'G');  // PNG

    /// <summary>Read the camera fields from a real file.</summary>
    public static void Read(string path, IDictionary<string, object?> into, bool utcDates = false)
    {
        // The sharing flags let the file be opened while other handles still write to it or delete
        // it.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Files up to 1 MiB are read whole; a 5 MB JPEG gets a 1 MiB buffer, while a 5 MB TIFF
        // gets all 5 MB, capped at 16 MiB. IsTiffStart runs only for files over MaxHead, because
        // of the short-circuit.
        var head = new byte[(int)Math.Min(stream.Length, stream.Length > MaxHead && IsTiffStart(stream) ? 16 << 20 : MaxHead)];
        // IsTiffStart moved the position forward by two bytes, so rewind before filling the
        // buffer.
        stream.Position = 0;
        stream.ReadExactly(head);
        // An unrecognised format yields null and leaves into untouched.
        if (Tiff(head) is { } tiff) ReadTiff(tiff, into, utcDates);
    }

    /// <summary>Does the file open with TIFF bytes? (Big TIFFs need the whole part in memory.)</summary>
    static bool IsTiffStart(FileStream stream)
    {
        // Two bytes are read, but only the first is tested.
        Span<byte> magic = stackalloc byte[2];
        stream.ReadExactly(magic);
        return magic[0] is (byte)'I' or (byte)'M';
    }

    /// <summary>The TIFF blob a part carries: JPEG's APP1 "Exif" segment, PNG's eXIf chunk, or the file itself for a TIFF.</summary>
    internal static byte[]? Tiff(byte[] data)
    {
        if (data.Length < 8) return null;
        // A TIFF buffer is passed on as it is; its header is checked later in ReadTiff.
        if (data[0] is (byte)'I' or (byte)'M') return data;
        if (data[0] == 0xFF && data[1] == 0xD8)
        {
            // Segments follow the 2-byte start marker; each is FF, a marker byte, then a
            // big-endian length that counts itself but not the marker.
            var at = 2;
            while (at + 4 <= data.Length && data[at] == 0xFF)
            {
                var marker = data[at + 1];
                if (marker is 0xD9 or 0xDA) break;                              // end of image / start of pixels
                // Restart markers and 0x01 have no length field, so skip just the two marker
                // bytes.
                if (marker is >= 0xD0 and <= 0xD7 or 0x01) { at += 2; continue; } // standalone markers
                var len = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at + 2));
                // An impossible or truncated length ends the scan.
                if (len < 2 || at + 2 + len > data.Length) break;
                // An APP1 segment whose payload opens with the six-byte Exif identifier. The TIFF
                // data starts after it at at + 10 and runs len - 8 bytes, which is len minus the
                // 2-byte length minus the 6-byte identifier, so it ends exactly at the segment's
                // end.
                if (marker == 0xE1 && len > 8 && data.AsSpan(at + 4, 6).SequenceEqual<byte>([0x45, 0x78, 0x69, 0x66, 0, 0]))
                    return data.AsSpan(at + 10, len - 8).ToArray();
                at += 2 + len;
            }
            return null;
        }
        if (data[0] == 137)                                                     // PNG chunks
        {
            // Chunks follow the 8-byte signature; each is a 4-byte length, a 4-byte type, the data
            // and a 4-byte CRC, hence the extra 12.
            var at = 8;
            while (at + 12 <= data.Length)
            {
                var length = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at));
                // A length of 2^31 or more turns negative in the int cast and is rejected here.
                if (length < 0 || at + 12 + length > data.Length) break;
                var type = Encoding.ASCII.GetString(data, at + 4, 4);
                if (type == "eXIf") return data.AsSpan(at + 8, length).ToArray();
                // An eXIf chunk placed after image data is never reached.
                if (type is "IDAT" or "IEND") break;
                at += 12 + length;
            }
        }
        return null;
    }

    internal static void ReadTiff(byte[] t, IDictionary<string, object?> into, bool utcDates = false)
    {
        // 'I' selects little-endian; anything else is read as big-endian.
        var little = t.Length > 0 && t[0] == 'I';
        // For JPEG and PNG payloads this is the first check that the data is really TIFF.
        if (t.Length < 8 || Read16(t, 2, little) != 42) return;
        // The IFD0 offset sits at byte 4 of the header.
        var ifd0 = Tags(t, (int)Read32(t, 4, little), little);

        OfficeProperties.Put(into, "CameraMake", Ascii(t, ifd0, 0x010F, little));
        OfficeProperties.Put(into, "CameraModel", Ascii(t, ifd0, 0x0110, little));

        string? original = null, originalOffset = null;
        if (ifd0.TryGetValue(0x8769, out var exifPointer))                       // the Exif sub-IFD: when it was taken
        {
            var exif = Tags(t, (int)Value32(t, exifPointer, little), little);
            // Takes the first date tag with its paired offset tag, otherwise the second pair, so
            // an offset never comes from a different pair than its date.
            if (Ascii(t, exif, 0x9003, little) is { } original0) { original = original0; originalOffset = Ascii(t, exif, 0x9011, little); }
            else if (Ascii(t, exif, 0x9004, little) is { } digitized) { original = digitized; originalOffset = Ascii(t, exif, 0x9012, little); }
            // Value32 handles both SHORT and LONG sizes; zero is treated as absent.
            if (exif.TryGetValue(0xA002, out var width) && Value32(t, width, little) is var w1 and > 0) into["ImageWidth"] = (long)w1;
            if (exif.TryGetValue(0xA003, out var height) && Value32(t, height, little) is var h1 and > 0) into["ImageHeight"] = (long)h1;
        }
        // This fallback has no offset tag, so originalOffset stays null and no UTC conversion
        // happens.
        original ??= Ascii(t, ifd0, 0x0132, little);                             // the plain DateTime tag as a fallback
        var when = ExifDate(original);
        if (when is not null)
        {
            // Re-parses the formatted date, then subtracts the zone offset: 10:00:00 at "+08:00"
            // becomes 02:00:00. If the offset or the parse fails, the local value is stored
            // instead.
            if (utcDates && ExifOffset(originalOffset) is { } offset
                && DateTime.TryParseExact(when, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
                into["DateTaken"] = MetadataFields.FormatDate(local - offset);
            else { into["DateTaken"] = when; if (utcDates) MetadataExtractor.AsWritten(into, "DateTaken"); }
        }

        if (ifd0.TryGetValue(0x8825, out var gpsPointer))                        // the GPS sub-IFD
        {
            var gps = Tags(t, (int)Value32(t, gpsPointer, little), little);
            // The reference tag flips the sign: 12.5 with "S" is stored as "-12.500000".
            if (Degrees(t, gps, 2, little) is { } lat) into["GpsLatitude"] = ((Ascii(t, gps, 1, little) == "S" ? -lat : lat).ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture));
            if (Degrees(t, gps, 4, little) is { } lon) into["GpsLongitude"] = ((Ascii(t, gps, 3, little) == "W" ? -lon : lon).ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>EXIF's "YYYY:MM:DD HH:MM:SS" into Studio's sheet date format.</summary>
    internal static string? ExifDate(string? s)
        => s is not null && DateTime.TryParseExact(s.Trim(), ["yyyy:MM:dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy:MM:dd HH:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? MetadataFields.FormatDate(t) : null;

    /// <summary>An EXIF offset ("+08:00") as a TimeSpan; null when it isn't one.</summary>
    internal static TimeSpan? ExifOffset(string? s)
    {
        // Accepts only the "+HH:MM" or "-HH:MM" shape; anything shorter than six characters is
        // rejected.
        if (s is null || s.Length < 6 || s[0] is not ('+' or '-') || s[3] != ':') return null;
        // NumberStyles.None refuses signs and spaces inside the two-digit fields.
        if (!int.TryParse(s.AsSpan(1, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var h) || !int.TryParse(s.AsSpan(4, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var m) || h > 14 || m > 59) return null;   // +08:71 and friends aren't zones
        var offset = new TimeSpan(h, m, 0);
        // "-05:30" becomes minus 5 hours 30 minutes.
        return s[0] == '-' ? -offset : offset;
    }

    static Dictionary<ushort, Tag> Tags(byte[] t, int offset, bool little)
    {
        var tags = new Dictionary<ushort, Tag>();
        // An offset below 8 would point into the header, so it yields an empty set.
        if (offset < 8 || offset + 2 > t.Length) return tags;
        var count = Read16(t, offset, little);
        for (var i = 0; i < count; i++)
        {
            // Entries are 12 bytes each after a 2-byte count. A repeated tag id keeps the last
            // entry, and the next-IFD link is not followed.
            var at = offset + 2 + i * 12;
            if (at + 12 > t.Length) break;
            tags[Read16(t, at, little)] = new(Read16(t, at + 2, little), Read32(t, at + 4, little), at);
        }
        return tags;
    }

    /// <summary>
    /// Bytes per component for each TIFF field type; unknown types count as 1.
    /// </summary>
    static int Size(ushort type) => type switch { 1 or 2 or 6 or 7 => 1, 3 or 8 => 2, 4 or 9 or 11 => 4, 5 or 10 or 12 => 8, _ => 1 };

    /// <summary>Where the value lives: the inline four bytes when it fits, else the "offset" field of the entry.</summary>
    static int ValueOffset(byte[] t, Tag tag, bool little)
        => Size(tag.Type) * tag.Count > 4 ? (int)Read32(t, tag.EntryOffset + 8, little) : tag.EntryOffset + 8;

    /// <summary>
    /// Reads the value field directly: 16 bits for SHORT, 32 bits for every other type.
    /// </summary>
    static uint Value32(byte[] t, Tag tag, bool little) => tag.Type == 3 ? Read16(t, tag.EntryOffset + 8, little) : Read32(t, tag.EntryOffset + 8, little);

    static string? Ascii(byte[] t, Dictionary<ushort, Tag> tags, ushort id, bool little)
    {
        // Only ASCII entries (type 2) of 1 to 4096 bytes are read.
        if (!tags.TryGetValue(id, out var tag) || tag.Type != 2 || tag.Count == 0 || tag.Count > 4096) return null;
        var at = ValueOffset(t, tag, little);
        if (at < 0 || at + tag.Count > t.Length) return null;
        // Decoded as UTF-8 with NULs removed; an all-blank value becomes null.
        var value = Encoding.UTF8.GetString(t, at, (int)tag.Count).Replace("\0", "").Trim();
        return value.Length == 0 ? null : value;
    }

    /// <summary>GPS lat/lon are three RATIONALs - degrees, minutes, seconds (a 0/0 reads as zero).</summary>
    static double? Degrees(byte[] t, Dictionary<ushort, Tag> tags, ushort id, bool little)
    {
        // A zero denominator reads as 0 rather than dividing.
        double Rational(int o) { var den = Read32(t, o + 4, little); return den == 0 ? 0 : (double)Read32(t, o, little) / den; }
        if (!tags.TryGetValue(id, out var tag) || tag.Type != 5 || tag.Count < 3) return null;
        var at = ValueOffset(t, tag, little);
        // Three 8-byte rationals need 24 bytes.
        if (at < 0 || at + 24 > t.Length) return null;
        // 40/1, 30/1, 36/1 gives 40 + 0.5 + 0.01 = 40.51.
        var degrees = Rational(at) + Rational(at + 8) / 60 + Rational(at + 16) / 3600;
        // Values outside 0 to 180 are rejected.
        return degrees is >= 0 and <= 180 ? degrees : null;
    }

    static ushort Read16(byte[] t, int at, bool little)
        => at + 2 <= t.Length ? little ? BinaryPrimitives.ReadUInt16LittleEndian(t.AsSpan(at)) : BinaryPrimitives.ReadUInt16BigEndian(t.AsSpan(at)) : (ushort)0;
    /// <summary>
    /// Negative and out-of-range positions read as 0.
    /// </summary>
    static uint Read32(byte[] t, int at, bool little)
        => at >= 0 && at + 4 <= t.Length ? little ? BinaryPrimitives.ReadUInt32LittleEndian(t.AsSpan(at)) : BinaryPrimitives.ReadUInt32BigEndian(t.AsSpan(at)) : 0;
}
