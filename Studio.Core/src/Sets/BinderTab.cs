using System.Text.Json;

namespace Studio.Core.Sets;

/// <summary>
/// One tab (divider) of a trial binder. Documents says which documents it holds: "Checked documents"
/// (RowIds), "Saved search: X", "Folder: A\B" or "Field: Name = value".
/// </summary>
public sealed record BinderTab
{
    public const string Checked = "Checked documents";
    private const string SearchLead = "Saved search: ", FolderLead = "Folder: ", FieldLead = "Field: ";

    public string Name { get; init; } = "";
    public string Documents { get; init; } = Checked;
    public List<long> RowIds { get; init; } = [];
    /// <summary>The tab's own form (PDF, Native, PDF and native), or empty for the binder's.</summary>
    public string Form { get; init; } = "";
    /// <summary>Exhibit number (empty), "Bates number", "Date", "Load order" or "The order they were added".</summary>
    public string Sort { get; init; } = "";
    /// <summary>Where the tab's page numbers start: <see cref="Independent"/> (its own page 1), or the tab whose pages it follows.</summary>
    public int Start { get; init; } = Independent;
    public const int Independent = -1, FirstTab = 0;

    public string? SavedSearch => After(SearchLead);
    public string? Folder => After(FolderLead);
    public (string Field, string Value)? FieldValue =>
        After(FieldLead) is { } pair && pair.IndexOf(" = ", StringComparison.Ordinal) is var at and > 0 ? (pair[..at], pair[(at + 3)..]) : null;

    public static string SearchDocuments(string name) => SearchLead + name;
    public static string FolderDocuments(string path) => FolderLead + path;
    public static string FieldDocuments(string field, string value) => $"{FieldLead}{field} = {value}";

    public string DescribeDocuments() => Documents == Checked ? $"{RowIds.Count:N0} checked document{(RowIds.Count == 1 ? "" : "s")}" : Documents;

    private string? After(string lead) => Documents.StartsWith(lead, StringComparison.OrdinalIgnoreCase) ? Documents[lead.Length..] : null;
}

/// <summary>A binder set's tabs, kept as JSON in its "tabs" value.</summary>
public static class BinderTabs
{
    public const string Key = "tabs";

    public static List<BinderTab> Read(SetItem item) =>
        item[Key].Length == 0 ? [] : JsonSerializer.Deserialize<List<BinderTab>>(item[Key]) ?? [];

    public static SetItem Write(SetItem item, List<BinderTab> tabs) => item.With(Key, JsonSerializer.Serialize(tabs));

    public static string Describe(BinderTab tab) => tab.DescribeDocuments();

    /// <summary>Adds checked documents to the named tab (made when missing), keeping each document once.</summary>
    public static List<BinderTab> AddChecked(List<BinderTab> tabs, string tabName, IReadOnlyCollection<long> rowIds)
    {
        var list = tabs.ToList();
        var at = list.FindIndex(t => t.Name.Equals(tabName, StringComparison.OrdinalIgnoreCase) && t.Documents == BinderTab.Checked);
        if (at < 0) { list.Add(new BinderTab { Name = tabName, RowIds = [.. rowIds.Distinct()] }); return list; }
        list[at] = list[at] with { RowIds = [.. list[at].RowIds.Concat(rowIds).Distinct()] };
        return list;
    }
}

/// <summary>The forms a document can go into a binder as.</summary>
public static class BinderForms
{
    /// <summary>"PDF", "Native" or "PDF and native" from any way of writing them; empty for anything else.</summary>
    public static string Normalize(string? form) => form?.Trim().ToLowerInvariant() switch
    {
        "pdf" => "PDF",
        "native" or "natives" => "Native",
        "both" or "pdf and native" or "pdf + native" => "PDF and native",
        _ => "",
    };
}
