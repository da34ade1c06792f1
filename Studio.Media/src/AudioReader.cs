using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Studio.Media;

/// <summary>
/// Decodes audio (or the audio track of a video) into 16 kHz mono float samples — the input the
/// transcription model expects.
/// </summary>
public static class AudioReader
{
    public const int SampleRate = 16000;

    public static float[] Read(string path, CancellationToken cancel = default)
    {
        using var source = OpenReader(path);
        ISampleProvider provider = source.ToSampleProvider();

        // Mixing to mono before resampling means the resampler processes one channel instead of
        // several.
        if (provider.WaveFormat.Channels > 1) provider = new MonoMix(provider);
        if (provider.WaveFormat.SampleRate != SampleRate)
            provider = new WdlResamplingSampleProvider(provider, SampleRate);

        // Pre-sized for one minute of audio to limit list regrowth on typical recordings.
        var samples = new List<float>(SampleRate * 60);
        var buffer = new float[SampleRate];
        int read;
        // Cancellation is checked once per block of up to one second of samples.
        while ((read = provider.Read(buffer)) > 0)
        {
            cancel.ThrowIfCancellationRequested();
            for (var i = 0; i < read; i++) samples.Add(buffer[i]);
        }
        return [.. samples];
    }

    private static WaveStream OpenReader(string path)
    {
        // WAV (incl. PCM) uses the faster native reader; everything else goes through Media Foundation.
        if (Path.GetExtension(path).Equals(".wav", StringComparison.OrdinalIgnoreCase))
        {
            // A .wav the native reader rejects (e.g. a compressed format) is retried through Media
            // Foundation.
            try { return new WaveFileReader(path); }
            catch (FormatException) { /* fall through */ }
        }
        return OperatingSystem.IsWindows() ? new MediaFoundationReader(path) : Decoded(path);
    }

    /// <summary>Off Windows there is no Media Foundation: FFmpeg decodes the sound into a 16 kHz mono WAV, read from memory.</summary>
    private static WaveStream Decoded(string path)
    {
        var wav = Path.Combine(Path.GetTempPath(), "idwb-read-" + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            var (code, _) = FfmpegTool.RunAsync(["-y", "-hide_banner", "-i", path, "-vn", "-ac", "1", "-ar", SampleRate.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "-c:a", "pcm_s16le", wav], null, null, null, CancellationToken.None).GetAwaiter().GetResult();
            if (code != 0 || !File.Exists(wav)) throw new FormatException("The recording's sound can't be read.");
            return new WaveFileReader(new MemoryStream(File.ReadAllBytes(wav)));
        }
        finally
        {
            try { File.Delete(wav); } catch (IOException) { }
        }
    }

    /// <summary>Averages all channels to one.</summary>
    private sealed class MonoMix(ISampleProvider source) : ISampleProvider
    {
        private readonly int _channels = source.WaveFormat.Channels;
        private float[] _buffer = [];

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(
            source.WaveFormat.SampleRate, 1);

        public int Read(Span<float> buffer)
        {
            // One output sample needs one frame of every channel: 1024 mono samples from stereo
            // read 2048.
            var needed = buffer.Length * _channels;
            // The scratch buffer only grows, so repeated reads of the same size allocate once.
            if (_buffer.Length < needed) _buffer = new float[needed];

            // A trailing partial frame is dropped by the integer division.
            var frames = source.Read(_buffer.AsSpan(0, needed)) / _channels;
            for (var i = 0; i < frames; i++)
            {
                float sum = 0;
                for (var c = 0; c < _channels; c++) sum += _buffer[i * _channels + c];
                buffer[i] = sum / _channels;
            }
            return frames;
        }
    }
}
