/*
 * Data types passed through a load. LoadOptions carries the caller's choices, and LoadPreview
 * collects counts, problems, sample rows and the column list the staged files are built from.
 * LoadResult reports what happened. LoadOptions.Part produces per-job copies that differ from the
 * original only in volume name and document id set.
 */
namespace Studio.Relativity.Load;

public sealed record LoadFieldMapping( string Source, RelativityField Target );

public sealed class LoadOptions
{
    public required int WorkspaceId
    {
        get; set;
    }
    public LoadMode Mode
    {
        get; set;
    }
    public RelativityField? IdentifierField
    {
        get; set;
    }
    public RelativityField? ExtractedTextField
    {
        get; set;
    }
    public string? FolderPathField
    {
        get; set;
    }
    public int? RootFolderId
    {
        get; set;
    }
    public int? ProductionId
    {
        get; set;
    }
    public MultiChoiceOverlay MultiChoiceOverlay
    {
        get; set;
    }
    public RelativityField? OverlayKeyField
    {
        get; set;
    }
    public string? RootFolderName
    {
        get; set;
    }
    public required string StagingFolder
    {
        get; set;
    }
    public string? StagingServerPath
    {
        get; set;
    }
    public List<LoadFieldMapping> Fields
    {
        get; set;
    } = [];
    public bool LoadNatives { get; set; } = true;
    public bool LoadImages { get; set; } = true;
    public bool CopyFilesToRepository { get; set; } = true;
    /// <summary>
    /// Used as the base name of the .dat and .opt files and as the last folder of the server
    /// staging path.
    /// </summary>
    public string VolumeName { get; set; } = "LOAD001";
    /// <summary>
    /// Copied into ExportSettings.OnlyDocIds when the load files are written.
    /// </summary>
    public IReadOnlySet<string>? OnlyDocIds
    {
        get; set;
    }
    /// <summary>
    /// When true, no separate text files are copied, even with an extracted text field set.
    /// </summary>
    public bool TextInline
    {
        get; set;
    }
    public string? TextEncodingName
    {
        get; set;
    }
    public string? GroupIdentifierSource
    {
        get; set;
    }

    public LoadOptions()
    {
    }

    public int ParallelJobs
    {
        get; set;
    } = 1;
    public int ParallelThreshold
    {
        get; set;
    } = 20000;

    /// <summary>
    /// MemberwiseClone is shallow: Fields and every other reference-typed member stay shared with
    /// the original, so changing a part's Fields list changes it for all parts. Only VolumeName and
    /// OnlyDocIds are replaced.
    /// </summary>
    internal LoadOptions Part( string volumeName, IReadOnlySet<string> docIds )
    {
        var part = (LoadOptions) this.MemberwiseClone();
        part.VolumeName = volumeName;
        part.OnlyDocIds = docIds;
        return part;
    }
}

public sealed class LoadPreview
{
    public long Documents
    {
        get; internal set;
    }
    public long Natives
    {
        get; internal set;
    }
    public long TextFiles
    {
        get; internal set;
    }
    public long Images
    {
        // The load file writer asks for an Opticon image file only when this is above zero and
        // images are to be loaded.
        get; internal set;
    }
    public long MissingFiles
    {
        get; internal set;
    }
    public long? AlreadyThere
    {
        get; internal set;
    }
    /// <summary>
    /// Null while AlreadyThere is unknown. With 120 documents and 20 already there, this gives 100.
    /// </summary>
    public long? New => this.AlreadyThere is { } there ? this.Documents - there : null;
    public List<string> Problems { get; } = [];
    public NoteList Warnings { get; } = new( 100 );
    /// <summary>
    /// Needs both no problems and at least one document.
    /// </summary>
    public bool CanLoad => this.Problems.Count == 0 && this.Documents > 0;
    /// <summary>
    /// Problems take precedence over an empty load. Zero counts are left out: 3 documents, 2
    /// natives, no text and 5 images give "Ready to load " + Plural.Of(3, "document") + ", " +
    /// Plural.Of(2, "native") + ", " + Plural.Of(5, "image") + ".".
    /// </summary>
    public string Summary => this.Problems.Count > 0
        ? Plural.Of( this.Problems.Count, "problem" ) + " to fix before loading."
        : this.Documents == 0
            ? "There are no documents to load."
            : "Ready to load "
            + Plural.Of( this.Documents, "document" )
            + ( this.Natives > 0 ? ", " + Plural.Of( this.Natives, "native" ) : "" )
            + ( this.TextFiles > 0 ? ", " + Plural.Of( this.TextFiles, "text file" ) : "" )
            + ( this.Images > 0 ? ", " + Plural.Of( this.Images, "image" ) : "" ) + ".";

    internal RelativityField? Identifier
    {
        get; set;
    }
    public string TextEncoding { get; internal set; } = "utf-8";
    public List<LoadPreviewRow> Rows { get; } = [];
    internal List<bool> Exists { get; } = [];
    /// <summary>
    /// The load file writer turns each entry into ExportColumn(Column, Source) and does not read
    /// Field.
    /// </summary>
    public List<( string Column, string Source, string? Field )> Columns { get; } = [];
}

public sealed record LoadPreviewRow(
    string DocId,
    string Action,
    string Folder,
    bool Native,
    int Images,
    bool Text,
    string Values
);

public sealed class LoadResult
{
    public string Message { get; internal set; } = "";
    public List<string> LoadFiles { get; } = [];
    public bool LoadedIntoRelativity
    {
        get; internal set;
    }
    public string? DataFile
    {
        get; internal set;
    }
    public string? ImageFile
    {
        get; internal set;
    }
    public long DocumentsLoaded
    {
        get; internal set;
    }
    public long ImagesLoaded
    {
        get; internal set;
    }
    public long? Created
    {
        get; internal set;
    }
    public long? Updated
    {
        get; internal set;
    }
    public int Jobs
    {
        get; internal set;
    }
    internal List<long> RejectedLines { get; } = [];
    public long ItemErrors
    {
        get; internal set;
    }
    public NoteList Errors { get; } = new( 100 );
    public bool Cancelled
    {
        get; internal set;
    }
    public string? DesktopClientSteps
    {
        get; internal set;
    }
}
