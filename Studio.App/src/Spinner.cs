using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Studio.App;

/// <summary>
/// The Begdocs Circle processing indicator: a brand arc orbiting a
/// light ring, drawn by code so it stays crisp at any size. It
/// animates only while shown; hide it with
/// <see cref="UIElement.Visibility"/> and the rotation stops itself.
/// </summary>
public sealed class Spinner : Grid
{
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(Spinner),
            new PropertyMetadata(22.0, (d, _) => ((Spinner)d).Build()));

    /// <summary>The spinner's diameter; the stroke scales with it.</summary>
    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    private readonly RotateTransform _turn = new();

    public Spinner()
    {
        Build();
        // Visibility changes start and stop the rotation, so a hidden spinner leaves no endless
        // animation running.
        IsVisibleChanged += (_, _) => Spin(IsVisible);
    }

    private void Build()
    {
        // Build runs again whenever Size changes, so the old ring and arc are cleared first to
        // avoid stacking shapes.
        Children.Clear();
        Width = Height = Size;
        // The stroke is a ninth of the size but never under 2; at the default 22 it is 2.44, at 9
        // it would be 1 and is raised to 2.
        double stroke = Math.Max(2, Size / 9);
        // Half the stroke is taken off each side so the stroke's outer edge stays inside the
        // square; at 22 the radius is 9.78.
        double radius = (Size - stroke) / 2;
        // The fallback colours apply when the theme lacks these resources.
        Brush ring = TryFindResource("Line") as Brush ?? new SolidColorBrush(Color.FromRgb(221, 227, 230));
        Brush brand = TryFindResource("Brand") as Brush ?? new SolidColorBrush(Color.FromRgb(15, 82, 87));

        Children.Add(new Ellipse
        {
            Stroke = ring,
            StrokeThickness = stroke,
        });

        // The Circle's brand arc: about a third of a turn, rotating.
        var figure = new PathFigure
        {
            StartPoint = new Point(Size / 2, Size / 2 - radius)
        };
        // The arc runs from the top through 2.2 radians clockwise, about 126 degrees; the
        // large-arc flag is false because the sweep is under half a turn.
        figure.Segments.Add(new ArcSegment(
            new Point(Size / 2 + radius * Math.Sin(2.2), Size / 2 - radius * Math.Cos(2.2)),
            new Size(radius, radius),
            0, false, SweepDirection.Clockwise, true));
        Children.Add(new Path
        {
            Data = new PathGeometry([figure]),
            Stroke = brand,
            StrokeThickness = stroke,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            RenderTransform = _turn,
            RenderTransformOrigin = new Point(0.5, 0.5),
        });

        Spin(IsVisible);
    }

    private void Spin(bool on)
    {
        // Passing null removes the running animation, so the angle stops changing; a new
        // DoubleAnimation restarts the turn from 0 each time the spinner is shown.
        _turn.BeginAnimation(RotateTransform.AngleProperty, on ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9))
        {
            RepeatBehavior = RepeatBehavior.Forever
        } : null);
    }
}
