using System.ComponentModel;

namespace Studio.Imaging;

/// <summary>The colour mode pages are written in.</summary>
public enum PageColour
{
    Keep,
    BlackAndWhite,
    /// <summary>
    /// Only Colour carries a description; the others show their member names.
    /// </summary>
    [Description("Color")] Colour,
}
