using System.Text.RegularExpressions;
using Studio.Core.Transcripts;

namespace Studio.App;

/// <summary>The transcript's words, for the word list and the search's painting.</summary>
public static partial class TranscriptText
{
    [GeneratedRegex(@"[\p{L}\p{N}]+(?:['’][\p{L}\p{N}]+)*")]
    private static partial Regex Word();

    /// <summary>Every word of the testimony, lower case and in order, with the lines it is on (each line once).</summary>
    public static SortedDictionary<string, List<PageLine>> WordIndex(IEnumerable<TranscriptLine> lines)
    {
        var index = new SortedDictionary<string, List<PageLine>>(StringComparer.Ordinal);
        foreach (var line in lines)
            foreach (var word in Word().Matches(line.Flat).Select(m => m.Value.ToLowerInvariant()).Distinct())
            {
                if (!index.TryGetValue(word, out var places))
                    index[word] = places = [];
                places.Add(line.At);
            }
        return index;
    }

    /// <summary>What the search looks for, as the store matches it: the whole query as one phrase, quotes taken off.</summary>
    public static IReadOnlyList<string> SearchTerms(string query)
    {
        var term = query.Trim().Trim('"').Trim();
        return term.Length == 0 ? [] : [term];
    }
}
