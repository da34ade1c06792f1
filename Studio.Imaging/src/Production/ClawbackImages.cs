/*
 * Holds the settings for a clawback run and the counts, output file paths, documents and problems
 * that the run reports back; neither class has any behaviour of its own.
 */
using System.Drawing;
using System.Drawing.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Studio.Core.Clawbacks;

namespace Studio.Imaging.Production;

public sealed class ClawbackPlan
{
    /// <summary>
    /// Required, so an object initializer that leaves it out does not compile; every other setting
    /// falls back to the default shown.
    /// </summary>
    public required string OutputFolder { get; init; }
    public IReadOnlyDictionary<StampSpot, string> Stamps { get; init; } = new Dictionary<StampSpot, string>();
    public string Font { get; init; } = "Arial";
    public double FontSize { get; init; } = 10;
    public string PageSize { get; init; } = "Letter";
    public int SlipDpi { get; init; } = 300;
    public bool Record { get; init; } = true;
}

public sealed class ClawbackResult
{
    /// <summary>
    /// Setters are internal, so only code in this assembly fills in the counts and paths, and
    /// callers elsewhere can only read them.
    /// </summary>
    public int SlipSheets { get; internal set; }
    public int RedactedDocuments { get; internal set; }
    public int RedactedPages { get; internal set; }
    public int Flagged { get; internal set; }
    public int LogAdded { get; internal set; }
    public int LogUpdated { get; internal set; }
    public string VolumeFolder { get; internal set; } = "";
    public string DataFile { get; internal set; } = "";
    public string ImageFile { get; internal set; } = "";
    public string SummaryFile { get; internal set; } = "";
    /// <summary>
    /// Both lists are get-only but mutable, so entries are added to the existing list rather than
    /// the list being replaced.
    /// </summary>
    public List<ClawbackDocument> Documents { get; } = [];
    public List<string> Problems { get; } = [];
}
