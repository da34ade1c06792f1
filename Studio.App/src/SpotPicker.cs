/*
 * Builds a three by three grid of toggle squares, one per stamp spot, inside a white bordered box.
 * A click on a square stores its spot and raises SpotChanged. Show then checks only the square
 * whose Tag equals the stored spot. Each square draws itself through a template built in code,
 * whose colours are looked up from the application's resources when the template is made.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Studio.Imaging;

namespace Studio.App;

/// <summary>
/// A nine square stamp spot: a small schematic page with a third by
/// third grid, one square lit at the spot. Squares take the resources
/// so the picker follows themes.
/// </summary>
internal sealed class SpotPicker : Border
{
    /// <summary>
    /// UniformGrid fills rows left to right, so entry i sits at row i / 3, column i % 3. For
    /// example, index 5 (MiddleRight) lands at row 1, column 2.
    /// </summary>
    internal static readonly (StampSpot Spot, string Name)[] Spots =
    [
        (StampSpot.TopLeft, "Top left"), (StampSpot.TopCentre, "Top center"),
        (StampSpot.TopRight, "Top right"), (StampSpot.MiddleLeft, "Middle left"),
        (StampSpot.Centre, "Middle"), (StampSpot.MiddleRight, "Middle right"),
        (StampSpot.BottomLeft, "Bottom left"), (StampSpot.BottomCentre, "Bottom center"),
        (StampSpot.BottomRight, "Bottom right"),
    ];

    /// <summary>
    /// Filled in step with Spots by the constructor; Show walks every entry.
    /// </summary>
    private readonly ToggleButton[] _squares = new ToggleButton[9];
    /// <summary>
    /// Picked spot before any click or setter, so the centre square is lit at start.
    /// </summary>
    private StampSpot _spot = StampSpot.Centre;

    /// <summary>Raised when the reader picks a spot.</summary>
    public event EventHandler? SpotChanged;

    public SpotPicker()
    {
        Width = 78;
        Height = 100;
        Background = Brushes.White;
        // FindResource throws if the key is absent, so the theme must define it.
        BorderBrush = (Brush)Application.Current.FindResource("TextMuted");
        BorderThickness = new Thickness(1);
        Padding = new Thickness(3);

        var grid = new UniformGrid { Rows = 3, Columns = 3 };
        for (int i = 0; i < 9; i++)
        {
            var (spot, name) = Spots[i];
            var square = new ToggleButton
            {
                Margin = new Thickness(2),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = name,
                Focusable = true,
                Template = SquareTemplate(),
                Tag = spot,
            };
            AutomationProperties.SetName(square, name);
            // ToggleButton flips its own IsChecked before Click fires, so setting Spot here
            // re-runs Show. Without that, clicking the lit square would leave no square lit.
            square.Click += (_, _) =>
            {
                Spot = spot;
                // Raised on every click, even on the spot already picked; setting Spot from code
                // raises nothing.
                SpotChanged?.Invoke(this, EventArgs.Empty);
            };
            _squares[i] = square;
            grid.Children.Add(square);
        }
        Child = grid;
        // Must follow the loop, since Show reads every entry of _squares.
        Show();
    }

    /// <summary>The spot showing as picked.</summary>
    public StampSpot Spot
    {
        get => _spot;
        // No equality check; every set refreshes all squares.
        set { _spot = value; Show(); }
    }

    /// <summary>The description for a spot ("Middle right").</summary>
    public static string NameOf(StampSpot spot) =>
        Spots.FirstOrDefault(s => s.Spot == spot).Name ?? "Middle";

    private void Show()
    {
        foreach (var square in _squares)
            square.IsChecked = (StampSpot)square.Tag == _spot;
    }

    private static ControlTemplate SquareTemplate()
    {
        var template = new ControlTemplate(typeof(ToggleButton));
        // Named so the trigger setters can reach this border through their target name.
        var box = new FrameworkElementFactory(typeof(Border), "Box");
        box.SetValue(Border.BackgroundProperty, Application.Current.FindResource("Strip"));
        box.SetValue(Border.BorderBrushProperty, Application.Current.FindResource("Line"));
        box.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        box.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        template.VisualTree = box;

        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty,
            Application.Current.FindResource("BrandSoft"), "Box"));
        hover.Setters.Add(new Setter(Border.BorderBrushProperty,
            Application.Current.FindResource("BrandLight"), "Box"));
        var on = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        on.Setters.Add(new Setter(Border.BackgroundProperty,
            Application.Current.FindResource("Brand"), "Box"));
        on.Setters.Add(new Setter(Border.BorderBrushProperty,
            Application.Current.FindResource("BrandSelected"), "Box"));
        var focus = new Trigger { Property = IsKeyboardFocusedProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderThicknessProperty,
            new Thickness(2), "Box"));
        // When triggers set the same property, the later one wins, so the checked colours override
        // hover; focus only thickens the border and combines with either.
        template.Triggers.Add(hover);
        template.Triggers.Add(on);
        template.Triggers.Add(focus);
        return template;
    }
}
