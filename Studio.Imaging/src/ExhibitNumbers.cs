using System.Globalization;

namespace Studio.Imaging;

/// <summary>
/// Exhibit labels: a number or letter, padded, between any text round it ("#12", "Plaintiff's
/// Exhibit A", "EX. 007").
/// </summary>
public static class ExhibitNumbers
{
    /// <summary>The label for the <c>n</c>th exhibit: prefix, number or letter, suffix.</summary>
    public static string Label(long n, ExhibitDesign design) =>
        design.Prefix + (design.Numbering == ExhibitNumbering.Letters
            ? Letters(n)
            : n.ToString(design.Digits > 1 ? new string('0', design.Digits) : "0", CultureInfo.InvariantCulture)) + design.Suffix;

    /// <summary>1 to A, 26 to Z, 27 to AA, as court exhibits are lettered.</summary>
    public static string Letters(long n)
    {
        // Zero and negatives have no letter.
        if (n < 1) return "";
        var reversed = new Stack<char>();
        // Bijective base 26: the decrement makes 26 give Z rather than A0, and 27 gives AA.
        for (; n > 0; n /= 26) { n--; reversed.Push((char) ('A' + n % 26)); }
        return new string(reversed.ToArray());
    }

    /// <summary>
    /// What the dialog's "Starting exhibit number" box means: a number, or letters, or nothing, which means 1.
    /// Null for what is neither, so the dialog stops instead of guessing.
    /// </summary>
    public static long? ParseStart(string? text)
    {
        // Null and blanks mean start at 1.
        var t = (text ?? "").Trim();
        if (t.Length == 0) return 1;
        // NumberStyles.None refuses signs, spaces and separators, so "-3" or "1,000" fall through
        // to null.
        if (long.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            return number is >= 1 and <= 1_000_000_000 ? number : null;
        // Six letters at most keeps the value far inside a long: ZZZZZZ is 321,272,406.
        if (t.Length <= 6 && t.All(char.IsAsciiLetter))
        {
            long n = 0;
            // The inverse of Letters: "AA" gives 1×26 + 1 = 27.
            foreach (var letter in t.ToUpperInvariant()) n = n * 26 + (letter - 'A' + 1);
            return n;
        }
        return null;
    }
}
