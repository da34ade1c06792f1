using NAudio.Wave;
using System.Globalization;

namespace Studio.Media;

/// <summary>
/// The two measurements a redaction's mark is checked against (<code>docs/MEDIA_REDACTION.md</code> 4.2):
/// the recording's apparent loudness over the marked stretch, and one frame of its video for the redacted one to be
/// scored against. Through FFmpeg, the same bundled copy the waveform uses — one media engine in the application.
/// </summary>
public static class MediaCheck
{
    /// <summary>Decoded audio over a stretch of seconds, at <paramref name="rate"/> hertz, one channel.</summary>
    public static async Task<float[]> SoundAsync(string path, double start, double length, int rate, CancellationToken cancel = default)
    {
        var wav = Path.Combine(Path.GetTempPath(), "begdocs-check-" + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            // Placing -ss before -i makes FFmpeg seek in the input, and -t then limits how many
            // seconds are decoded from that point.
            var (code, output) = await FfmpegTool.RunAsync(
                new[] { "-y", "-hide_banner", "-ss", F(start), "-t", F(length), "-i", path,
                    "-vn", "-ac", "1", "-ar", rate.ToString(CultureInfo.InvariantCulture), "-c:a", "pcm_s16le", wav }, null, null, null, cancel);
            if (code != 0)
                throw new InvalidOperationException(output);
            var reader = new WaveFileReader(wav);
            try
            {
                var sampler = reader.ToSampleProvider();
                var samples = new List<float>();
                var buffer = new float[4096];
                int n;
                while ((n = sampler.Read(buffer)) > 0)
                    samples.AddRange(buffer.AsSpan(0, n).ToArray());
                return samples.ToArray();
            }
            finally
            {
                reader.Dispose();
            }
        }
        finally
        {
            try { File.Delete(wav); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Loudness over a stretch of seconds: RMS of the decoded signal at 16 kHz, one channel. Every sample is taken.
    /// </summary>
    public static async Task<double> LoudnessAsync(string path, double start, double length, CancellationToken cancel = default)
    {
        var samples = await SoundAsync(path, start, length, 16_000, cancel);
        // Root mean square of samples in the range -1 to 1. An empty stretch counts as 0, so past
        // the end reads as silence.
        return samples.Length == 0 ? 0 : Math.Sqrt(samples.Average(s => (double)s * s));
    }

    /// <summary>
    /// The recording's frame at a second, in raw 8-bit grayscale, and its size. FFmpeg writes the frame to a
    /// raw file, which is read back here.
    /// </summary>
    public static async Task<(byte[] Pixels, int Width, int Height)> FrameAsync(string path, double at, CancellationToken cancel = default)
    {
        // The width and height come from the probe, because raw gray bytes carry no size: a frame
        // holds Width*Height bytes, one per pixel.
        var (info, _) = await MediaRedactor.ProbeAsync(path, cancel);
        var raw = Path.Combine(Path.GetTempPath(), "begdocs-frame-" + Guid.NewGuid().ToString("N") + ".gray");
        try
        {
            var (code, output) = await FfmpegTool.RunAsync(
                new[] { "-y", "-hide_banner", "-ss", F(at), "-i", path, "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "gray", raw }, null, null, null, cancel);
            if (code != 0)
                throw new InvalidOperationException(output);
            return (await File.ReadAllBytesAsync(raw, cancel), info.Width, info.Height);
        }
        finally
        {
            try { File.Delete(raw); } catch (IOException) { }
        }
    }

    private static string F(double s) => s.ToString("0.###", CultureInfo.InvariantCulture);
}
