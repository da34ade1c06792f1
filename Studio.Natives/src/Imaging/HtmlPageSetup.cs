using Studio.Core.Model;
using Studio.Imaging;
using Size = System.Drawing.Size;

namespace Studio.Natives.Imaging;

/// <summary>Page size and margins for HTML printing, in inches.</summary>
public sealed record HtmlPageSetup(double WidthInches, double HeightInches, double MarginInches,
    bool Landscape = false);
