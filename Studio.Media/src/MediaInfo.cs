namespace Studio.Media;

/// <summary>What FFmpeg says of a recording's picture: its length, bitrates, codec, frame size and rate.</summary>
public sealed record MediaInfo(bool HasVideo, TimeSpan Length, int? VideoKbps, int? TotalKbps, string Codec, int Width, int Height, double Fps)
{
    /// <summary>Whether there is a picture to show (cover art doesn't count; it isn't listed as video).</summary>
    public bool HasPicture => HasVideo;
}

/// <summary>Raised when transcription can't go on; the message says why.</summary>
public sealed class TranscriptionStoppedException : Exception
{
    /// <summary>
    /// The message is meant to be shown to the user as it is.
    /// </summary>
    public TranscriptionStoppedException(string message) : base(message) { }
}
