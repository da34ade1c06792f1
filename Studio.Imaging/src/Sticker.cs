namespace Studio.Imaging;

/// <summary>
/// What a pin command writes onto the page — nothing, or wording: one or
/// more lines, each with its own format.
/// </summary>
/// <remarks>
/// The lines flow top to bottom as one group, as wide as its widest line.
/// <see cref="Spot"/> puts the group there, nudged by <see cref="Across"/> and
/// <see cref="UpDown"/>; the default is bottom right. The group is kept on the
/// page: where the spot and its offsets would put part of it off the page, it
/// is moved back on.
/// </remarks>
public sealed record Sticker
{
    /// <summary>Where the group sits on the page.</summary>
    /// <remarks>The middle spot centres both ways, not just across.</remarks>
    public StampSpot Spot { get; init; } = StampSpot.BottomRight;

    /// <summary>
    /// How far in from the spot's edge to move the sticker, across the page,
    /// in inches.
    /// </summary>
    /// <remarks>
    /// Negative values count as zero. The group is kept on the page afterwards,
    /// so an offset that would put any part of it off the page is cut back.
    /// </remarks>
    public double Across { get; init; } = 0.3;

    /// <summary>
    /// How far in from the spot's edge to move the sticker, up or down the page,
    /// in inches.
    /// </summary>
    /// <remarks>Negative values count as zero.</remarks>
    public double UpDown { get; init; } = 0.3;

    /// <summary>What to write, top to bottom.</summary>
    public IReadOnlyList<StickerLine> Lines { get; init; } = [];

    /// <summary>How the group is outlined, if at all.</summary>
    public StickerBorder Border { get; init; } = StickerBorder.Rounded;

    /// <summary>The colour of the border and rules.</summary>
    public Rgb BorderColour { get; init; } = Rgb.Black;

    /// <summary>The border's width, in points.</summary>
    public double BorderWidth { get; init; } = 1.5;

    /// <summary>
    /// What to paint the background with, or null for none — the wording alone,
    /// with nothing between it and whatever lies under the spot.
    /// </summary>
    public Rgb? Fill { get; init; } = new Rgb(255, 255, 255);

    /// <summary>
    /// The space between the group's edge and its text and border, in inches.
    /// </summary>
    public double Padding { get; init; } = 0.08;

    /// <summary>
    /// The least width of the sticker, in inches. The widest line, padding
    /// included, may make it wider.
    /// </summary>
    public double MinWidth { get; init; }

    /// <summary>
    /// Whether the sticker keeps its size whatever its wording.
    /// </summary>
    /// <remarks>
    /// With a <see cref="MinWidth"/> set, the sticker is held at exactly that
    /// width and any line too wide for it is shrunk to fit. Blank lines still
    /// take up the height of a full line, so the sticker's footprint does not
    /// depend on which lines have wording.
    /// </remarks>
    public bool FixedSize { get; init; }

    /// <summary>
    /// Where the group is placed, as a fraction of the page width, measured in from
    /// its left. Pair with <see cref="AtTop"/>; left null to place with <see cref="Spot"/>.
    /// </summary>
    public double? AtLeft  { get; init; }

    /// <summary>
    /// Where the group is placed, as a fraction of the page height, measured down from
    /// its top. Pair with <see cref="AtLeft"/>; left null to place with <see cref="Spot"/>.
    /// </summary>
    public double? AtTop { get; init; }

    /// <summary>Whether no line has anything to write.</summary>
    public bool IsEmpty => Lines.All(static l => l.Text.Trim().Length == 0);
}
