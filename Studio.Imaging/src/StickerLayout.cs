namespace Studio.Imaging;

/// <summary>The lines a pin formats to, flowed as one group sized to hold them.</summary>
/// <remarks>
/// The lines are kept their wanted size and the whole group flows down the
/// page, one stacked block, its width the widest line's. Only a fixed-size
/// sticker shrinks a line, and then only one too wide for the fixed width.
/// </remarks>
internal static class StickerLayout
{
    /// <summary>
    /// Lays the sticker's lines as one stacked block, sized to hold them all.
    /// </summary>
    /// <param name="pageWidth">The width of the page, in points.</param>
    /// <param name="pageHeight">The height of the page, in points.</param>
    /// <param name="perInchX">Points per inch across the page.</param>
    /// <param name="perInchY">Points per inch down the page.</param>
    /// <param name="measure">A delegate that measures a <see cref="StickerLine"/> instance.</param>
    /// <returns>The placement of every line, plus the rectangle of the group as a whole.</returns>
    public static (float x, float y, float width, float height, List<Placed> placements) Place(Sticker sticker, float pageWidth, float pageHeight, float perInchX, float perInchY, Func<StickerLine, (float width, float height)> measure)
    {
        // Lines that are blank or only whitespace take no space here.
        var lines        = sticker.Lines.Where(static l => l.Text.Trim().Length > 0).ToList();
        var wanted   = lines.Select(measure).ToList();
        var (padX, padY) = (perInchX * (float)sticker.Padding, perInchY * (float)sticker.Padding);

        // The rule takes 0.03 inch but never less than 1 point. At 72 points per inch that is
        // 2.16. Each ruled line reserves twice this below it.
        var rule = Math.Max(1, perInchY * .03f);

        var fixedSize        = sticker.FixedSize && sticker.MinWidth > 0;
        // These are the heights measured before any shrinking. A shrunk line keeps its full slot,
        // so the block's height does not change when a line is fitted.
        List<float> gaps     = wanted.Select(static size => size.height).ToList();
        float width; // Horizontal, in points.
        float height;        // Vertical, inclusive.
        float block;

        if (fixedSize)
        {
            width = (float)sticker.MinWidth * perInchX;
            // Keeping this at least 1 stops padding wider than the sticker from making it zero or
            // negative before it is used as a bound.
            var inner           = Math.Max(1, width - 2 * padX);
            for (var i = 0; i < lines.Count; i++)
            {
                if (wanted[i].width <= inner)
                    continue;

                // Worked example: an inner width of 100 and a line wanting 150 give a fit of
                // 0.667, so size 12 becomes 8.
                var fit = inner / wanted[i].width;
                var style = lines[i].Style;
                lines[i]  = lines[i] with { Style = style with { Size = Math.Max(1, style.Size * fit) } };
                wanted[i] = (wanted[i].width * fit, wanted[i].height * fit);
            }
        }
        else
            width = Math.Max(wanted.Count == 0 ? 0 : wanted.Max(static s => s.width) + 2 * padX, (float)sticker.MinWidth * perInchX);

        block = gaps.Sum() + lines.Count(static l => l.RuleBelow) * 2 * rule;
        height    = block + 2 * padY;

        if (sticker.FixedSize)
        {
            // Blank lines in this sticker, each counted at the height of a full line,
            // so the sticker keeps its height whichever lines have wording.
            var each = sticker.Lines.Where(static l => l.Text.Trim().Length == 0).ToList();
            // "Ag" gives each blank line the height of a line with both tall and low letters in
            // its own style.
            var full        = each.Sum(l => measure(l with { Text = "Ag" }).height);
            height += full;
        }

        // The size is capped to the page first, so the clamps below never get a negative upper
        // bound.
        width = Math.Min(width, pageWidth);
        height    = Math.Min(height, pageHeight);

        float x, y;
        if (sticker.AtLeft is {} left && sticker.AtTop is {} top)
        {
            // Anchored to the page's own fractions, not to a spot.
            x = (float)left * pageWidth;
            y = (float)top * pageHeight;
        }
        else
        {
            var across = (float)Math.Max(0, sticker.Across) * perInchX;
            var updown = (float)Math.Max(0, sticker.UpDown) * perInchY;
            // Spot is read as a 3×3 grid. The value % 3 picks the column (0 left, 1 middle, 2
            // right) and the value / 3 picks the row, so the middle cell centres both ways.
            x = ((int)sticker.Spot % 3) switch { 0 => across, 1 => (pageWidth - width) / 2 + across, _ => pageWidth - across - width };
            y = ((int)sticker.Spot / 3) switch { 0 => updown, 1 => (pageHeight - height) / 2 + updown, _ => pageHeight - updown - height };
        }

        // Kept on the page, so the requested spot holds while it can. Clamping only, never flipping.
        x = Math.Clamp(x, 0, Math.Max(0, pageWidth - width));
        y = Math.Clamp(y, 0, Math.Max(0, pageHeight - height));

        var placements = new List<Placed>();
        // When blank lines add height, the written lines sit centred in the taller box.
        var lineY  = y + padY + Math.Max(0, (height - 2 * padY - block) / 2);
        for (var i = 0; i < lines.Count; i++)
        {
            var (wantedWidth, wantedHeight) = wanted[i];
            // This centres a shrunk line within its original slot. An unshrunk line has a gap of
            // zero.
            var gapY = (gaps[i] - wantedHeight) / 2;
            placements.Add(new(lines[i], x + (width - wantedWidth) / 2, lineY + gapY, wantedWidth, wantedHeight + gapY));
            lineY += gaps[i] + (lines[i].RuleBelow ? 2 * rule : 0);
        }
        return (x, y, width, height, placements);
    }

    /// <summary>
    /// The y of a line's rule on the page, a little below its wording.
    /// </summary>
    public static float RuleY(Placed placed, float perInchY) => placed.Y + placed.Height + Math.Max(1, perInchY * .03f);

    /// <summary>One line, located within the sticker.</summary>
    public readonly record struct Placed(StickerLine Line, float X, float Y, float Width, float Height);
}
