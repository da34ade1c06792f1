namespace Studio.Formats.Natives.Sheets;

/// <summary>
/// Bir metin parçası. Rich text / hücre comment içinde kullanılır. Her run
/// kendi inline font özellikleriyle gelir.
/// </summary>
public sealed record TextRun(
    string Text,
    string? Font,
    double? Size,
    bool? Bold,
    bool? Italic,
    string? Underline,
    bool? Strike,
    string? Color,
    string? VertAlign);

/// <summary>
/// Hücre görünüm stili: font, dolgu, kenarlıklar ve hizalama.
/// </summary>
public sealed record CellLook
{
    /// <summary>
    /// Font and size start at Calibri 11 and the alignments at "general" and "bottom", so a look
    /// built without these members still has values to draw with.
    /// </summary>
    public string Font { get; init; } = "Calibri";
    public double Size { get; init; } = 11;
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    /// <summary>
    /// Underline is a string, not a bool, so it can carry an underline kind; null means no
    /// underline.
    /// </summary>
    public string? Underline { get; init; }
    public bool Strike { get; init; }
    public string? Color { get; init; }
    public string? Fill { get; init; }
    public string? Pattern { get; init; }
    public string? PatternColor { get; init; }
    /// <summary>
    /// A null border side means that side has no line.
    /// </summary>
    public Border? Left { get; init; }
    public Border? Right { get; init; }
    public Border? Top { get; init; }
    public Border? Bottom { get; init; }
    public Border? DiagonalDown { get; init; }
    public Border? DiagonalUp { get; init; }
    public string HAlign { get; init; } = "general";
    public string VAlign { get; init; } = "bottom";
    public bool Wrap { get; init; }
    public bool Shrink { get; init; }
    public int Indent { get; init; }
    /// <summary>
    /// Rotation is a plain int; no range is checked here.
    /// </summary>
    public int Rotation { get; init; }
    public string? VertAlign { get; init; }
}

/// <summary>
/// Border çizgisi + rengi.
/// </summary>
public sealed record Border(string Style, string? Color);

/// <summary>
/// Hücre yorumu (sticky note).
/// </summary>
public sealed record CommentModel(int Row, int Col, string? Author, string Text);
