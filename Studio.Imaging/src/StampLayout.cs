namespace Studio.Imaging;

/// <summary>
/// Where the lines of a block of text fall once someone has asked for it to be dropped on one of the
/// nine points of a page — each line aligned to the spot's column and spaced by the line height.
/// </summary>
internal static class StampLayout
{
    /// <summary>
    /// The origin of every line of a block of text that <paramref name="spot"/> puts somewhere
    /// <paramref name="width"/> by <paramref name="height"/> from a corner on <paramref name="left"/>,
    /// <paramref name="top"/>: each line aligned on its own measure to the spot's column, each sitting
    /// <paramref name="lineHeight"/> below the last.
    /// </summary>
    public static IEnumerable<(float X, float Y)> Place(
        StampSpot spot, float left, float top, float width, float height,
        IReadOnlyList<float> lineWidths, float lineHeight)
    {
        // Total height of the block; with a spot on the bottom row and more lines than fit, y goes
        // above top.
        float total = lineWidths.Count * lineHeight;
        // Spots are numbered row by row, three to a row: 0–2 top, 3–5 middle, 6–8 bottom; any
        // value past 8 falls to the last row and column.
        int row = (int)spot / 3;
        int column = (int)spot % 3;
        float y = row switch
        {
            0 => top,
            1 => top + (height - total) / 2f,
            _ => top + height - total
        };
        for (int i = 0; i < lineWidths.Count; i++)
        {
            // Each line is aligned on its own width, so lines of a centred block centre one by
            // one, not as a shared left edge.
            float x = column switch
            {
                0 => left,
                1 => left + (width - lineWidths[i]) / 2f,
                _ => left + width - lineWidths[i]
            };
            yield return (x, y + i * lineHeight);
        }
    }
}
