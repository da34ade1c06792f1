using NAudio.Wave;

namespace Studio.Media;

/// <summary>
/// What the redaction editor shows under the recording: the sound as a line, read once, bucketed to the
/// pixels it draws into. Read out of the file itself through NAudio (WAV directly, everything else
/// through Media Foundation).
/// </summary>
public static class MediaWaveform
{
    public static async Task<(float[] Peaks, TimeSpan Length)> ReadAsync(string path, int buckets, CancellationToken cancel)
    {
        try
        {
            return await Task.Run(() => Read(path, buckets, cancel), cancel);
        }
        catch (Exception e) when (e is not OperationCanceledException && FfmpegTool.IsInstalled)
        {
            // The formats NAudio's readers won't give: the bundled FFmpeg turns any of them into a
            // one-channel WAV, which is read the same way. FFmpeg reads the file itself, by its path.
            var wav = Path.Combine(Path.GetTempPath(), "begdocs-wave-" + Guid.NewGuid().ToString("N") + ".wav");
            try
            {
                var (code, _) = await FfmpegTool.RunAsync(new[] { "-y", "-hide_banner", "-i", path, "-vn", "-ac", "1", "-ar", "8000", "-c:a", "pcm_s16le", wav }, null, null, null, cancel);
                if (code != 0 || !File.Exists(wav))
                    throw new InvalidDataException("The recording's sound can't be read.");
                return await Task.Run(() => Read(wav, buckets, cancel), cancel);
            }
            finally
            {
                try { File.Delete(wav); } catch (IOException) { }
            }
        }
    }

    private static (float[] Peaks, TimeSpan Length) Read(string path, int buckets, CancellationToken cancel)
    {
        using var reader = Path.GetExtension(path).Equals(".wav", StringComparison.OrdinalIgnoreCase)
            ? (WaveStream)new WaveFileReader(path)
            : new MediaFoundationReader(path);
        var length = reader.TotalTime;
        var sampler = reader.ToSampleProvider();
        var channels = sampler.WaveFormat.Channels;
        // At least one sample, so that a file reporting zero length still fills a bucket.
        var totalSamples = Math.Max(1L, (long)(length.TotalSeconds * sampler.WaveFormat.SampleRate));
        // Example: 60 s at 44100 Hz over 1000 buckets gives 2646 frames per bucket. A bucket count
        // of zero or less is taken as one.
        var perBucket = Math.Max(1L, totalSamples / Math.Max(1, buckets));
        var peaks = new float[Math.Max(1, buckets)];
        var block = new float[16384 * channels];
        long done = 0;
        int read;
        while ((read = sampler.Read(block)) > 0)
        {
            cancel.ThrowIfCancellationRequested();
            for (var i = 0; i < read; i += channels)
            {
                // Rounding down can leave frames after the last full bucket, and these are folded
                // into the last bucket.
                var bucket = (int)Math.Min(peaks.Length - 1, done / perBucket);
                // Each bucket holds the largest absolute value over every channel of its frames,
                // in the range 0 to 1 for float samples.
                for (var c = 0; c < channels && i + c < read; c++)
                {
                    var v = Math.Abs(block[i + c]);
                    if (v > peaks[bucket])
                        peaks[bucket] = v;
                }
                done++;
            }
        }
        return (peaks, length);
    }
}
