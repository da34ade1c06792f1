using System.Globalization;

namespace Studio.Core.Model;

/// <summary>
/// A page identifier split around its last run of digits: "ABC000123A" is prefix "ABC", number 123
/// in 6 digits, suffix "A". An identifier without digits has no number.
/// </summary>
public readonly record struct PageNumber(string Prefix, long? Number, int Digits, string Suffix)
{
    public bool HasNumber => Number is not null;

    public static PageNumber Parse(string? text)
    {
        text ??= "";
        int end = text.Length;
        while (end > 0 && !char.IsAsciiDigit(text[end - 1])) end--;
        if (end == 0) return new PageNumber(text, null, 0, "");
        int start = end;
        while (start > 0 && char.IsAsciiDigit(text[start - 1])) start--;
        // A run too long for a number is kept as text.
        if (!long.TryParse(text.AsSpan(start, end - start), NumberStyles.None, CultureInfo.InvariantCulture, out long number))
            return new PageNumber(text, null, 0, "");
        return new PageNumber(text[..start], number, end - start, text[end..]);
    }

    /// <summary>The number <paramref name="step"/> pages on, padded to the same width.</summary>
    public PageNumber Next(long step = 1)
    {
        if (Number is not { } n) throw new InvalidOperationException($"“{this}” has no number to count on from.");
        return this with { Number = n + step };
    }

    public PageNumber Next(int step) => Next((long)step);

    /// <summary>Both numbered, with the same prefix and suffix (case ignored).</summary>
    public bool SameSeries(PageNumber other) =>
        HasNumber && other.HasNumber
        && string.Equals(Prefix, other.Prefix, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Suffix, other.Suffix, StringComparison.OrdinalIgnoreCase);

    public override string ToString() =>
        Number is { } n ? Prefix + n.ToString(CultureInfo.InvariantCulture).PadLeft(Digits, '0') + Suffix : Prefix + Suffix;
}
