using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Studio.App;

/// <summary>
/// A box over a stamp preview, drawn on a canvas, that the reader drags to move the stamp and drags
/// by its corner to resize it. Places are fractions of the canvas (0..1, left and top of the stamp);
/// <see cref="Resized"/> hands on the factor the size changed by.
/// </summary>
public sealed class StickerHandles
{
    private readonly Canvas _layer;
    private readonly Rectangle _box = new() { Stroke = Brushes.DodgerBlue, StrokeThickness = 1, StrokeDashArray = [3, 2], Fill = Brushes.Transparent, Cursor = Cursors.SizeAll };
    private readonly Rectangle _corner = new() { Width = 9, Height = 9, Fill = Brushes.White, Stroke = Brushes.DodgerBlue, Cursor = Cursors.SizeNWSE };
    private (double L, double T, double W, double H) _at;
    private Point _from;
    private bool _resizing;

    public event Action<double, double>? Moved;
    public event Action<double, double, double>? Resized;

    public StickerHandles(Canvas layer)
    {
        _layer = layer;
        _layer.Children.Add(_box);
        _layer.Children.Add(_corner);
        Hide();
        _box.MouseLeftButtonDown += (_, e) => Start(e, resizing: false);
        _corner.MouseLeftButtonDown += (_, e) => Start(e, resizing: true);
        foreach (var part in new[] { _box, _corner })
        {
            part.MouseMove += (_, e) => { if (part.IsMouseCaptured) Drag(e.GetPosition(_layer)); };
            part.MouseLeftButtonUp += (_, e) => { if (part.IsMouseCaptured) { part.ReleaseMouseCapture(); Finish(e.GetPosition(_layer)); } };
        }
        _layer.SizeChanged += (_, _) => { if (_box.Visibility == Visibility.Visible) Place(_at); };
    }

    /// <summary>Shows the handles around the stamp, or hides them when there is none.</summary>
    public void Show((double L, double T, double W, double H)? box)
    {
        if (box is not { } at || at.W <= 0 || at.H <= 0) { Hide(); return; }
        _at = at;
        Place(at);
        _box.Visibility = _corner.Visibility = Visibility.Visible;
    }

    public void Hide() => _box.Visibility = _corner.Visibility = Visibility.Collapsed;

    private void Start(MouseButtonEventArgs e, bool resizing)
    {
        _resizing = resizing;
        _from = e.GetPosition(_layer);
        ((UIElement)e.Source).CaptureMouse();
        e.Handled = true;
    }

    private (double L, double T, double W, double H) Dragged(Point to)
    {
        double w = Math.Max(1, _layer.ActualWidth), h = Math.Max(1, _layer.ActualHeight);
        double dx = (to.X - _from.X) / w, dy = (to.Y - _from.Y) / h;
        if (!_resizing)
            return (Math.Clamp(_at.L + dx, 0, 1 - _at.W), Math.Clamp(_at.T + dy, 0, 1 - _at.H), _at.W, _at.H);
        // The corner keeps the stamp's shape: the size follows the larger of the two moves.
        var by = Math.Max(0.1, Math.Max((_at.W + dx) / _at.W, (_at.H + dy) / _at.H));
        return (_at.L, _at.T, _at.W * by, _at.H * by);
    }

    private void Drag(Point to) => Place(Dragged(to));

    private void Finish(Point to)
    {
        var now = Dragged(to);
        if (_resizing) Resized?.Invoke(now.W / _at.W, now.L, now.T);
        else Moved?.Invoke(now.L, now.T);
        _at = now;
    }

    private void Place((double L, double T, double W, double H) at)
    {
        double w = _layer.ActualWidth, h = _layer.ActualHeight;
        Canvas.SetLeft(_box, at.L * w); Canvas.SetTop(_box, at.T * h);
        _box.Width = Math.Max(1, at.W * w); _box.Height = Math.Max(1, at.H * h);
        Canvas.SetLeft(_corner, (at.L + at.W) * w - 5); Canvas.SetTop(_corner, (at.T + at.H) * h - 5);
    }
}
