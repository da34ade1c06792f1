/*
 * Holds the counts an export tallies and turns them into one sentence for the person; the counts
 * have internal setters, so only this assembly's code changes them, while FieldsCreated and
 * Warnings are lists filled in place.
 */
namespace Studio.Relativity.Export;

/// <summary>What an export from Relativity brought in.</summary>
public sealed class RelativityExportResult
{
    /// <summary>How many records Relativity said the export holds.</summary>
    public long Total { get; internal set; }
    /// <summary>
    /// Records new to the project; Summary always reports this count, even when it is zero.
    /// </summary>
    public long Added { get; internal set; }
    /// <summary>
    /// Shown in Summary only when above zero, and likewise Skipped.
    /// </summary>
    public long Updated { get; internal set; }
    public long Skipped { get; internal set; }
    public long NativesDownloaded { get; internal set; }
    public long ImagesDownloaded { get; internal set; }
    public long TextFilesWritten { get; internal set; }
    public long LongTextsStreamed { get; internal set; }
    public List<string> FieldsCreated { get; } = [];
    public bool Cancelled { get; internal set; }
    public NoteList Warnings { get; } = new(100);

    /// <summary>
    /// The parentheses make Cancelled replace only the first sentence; the new-fields and files
    /// sentences are still appended after it. The files sentence appears when any one of the three
    /// file counts is non-zero, and then lists all three, zeros included.
    /// </summary>
    public string Summary => (Cancelled ? "The export was canceled; nothing was added to the project." :
        $"Brought in {Plural.Of(Added, "new document")}"
        + (Updated > 0 ? $", updated {Plural.Of(Updated, "document")}" : "")
        + (Skipped > 0 ? $", skipped {Plural.Of(Skipped, "document")} already in the project" : "") + ".")
        + (FieldsCreated.Count > 0 ? $" New fields: {string.Join(", ", FieldsCreated)}." : "")
        + (NativesDownloaded + ImagesDownloaded + TextFilesWritten > 0
            ? $" Files: {Plural.Of(NativesDownloaded, "native")}, {Plural.Of(ImagesDownloaded, "image")}, {Plural.Of(TextFilesWritten, "text file")}." : "");
}
