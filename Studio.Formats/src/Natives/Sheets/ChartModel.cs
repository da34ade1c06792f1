/*
 * Describes a chart as plain mutable objects with defaults: a ChartSpec holds chart-wide options
 * and its series, and may nest more specs in Overlays, forming a tree.
 */
namespace Studio.Formats.Natives.Sheets;

public sealed class ChartSpec
{
    /// <summary>
    /// Defaults to a clustered column chart when Kind and Grouping are left unset.
    /// </summary>
    public string Kind { get; set; } = "column";
    public string Grouping { get; set; } = "clustered";
    public string? Title { get; set; }
    public double TitleSize { get; set; } = 14;
    public string? Legend { get; set; }
    public string? CategoryTitle { get; set; }
    public string? ValueTitle { get; set; }
    public double? ValueMin { get; set; }
    public double? ValueMax { get; set; }
    public string? ValueFormat { get; set; }
    public bool CategoryGridLines { get; set; }
    public bool ValueGridLines { get; set; } = true;
    public bool ShowValues { get; set; }
    public bool ShowPercent { get; set; }
    public bool Smooth { get; set; }
    public bool Markers { get; set; }
    public int HoleSize { get; set; } = 50;
    public int GapWidth { get; set; } = 150;
    public int Overlap { get; set; }
    public string? PlotFill { get; set; }
    public string? ChartFill { get; set; }
    public bool Vary { get; set; }
    /// <summary>
    /// Series and Overlays are get-only and start empty, so they are never null; callers fill them
    /// with Add instead of assigning a list.
    /// </summary>
    public List<ChartSeries> Series { get; } = [];
    public List<ChartSpec> Overlays { get; } = [];
}

public sealed class ChartSeries
{
    public string? Name { get; set; }
    public string? Color { get; set; }
    public string? LineColor { get; set; }
    public List<string> Categories { get; } = [];
    /// <summary>
    /// Nullable entries let a missing point stay null in its place.
    /// </summary>
    public List<double?> Values { get; } = [];
    public List<double?> XValues { get; } = [];
    public Dictionary<int, string> PointColors { get; } = [];
    public string? ValueRef { get; set; }
    public string? CategoryRef { get; set; }
    public string? NameRef { get; set; }
}
