using Studio.Core.Transcripts;

namespace Studio.Core.Storage;

public sealed partial class Project
{
    private TranscriptStore? _transcripts;

    /// <summary>The deposition transcripts and everything marked on them.</summary>
    public TranscriptStore Transcripts => _transcripts ??= new TranscriptStore(this);
}
