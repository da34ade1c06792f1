using System.Collections.Generic;

namespace Studio.Relativity.Overlay;

/// <summary>
/// What an overlay should do.
/// </summary>
public sealed class OverlayOptions
{
    /// <summary>The Relativity workspace the documents are updated in.</summary>
    public required int WorkspaceId { get; set; }

    /// <summary>
    /// The Relativity field that identifies the documents the way the project does.
    /// </summary>
    public required RelativityField KeyField { get; set; }

    /// <summary>
    /// The project field whose values key the documents to update, or null.
    /// </summary>
    public string? ProjectKeyField { get; set; }

    /// <summary>
    /// The project field holding each document's Relativity artifact ID, or null when there is none.
    /// </summary>
    public string? ArtifactIdField { get; set; }

    /// <summary>How to treat a blank value.</summary>
    public BlankValueAction Blanks { get; set; }

    /// <summary>
    /// How to write a multiple-choice field: appending the project values to what's there (true) or replacing
    /// what's there (false).
    /// </summary>
    public bool MergeMultipleChoices { get; set; }

    /// <summary>The fields to overlay, from project fields onto Relativity fields.</summary>
    public List<OverlayFieldMapping> Fields { get; set; } = [];

    /// <summary>The project documents to overlay, or null for all.</summary>
    public System.Collections.Generic.IReadOnlySet<string>? OnlyDocIds { get; set; }

    /// <summary>The most documents looked up in one request.</summary>
    public int LookupBatchSize { get; set; } = 1000;

    /// <summary>The most documents updated in one job.</summary>
    public int UpdateBatchSize { get; set; } = 1000;
}
