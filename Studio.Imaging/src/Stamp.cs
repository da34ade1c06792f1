namespace Studio.Imaging;

/// <summary>One job's stamp mark: where its text goes on a page. Everything but the spot and the words is the mark's presentation — <see cref="StampStyle"/>, or the defaults.</summary>
public sealed record Stamp(StampSpot Spot, string Text, StampStyle? Style = null)
{
    /// <summary>
    /// The mark's paragraph: its first four lines at most, trailing blank lines dropped.
    /// </summary>
    public IReadOnlyList<string> Lines => SplitLines(Text);

    /// <summary>Splits <paramref name="text"/> the way <see cref="Lines"/> does.</summary>
    internal static IReadOnlyList<string> SplitLines(string text)
    {
        // Carriage returns are dropped so CRLF and LF text split the same way; lines past the
        // fourth are discarded before trailing blanks are trimmed.
        var lines = text.Replace("\r", "").Split('\n').Take(4).ToList();
        while (lines.Count > 0 && lines[^1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
        // Empty or all-blank text gives an empty list; blank lines in the middle are kept.
        return lines;
    }
}
