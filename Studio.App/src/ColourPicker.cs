/*
 * A WPF button shows the current colour value as a small swatch with a readable label, and
 * clicking it opens a popup for choosing a new value. Value holds the trimmed string, and each
 * real change re-renders through Show, which picks the "same" state, the no-colour state, a parsed
 * colour, or the raw text. The popup is rebuilt on every click from optional same/none rows, a
 * grid of preset hex colours and a free hex entry box with a live preview. Every choice in the
 * popup closes it and goes through Pick, the only place ValueChanged is raised. Colour parsing and
 * naming come from ExhibitDesign.TryColour and NameOf.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using Studio.Imaging;

namespace Studio.App;

/// <summary>A colour field: the chosen swatch and its name, with a palette popup.</summary>
public sealed class ColourPicker : Button
{
    /// <summary>
    /// Four rows of nine hex codes. The popup grid takes its column count from the first row, so
    /// rows of equal length each fill exactly one line of the grid.
    /// </summary>
    private static readonly string[][] Palette =
    [
        ["#000000", "#404040", "#606060", "#808080", "#A6A6A6", "#C8C8C8", "#E0E0E0", "#F2F2F2", "#FFFFFF"],
        ["#C01010", "#E8541F", "#F2A900", "#108030", "#00A3A3", "#1030B0", "#0F5257", "#7030A0", "#C0187A"],
        ["#7A0A0A", "#A4262C", "#8A5A00", "#0B5320", "#006B6B", "#0A1F70", "#1B2430", "#4A1F6E", "#7A0F4E"],
        ["#FFF29E", "#FFE0B3", "#FBD3E0", "#F3D6F5", "#D6E6FA", "#CCEFF2", "#D8F0D5", "#EEF5C9", "#EDE7DA"]
    ];
    /// <summary>
    /// Parsed once and shared by the picker itself, the Use button and the same/none rows. Triggers
    /// change the border colour on hover or keyboard focus and fade it when disabled.
    /// </summary>
    private static readonly ControlTemplate Look = (ControlTemplate)XamlReader.Parse(
        """
        <ControlTemplate TargetType="Button" xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
            <Border x:Name="Bg" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" Background="White" BorderBrush="#DCE2EA" BorderThickness="1" CornerRadius="3" Padding="6,0" Height="28">
                <ContentPresenter VerticalAlignment="Center" HorizontalAlignment="Stretch" />
            </Border>
            <ControlTemplate.Triggers>
                <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Bg" Property="BorderBrush" Value="#0F5257" /></Trigger>
                <Trigger Property="IsKeyboardFocused" Value="True"><Setter TargetName="Bg" Property="BorderBrush" Value="#0F5257" /></Trigger>
                <Trigger Property="IsEnabled" Value="False"><Setter TargetName="Bg" Property="Opacity" Value="0.55" /></Trigger>
            </ControlTemplate.Triggers>
        </ControlTemplate>
        """);
    private readonly Border _swatch = new()
    {
        Width = 16,
        Height = 16,
        BorderBrush = new SolidColorBrush(Color.FromRgb(154, 166, 181)),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(2)
    };
    private readonly TextBlock _name = new() { Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// The starting value; the constructor's call to Show renders it through the TryColour branch.
    /// </summary>
    private string _value = "black";

    /// <summary>
    /// The DockPanel's last child, the name, fills whatever the right-docked chevron and
    /// left-docked swatch leave. Show runs last so the initial value is drawn before first display.
    /// </summary>
    public ColourPicker()
    {
        Template = Look;
        Cursor = System.Windows.Input.Cursors.Hand;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        var chevron = new TextBlock { Text = "\uE70D", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 9, VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(94, 107, 124)) };
        var panel = new DockPanel();
        DockPanel.SetDock(chevron, Dock.Right);
        panel.Children.Add(chevron);
        DockPanel.SetDock(_swatch, Dock.Left);
        panel.Children.Add(_swatch);
        panel.Children.Add(_name);
        Content = panel;
        Show();
    }

    /// <summary>
    /// When non-null, this is the label for the "none" state, and the popup offers a row that picks
    /// "none". Setting it does not re-render; it takes effect on the next Show, which runs only
    /// when Value changes.
    /// </summary>
    public string? NoneText { get; set; }

    /// <summary>
    /// When non-null, an empty value renders as this label with a transparent swatch, and the popup
    /// offers a row that picks the empty string. Like NoneText, it takes effect only on the next
    /// Show.
    /// </summary>
    public string? SameText { get; set; }

    public string Value
    {
        get => _value;
        set
        {
            // A null value becomes the empty string, so _value is never null.
            var next = (value ?? "").Trim();
            // The comparison ignores case, so setting "BLACK" over "black" keeps the old casing
            // and skips the re-render.
            if (string.Equals(next, _value, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _value = next;
            Show();
        }
    }

    public event EventHandler? ValueChanged;

    /// <summary>
    /// The change is tested before assigning because the setter silently ignores equal values.
    /// Re-picking the current colour in a different case therefore raises no event. Setting Value
    /// directly never raises ValueChanged.
    /// </summary>
    private void Pick(string value)
    {
        bool changed = !string.Equals(value, _value, StringComparison.OrdinalIgnoreCase);
        Value = value;
        if (changed)
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Branch order matters. An empty value means "same" only when SameText is set; otherwise it
    /// falls through and is shown as none, like "none". Text that TryColour rejects is shown
    /// verbatim with a transparent swatch.
    /// </summary>
    private void Show()
    {
        if (_value.Length == 0 && SameText != null)
        {
            _swatch.Background = Brushes.Transparent;
            _name.Text = SameText;
        }
        else if (_value.Equals("none", StringComparison.OrdinalIgnoreCase) || _value.Length == 0)
        {
            _swatch.Background = NoColour();
            _name.Text = NoneText ?? "None";
        }
        else if (ExhibitDesign.TryColour(_value, out var colour) && colour != null)
        {
            _swatch.Background = new SolidColorBrush(Color.FromRgb(colour.Value.R, colour.Value.G, colour.Value.B));
            _name.Text = Friendly(_value);
        }
        else
        {
            _swatch.Background = Brushes.Transparent;
            _name.Text = _value;
        }
        // The accessible name and tooltip always follow the label chosen above.
        System.Windows.Automation.AutomationProperties.SetName(this, _name.Text);
        ToolTip = _name.Text;
    }

    /// <summary>
    /// Hex codes are upper-cased whole, and names get only their first letter capitalised, e.g.
    /// "dark RED" becomes "Dark red". Callers pass non-empty strings.
    /// </summary>
    private static string Friendly(string value) => value.StartsWith('#') ? value.ToUpperInvariant() : char.ToUpperInvariant(value[0]) + value[1..].ToLowerInvariant();

    /// <summary>
    /// Draws a white 16×16 square crossed by a diagonal line from the bottom-left to the top-right.
    /// A new brush is built on each call.
    /// </summary>
    private static Brush NoColour()
    {
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, 16, 16))));
        group.Children.Add(new GeometryDrawing(null, new Pen(new SolidColorBrush(Color.FromRgb(192, 16, 16)), 1.6), new LineGeometry(new Point(1, 15), new Point(15, 1))));
        return new DrawingBrush(group);
    }

    protected override void OnClick()
    {
        base.OnClick();
        // A fresh popup is built on every click. StaysOpen false closes it when focus or a click
        // goes elsewhere.
        var popup = new Popup { PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade };
        var content = new StackPanel { Margin = new Thickness(10) };
        if (SameText != null)
        {
            content.Children.Add(Row(SameText, Brushes.Transparent, ""));
        }
        if (NoneText != null)
        {
            content.Children.Add(Row(NoneText, NoColour(), "none"));
        }
        var grid = new UniformGrid { Columns = Palette[0].Length };
        // The current value is parsed so the matching preset can be outlined. If parsing fails,
        // current stays null and nothing is highlighted.
        ExhibitDesign.TryColour(_value, out var current);
        foreach (var hex in Palette.SelectMany(r => r))
        {
            ExhibitDesign.TryColour(hex, out var colour);
            // Pick receives the name NameOf gives for the parsed preset, not the hex string
            // itself.
            var name = ExhibitDesign.NameOf(colour!.Value);
            // Comparing parsed colours lets a name and its hex code highlight the same swatch. The
            // "none" check keeps the no-colour state from marking any preset.
            bool selected = current.HasValue && current.GetValueOrDefault() == colour!.Value && !_value.Equals("none", StringComparison.OrdinalIgnoreCase);
            // Each swatch gets its own template with its hex fill and selection border written
            // into the XAML text, so the highlight is fixed when the popup is built.
            var button = new Button
            {
                Width = 24,
                Height = 24,
                Margin = new Thickness(2),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = Friendly(name),
                Template = (ControlTemplate)XamlReader.Parse(
                    $$"""
                    <ControlTemplate TargetType="Button" xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                        <Border x:Name="Edge" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" BorderBrush="{{(selected ? "#0F5257" : "#C9D1DC")}}" BorderThickness="{{(selected ? 2 : 1)}}" CornerRadius="3" Background="{{hex}}" />
                        <ControlTemplate.Triggers>
                            <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Edge" Property="BorderBrush" Value="#1B2430" /><Setter TargetName="Edge" Property="BorderThickness" Value="2" /></Trigger>
                            <Trigger Property="IsKeyboardFocused" Value="True"><Setter TargetName="Edge" Property="BorderBrush" Value="#1B2430" /><Setter TargetName="Edge" Property="BorderThickness" Value="2" /></Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                    """)
            };
            System.Windows.Automation.AutomationProperties.SetName(button, Friendly(name));
            button.Click += (_, _) =>
            {
                // The popup is closed before Pick, so any ValueChanged handler runs with the popup
                // already dismissed.
                popup.IsOpen = false;
                Pick(name);
            };
            grid.Children.Add(button);
        }
        content.Children.Add(grid);
        var preview = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(3),
            BorderBrush = _swatch.BorderBrush,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(6, 0, 6, 0)
        };
        var use = new Button { Template = Look, Content = new TextBlock { Text = "Use", Margin = new Thickness(6, 0, 6, 0) }, Cursor = System.Windows.Input.Cursors.Hand, IsEnabled = false };
        System.Windows.Automation.AutomationProperties.SetName(use, "Use this color");
        // The box is prefilled only when the current value is a hex code; otherwise it starts with
        // just "#".
        var hexBox = new TextBox { Width = 86, Height = 26, VerticalContentAlignment = VerticalAlignment.Center, Text = _value.StartsWith('#') ? _value.ToUpperInvariant() : "#" };
        System.Windows.Automation.AutomationProperties.SetName(hexBox, "Color code");
        // A missing "#" is added, and the code must then be exactly seven characters. So "1f7a4d"
        // becomes "#1f7a4d" and passes, while a short form such as "#FFF" is rejected. Invalid
        // input clears the preview and disables Use.
        void Refresh()
        {
            var hexValue = hexBox.Text.Trim();
            if (!hexValue.StartsWith('#')) hexValue = "#" + hexValue;
            bool valid = hexValue.Length == 7 && ExhibitDesign.TryColour(hexValue, out var chosen) && chosen != null;
            preview.Background = valid && ExhibitDesign.TryColour(hexValue, out var value) && value != null ? new SolidColorBrush(Color.FromRgb(value.Value.R, value.Value.G, value.Value.B)) : Brushes.Transparent;
            use.IsEnabled = valid;
        }
        // The guard relies on Refresh keeping Use enabled only for valid text, which makes the
        // later custom!.Value dereference rely on that check.
        void Apply()
        {
            if (!use.IsEnabled) return;
            var value = hexBox.Text.Trim();
            if (!value.StartsWith('#')) value = "#" + value;
            popup.IsOpen = false;
            ExhibitDesign.TryColour(value, out var custom);
            Pick(ExhibitDesign.NameOf(custom!.Value));
        }
        hexBox.TextChanged += (_, _) => Refresh();
        hexBox.KeyDown += (_, e) =>
        {
            // Marking Enter handled stops further processing of that key once the value is
            // applied.
            if (e.Key == Key.Enter) { Apply(); e.Handled = true; }
        };
        use.Click += (_, _) => Apply();
        // The text was set before the TextChanged handler was attached, so this call syncs the
        // preview and the Use state with the prefilled text.
        Refresh();
        // Use docks right, and the label then the box dock left; the preview, added last, takes
        // the remaining space.
        var custom = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(use, Dock.Right);
        custom.Children.Add(use);
        var customLabel = new TextBlock { Text = "Other color", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), Foreground = new SolidColorBrush(Color.FromRgb(94, 107, 124)) };
        DockPanel.SetDock(customLabel, Dock.Left);
        custom.Children.Add(customLabel);
        DockPanel.SetDock(hexBox, Dock.Left);
        custom.Children.Add(hexBox);
        custom.Children.Add(preview);
        content.Children.Add(custom);
        content.Children.Add(new TextBlock { Text = "Type a color code such as #1F7A4D.", FontSize = 11, Margin = new Thickness(0, 4, 0, 0), Foreground = customLabel.Foreground });
        // The outer margin leaves room for the drop shadow, which shows because the popup allows
        // transparency.
        popup.Child = new Border { Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(201, 209, 220)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 2, 8, 8), Child = content, Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Opacity = 0.2 } };
        popup.IsOpen = true;

        // Rows for the same and none states share the popup with the grid. Each closes it and
        // picks its fixed value, "" or "none".
        Button Row(string text, Brush swatch, string value)
        {
            var button = new Button
            {
                Template = Look,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Children =
                    {
                        new Border { Width = 16, Height = 16, Background = swatch, BorderBrush = _swatch.BorderBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2) },
                        new TextBlock { Text = text, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }
                    }
                }
            };
            System.Windows.Automation.AutomationProperties.SetName(button, text);
            button.Click += (_, _) =>
            {
                popup.IsOpen = false;
                Pick(value);
            };
            return button;
        }
    }
}
