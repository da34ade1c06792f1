using System.Collections.Generic;
using System.Linq;

namespace Studio.Imaging;

/// <summary>How the text of a <see cref="Stamp"/> is written.</summary>
public sealed record StampStyle
{
    public const int MaxLines = 4;

    public string Font { get; init; } = "Arial";

    /// <summary>Font size in points.</summary>
    public double Size { get; init; } = 10;

    public bool Bold { get; init; }

    public bool Italic { get; init; }

    public bool Underline { get; init; }

    public Rgb Colour { get; init; } = Rgb.Black;

    /// <summary>The height of one line in inches.</summary>
    public double LineHeight => Size * 1.2 / 72;
}

/// <summary>
/// A box to be covered on the page.
/// </summary>
/// <remarks>
///   Widths, heights and left/top are given with Top measured from the top of the page.
/// </remarks>
public sealed record RedactBox(double Left, double Top, double Width, double Height, Rgb Fill, string Label = "")
{
    public bool OfPage { get; init; }
}

public sealed record PageEdit
{
    /// <summary>
    /// Rotation in degrees
    /// </summary>
    public int Rotate { get; init; }

    /// <summary>
    /// Limits the rotation to pages of one orientation
    /// </summary>
    public RotateWhich RotateOnly { get; init; }

    /// <summary>
    /// Margins to cut
    /// </summary>
    public Edges Trim { get; init; }

    public bool CutTrim { get; init; }

    /// <summary>
    /// Bands of whitespace to add
    /// </summary>
    public Edges AddSpace { get; init; }

    public bool KeepSize { get; init; }

    /// <summary>
    /// The text stamps to write on the page
    /// </summary>
    public IReadOnlyList<Stamp> Stamps { get; init; } = [];
    /// <summary>
    /// The style for stamps that have none of their own
    /// </summary>
    public StampStyle Style { get; init; } = new();

    /// <summary>
    /// A single gap used for all edges when <see cref="EdgeGaps"/> is not set
    /// </summary>
    public double EdgeGap { get; init; } = 0.25;

    /// <summary>
    /// If you want separate gaps for each side
    /// </summary>
    public Edges? EdgeGaps { get; init; }

    /// <summary>
    /// Gets the <see cref="EdgeGap"/> or <see cref="EdgeGaps"/>.
    /// </summary>
    internal Edges Gaps => EdgeGaps is { } g ? g : Edges.All(EdgeGap);


    public bool ClearBehindText { get; init; } = true;

    /// <summary>
    /// Areas for redactions
    /// </summary>
    public IReadOnlyList<RedactBox> Redactions { get; init; } = [];

    public RotateWhich RedactOnly { get; init; }

    /// <summary>
    /// Gets the <see cref="Studio.Imaging.CleanUp"/> of cleaning up
    /// </summary>
    public CleanUp? CleanUp { get; init; }

    /// <summary>
    /// Stickers you want
    /// </summary>
    public IReadOnlyList<Sticker> Stickers { get; init; } = [];

    /// <summary>
    /// True when applying this would change nothing. Stamps with no lines and stickers that are
    /// empty do not count as edits.
    /// </summary>
    public bool IsEmpty => (CleanUp == null || CleanUp.IsEmpty) && NormalisedRotate == 0 && Trim.IsZero && AddSpace.IsZero
                             && !Stamps.Any(s => s.Lines.Count > 0) && Redactions.Count == 0 && Stickers.All(s => s.IsEmpty);

    /// <summary>
    /// Folds any angle into 0..359, then rounds down to a quarter turn: -90 gives 270, 450 gives
    /// 90, 100 gives 90.
    /// </summary>
    internal int NormalisedRotate => (Rotate % 360 + 360) % 360 / 90 * 90;

    /// <summary>The rotation to use for a page that is <paramref name="width"/> wide and <paramref name="height"/> tall.</summary>
    internal int RotationFor(double width, double height) => RotateOnly switch
    {
        RotateWhich.Landscape when width <= height => 0,
        RotateWhich.Portrait when width >= height => 0,
        _ => NormalisedRotate
    };

   

    /// <summary>
    /// Returns how much room <paramref name="stamps"/> needs along each edge of the page.
    /// Use it as <see cref="AddSpace"/> (plus whatever the page needs) so the text has
    /// somewhere to go without drawing over the pictures. The bands are in inches:
    /// <paramref name="style"/>'s Size is in points and is divided by 72.
    /// </summary>
    public static Edges SpaceFor(IEnumerable<Stamp> stamps, StampStyle style, double edgeGap)
    {
        // Stamps with no lines are dropped so they add no band and no gaps.
        var list = stamps.Where(s => s.Lines.Count > 0).ToList();
        // The tallest stack of lines wins, plus a gap on both sides. Three lines at 10 pt is 3 ×
        // 10 × 1.2 / 72 = 0.5 in, so with a 0.25 gap the band is 1.0 in. With no lines the result
        // is 0, not just the two gaps.
        double ThicknessOf(IEnumerable<Stamp> s) =>
            s.Select(x => x.Lines.Count * (x.Style ?? style).LineHeight).DefaultIfEmpty().Max() is > 0 and var t ? t + 2 * edgeGap : 0;
        // Side bands are sized by the longest line, taking each character as about 0.55 of the
        // font size. Twenty characters at 10 pt is 20 × 10 × 0.55 / 72 ≈ 1.53 in, plus both gaps.
        double ReachOf(StampSpot spot) =>
            list.Where(s => s.Spot == spot).SelectMany(s => s.Lines.Select(l => l.Length * (s.Style ?? style).Size))
                .DefaultIfEmpty().Max() is > 0 and var t ? t * 0.55 / 72 + 2 * edgeGap : 0;
        // Only the middle spots widen the left and right bands. Corner stamps are counted in the
        // top or bottom band instead.
        return new Edges(
            Top: ThicknessOf(list.Where(s => s.Spot is StampSpot.TopCentre or StampSpot.TopLeft or StampSpot.TopRight)),
            Right: ReachOf(StampSpot.MiddleRight),
            Bottom: ThicknessOf(list.Where(s => s.Spot is StampSpot.BottomLeft or StampSpot.BottomCentre or StampSpot.BottomRight)),
            Left: ReachOf(StampSpot.MiddleLeft));
    }
}
