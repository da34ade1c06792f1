using System.Collections;
using System.Text.Json;

namespace Studio.Core.Sets;

/// <summary>
/// One data source of a production: which documents (Documents: "All documents", "Saved search: X",
/// "Folder: X" or "Tag: Field = Choice"), what goes out for them, their placeholder and redaction layer.
/// </summary>
public sealed record ProductionSource
{
    private const string SearchLead = "Saved search: ", FolderLead = "Folder: ", TagLead = "Tag: ";

    public string Name { get; init; } = "";
    public string Documents { get; init; } = "";
    /// <summary>"Images", "Natives" or "Images and natives".</summary>
    public string Produce { get; init; } = "Images";
    /// <summary>The placeholder's name, or empty for none.</summary>
    public string Placeholder { get; init; } = "";
    /// <summary>"Always", or when a document has no images.</summary>
    public string PlaceholderWhen { get; init; } = "When there are no images";
    /// <summary>The layer whose redactions are burned in, or empty for none.</summary>
    public string RedactionLayer { get; init; } = "";
    /// <summary>Text files go out too.</summary>
    public bool Text { get; init; } = true;

    public bool WantsImages => Produce.Contains("Images", StringComparison.OrdinalIgnoreCase);
    public bool WantsNatives => Produce.Contains("Natives", StringComparison.OrdinalIgnoreCase);

    public string? SavedSearch => After(SearchLead);
    public string? Folder => After(FolderLead);
    public (string Field, string Choice)? Tag =>
        After(TagLead) is { } tag && tag.IndexOf(" = ", StringComparison.Ordinal) is var at and > 0 ? (tag[..at], tag[(at + 3)..]) : null;

    public string DocumentsText => Documents.Length == 0 ? "All documents" : Documents;
    public string PlaceholderText => Placeholder.Length == 0 ? "None" : $"{Placeholder} ({PlaceholderWhen.ToLowerInvariant()})";

    public static string TagDocuments(string field, string choice) => $"{TagLead}{field} = {choice}";

    private string? After(string lead) => Documents.StartsWith(lead, StringComparison.OrdinalIgnoreCase) ? Documents[lead.Length..] : null;
}

/// <summary>A production set's data sources, kept as JSON in its "sources" value.</summary>
public static class ProductionSources
{
    public const string Key = "sources";

    public static List<ProductionSource> Read(SetItem item) =>
        item[Key].Length == 0 ? [] : JsonSerializer.Deserialize<List<ProductionSource>>(item[Key]) ?? [];

    public static SetItem Write(SetItem item, List<ProductionSource> sources) => item.With(Key, JsonSerializer.Serialize(sources));

    public static string NewName(List<ProductionSource> sources)
    {
        for (var n = sources.Count + 1; ; n++)
            if (!sources.Any(s => s.Name.Equals($"Source {n}", StringComparison.OrdinalIgnoreCase))) return $"Source {n}";
    }
}
