/*
 * Settings for a transcription run, defaulting to auto-detected language and the shared thread
 * count.
 */
using Whisper.net;
using Whisper.net.Ggml;

namespace Studio.Media;

public sealed class TranscribeOptions
{
    public string Language { get; set; } = "auto";
    public bool IntoEnglish { get; set; }
    public int Threads { get; set; } = Studio.Core.Performance.Threads;
    public bool CleanUp { get; set; } = true;
}
