namespace Studio.Imaging.Binders;

/// <summary>
/// One thing the check found about the planned package, with what to do
/// about it and the rows it concerns.
/// </summary>
public sealed record BinderFinding(
    bool Serious,
    string Problem,
    string Fix,
    IReadOnlyList<long> RowIds);

/// <summary>
/// One document, as it will appear in the package and the index.
/// </summary>
public sealed class BinderEntry
{
    /// <summary>The row's production ID.</summary>
    public required long RowId { get; init; }

    /// <summary>The row's document ID.</summary>
    public required string DocId { get; init; }

    /// <summary>The position of the tab the row came from.</summary>
    public required int TabIndex { get; init; }

    /// <summary>Which sheet it came from, for the index and for reporting
    /// anything that was skipped.</summary>
    public required string Tab { get; init; }

    /// <summary>The tab's folder inside the package.</summary>
    public required string TabFolder { get; init; }

    /// <summary>The row's date, when it could be read as one.</summary>
    public DateTime? DateValue { get; internal set; }

    /// <summary>How many pages the document has.</summary>
    public int Pages { get; internal set; }

    /// <summary>Whether the row is a redacted version.</summary>
    public bool Redacted { get; internal set; }

    /// <summary>
    /// Only the exact spellings "PDF" and "PDF and native" ask for a PDF; the match is
    /// case-sensitive, so any other spelling asks for neither form.
    /// </summary>
    public bool WantsPdf => Form is "PDF" or "PDF and native";
    /// <summary>
    /// "PDF and native" sets both this and WantsPdf, so one row can yield two files.
    /// </summary>
    public bool WantsNative => Form is "Native" or "PDF and native";

    /// <summary>The file the index links to: the PDF when there is one, the
    /// native otherwise.</summary>
    public string MainFile => PdfFile.Length <= 0 ? NativeFile : PdfFile;

    /// <summary>
    /// Assigned while the package is built rather than when the entry is made, so it stays empty
    /// until then.
    /// </summary>
    public string Exhibit { get; internal set; } = "";

    /// <summary>
    /// Empty by default, so a row without a number shows a blank rather than null.
    /// </summary>
    public string Bates { get; internal set; } = "";

    /// <summary>
    /// The text as it appears in the index; DateValue holds the parsed date when the text could be
    /// read as one.
    /// </summary>
    public string Date { get; internal set; } = "";

    /// <summary>
    /// Defaults to empty, like the other index columns, so none of them is ever null.
    /// </summary>
    public string Description { get; internal set; } = "";

    /// <summary>
    /// Defaults to empty, like the other index columns.
    /// </summary>
    public string From { get; internal set; } = "";

    /// <summary>The exported form, per the design's spelling.</summary>
    public string Form { get; internal set; } = "PDF";

    /// <summary>Why the form is what it is, for the index's Notes.</summary>
    public string FormNote { get; internal set; } = "";

    /// <summary>The row's cells, by column name.</summary>
    public Dictionary<string, string> Cells { get; } = new(StringComparer.OrdinalIgnoreCase);

    // ---- filled in as the package is built ---------------------------

    public string BaseName { get; internal set; } = "";

    /// <summary>
    /// Stays empty until a PDF is written, and MainFile then falls back to the native file.
    /// </summary>
    public string PdfFile { get; internal set; } = "";

    /// <summary>
    /// Both files being empty leaves MainFile empty, so the index has nothing to link to.
    /// </summary>
    public string NativeFile { get; internal set; } = "";

    /// <summary>
    /// Filled in while the package is built; empty means nothing has been recorded against the row.
    /// </summary>
    public string Problem { get; internal set; } = "";

    /// <summary>
    /// Filled in while the package is built, next to the file names.
    /// </summary>
    public string Fingerprint { get; internal set; } = "";

    /// <summary>
    /// Set only when the entry is built and never changed afterwards, unlike the file names above
    /// it.
    /// </summary>
    internal string NativeSource { get; set; } = "";
}

/// <summary>
/// The planned contents of a package, checked against the current rows and
/// options before anything is written.
/// </summary>
public sealed class BinderCheck
{
    /// <summary>Whether there is something to export and no serious finding
    /// stands in the way.</summary>
    public bool CanExport => Entries.Count > 0 && !Findings.Any(f => f.Serious);

    /// <summary>Every included document.</summary>
    public List<BinderEntry> Entries { get; } = [];

    /// <summary>Everything the check found; a serious one stops the export.</summary>
    public List<BinderFinding> Findings { get; } = [];
}

/// <summary>
/// Two packages, compared with each other.
/// </summary>
public sealed record BinderChanges(
    IReadOnlyList<string> Added,
    IReadOnlyList<string> Removed,
    IReadOnlyList<string> Changed,
    int Unchanged,
    bool Exported)
{
    /// <summary>Whether anything moved at all, so the screen can say
    /// nothing changed rather than show three empty lists.</summary>
    public bool Any => Added.Count + Removed.Count + Changed.Count > 0;
}
