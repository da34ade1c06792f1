namespace Studio.Relativity.Production;

using System.Text.Json.Nodes;

/// <summary>Where the productions to check come from, and which fields to compare.</summary>
public sealed class ProductionCheckOptions
{
    /// <summary>The workspace both the productions and the project's matching fields live in.</summary>
    public required int WorkspaceId { get; set; }

    /// <summary>The production's artifact id.</summary>
    public required int ProductionId { get; set; }

    /// <summary>The project's identifier field, for matching produced documents to project documents.</summary>
    public RelativityField? IdentifierField { get; set; }

    /// <summary>The key to match produced documents to project documents by.</summary>
    public ProductionMatch MatchBy { get; set; }

    /// <summary>The identifier field's name on the produced side.</summary>
    public string? ProjectKeyField { get; set; }

    /// <summary>Project-side coding fields the produced side is checked against, matched by name.</summary>
    public List<RelativityField> CodingFields { get; set; } = [];

    /// <summary>The project's privilege field, checked on each produced document.</summary>
    public RelativityField? PrivilegeField { get; set; }

    /// <summary>The exact values that mean a production field is withheld — empty checks nothing.</summary>
    public List<string> WithheldValues { get; set; } = [];

    /// <summary>Whether a redacted document coded as withheld is allowed rather than reported —
    /// on by default.</summary>
    public bool AllowRedacted { get; set; } = true;

    /// <summary>How many produced documents to match per request.</summary>
    public int BatchSize { get; set; } = 1000;
}

/// <summary>One produced document, as the check and the report see it.</summary>
/// <param name="ArtifactId">The document's artifact id.</param>
/// <param name="Identifier">Its identifier.</param>
/// <param name="BeginBates">Its starting Bates number.</param>
/// <param name="EndBates">Its ending Bates number.</param>
/// <param name="HasRedactions">Whether it was redacted before being produced.</param>
/// <param name="Coding">Its coded fields' values, by field name.</param>
public sealed record ProducedDocument(
    int ArtifactId,
    string Identifier,
    string BeginBates,
    string EndBates,
    bool HasRedactions,
    IReadOnlyDictionary<string, string> Coding);

/// <summary>A produced document whose Bates range doesn't match the project's own.</summary>
/// <param name="DocId">The document's identifier.</param>
/// <param name="ProducedBegin">The produced range's first Bates number.</param>
/// <param name="ProducedEnd">The produced range's last Bates number.</param>
/// <param name="ProjectBegin">The same document's range, as the project has it now.</param>
/// <param name="ProjectEnd">The project's last Bates number.</param>
public sealed record BatesMismatch(string DocId, string ProducedBegin, string ProducedEnd, string ProjectBegin, string ProjectEnd);

/// <summary>A privileged produced document — each one a production of something the project's
/// privilege review designates not produced.</summary>
/// <param name="Document">The produced document.</param>
/// <param name="Value">The privilege field's value on the project's own coded record.</param>
public sealed record PrivilegedProduction(ProducedDocument Document, string Value);
