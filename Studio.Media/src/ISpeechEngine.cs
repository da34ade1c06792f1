namespace Studio.Media;

/// <summary>Turns speech into a transcript.</summary>
public interface ISpeechEngine : IDisposable
{
    /// <summary>Progress runs 0..1.</summary>
    Task<Transcript> TranscribeAsync(string path, TranscribeOptions options, IProgress<double>? progress, CancellationToken cancel);
}
