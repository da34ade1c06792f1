using System.Text.RegularExpressions;
using Studio.Core.Transcripts;

namespace Studio.App;

/// <summary>Where the testimony names a Bates number: <see cref="Value"/> from <see cref="Column"/>, <see cref="Length"/> long.</summary>
public sealed record BatesMention(string Value, PageLine At, int Column, int Length);

/// <summary>Finds Bates numbers in testimony (ABC0001234, ABC-000123, ABC_000123): a capital prefix and at least four digits.</summary>
public static partial class BatesFinder
{
    [GeneratedRegex(@"\b[A-Z][A-Z0-9]*[-_]?\d{4,}\b")]
    private static partial Regex Number();

    /// <summary>Every Bates number on the lines, in line order.</summary>
    public static IReadOnlyList<BatesMention> Find(IEnumerable<TranscriptLine> lines)
    {
        var found = new List<BatesMention>();
        foreach (var line in lines)
            foreach (Match m in Number().Matches(line.Flat))
                found.Add(new BatesMention(m.Value, line.At, m.Index, m.Length));
        return found;
    }
}
