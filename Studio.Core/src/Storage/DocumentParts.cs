namespace Studio.Core.Storage;

/// <summary>
/// What to read with each document besides its id, family and field values (those always come).
/// The parts name the same part in several ways; each such name is the same member.
/// </summary>
[Flags]
public enum DocumentParts
{
    None = 0,
    Header = None, Core = None, Fields = None, FieldsOnly = None, Metadata = None,
    /// <summary>The pages.</summary>
    Pages = 1,
    Images = Pages, PagesOnly = Pages,
    /// <summary>The linked files: native, text and source.</summary>
    Files = 2,
    Native = Files, Text = Files, TextFiles = Files,
    /// <summary>The linked files and the pages (a load checks both).</summary>
    FilesAndTags = Pages | Files,
    /// <summary>Everything a script's view of a document reads: its pages and files as they stand.</summary>
    Statuses = 4 | Pages | Files,
    /// <summary>The family links (the parent is always read).</summary>
    ChildLinks = 8,
    All = Pages | Files | Statuses | ChildLinks,
}
