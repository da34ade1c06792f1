namespace Studio.Relativity.Overlay;

/// <summary>What a completed overlay did.</summary>
public sealed class OverlayResult
{
    /// <summary>How many documents got the project's values.</summary>
    public long Updated { get; internal set; }

    /// <summary>True when the overlay was stopped before every document to update had been.</summary>
    public bool Cancelled { get; internal set; }

    /// <summary>
    /// Things to know about the run but not act on.
    /// </summary>
    public NoteList Warnings { get; } = new(100);

    /// <summary>A short note about the result, for what was done and what wasn't.</summary>
    public string Summary => Cancelled
        ? "The overlay was canceled. " + Plural.Of(Updated, "document")
            + " had already been updated in Relativity; those changes stay."
        : Plural.Of(Updated, "document") + " updated in Relativity.";
}
