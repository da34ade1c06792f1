namespace Studio.Formats;

/// <summary>Knobs the Summation Image File (IPRO) builder offers beyond the fixed ".opt" layout.</summary>
public sealed class ImageFileOptions
{
    /// <summary>Append a Summation "Text" field holding each document's full text.</summary>
    public bool SummationText { get; set; }
    /// <summary>How <see cref="SummationText"/> cuts the full text.</summary>
    public SummationFullText SummationFullText { get; set; }
    /// <summary>
    /// Add each record's comments to the Summation output.
    /// </summary>
    public bool SummationRecordComments { get; set; }

    /// <summary>
    /// Check that each document's identifier matches its image file's name.
    /// </summary>
    public bool CheckIdMatchesFileName { get; set; }

    // --- Opticon (.OPT) output toggles ---
    /// <summary>Opticon: list every page.</summary>
    public bool OpticonEveryPage { get; set; } = true;
    /// <summary>Opticon: write page counts.</summary>
    public bool OpticonPageCounts { get; set; } = true;

    /// <summary>IPRO: write the Child Record column of an .iprol/.lnn.</summary>
    public bool IproChildFlag { get; set; } = true;
    /// <summary>Summation: add the document's folders names to the INFO line, limited to the known Summation tokens.</summary>
    public bool SummationFolders { get; set; } = true;
    /// <summary>Summation: add each document's native path when any document has natives.</summary>
    public bool SummationNatives { get; set; } = true;
    /// <summary>Summation: the fields whose values are written out.</summary>
    public List<string> SummationFields { get; set; } = [];
    public string TrialDirectorDescription { get; set; } = "";
    /// <summary>Every path written into an image file has a leading ReplacePathStart swapped for ReplacePathWith.</summary>
    public string ReplacePathStart { get; set; } = "";
    public string ReplacePathWith { get; set; } = "";

    public string Path(string path)
    {
        // A null or empty path comes back as an empty string, so callers always get a non-null
        // value.
        if (string.IsNullOrEmpty(path)) return path ?? "";
        // Only a leading match is swapped, compared without case, and an empty ReplacePathStart
        // turns the swap off. For example, with "D:\Prod" swapped for "\\srv\Prod",
        // "d:\prod\001.tif" becomes "\\srv\Prod\001.tif".
        if (ReplacePathStart.Length > 0 && path.StartsWith(ReplacePathStart, StringComparison.OrdinalIgnoreCase))
            return ReplacePathWith + path[ReplacePathStart.Length..];
        return path;
    }

    /// <summary>The tokens Summation reads.</summary>
    public static readonly HashSet<string> SummationTokens = new(StringComparer.OrdinalIgnoreCase)
        { "AUTHOR", "BATES", "DOCDATE", "DOCTYPE", "TITLE", "SUBJECT", "FROM", "TO", "CC", "BCC", "DATESENT", "DATERCVD" };
}

/// <summary>Knobs the Summation Image File (IPRO) reader offers beyond the fixed column layout.</summary>
public sealed class ImageReadOptions
{
    /// <summary>The project field the image file's pages' folder becomes.</summary>
    public string FolderField { get; set; } = "Folder";
    /// <summary>The project field a page's description becomes, when its line carries one.</summary>
    public string DescriptionField { get; set; } = "Description";
    /// <summary>Ignore the image paths' drive letter (x:) and leading separator, so a moved or shared volume's letter doesn't decide whether a path matches.</summary>
    public bool IgnoreDriveLetter { get; set; }
    /// <summary>Don't import pages: read the file for natives, documents, and image paths only.</summary>
    public bool SkipPages { get; set; }
    /// <summary>Don't import natives: read the file for documents and pages only.</summary>
    public bool SkipNatives { get; set; }
    /// <summary>Compare the image file's page identifier with the file name it names when linking the image file.</summary>
    public bool PageIdFromFileName { get; set; }

    /// <summary>
    /// Each call returns a new instance, so changing one caller's defaults never affects another's.
    /// </summary>
    public static ImageReadOptions Default => new();
}

/// <summary>Options for the EDRM Load File writer.</summary>
public sealed class EdrmOptions
{
    /// <summary>Written to the load file header's Batch attribute.</summary>
    public string BatchName { get; set; } = "";

    /// <summary>Write each document's native file.</summary>
    public bool IncludeNatives { get; set; } = true;

    /// <summary>Write each text-bearing document's text.</summary>
    public bool IncludeText { get; set; } = true;

    /// <summary>Write each document's image pages.</summary>
    public bool IncludeImages { get; set; } = true;

    /// <summary>Write attachments grouped under their parent documents.</summary>
    public bool IncludeFamilies { get; set; } = true;

    /// <summary>The field holding each document's type.</summary>
    public string DocTypeField { get; set; } = "";

    /// <summary>The field holding each document's MIME type.</summary>
    public string MimeTypeField { get; set; } = "";

    /// <summary>The fields holding where each document was found: its custodian and its location.</summary>
    public string CustodianField { get; set; } = "";
    public string LocationField { get; set; } = "";
    /// <summary>
    /// True when either the custodian or the location field is set, since both describe where a
    /// document was found.
    /// </summary>
    public bool HasLocation => CustodianField.Length > 0 || LocationField.Length > 0;
}
