namespace Studio.Qc.Received;

/// <summary>
/// One problem found with a received production, in language that can be put into a letter
/// asking for it to be corrected.
///
/// <para>
/// Kept apart from the QC report a case produces rather than added to it — a case keeps its
/// own audit history, and a list of problems in a volume that arrived from outside
/// is not the parties' agreed issue list and must never be filed against the case and never
/// be shown when one is received.
/// </para>
/// </summary>
public sealed class ReceivedProblem
{
    /// <summary>Where the problem was found — "Image subfolder of .OPT", or the load file.
    /// Plain text rather than a <see cref="QcFindingCategory"/>, because this list is saved
    /// with the received production and has to survive the QC categories changing.</summary>
    public string Category { get; set; } = "";

    /// <summary>What is wrong with it — "NATIVES:7 options NATIVE but the path is blank".</summary>
    public string Issue { get; set; } = "";

    /// <summary>What could be done about it — "Replace it from wherever a native was
    /// exported. Produce the native rather than extract it from the PDF."</summary>
    public string? Suggestion { get; set; }

    /// <summary>How many rows the same problem was seen on.</summary>
    public int Count { get; set; } = 1;

    /// <summary>Whether it has been addressed — recorded, for when someone re-runs the check
    /// in case the volume has been put right. Not a sendable state of its own: the state that
    /// is sent is the record's <see cref="ReceivedProduction.Status"/>, which a problem list
    /// is one input to rather than a substitute for.</summary>
    public bool Resolved { get; set; }

    /// <summary>Examples of where it was seen, a line each.</summary>
    public List<string> Items { get; set; } = new();

    /// <summary>The received documents it was seen on, by DocID.</summary>
    public List<string> DocIds { get; set; } = new();
}
