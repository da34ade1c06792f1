/*
 * Builds WPF controls in code for the pages, taking brushes, styles and the icon font from
 * application resources by key, so a running Application must define those keys or the lookup
 * throws. Most button helpers wrap a plain Action in a Click handler, and several set the
 * automation name from the tip or title. GlyphButton and Plain replace the button template in
 * code. Card, Pairs and Tabs compose these pieces into larger layouts. Switch parses its toggle
 * style from embedded XAML once and then reuses it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace Studio.App.Pages;

/// <summary>Small builders for the controls the pages make in code, styled from the app's resources.</summary>
public static class Ui
{
    /// <summary>
    /// Stays null until the first Switch call fills it. It is static, so every later switch in the
    /// process shares the same instance.
    /// </summary>
    private static Style? _switch;

    /// <summary>
    /// Toggle look: a 38 by 20 track with a 16-pixel thumb and a No/Yes word. When checked, the
    /// thumb moves right, the track recolors and the word flips. Keyboard focus adds a one-pixel
    /// border. The namespace declarations are required because XamlReader.Parse receives no parser
    /// context.
    /// </summary>
    private const string SwitchXaml = """
<Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="ToggleButton">
  <Setter Property="Cursor" Value="Hand" />
  <Setter Property="Template">
    <Setter.Value>
      <ControlTemplate TargetType="ToggleButton">
        <StackPanel Orientation="Horizontal" Background="Transparent">
          <Border x:Name="Track" Width="38" Height="20" CornerRadius="10" Background="#C8CED8">
            <Ellipse x:Name="Thumb" Width="16" Height="16" Fill="White" HorizontalAlignment="Left" Margin="2,0,0,0" />
          </Border>
          <TextBlock x:Name="Word" Text="No" Margin="8,0,0,0" VerticalAlignment="Center" Foreground="#5B6577" />
        </StackPanel>
        <ControlTemplate.Triggers>
          <Trigger Property="IsChecked" Value="True">
            <Setter TargetName="Track" Property="Background" Value="#0F5257" />
            <Setter TargetName="Thumb" Property="HorizontalAlignment" Value="Right" />
            <Setter TargetName="Thumb" Property="Margin" Value="0,0,2,0" />
            <Setter TargetName="Word" Property="Text" Value="Yes" />
          </Trigger>
          <Trigger Property="IsKeyboardFocused" Value="True">
            <Setter TargetName="Track" Property="BorderBrush" Value="#1F3657" />
            <Setter TargetName="Track" Property="BorderThickness" Value="1" />
          </Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>
""";

    /// <summary>
    /// Searches application resources, then system resources, through Application.Current rather
    /// than any element's tree. A missing key throws, and a resource of another type fails the
    /// cast.
    /// </summary>
    public static T Res<T>(string key) => (T)Application.Current.FindResource(key);

    public static Brush Brush(string key) => Res<Brush>(key);

    /// <summary>
    /// Looked up again on every read rather than cached, so a replaced resource affects controls
    /// built afterwards.
    /// </summary>
    public static Brush Muted => Brush("TextMuted");

    /// <summary>
    /// Text always wraps. Bold maps to SemiBold, and muted picks TextMuted instead of TextStrong.
    /// </summary>
    public static TextBlock Text(string text, bool muted = false, double size = 13, bool bold = false) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = muted ? Muted : Brush("TextStrong"),
    };

    public static Button Primary(string text, Action click, string? tip = null) => Make(text, click, tip, "PrimaryButton");

    public static Button Secondary(string text, Action click, string? tip = null) => Make(text, click, tip, "SecondaryButton");

    /// <summary>
    /// Shared by Primary and Secondary, which differ only in the style key. The fixed 30-pixel
    /// height keeps both kinds level when placed in one row.
    /// </summary>
    private static Button Make(string text, Action click, string? tip, string style)
    {
        var button = new Button
        {
            Content = text,
            Style = Res<Style>(style),
            Height = 30,
            Padding = new Thickness(14, 0, 14, 0),
            ToolTip = tip,
        };
        // The sender and event args are dropped so callers pass a plain Action. The handler keeps
        // click reachable for as long as the button lives.
        button.Click += (_, _) => click();
        return button;
    }

    public static Button GlyphButton(string glyph, string tip, bool primary = false, double size = 10)
    {
        // Named Bg so the hover trigger below can target this border by name inside the template.
        var background = new FrameworkElementFactory(typeof(Border), "Bg");
        background.SetValue(Border.BackgroundProperty, primary ? Brush("Brand") : Brushes.White);
        background.SetValue(Border.BorderBrushProperty, primary ? Brush("Brand") : Brush("Line"));
        background.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        background.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        background.AppendChild(presenter);
        // Replacing the template removes the default button chrome, so background, border and
        // hover come only from this tree.
        var template = new ControlTemplate(typeof(Button)) { VisualTree = background };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // On hover, primary buttons switch their background to TextStrong and other buttons switch
        // to BrandSoft.
        hover.Setters.Add(new Setter(Border.BackgroundProperty, primary ? Brush("TextStrong") : Brush("BrandSoft"), "Bg"));
        template.Triggers.Add(hover);
        // Returned without a Click handler, so the caller attaches its own.
        var button = new Button
        {
            Template = template,
            Width = 30,
            Height = 30,
            Cursor = Cursors.Hand,
            ToolTip = tip,
            Content = Glyph(glyph, size, primary ? Brushes.White : Brush("TextStrong")),
        };
        // The content is only a glyph, so the tip doubles as the accessible name.
        AutomationProperties.SetName(button, tip);
        return button;
    }

    public static Button Link(string text, Action click, string? tip = null)
    {
        var button = new Button
        {
            Content = text,
            Style = Res<Style>("TextLink"),
            ToolTip = tip,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        button.Click += (_, _) => click();
        return button;
    }

    public static Button Icon(string glyph, string tip, Action click)
    {
        var button = new Button
        {
            Content = glyph,
            Style = Res<Style>("IconButton"),
            ToolTip = tip,
            Width = 28,
            Height = 26,
            FontSize = 13,
        };
        // The content is a bare glyph string, so the tip is the only readable name the button
        // exposes.
        AutomationProperties.SetName(button, tip);
        button.Click += (_, _) => click();
        return button;
    }

    public static MenuItem MenuItem(string header, Action click, string? tip = null)
    {
        var item = new MenuItem { Header = header, ToolTip = tip };
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>
    /// Uses the IconFont resource and falls back to the Brand brush when brush is null.
    /// </summary>
    public static TextBlock Glyph(string glyph, double size = 14, Brush? brush = null) => new()
    {
        FontFamily = Res<FontFamily>("IconFont"),
        Text = glyph,
        FontSize = size,
        Foreground = brush ?? Brush("Brand"),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>A white bordered card with an optional title, help glyph and show/hide chevron.</summary>
    public static Border Card(string title, UIElement content, string? help = null, bool collapsible = false, bool collapsed = false)
    {
        var panel = new DockPanel();
        // The gap under the header is 10 with a title and 0 without one.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, title.Length > 0 ? 10 : 0) };
        DockPanel.SetDock(header, Dock.Top);
        // Putting the content in its own ContentControl gives the chevron a single element whose
        // Visibility it toggles. The collapsed argument sets the starting state.
        var body = new ContentControl
        {
            Content = content,
            Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible,
        };
        if (collapsible)
        {
            var chevron = new Button
            {
                Content = collapsed ? "\uE76C" : "\uE70D",
                Style = Res<Style>("IconButton"),
                Width = 22,
                Height = 22,
                FontSize = 10,
                ToolTip = "Show or hide",
            };
            AutomationProperties.SetName(chevron, "Show or hide " + title);
            chevron.Click += (_, _) =>
            {
                // Flips visibility first, then derives the glyph from the new state, so the icon
                // and the body cannot get out of step.
                body.Visibility = body.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                chevron.Content = body.Visibility == Visibility.Visible ? "\uE70D" : "\uE76C";
            };
            DockPanel.SetDock(chevron, Dock.Left);
            header.Children.Add(chevron);
        }
        if (title.Length > 0)
        {
            header.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 14.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brush("TextStrong"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            // Help text appears only as a tooltip on the glyph, and help is ignored when the title
            // is empty.
            if (help != null)
            {
                var helpGlyph = Glyph("\uE946", 12, Muted);
                helpGlyph.Margin = new Thickness(8, 1, 0, 0);
                helpGlyph.ToolTip = help;
                header.Children.Add(helpGlyph);
            }
            // The header is added only when there is a title, so an untitled card has no header
            // row at all, including any chevron.
            panel.Children.Add(header);
        }
        panel.Children.Add(body);
        // Every card gets the same white bordered frame. The 12-pixel bottom margin spaces out
        // stacked cards.
        return new Border
        {
            Background = Brushes.White,
            BorderBrush = Brush("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(16, 12, 16, 14),
            Margin = new Thickness(0, 0, 0, 12),
            Child = panel,
        };
    }

    /// <summary>Label/control pairs laid out top to bottom, then across the given number of columns.</summary>
    public static Grid Pairs(IEnumerable<(string Label, UIElement Element)> pairs, int columns = 1, double labelWidth = 170)
    {
        var grid = new Grid();
        // Each logical column takes two grid columns: a fixed-width label column and a star column
        // that shares the remaining width.
        for (var column = 0; column < columns; column++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        var list = pairs.ToList();
        // Ceiling division fills the grid column by column. For example, 5 pairs across 2 columns
        // gives 3 rows, so pairs 0 to 2 run down the first column and 3 to 4 down the second. A
        // columns value of zero throws here on division.
        var rows = (list.Count + columns - 1) / columns;
        for (var row = 0; row < rows; row++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var index = 0; index < list.Count; index++)
        {
            var (label, element) = list[index];
            // Pair 4 with 3 rows gives 4/3*2 = 2 and 4%3 = 1, so it goes to grid column 2 (the
            // second label column), row 1.
            var column = index / rows * 2;
            var row = index % rows;
            var caption = new TextBlock
            {
                Text = label,
                Foreground = Muted,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 5, 14, 5),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Top,
            };
            Grid.SetRow(caption, row);
            Grid.SetColumn(caption, column);
            grid.Children.Add(caption);
            // Only FrameworkElements get the margin, and it overwrites any margin the caller set.
            // Other UIElements are placed without one.
            if (element is FrameworkElement framework)
                framework.Margin = new Thickness(0, 4, 18, 4);
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column + 1);
            grid.Children.Add(element);
        }
        return grid;
    }

    public static ToggleButton Switch(bool on, string name)
    {
        // Parsed on first use and cached in _switch, so the parse cost is paid once.
        _switch ??= (Style)XamlReader.Parse(SwitchXaml);
        var toggle = new ToggleButton
        {
            IsChecked = on,
            Style = _switch,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The track and the Yes/No word say nothing about what is being switched, so name is the
        // control's accessible label.
        AutomationProperties.SetName(toggle, name);
        return toggle;
    }

    public static Button Plain(UIElement content, Action click, string? tip = null)
    {
        // A template holding only a ContentPresenter shows the content with no button chrome or
        // hover look. The button still raises Click and can take keyboard focus.
        var template = new ControlTemplate(typeof(Button))
        {
            VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)),
        };
        var button = new Button
        {
            Template = template,
            Content = content,
            Cursor = Cursors.Hand,
            ToolTip = tip,
            Focusable = true,
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>A strip of tab headers over a host that builds each tab's content when it is picked.</summary>
    public static FrameworkElement Tabs(IReadOnlyList<(string Title, Func<UIElement> Build)> tabs, int selected = 0)
    {
        var root = new DockPanel();
        var strip = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 10),
        };
        DockPanel.SetDock(strip, Dock.Top);
        var rule = new Border
        {
            Height = 1,
            Background = Brush("LineLight"),
            Margin = new Thickness(0, -10, 0, 10),
        };
        DockPanel.SetDock(rule, Dock.Top);
        var host = new ContentControl();
        // Holds each header's underline and label in tab order, so Select can restyle them by
        // index.
        var heads = new List<(Border Bar, TextBlock Label)>();

        // Restyles every header and then calls the chosen tab's Build again. Content is rebuilt on
        // every pick, including a re-pick of the current tab, so state held in the old content is
        // discarded.
        void Select(int index)
        {
            for (var i = 0; i < heads.Count; i++)
            {
                heads[i].Bar.Background = i == index ? Brush("Brand") : Brushes.Transparent;
                heads[i].Label.Foreground = i == index ? Brush("TextStrong") : Muted;
                heads[i].Label.FontWeight = i == index ? FontWeights.SemiBold : FontWeights.Normal;
            }
            host.Content = tabs[index].Build();
        }

        for (var i = 0; i < tabs.Count; i++)
        {
            // Copied into a fresh local so each click lambda captures its own index rather than
            // the shared loop variable, which would end at tabs.Count.
            var index = i;
            var label = new TextBlock
            {
                Text = tabs[i].Title,
                Margin = new Thickness(2, 4, 2, 6),
                FontSize = 13,
            };
            // The underline has no background until Select paints it with Brand.
            var bar = new Border { Height = 3, CornerRadius = new CornerRadius(1.5) };
            var head = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
            head.Children.Add(label);
            head.Children.Add(bar);
            var button = Plain(head, () => Select(index));
            AutomationProperties.SetName(button, tabs[i].Title);
            strip.Children.Add(button);
            heads.Add((bar, label));
        }
        root.Children.Add(strip);
        root.Children.Add(rule);
        root.Children.Add(host);
        // With no tabs, nothing is selected and the host stays empty. Otherwise an out-of-range
        // selected is clamped, so 5 with three tabs picks index 2.
        if (tabs.Count > 0)
            Select(Math.Clamp(selected, 0, tabs.Count - 1));
        return root;
    }
}
