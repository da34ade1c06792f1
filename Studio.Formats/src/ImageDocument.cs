using Studio.Core.Model;

namespace Studio.Formats;

/// <summary>One document an image load file describes, with its pages.</summary>
/// <param name="Key">The document's key.</param>
/// <param name="Pages">The document's pages, in order.</param>
/// <param name="LineNumber">The line of the file the document starts on.</param>
public sealed record ImageDocument(string Key, IReadOnlyList<Page> Pages, long LineNumber)
{
    /// <summary>The document's values, by column name.</summary>
    public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The document's native file, where there is one.</summary>
    public string? NativePath { get; init; }
}
