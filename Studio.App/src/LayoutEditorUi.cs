using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Studio.App;

/// <summary>Drawing helpers of the coding layout editor.</summary>
internal static class LayoutEditorUi
{
    /// <summary>
    /// Draws the border's line dashed, as drop targets show (a WPF border draws a solid line): its brush
    /// becomes a dashed rectangle of its own colour, thickness and corners that follows its size.
    /// </summary>
    public static void BorderDashArray(Border border)
    {
        var line = new Rectangle
        {
            Stroke = border.BorderBrush,
            StrokeThickness = border.BorderThickness.Left,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            RadiusX = border.CornerRadius.TopLeft,
            RadiusY = border.CornerRadius.TopLeft,
            SnapsToDevicePixels = true,
        };
        line.SetBinding(FrameworkElement.WidthProperty, new Binding(nameof(FrameworkElement.ActualWidth)) { Source = border });
        line.SetBinding(FrameworkElement.HeightProperty, new Binding(nameof(FrameworkElement.ActualHeight)) { Source = border });
        border.BorderBrush = new VisualBrush(line);
    }
}
