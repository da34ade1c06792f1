namespace Studio.Formats;

/// <summary>A template search: a reusable way to search a matter — a name, the conditions and the words.</summary>
/// <param name="Name">The name the search is saved under.</param>
/// <param name="Conditions">The conditions, one per line.</param>
/// <param name="Words">What to search the documents for.</param>
/// <param name="IncludeFamilies">Pull every matching document's family in too.</param>
/// <param name="Notes">Free text kept with the search.</param>
public sealed record TemplateSearch(
    string Name, string Conditions, string Words, bool IncludeFamilies, string Notes,
    System.Collections.Generic.IReadOnlyList<string>? Folder = null, System.Collections.Generic.IReadOnlyList<string>? Columns = null);
