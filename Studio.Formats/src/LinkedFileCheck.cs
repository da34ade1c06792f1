using System;
using System.Collections.Generic;
using System.Linq;

namespace Studio.Formats;

/// <summary>
/// A one-off test against the files that are actually present. It resolves a load's paths and
/// reports how many of them resolve, with an example of a found path and of a missing one.
/// </summary>
public static class LinkedFileCheck
{
    /// <summary>
    /// Resolves every distinct, non-blank locator in <paramref name="paths"/> (compared without
    /// regard to case) with the resolver that the settings build for <paramref name="kind"/>.
    /// </summary>
    public static (int Found, int Looked, string? Example, string? Missing)
        Check(ImportSettings settings, LinkedKind kind, IEnumerable<(string Locator, string? Volume)> paths)
    {
        var resolver = LinkedFiles.For(settings)[kind];
        var found = 0;
        var looked = 0;
        string? example = null;
        string? missing = null;
        // Duplicates are dropped ignoring case, so "A\1.tif" and "a\1.TIF" count once in Looked
        // and Found.
        foreach (var (locator, volume) in paths.Where(p => !string.IsNullOrWhiteSpace(p.Locator)).DistinctBy(p => p.Locator, StringComparer.OrdinalIgnoreCase))
        {
            // Resolve returns a path whether or not it finds the file, so only a change in Missing
            // tells a miss from a hit.
            var before = resolver.Missing;
            var local = resolver.Resolve(locator, volume);
            looked++;
            if (resolver.Missing == before)
            {
                found++;
                example ??= local;
            }
            else
            {
                // The locator, not the returned path, is kept for a miss, because the returned
                // path may be a guessed location.
                missing ??= locator.Trim();
            }
        }

        return (found, looked, example, missing);
    }
}
