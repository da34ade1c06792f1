using Studio.Imaging;

namespace Studio.Natives.Imaging;

public sealed record NativeImagingOptions
{
    public const int DefaultDpi = 300;

    public int Dpi { get; init; } = DefaultDpi;

    public ImageColor Color { get; init; } = ImageColor.Black;

    public OfficeUse Office { get; init; } = OfficeUse.Landscape;

    public OfficePrint Print { get; init; } = new();

    public HtmlPageSetup Paper { get; init; } = Letter;

    /// <summary>
    /// Paper sizes are given as width, height and margin in inches, plus the landscape flag; each
    /// has half-inch margins and portrait orientation.
    /// </summary>
    public static readonly HtmlPageSetup Letter = new(8.5, 11, 0.5, false);
    /// <summary>
    /// A4 is given to two decimal places in inches.
    /// </summary>
    public static readonly HtmlPageSetup A4 = new(8.27, 11.69, 0.5, false);
    public static readonly HtmlPageSetup Legal = new(8.5, 14, 0.5, false);

    /// <summary>
    /// Fifteen pages is the default limit.
    /// </summary>
    public int MaxPages { get; init; } = 15;

    public int JpegQuality { get; init; } = 85;
}

public sealed record ImagedPage(string Path, bool Color);

public sealed record NativeImageResult(
    NativeImageStatus Status,
    IReadOnlyList<ImagedPage> Pages,
    string How,
    string? Detail = null,
    bool Truncated = false);
