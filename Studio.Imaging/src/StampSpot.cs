using System.ComponentModel;

namespace Studio.Imaging;

/// <summary>Where a stamp is placed on the page.</summary>
public enum StampSpot
{
    /// <summary>
    /// Only the centred spots carry descriptions, giving the "center" spelling; the rest show their
    /// member names.
    /// </summary>
    TopLeft,
    [Description("Top center")] TopCentre,
    TopRight,
    MiddleLeft,
    [Description("Center")] Centre,
    MiddleRight,
    BottomLeft,
    [Description("Bottom center")] BottomCentre,
    BottomRight,
}
