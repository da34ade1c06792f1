using System.Text.RegularExpressions;

namespace Studio.Media;

/// <summary>
/// How a recording's redaction marks become outputs: a redacted copy of the recording, written beside the
/// original. The decision behind it is <code>docs/MEDIA_REDACTION.md</code> 4.3.
/// </summary>
/// <remarks>
/// Pictures are hidden by covering them, blacked out or blurred, never by dropping the frames (the
/// transcript would promise a recording's length and the recording would stop in the middle of a
/// sentence). Sound is silenced over what is meant to be hidden, from one block of samples before it,
/// and a tone can be laid over the silence. It is never dropped either.
/// </remarks>
public sealed class MediaRedactor : Studio.Core.Storage.IMediaRedactionWriter
{
    /// <summary>
    /// Only the first call installs a writer: an instance already set, of this class or any other,
    /// is left in place, so calling this again is harmless.
    /// </summary>
    public static void Register()
    {
        // Core writes nothing; this is what makes the writing happen.
        Studio.Core.Storage.MediaRedactionWriter.Current ??= new MediaRedactor();
    }

    public string Extension(string source) => OutputExtension(source);

    /// <summary>
    /// Example: "talk.MOV" gives ".mp4", "memo.WAV" gives ".wav" and "call.ogg" gives ".m4a"; the
    /// case of the source's extension is ignored.
    /// </summary>
    public static string OutputExtension(string source)
    {
        // A video with redactions becomes MP4. WAV and MP3 keep their own form; every other
        // recording becomes M4A.
        var ext = Path.GetExtension(source).ToLowerInvariant();
        if (VideoKinds.Contains(ext))
            return ".mp4";
        return ext is ".wav" or ".mp3" ? ext : ".m4a";
    }

    public void Write(string source, string target, IReadOnlyList<Studio.Core.Storage.MediaRedaction> marks, CancellationToken cancel = default)
        => Task.Run(() => WriteAsync(source, target, marks, null, cancel), cancel).GetAwaiter().GetResult();

    public static async Task<(MediaInfo Picture, SoundInfo Sound)> ProbeAsync(string path, CancellationToken cancel)
    {
        // With no output file FFmpeg exits with an error, and that code is ignored; only the
        // banner it prints is wanted.
        var (_, output) = await FfmpegTool.RunAsync(new[] { "-hide_banner", "-i", path }, null, null, null, cancel);
        return (SubtitledVideo.Parse(output), ParseSound(output));
    }

    /// <summary>
    /// What the recording's sound is made of, read from FFmpeg's banner (it names the rate and the layout).
    /// A layout it calls something that can't be passed on is set to nothing, and the graph then
    /// converts the sound to stereo.
    /// </summary>
    internal static SoundInfo ParseSound(string ffmpegOutput)
    {
        var line = ffmpegOutput.Split('\n').FirstOrDefault(l => l.Contains("Stream #", StringComparison.Ordinal)
            && l.Contains("Audio:", StringComparison.Ordinal));
        if (line is null)
            return new SoundInfo(false, 0, "");
        // Reads the rate and the layout from text such as "48000 Hz, stereo, fltp". With no match
        // the rate falls back to 48000 and the layout to stereo.
        var m = Regex.Match(line, @"(\d+)\s*Hz,\s*([^,]+)");
        var rate = m.Success ? int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 48_000;
        var layout = m.Success ? m.Groups[2].Value.Trim() : "stereo";
        // A layout is later written straight into the filter graph, so anything but letters,
        // digits, dots and brackets (e.g. "5.1(side)" passes, "stereo, s16" doesn't) is dropped.
        if (!Regex.IsMatch(layout, "^[a-z0-9.()]+$", RegexOptions.IgnoreCase))
            layout = "";
        return new(true, rate, layout);
    }

    /// <summary>
    /// Writes a redacted copy of <paramref name="source"/> to <paramref name="target"/> (the extension is the verdict's to know).
    /// The target is never the source - a redacted copy is a saving, the original stays.
    /// </summary>
    public static async Task WriteAsync(string source, string target, IReadOnlyList<Studio.Core.Storage.MediaRedaction> marks,
        IProgress<double>? progress, CancellationToken cancel)
    {
        if (!FfmpegTool.IsInstalled)
            throw new InvalidOperationException("FFmpeg, the free video tool, isn't downloaded yet, so redacted copies of recordings can't be made.");
        if (!File.Exists(source))
            throw new FileNotFoundException("The recording isn't there.", source);
        // The paths are compared in full and without regard to case, so "a.wav" and ".\A.WAV"
        // count as the same file.
        if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The redacted copy can't be written over the original.");

        var (picture, sound) = await ProbeAsync(source, cancel);
        var length = picture.Length.TotalSeconds;
        var targetExt = Path.GetExtension(target).ToLowerInvariant();
        // A picture is only kept when the target is MP4; a video sent to an audio extension loses
        // its picture stream.
        var video = picture.HasPicture && targetExt == ".mp4";
        var plan = Plan(marks, video ? picture : null, sound, length);

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        // The copy builds under a temporary name, and only becomes the named output when it has
        // finished: a crash mid-encode must leave nothing that looks like one.
        var temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(target))!,
            "~" + Guid.NewGuid().ToString("N")[..8] + targetExt);
        // Keeps the last line of FFmpeg's output from the most recent encoder that failed, for the
        // final error message.
        var last = "";
        try
        {
            // The encoders are tried in order and the first one that writes a non-empty file wins;
            // the graph and the maps are the same for every try.
            foreach (var encoder in await EncodersFor(video, targetExt, cancel))
            {
                var arguments = new List<string> { "-y", "-hide_banner", "-i", source };
                if (plan.Graph.Length > 0)
                    arguments.AddRange(["-filter_complex", plan.Graph]);
                if (video)
                    arguments.AddRange(["-map", plan.VideoOut ?? "0:v:0"]);
                if (sound.HasSound)
                    arguments.AddRange(["-map", plan.AudioOut ?? "0:a:0"]);
                // Subtitles, data streams and chapters go: a transcript is a separate file, and a
                // chapter is somebody's to re-add.
                arguments.AddRange(["-sn", "-dn", "-map_chapters", "-1"]);
                arguments.AddRange(encoder);
                if (targetExt is ".mp4" or ".m4a")
                    arguments.AddRange(["-movflags", "+faststart"]);
                arguments.Add(temp);
                var (code, output) = await FfmpegTool.RunAsync(arguments, null, picture.Length, progress, cancel);
                if (code == 0 && File.Exists(temp) && new FileInfo(temp).Length > 0)
                {
                    // Overwrites any earlier copy at the target only once the new one is complete.
                    File.Move(temp, target, overwrite: true);
                    progress?.Report(1);
                    return;
                }
                last = LastLine(output);
                TryDelete(temp);
            }
        }
        finally
        {
            // Also covers cancellation and exceptions thrown by FFmpeg, which skip the delete
            // inside the loop.
            TryDelete(temp);
        }
        throw new InvalidOperationException("The redacted copy couldn't be made. " + last);
    }

    public const double BleepPitch = 1000; // hertz
    public const double BleepLevel = 0.3;

    /// <summary>
    /// The filter graph the marks say to make: black and blurred video, mute and a tone measured from
    /// the recording's own rate and layout. Pure, so its labels are tested against their promises
    /// without running FFmpeg.
    /// </summary>
    internal static GraphPlan Plan(IReadOnlyList<Studio.Core.Storage.MediaRedaction> marks, MediaInfo? video, SoundInfo sound, double length)
    {
        var filters = new List<string>();
        string? picture = null;
        if (video is not null)
        {
            // Covering the whole frame needs no box, so black marks are all merged into one
            // drawbox whose enable expression lists every stretch.
            var black = marks.Where(m => m.Picture == "black").ToList();
            // A blur mark with no area would crop nothing, so it is left out.
            var blurred = marks.Where(m => m.Picture == "blur" && m.BoxWidth > 0 && m.BoxHeight > 0).ToList();
            if (black.Count + blurred.Count > 0)
            {
                var currentLabel = "[0:v:0]";
                var index = 0;
                if (black.Count > 0)
                {
                    filters.Add($"{currentLabel}drawbox=x=0:y=0:w=iw:h=ih:color=black:t=fill:enable='{Between(black)}'[v{++index}]");
                    currentLabel = $"[v{index}]";
                }
                // The box in pixels of the frame. Encoders want an even size and offset for subsampled
                // chroma, and at least two pixels each way.
                var w = Math.Max(2, video.Width);
                var h = Math.Max(2, video.Height);
                foreach (var mark in blurred)
                {
                    // The box is given as fractions of the frame. Example: in a 1920x1080 frame,
                    // left 0.1, width 0.25 gives bx 192 and bw Even(481) = 480.
                    var bx = Even(mark.BoxLeft * w);
                    var by = Even(mark.BoxTop * h);
                    // The +1 rounds the size up before it is made even, and the Min keeps the box
                    // inside the frame.
                    var bw = Math.Max(2, Math.Min(Even(mark.BoxWidth * w + 1), Even(w - bx)));
                    var bh = Math.Max(2, Math.Min(Even(mark.BoxHeight * h + 1), Even(h - by)));
                    // The mosaic cell is a sixth of the shorter side, held between 4 and 64. A
                    // 480x270 box gives 270/6 = 45.
                    var size = Math.Clamp(Math.Min(bw, bh) / 6, 4, 64);
                    var n = Math.Max(4, size).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    var s = ++index;
                    // One copy of the frame carries on and the other is cropped and blurred, then
                    // laid back over the first only during the mark's own stretch.
                    filters.Add($"{currentLabel}split[m{s}][c{s}]");
                    filters.Add($"[c{s}]crop={bw}:{bh}:{bx}:{by},pixelize=w={size}:h={size},gblur=sigma={n}[b{s}]");
                    filters.Add($"[m{s}][b{s}]overlay={bx}:{by}:enable='{Between(new[] { mark })}'[v{s}x]");
                    currentLabel = $"[v{s}x]";
                }
                // Every video output is converted to yuv420p, even one with no marks, so that the
                // H.264 and MPEG-4 encoders always receive the same pixel format.
                filters.Add(currentLabel + "format=yuv420p[vout]");
                picture = "[vout]";
            }
            else
            {
                filters.Add("[0:v:0]format=yuv420p[vout]");
                picture = "[vout]";
            }
        }

        string? audio = null;
        var sounds = marks.Where(m => m.ChangesSound).ToList();
        if (sound.HasSound && sounds.Count > 0)
        {
            var layout = sound.Layout.Length > 0 ? sound.Layout : "stereo";
            var layoutTag = sound.Layout.Length == 0 ? ",aformat=channel_layouts=stereo" : "";
            // The length of one 64-sample block in seconds, e.g. 64/48000 = 1.33 ms. Rates below
            // 8000 are counted as 8000.
            var block = 64d / Math.Max(8000, sound.SampleRate);
            // The sound is cut into 64-sample frames so the volume filter can switch per block,
            // and each stretch starts one block early so its first syllable can't get through. The
            // start never goes below 0.
            filters.Add($"[0:a:0]asetnsamples=n=64:p=0,volume=volume=0:enable='{Between(sounds.Select(m => m with { Start = Math.Max(0, m.Start - block) }))}'{layoutTag}[quiet]");
            var withBleep = sounds.Where(m => m.Sound == "bleep").ToList();
            if (withBleep.Count > 0)
            {
                var level = BleepLevel.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var pitch = BleepPitch.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The tone runs a second past the recording, with at least one second, so it never
                // ends before the sound does; amix's duration=first then cuts it to the sound's
                // length.
                var dur = Math.Max(1, length + 1).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                // The tone has the same rate and layout as the silenced sound so that amix can add
                // them together, and it only sounds while t falls inside some bleep stretch.
                filters.Add($"aevalsrc=exprs='{level}*sin(2*PI*{pitch}*t)*gt({Sum(withBleep)},0)':s={Math.Max(8000, sound.SampleRate)}:c={layout}:d={dur}[tone]");
                // normalize=0 keeps amix from lowering both inputs, so the silenced sound stays as
                // loud as it was and the tone plays at BleepLevel.
                filters.Add("[quiet][tone]amix=inputs=2:duration=first:dropout_transition=0:normalize=0[aout]");
                audio = "[aout]";
            }
            else
            {
                audio = "[quiet]";
            }
        }
        return new GraphPlan(string.Join(";", filters), picture, audio);
    }

    /// <summary>
    /// Rounds down to an even number and never goes below 0: 481.6 gives 480, and -3 gives 0.
    /// </summary>
    private static int Even(double v) => Math.Max(0, (int)Math.Floor(v / 2) * 2);

    private static string T(double s) => s.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    private static string Sum(IEnumerable<Studio.Core.Storage.MediaRedaction> marks)
        => string.Join("+", marks.Select(m => $"between(t,{T(m.Start)},{T(m.End)})"));

    private static string Between(IEnumerable<Studio.Core.Storage.MediaRedaction> marks) => Sum(marks);

    private static async Task<List<string[]>> EncodersFor(bool video, string ext, CancellationToken cancel)
    {
        var encoders = await FfmpegTool.EncodersAsync(cancel);
        var audio = ext == ".wav"
            ? new[] { "-c:a", "pcm_s16le" }
            : ext == ".mp3"
                ? encoders.Contains("libmp3lame") ? new[] { "-c:a", "libmp3lame", "-b:a", "192k" } : new[] { "-c:a", "mp3_mf", "-b:a", "192k" }
                : new[] { "-c:a", "aac", "-b:a", "192k" };
        if (!video)
            return new List<string[]> { audio };

        // The H.264 encoders the build offers come first, OpenH264 before Media Foundation's;
        // MPEG-4 is the last resort.
        var list = new List<string[]>();
        if (encoders.Contains("libopenh264"))
            list.Add(new[] { "-c:v", "libopenh264", "-b:v", "4000k" }.Concat(audio).ToArray());
        if (encoders.Contains("h264_mf"))
            list.Add(new[] { "-c:v", "h264_mf", "-b:v", "4000k" }.Concat(audio).ToArray());
        list.Add(new[] { "-c:v", "mpeg4", "-q:v", "3" }.Concat(audio).ToArray());
        return list;
    }

    private static string LastLine(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "";

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static readonly string[] VideoKinds = [".mp4", ".m4v", ".mov", ".wmv", ".avi", ".mkv", ".3gp", ".webm"];

    /// <summary>What the redactions demand of one recording, in FFmpeg's terms.</summary>
    internal sealed record GraphPlan(string Graph, string? VideoOut, string? AudioOut);
}
