namespace Studio.Formats.Natives.Viewers;

using Studio.Formats;
using System.Buffers;
using System.Buffers.Binary;

internal static partial class MediaViewer
{
    /// <summary>
    /// Extensions the viewer plays itself; the comparer makes ".MP3" and ".mp3" match alike.
    /// </summary>
    public static readonly HashSet<string> Playable = new(StringComparer.OrdinalIgnoreCase)
        { ".mp3", ".wav", ".m4a", ".aac", ".ogg", ".oga", ".opus", ".flac", ".mp4", ".m4v", ".webm", ".ogv" };

    /// <summary>
    /// Recordings that get a notice instead; Render only asks Playable, so an extension on neither
    /// list is treated like one here.
    /// </summary>
    public static readonly HashSet<string> NotPlayable = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mov", ".qt", ".avi", ".wmv", ".wma", ".asf", ".flv", ".f4v", ".mkv", ".mka", ".mpg", ".mpeg",
        ".m2v", ".vob", ".mts", ".m2ts", ".3gp", ".3g2", ".amr", ".aif", ".aiff", ".aifc", ".au", ".snd",
        ".mid", ".midi", ".ra", ".rm", ".rmvb", ".divx", ".dv", ".caf"
    };

    /// <summary>
    /// Layer III bit rates in kbps for MPEG-1, indexed by the four-bit field; 0 marks free and
    /// invalid slots, which Mp3 rejects.
    /// </summary>
    private static readonly int[] Mp3Rates = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0];
    /// <summary>
    /// Sample rates for MPEG-1 indexed by the two-bit field; the last slot is reserved and rejected
    /// as 0.
    /// </summary>
    private static readonly int[] Mp3Frequencies = [44100, 48000, 32000, 0];

    /// <summary>
    /// Playable files get no preview but show their length; every other file gets an information
    /// notice, with a special text for QuickTime.
    /// </summary>
    public static NativeRendering Render(string path)
    {
        // Length is read for both branches, so a notice can still show how long the recording
        // runs.
        var length = Length(path);
        var playable = Playable.Contains(Path.GetExtension(path));
        return playable
            ? new NativeRendering(NativeMode.None, null, length.HasValue ? "Length " + ViewerKit.Duration(length.Value) : null)
            : ViewerKit.Info(path,
                Path.GetExtension(path).ToLowerInvariant() is ".mov" or ".qt"
                    ? "QuickTime movies can't always be played in the viewer, so this one isn't. Use the open button above to play it in its own program."
                    : "This kind of recording can't be played in the viewer. Use the open button above to play it in its own program.",
                extra: null,
                length.HasValue ? [new("Length", ViewerKit.Duration(length.Value))] : null);
    }

    // Containers are read from their metadata rather than decoded, so opening a long recording is instant and works
    // without a player the OS does not happen to have: MP4/MOV keep the duration in their header, WAV in the sizes of
    // its chunks, MP3 in its first frame header (and a Xing/Info tag when there is one), and FLAC says outright how many
    // samples it holds. AVI derives it from the frame rate and the frame count in the main header.

    /// <summary>Finite and positive - rounded to whole seconds - or nothing. Nobody opens media to know the fraction.</summary>
    private static TimeSpan? Seconds(double s) => s is > 0 and < 1e7 ? TimeSpan.FromSeconds(Math.Round(s)) : null;

    /// <summary>
    /// Walks the top-level boxes, stopping after 10000 so a file of tiny boxes can't spin for long.
    /// </summary>
    private static TimeSpan? Mp4(FileStream f)   // The length is the movie header's, and that header trails the media data in a file from a tool that writes media first.
    {
        var head = new byte[16];
        long at = 0;
        for (var boxes = 0; boxes < 10000 && at + 8 <= f.Length; boxes++)
        {
            f.Position = at;
            f.ReadExactly(head, 0, 8);
            // A 32-bit size of 1 means a 64-bit size follows, and 0 means the box runs to the end
            // of the file.
            long size = BinaryPrimitives.ReadUInt32BigEndian(head);
            var type = System.Text.Encoding.ASCII.GetString(head, 4, 4);
            long body = at + 8;
            if (size == 1) { f.ReadExactly(head, 8, 8); size = (long)BinaryPrimitives.ReadUInt64BigEndian(head.AsSpan(8)); body += 8; }
            else if (size == 0) size = f.Length - at;
            // A size below 8 would not move past the header and would loop forever on the same
            // box.
            if (size < 8) return null;
            if (type == "moov")
            {
                // At most 4 MiB of the movie box is read; mvhd normally comes first inside it, so
                // a clipped read still finds it.
                var moov = new byte[(int)Math.Min(size - (body - at), 4 << 20)];
                f.Position = body;
                f.ReadAtLeast(moov, moov.Length, false);
                var inner = 0;
                while (inner + 8 <= moov.Length)
                {
                    var part = (int)BinaryPrimitives.ReadUInt32BigEndian(moov.AsSpan(inner));
                    if (System.Text.Encoding.ASCII.GetString(moov, inner + 4, 4) == "mvhd" && inner + 32 <= moov.Length)
                    {
                        // Version 1 widens time scale and duration to 64 bits, which moves them:
                        // scale at +28, duration at +32 instead of +20 and +24. For example, a
                        // duration of 90000 at a scale of 600 gives 150 s.
                        return moov[inner + 8] == 1
                            ? Seconds(BinaryPrimitives.ReadUInt64BigEndian(moov.AsSpan(inner + 32)) / (double)Math.Max(1u, BinaryPrimitives.ReadUInt32BigEndian(moov.AsSpan(inner + 28))))   // seconds = duration / time scale
                            : Seconds(BinaryPrimitives.ReadUInt32BigEndian(moov.AsSpan(inner + 24)) / (double)Math.Max(1u, BinaryPrimitives.ReadUInt32BigEndian(moov.AsSpan(inner + 20))));
                    }
                    // A child size below 8 would stall the scan, so it ends here.
                    if (part < 8) break;
                    inner += part;
                }
                return null;
            }
            at += size;
        }

        return null;
    }

    /// <summary>
    /// Walks RIFF chunks after the 12-byte RIFF header; only what lies in head is seen.
    /// </summary>
    private static TimeSpan? Wav(byte[] head, long fileLength)
    {
        uint rate = 0;
        var at = 12;
        while (at + 8 <= head.Length)
        {
            var id = System.Text.Encoding.ASCII.GetString(head, at, 4);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(at + 4));
            // The value read at +16 is divided straight into the data size, so a 1000-byte data
            // chunk over a value of 250 gives 4 s.
            if (id == "fmt " && at + 20 <= head.Length) rate = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(at + 16));
            if (id == "data")
            {
                // The data chunk came before any fmt chunk, so there is nothing to divide by.
                if (rate == 0) return null;
                return Seconds(Math.Min(size, fileLength - at - 8) / (double)rate);   // the sound may be cut off without the header having been corrected
            }
            // Adding 8 plus size can pass head.Length, which ends the loop.
            at = (int)Math.Min(head.Length, at + 8L + size + (size & 1));     // Chunks pad to an even number of bytes.
        }

        return null;
    }

    private static TimeSpan? Avi(byte[] head)
    {
        // The header is found by searching for its tag rather than by following the chunk tree.
        var at = System.Text.Encoding.ASCII.GetString(head).IndexOf("avih", StringComparison.Ordinal);
        if (at < 0 || at + 28 > head.Length) return null;
        var frames = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(at + 8));
        var microsPerFrame = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(at + 24));
        // The frame count times microseconds per frame, for example 1500 frames at 40000 µs gives
        // 60 s.
        return Seconds(frames * (double)microsPerFrame / 1e6);
    }

    /// <summary>
    /// Takes STREAMINFO as the first metadata block: four bytes of marker and four of block header
    /// put it at 8, and the rate field at 18.
    /// </summary>
    private static TimeSpan? Flac(byte[] head)
    {
        if (head.Length < 26) return null;
        var stream = head.AsSpan(18);
        // The sample rate is 20 bits and the total sample count is 36 bits; 0 samples leaves the
        // length unknown.
        var rate = (stream[0] << 12) | (stream[1] << 4) | (stream[2] >> 4);
        var samples = ((long)(stream[3] & 0xF) << 32) | ((long)stream[4] << 24) | ((long)stream[5] << 16) | ((long)stream[6] << 8) | stream[7];
        return rate == 0 ? null : Seconds(samples / (double)rate);
    }

    private static TimeSpan? Asf(byte[] head)      // The header keeps its running time in hundred-nanosecond units and its preroll in milliseconds.
    {
        // The identifier of the file properties object, searched for within head.
        ReadOnlySpan<byte> header = [0xA1, 0xDC, 0xAB, 0x8C, 0x47, 0xA9, 0xCF, 0x11, 0x8E, 0xE4, 0x00, 0xC0, 0x0C, 0x20, 0x53, 0x65];
        var at = head.AsSpan().IndexOf(header);
        if (at < 0 || at + 88 > head.Length) return null;
        var play = BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(at + 64));
        var preroll = BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(at + 80));
        // Preroll is subtracted from the play duration, for example 600,000,000 units minus 3000
        // ms gives 57 s.
        return Seconds(play / 1e7 - preroll / 1000.0);
    }

    private static TimeSpan? Mp3(byte[] head, long fileLength)
    {
        var at = 0;
        // An ID3v2 tag is skipped; its size is stored as four 7-bit bytes and excludes the 10-byte
        // tag header.
        if (head.Length > 10 && head[0] == 'I' && head[1] == 'D' && head[2] == '3') at = 10 + ((head[6] & 0x7F) << 21 | (head[7] & 0x7F) << 14 | (head[8] & 0x7F) << 7 | head[9] & 0x7F);
        while (at + 4 < head.Length)
        {
            // Eleven set bits mark a frame sync; the scan goes byte by byte until it finds one.
            if (head[at] == 0xFF && (head[at + 1] & 0xE0) == 0xE0)
            {
                const int version1 = 3, layer3 = 1;
                var version = (head[at + 1] >> 3) & 3;
                var layer = (head[at + 1] >> 1) & 3;
                var kbps = Mp3Rates[head[at + 2] >> 4];
                var hz = Mp3Frequencies[(head[at + 2] >> 2) & 3];
                // Only MPEG-1 Layer III is understood; anything else gives no length rather than a
                // wrong one.
                if (version != version1 || layer != layer3 || kbps == 0 || hz == 0) return null;
                var mono = (head[at + 3] >> 6) == 3;
                // The Xing or Info tag sits after the side information, which is 17 bytes for mono
                // and 32 otherwise.
                var xing = at + 4 + (mono ? 17 : 32);
                // Bit 0 of the flags says the frame count is present.
                if (xing + 12 <= head.Length && System.Text.Encoding.ASCII.GetString(head, xing, 4) is "Xing" or "Info" && (head[xing + 7] & 1) == 1)
                    return Seconds(BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(xing + 8)) * 1152.0 / hz);
                // Without a tag the first frame's bit rate is taken for the whole file, for
                // example 4,800,000 bytes at 128 kbps gives 300 s.
                return Seconds((fileLength - at) * 8.0 / (kbps * 1000));
            }
            at++;
        }

        return null;
    }
}
