using System.Globalization;
using System.Text.RegularExpressions;

namespace Studio.Media;

/// <summary>
/// Makes a video playable with subtitles in every player: either as a separate track inside an MP4/MKV
/// (choosable) or, for anyone, with them drawn onto the picture.
/// </summary>
public static class SubtitledVideo
{
    /// <summary>Video extensions that can carry a proper mov_text subtitle track.</summary>
    private static readonly string[] Mp4Like = [".mp4", ".m4v", ".mov", ".3gp"];

    /// <summary>Probe a video for everything the conversion needs.</summary>
    public static async Task<MediaInfo> ProbeAsync(string path, CancellationToken cancel)
    {
        // ffmpeg prints the stream table while “failing” because there's no output — that's expected here.
        var (_, output) = await FfmpegTool.RunAsync(["-hide_banner", "-i", path], null, null, null, cancel);
        // ffmpeg exits non-zero here because no output is given, so the exit code is ignored and
        // only the printed text is parsed.
        return Parse(output);
    }

    /// <summary>
    /// Every field falls back to a neutral value (zero, null, empty) when its pattern isn't found,
    /// so a partial or empty probe still yields a MediaInfo.
    /// </summary>
    internal static MediaInfo Parse(string ffmpegOutput)
    {
        var length = TimeSpan.Zero;
        var durationMatch = Regex.Match(ffmpegOutput, @"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)");
        if (durationMatch.Success)
        {
            // Hours and minutes are whole, seconds may carry a fraction: "01:02:03.50" gives
            // 3723.5 s.
            length = TimeSpan.FromSeconds(
                int.Parse(durationMatch.Groups[1].Value, CultureInfo.InvariantCulture) * 3600 +
                int.Parse(durationMatch.Groups[2].Value, CultureInfo.InvariantCulture) * 60 +
                double.Parse(durationMatch.Groups[3].Value, CultureInfo.InvariantCulture));
        }

        int? totalKbps = null;
        // The lazy match takes the first bitrate after "Duration:", which is the container total
        // printed on the same line.
        var totalMatch = Regex.Match(ffmpegOutput, @"Duration:.*?bitrate:\s*(\d+)\s*kb/s");
        if (totalMatch.Success)
            totalKbps = int.Parse(totalMatch.Groups[1].Value, CultureInfo.InvariantCulture);

        // The first actual video stream — skip cover art ("attached pic") and audio streams.
        var videoLines = ffmpegOutput.Split('\n')
            .Where(l => l.Contains("Stream #", StringComparison.Ordinal)
                     && l.Contains("Video:", StringComparison.Ordinal)
                     && !l.Contains("attached pic", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Takes the first video line that reports a kb/s figure, which need not be the line chosen
        // below for codec and size.
        int? videoKbps = videoLines
            .Select(l => Regex.Match(l, @"(\d+)\s*kb/s"))
            .Where(m => m.Success)
            .Select(m => (int?)int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture))
            .FirstOrDefault();
        // With no video stream the later matches run against an empty line and fail, leaving codec
        // empty and size and fps zero.
        var videoLine = videoLines.FirstOrDefault() ?? "";

        var codecMatch = Regex.Match(videoLine, @"Video:\s*([\w-]+)");
        var codec = codecMatch.Success ? codecMatch.Groups[1].Value.ToLowerInvariant() : "";

        // Frame size is written as "1280x720" between spaces, commas or a following bracket; requiring
        // those delimiters on both sides keeps other "NxM"-looking text from matching.
        var sizeMatch = Regex.Match(videoLine, @"[ ,](\d{2,5})x(\d{2,5})[ ,\[]");
        var fpsMatch = Regex.Match(videoLine, @"([\d.]+)\s*fps");
        // "fps" is preferred; "tbr" is only consulted when no fps figure is printed.
        var tbrMatch = fpsMatch.Success ? fpsMatch : Regex.Match(videoLine, @"([\d.]+)\s*tbr");
        double fps = tbrMatch.Success && double.TryParse(tbrMatch.Groups[1].Value,
            NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0;

        return new MediaInfo(
            HasVideo: videoLines.Count > 0,
            Length: length,
            VideoKbps: videoKbps,
            TotalKbps: totalKbps,
            Codec: codec,
            Width: sizeMatch.Success ? int.Parse(sizeMatch.Groups[1].Value, CultureInfo.InvariantCulture) : 0,
            Height: sizeMatch.Success ? int.Parse(sizeMatch.Groups[2].Value, CultureInfo.InvariantCulture) : 0,
            Fps: fps);
    }

    /// <summary>
    /// A bitrate that keeps the burned-in picture sharp. Drawing subtitles onto the picture forces a
    /// re-encode of the decoded frames, so the encoder is given at least what the output geometry needs
    /// (0.15 bits per pixel at the source frame rate), and more when the source's own bitrate, scaled by
    /// how much more efficient its codec is than H.264, calls for it. The result is kept between
    /// 1.5 and 60 Mbps.
    /// </summary>
    internal static int BurnBitrate(MediaInfo info)
    {
        // How many H.264 bits one bit of the source codec is worth: newer codecs pack more picture into
        // the same bitrate, so their source bitrate is scaled up further.
        var sourceMultiplier = info.Codec switch
        {
            "vp9" or "av1" or "hevc" or "h265" => 2.2,
            "vp8" or "vc1" or "wmv2" or "wmv3" or "theora" or "mpeg4" or "msmpeg4v3" => 1.5,
            "h264" => 1.3,
            _ => 1.5   // unknown codec — treat it like an older codec
        };

        // What the source video achieved, as one figure (the best the file itself can report).
        var sourceKbps = info.VideoKbps
            ?? (info.TotalKbps.HasValue
                // No video-track bitrate: the total includes audio. 0.8 is a rough split.
                ? Math.Max(info.TotalKbps.GetValueOrDefault() - 160, info.TotalKbps.GetValueOrDefault() * 8 / 10)
                : (int?)null);

        // The destination bitrate from the OUTPUT geometry, which is what the encoder is actually
        // being asked to produce per second (fps here is the source's).
        var fps = info.Fps is > 1 and < 240 ? info.Fps : 30;
        // 1280x720 at 30 fps gives 1280*720*30*0.15/1000 = 4147.2 kbps.
        double geometryTarget = info.Width > 0 && info.Height > 0
            ? (double)info.Width * info.Height * fps * 0.15 / 1000
            : 6000;   // no size known: a common phone resolution guess

        // A 2000 kbps HEVC source gives 4400, which beats 4147 for 720p30; the clamp then keeps it
        // at 4400.
        var target = sourceKbps is { } k
            ? k * sourceMultiplier
            : 0d;     // no source bitrate at all

        // Whichever of source-based and geometry-based targets is larger wins, then 1500..60000
        // bounds it.
        return (int)Math.Clamp(Math.Max(target, geometryTarget), 1500, 60000);
    }

    /// <summary>
    /// Produce a playable video+subtitles file. Returns the path actually written — the container may
    /// differ from the source's when the subtitle track is copied in without re-encoding.
    /// </summary>
    public static async Task<string> MakeAsync(string video, string srt,
        string outputWithoutExtension, bool burnIn, MediaInfo info,
        IProgress<double>? progress, CancellationToken cancel)
    {
        // GetFullPath makes a bare name resolve to the current directory, so GetDirectoryName
        // isn't null for it.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputWithoutExtension))!);

        // Burning in always writes .mp4; the track path decides its own extension.
        return burnIn
            ? await BurnAsync(video, srt, outputWithoutExtension + ".mp4", info, progress, cancel)
            : await TrackAsync(video, srt, outputWithoutExtension, info, progress, cancel);
    }

    private static async Task<string> TrackAsync(string video, string srt, string baseName,
        MediaInfo info, IProgress<double>? progress, CancellationToken cancel)
    {
        // "0:a?" makes the audio map optional so sources without audio don't fail; video and audio
        // are copied, only the subtitle stream is converted.
        Task<(int, string)> Mux(string output, string subtitleCodec) => FfmpegTool.RunAsync([
            "-y", "-hide_banner",
            "-i", video, "-i", srt,
            "-map", "0:v", "-map", "0:a?", "-map", "1:0",
            "-c", "copy", "-c:s", subtitleCodec,
            "-disposition:s:0", "default",
            output
        ], null, info.Length, progress, cancel);

        // Only the source's extension decides whether an MP4 with mov_text is tried first.
        bool mp4 = Array.Exists(Mp4Like, e => e == Path.GetExtension(video).ToLowerInvariant());

        if (mp4)
        {
            var output = baseName + ".mp4";
            var (code, error) = await Mux(output, "mov_text");
            if (code == 0) return output;

            // A failed attempt can leave a partial file, removed before falling back.
            TryDelete(output);   // mov_text refused the source streams — try a container that takes anything
        }

        // Non-MP4 sources and failed MP4 attempts both end here, with SubRip in Matroska.
        var mkv = baseName + ".mkv";
        var (code2, error2) = await Mux(mkv, "srt");
        if (code2 == 0) return mkv;

        // Only the last line of ffmpeg's error output is shown, as it usually holds the reason.
        TryDelete(mkv);
        throw new InvalidOperationException(
            "The video couldn't be copied with its subtitles. " + LastLine(error2));
    }

    private static async Task<string> BurnAsync(string video, string srt, string output,
        MediaInfo info, IProgress<double>? progress, CancellationToken cancel)
    {
        // FFmpeg's `subtitles` filter treats `:` and `\` as option separators, which would break a
        // Windows path with a drive letter. Copy the subtitles into a scratch directory and run ffmpeg
        // there, so the filter only sees a plain file name that needs no escaping.
        var work = Path.Combine(Path.GetTempPath(), "idwb-subs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            // The fixed name "subs.srt" is what the filter below refers to, relative to the
            // working directory passed to ffmpeg.
            File.Copy(srt, Path.Combine(work, "subs.srt"));

            // A single pass at a target bitrate; yuv420p and AAC keep the result playable everywhere.
            var video_bitrate = BurnBitrate(info);
            // Max rate is 1.5x and buffer 2x the target: 4000k gives 6000k and 8000k.
            string[] bitrate = [
                "-b:v", $"{video_bitrate}k",
                "-maxrate", $"{video_bitrate + video_bitrate / 2}k",
                "-bufsize", $"{video_bitrate * 2}k"
            ];
            // Try hardware H.264 the machine actually has first (much faster), falling to the OS
            // Media Foundation encoder, then software OpenH264, and finally the built-in MPEG-4.
            var encoders = await FfmpegTool.EncodersAsync(cancel);
            // Order is preference: each encoder is only tried if the previous one failed, and
            // MPEG-4 is always the last resort.
            var candidates = new List<string[]>();
            if (encoders.Contains("h264_nvenc"))
                candidates.Add(["-c:v", "h264_nvenc", "-preset", "p5", "-profile:v", "high", ..bitrate]);
            if (encoders.Contains("h264_qsv"))
                candidates.Add(["-c:v", "h264_qsv", "-preset", "slower", "-profile:v", "high", ..bitrate]);
            if (encoders.Contains("h264_amf"))
                candidates.Add(["-c:v", "h264_amf", "-quality", "quality", "-profile:v", "high", ..bitrate]);
            // Media Foundation is tried first with hardware encoding forced, then again letting it
            // choose.
            if (encoders.Contains("h264_mf"))
                candidates.Add(["-c:v", "h264_mf", "-hw_encoding", "1", ..bitrate]);
            if (encoders.Contains("h264_mf"))
                candidates.Add(["-c:v", "h264_mf", ..bitrate]);
            if (encoders.Contains("libopenh264"))
                candidates.Add(["-c:v", "libopenh264", "-profile:v", "high", ..bitrate]);
            // The final fallback uses a fixed quality instead of the computed bitrate.
            candidates.Add(["-c:v", "mpeg4", "-q:v", "2"]);

            var errors = "";
            foreach (var video_codec in candidates)
            {
                var (code, error) = await FfmpegTool.RunAsync([
                    "-y", "-hide_banner", "-i", video,
                    "-vf", "subtitles=subs.srt", ..video_codec,
                    "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart",
                    output
                ], work, info.Length, progress, cancel);
                if (code == 0) return output;
                // Only the last failure's message survives into the thrown exception.
                errors = LastLine(error);
                TryDelete(output);
            }
            throw new InvalidOperationException("The subtitles couldn't be drawn onto the video. " + errors);
        }
        finally
        {
            // Cleanup failures are swallowed so they never mask the result or the original
            // exception.
            try { Directory.Delete(work, recursive: true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private static string LastLine(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "";

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
