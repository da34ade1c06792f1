namespace Studio.Search;

/// <summary>
/// The very common words that a phrase leaves out, since nearly every document has them
/// (Lucene's English stop words, less the ones the search language reads as operators).
/// </summary>
public static class NoiseWords
{
    public static IReadOnlyList<string> All { get; } =
    [
        "a", "an", "are", "as", "at", "be", "but", "by", "for", "if", "in", "into", "is", "it", "no", "of",
        "on", "such", "that", "the", "their", "then", "there", "these", "they", "this", "to", "was", "will", "with",
    ];

    private static readonly HashSet<string> Set = new(All, StringComparer.OrdinalIgnoreCase);

    public static bool Contains(string word) => Set.Contains(word);
}
