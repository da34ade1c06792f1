namespace Studio.Relativity.Export;

/// <summary>What to bring in from a workspace, and how.</summary>
public sealed class RelativityExportOptions
{
    public int WorkspaceId { get; set; }

    /// <summary>The saved search whose documents come in; null for every record of the kind.</summary>
    public int? SavedSearchId { get; set; }

    /// <summary>The kind of record; null for documents.</summary>
    public RelativityObjectType? ObjectType { get; set; }

    public bool IsDocuments => ObjectType is null || ObjectType.IsDocument;

    /// <summary>The field that becomes the DocID; null to use the workspace's identifier.</summary>
    public RelativityField? IdentifierField { get; set; }

    public List<RelativityField> Fields { get; set; } = [];

    /// <summary>The long text field written out as each document's text file.</summary>
    public RelativityField? TextFileField { get; set; }

    public RelativityField? ParentField { get; set; }

    /// <summary>The project field that keeps each record's artifact id, or null.</summary>
    public string? ArtifactIdField { get; set; } = "Relativity Artifact ID";

    public bool DownloadNatives { get; set; }

    public ImageDownload Images { get; set; }

    /// <summary>The production whose images come down when <see cref="Images"/> is Produced.</summary>
    public int? ProductionId { get; set; }

    /// <summary>Where downloaded files and text files go.</summary>
    public string? FilesFolder { get; set; }

    public int FilesPerFolder { get; set; } = 500;

    public ExistingDocumentAction ExistingDocuments { get; set; }

    public int BatchSize { get; set; } = 1000;

    public int DownloadParallelism { get; set; } = 4;

    public bool NeedsFilesFolder => TextFileField is not null || DownloadNatives || Images != ImageDownload.None;

    /// <summary>What has to be settled before the export can run, as plain sentences.</summary>
    public List<string> Validate()
    {
        List<string> problems = [];
        if (WorkspaceId <= 0) problems.Add("Choose a workspace.");
        if (NeedsFilesFolder && string.IsNullOrWhiteSpace(FilesFolder))
            problems.Add("Choose the folder the text, natives and images are saved to.");
        if (Images == ImageDownload.Produced && ProductionId is null)
            problems.Add("Choose the production whose images to bring in.");
        if (TextFileField is { Type: not RelativityFieldType.LongText } text)
            problems.Add($"Text files come from a long text field; “{text.Name}” isn't one.");
        return problems;
    }
}
