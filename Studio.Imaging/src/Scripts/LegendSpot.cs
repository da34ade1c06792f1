using System.ComponentModel;

namespace Studio.Imaging.Scripts;

/// <summary>Where a legend is placed on the page.</summary>
public enum LegendSpot
{
    /// <summary>
    /// The descriptions use the "center" spelling while member names keep "Centre".
    /// </summary>
    [Description("Bottom left")] BottomLeft,
    [Description("Bottom center")] BottomCentre,
    [Description("Bottom right")] BottomRight,
    [Description("Top left")] TopLeft,
    [Description("Top center")] TopCentre,
    [Description("Top right")] TopRight,
}
