namespace Studio.Media;

/// <summary>A translation and its language.</summary>
public sealed record TranslationOutput(string Text, string Language);

/// <summary>Raised when translation can't go on; the message says why.</summary>
public sealed class TranslationStoppedException : Exception
{
    /// <summary>
    /// The message is meant to be shown to the user as it is.
    /// </summary>
    public TranslationStoppedException(string message) : base(message) { }
}
