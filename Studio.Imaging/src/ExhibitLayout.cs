using System.ComponentModel;

namespace Studio.Imaging;

/// <summary>How an exhibit sticker arranges its heading and number.</summary>
public enum ExhibitLayout
{
    /// <summary>
    /// Stacked is the first member and so the default value.
    /// </summary>
    [Description("Heading above the number")] Stacked,
    [Description("Heading and number on one line")] OneLine,
}
