using Studio.Core.Reporting;
using Studio.Core.Sets;

namespace Studio.Imaging.Binders;

/// <summary>
/// Everything one build takes in: the set's tabs and the field choices a person made on the page.
/// The page fills this in; the build does not look back at the screen. Defaults are the same ones the
/// page opens with, so a plan built in code and a page left alone produce the same binder.
/// </summary>
public sealed class BinderPlan
{
    public ReportContext? Context { get; init; }
    public ReportBranding? Branding { get; init; }
    /// <summary>
    /// An empty tab list is the default.
    /// </summary>
    public IReadOnlyList<BinderTab> Tabs { get; init; } = [];
    public required string Name { get; init; }
    /// <summary>
    /// The manifest, checksums and working files all go under this folder.
    /// </summary>
    public required string Folder { get; init; }
    /// <summary>PDF, Office or Native: the main document. Usually "PDF".</summary>
    public string Form { get; init; } = "PDF";
    /// <summary>A file that has no PDF or Word form (mp4, mp3) is kept as it is, beside the others.</summary>
    public bool NativesForMedia { get; init; } = true;
    /// <summary>Which layers a redaction covers.</summary>
    public string RedactionLayer { get; init; } = "Every layer";
    /// <summary>Make PX- numbers, in item order.</summary>
    public bool Exhibits { get; init; } = true;
    /// <summary>
    /// With the defaults, exhibit numbers carry "PX-" and start at 1.
    /// </summary>
    public string ExhibitPrefix { get; init; } = "PX-";
    public int ExhibitStart { get; init; } = 1;
    public int ExhibitDigits { get; init; } = 3;
    public bool NumberExhibits { get; init; }
    public bool CombinedPdf { get; init; }
    /// <summary>What you see on the index page, one per column.</summary>
    public IReadOnlyList<BinderColumn> Columns { get; init; } = BinderColumn.Defaults;
    /// <summary>Where a description comes from; empty means the datasheet's own.</summary>
    public string DescriptionField { get; init; } = "";
    /// <summary>Where a date comes from; empty means the datasheet's own.</summary>
    public string DateField { get; init; } = "";
    public string FromField { get; init; } = "";
    public string FileName { get; init; } = "[Exhibit] - [Date] - [Description]";
    public bool Zip { get; init; }
    /// <summary>
    /// Zip encrypts only when a non-empty password reaches it. Null or empty means a plain zip.
    /// </summary>
    public string? ZipPassword { get; init; }

    public Func<string, string, CancellationToken, IReadOnlyList<string>>? ImageNative { get; init; }
    public bool HtmlIndex { get; init; } = true;
    public bool PdfIndex { get; init; } = true;
    public bool Searchable { get; init; } = true;

    /// <summary>Keyed by item Id.</summary>
    public IReadOnlyDictionary<long, string> Overrides { get; init; } = new Dictionary<long, string>();
}
