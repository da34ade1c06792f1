using System.ComponentModel;

namespace Studio.Imaging.Scripts;

/// <summary>The colour a stamp is drawn in.</summary>
public enum StampColour
{
    Black,
    /// <summary>
    /// Black has no description, unlike the other colours.
    /// </summary>
    [Description("Red")] Red,
    [Description("Blue")] Blue,
    [Description("Green")] Green,
    /// <summary>
    /// The member name is Grey while the shown text is "Gray".
    /// </summary>
    [Description("Gray")] Grey,
}
