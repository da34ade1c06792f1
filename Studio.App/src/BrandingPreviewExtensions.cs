using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Studio.App;

/// <summary>Small helpers for the letterhead editor's preview.</summary>
internal static class BrandingPreviewExtensions
{
    /// <summary>
    /// Gives a preview subtree a fixed font so it does not inherit the editor window's font.
    /// </summary>
    public static Border WithFont(this Border b)
    {
        TextElement.SetFontFamily(b, new System.Windows.Media.FontFamily("Arial"));
        return b;
    }
}
