using System;

namespace Studio.App;

/// <summary>Short texts the review panels show about a document.</summary>
internal static class ReviewText
{
    /// <summary>"3 of 120" for the document at <paramref name="index"/>, or empty when there is none.</summary>
    public static string Position(int index, int count)
    {
        // Clamps an index past the end to count, so index 130 of 120 reads "120 of 120". A
        // negative index or an empty list gives "".
        if (index >= 0 && count > 0)
            return $"{Math.Min(index + 1, count):N0} of {count:N0}";

        return "";
    }

    /// <summary>A Bates range: one number when both ends are the same or one is missing, empty when both are.</summary>
    public static string Range(string first, string last)
    {
        // Trims both ends first, so whitespace-only values count as missing.
        first = first?.Trim() ?? "";
        last = last?.Trim() ?? "";

        if (first.Length == 0)
            return last;

        // The ends are compared ignoring case, so "abc001" and "ABC001" show as one number.
        // Otherwise the result is "ABC001 - ABC010".
        if (last.Length == 0 || string.Equals(first, last, StringComparison.OrdinalIgnoreCase))
            return first;

        return first + " - " + last;
    }
}
