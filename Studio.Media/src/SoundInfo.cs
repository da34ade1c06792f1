namespace Studio.Media;

/// <summary>
/// Whether a file has sound, with its sample rate and channel layout.
/// </summary>
public sealed record SoundInfo(bool HasSound, int SampleRate, string Layout);
