namespace Studio.Imaging.Binders;

/// <summary>
/// What a pull did, for the screen to say afterwards.
/// </summary>
public sealed class BinderResult
{
    /// <summary>Rows that made it into the index.</summary>
    public int Documents { get; internal set; }

    /// <summary>PDFs in the package.</summary>
    public int Pdfs { get; internal set; }

    /// <summary>Natives in the package.</summary>
    public int Natives { get; internal set; }

    /// <summary>Redacted versions in the package.</summary>
    public int Redacted { get; internal set; }

    /// <summary>
    /// Counted during the run along with Kept and Removed; this type itself does not tie the three
    /// together.
    /// </summary>
    public int Made { get; internal set; }

    /// <summary>
    /// Set only inside this assembly, like every other count here, so the screen can read it but
    /// not change it.
    /// </summary>
    public int Kept { get; internal set; }

    /// <summary>
    /// Counted during the run and kept apart from Errors, which lists the rows that were dropped
    /// and why.
    /// </summary>
    public int Removed { get; internal set; }

    /// <summary>Bates numbers actually stamped.</summary>
    public int Numbered { get; internal set; }

    /// <summary>Total bytes of everything copied in.</summary>
    public long Bytes { get; internal set; }

    /// <summary>Whether the person asked for the run to stop.</summary>
    public bool Cancelled { get; internal set; }

    /// <summary>The package folder.</summary>
    public string Folder { get; internal set; } = "";

    /// <summary>The clickable index.</summary>
    public string HtmlIndex { get; internal set; } = "";

    /// <summary>The index PDF.</summary>
    public string PdfIndex { get; internal set; } = "";

    /// <summary>The one combined PDF of the exported PDFs.</summary>
    public string CombinedPdf { get; internal set; } = "";

    /// <summary>The zip, or empty when there is none.</summary>
    public string Zip { get; internal set; } = "";

    /// <summary>Rows that were dropped and why.</summary>
    public System.Collections.Generic.List<string> Errors { get; } = [];

    /// <summary>What the run did that the person may want to know about.</summary>
    public System.Collections.Generic.List<string> Notes { get; } = [];

    /// <summary>The documents the package was built from.</summary>
    public System.Collections.Generic.IReadOnlyList<BinderEntry> Entries { get; internal set; } = System.Array.Empty<BinderEntry>();
}
