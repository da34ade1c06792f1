namespace Studio.Core.Storage;

/// <summary>The rows whose text holds the words (the search index runs them, through <see cref="SavedSearchStore.WordSearch"/>).</summary>
public sealed record TextSearchFilter(string Words) : FilterNode
{
    public override string Describe() => "text has “" + Words + "”";
}

/// <summary>The rows a search finds that isn't saved (or not as it now stands): its conditions, words and families.</summary>
public sealed record InlineSearch(SavedSearch Search) : FilterNode
{
    public override string Describe() => Search.Conditions?.Describe() ?? "every document";
}
