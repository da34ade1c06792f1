namespace Studio.Media;

/// <summary>What a model is used for.</summary>
public enum ModelUse
{
    /// <summary>
    /// Zero, so an unset ModelUse means Transcription.
    /// </summary>
    Transcription = 0,
    Translation,
}
