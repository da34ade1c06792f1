using System.Globalization;

namespace Studio.Qc.Received;

/// <summary>
/// A stretch of Bates numbers: a prefix and suffix, the digits the number is padded to,
/// and the first and last number of the stretch.
/// </summary>
public sealed record BatesRange(
    string Prefix,
    string Suffix,
    int Digits,
    long First,
    long Last)
{
    /// <summary>The first Bates number, written out with its prefix and padding.</summary>
    public string FirstText =>
        Prefix + First.ToString(CultureInfo.InvariantCulture).PadLeft(Digits, '0') + Suffix;

    /// <summary>The last Bates number, written out with its prefix and padding.</summary>
    public string LastText =>
        Prefix + Last.ToString(CultureInfo.InvariantCulture).PadLeft(Digits, '0') + Suffix;

    /// <summary>Whether another range reaches into this one — same prefix and suffix, and the
    /// numbers shared. A supplement that overlaps the production it supplements is the same
    /// pages sent twice, not new ones.</summary>
    public bool Overlaps(BatesRange other) =>
        string.Equals(Prefix, other.Prefix, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Suffix, other.Suffix, StringComparison.OrdinalIgnoreCase) &&
        First <= other.Last && other.First <= Last;
}
