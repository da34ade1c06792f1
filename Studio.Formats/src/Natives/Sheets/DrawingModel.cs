/*
 * Models placed drawings as immutable records: each picture, shape or chart derives from
 * DrawingModel and shares its Anchor and Name. Anchor keeps start and end cells with offsets, plus
 * optional init-only size and position.
 */
namespace Studio.Formats.Natives.Sheets;

public sealed record Anchor(
    int FromRow, double FromRowOff,
    int FromCol, double FromColOff,
    int ToRow, double ToRowOff,
    int ToCol, double ToColOff)
{
    public double? Width { get; init; }
    public double? Height { get; init; }
    public double? X { get; init; }
    public double? Y { get; init; }
}

/// <summary>
/// Abstract, so every instance is one of its derived records.
/// </summary>
public abstract record DrawingModel(Anchor Anchor, string Name);

public sealed record PictureModel(
    Anchor Anchor,
    string Name,
    string DataUrl) : DrawingModel(Anchor, Name);

public sealed record ShapeModel(
    Anchor Anchor,
    string Name,
    string Geometry,
    string Fill,
    string Line,
    double LineWidth,
    string Text,
    string TextColor,
    double TextSize,
    bool TextBold,
    string TextAlign) : DrawingModel(Anchor, Name);

public sealed record ChartModel(
    Anchor Anchor,
    string Name,
    Studio.Formats.Natives.Sheets.ChartSpec Chart) : DrawingModel(Anchor, Name);
