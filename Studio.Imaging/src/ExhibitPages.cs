using System.ComponentModel;

namespace Studio.Imaging;

/// <summary>Which pages of an exhibit get the sticker.</summary>
public enum ExhibitPages
{
    /// <summary>
    /// FirstPage is the first member and so the default value.
    /// </summary>
    [Description("First page only")] FirstPage,
    [Description("Every page")] EveryPage,
}
