/*
 * Edits a report's letterhead and footer settings: firm name, logo, address, phone, website,
 * footer text and accent color, with a scaled sample page drawn beside the form. Keystrokes,
 * swatch clicks, picking a logo and removing it all end in Refresh. Refresh reads the fields back
 * through the Value getter, redraws the thumbnail, the color-box border, the swatch outlines and
 * the preview, then raises Changed. Setting Value fills the fields while _loading is set, so the
 * per-keystroke handlers stay quiet, then refreshes once without raising Changed. The logo bytes
 * live only in _logo, and every other setting lives in the text boxes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Studio.Core.Reporting;

namespace Studio.App;

/// <summary>
/// The letterhead and footer block for reports. It edits a <see cref="ReportBranding"/> value and raises
/// <see cref="Changed"/> whenever the user alters it.
/// </summary>
internal sealed class BrandingEditor : UserControl
{
    /// <summary>
    /// Raised by Refresh after user edits; assigning Value does not raise it, because the setter
    /// refreshes with raise set to false.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// 5 MB is 5,242,880 bytes; PickLogo compares the file's length against it before reading
    /// anything.
    /// </summary>
    private const int MaxLogoBytes = 5 * 1024 * 1024;

    private readonly TextBox _firm;
    private readonly TextBox _address;
    private readonly TextBox _phone;
    private readonly TextBox _website;
    private readonly TextBox _footer;
    private readonly TextBox _color;
    private readonly Image _logoThumb;
    private readonly TextBlock _logoNote;
    private readonly Button _removeLogo;
    private readonly WrapPanel _swatches;
    private readonly Border _preview;
    /// <summary>
    /// Raw bytes of the chosen logo, or null when there is none. PickLogo sets it, Remove clears it
    /// and the Value setter replaces it.
    /// </summary>
    private byte[]? _logo;
    /// <summary>
    /// True while the Value setter writes the boxes. Each assignment fires TextChanged, and without
    /// this flag every box would refresh and raise Changed while reading a mix of old and new
    /// values.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Each hex string becomes its swatch's Tag, and Refresh outlines the swatch whose Tag matches.
    /// Swatch unwraps ParseColor with "!", so every entry here must parse.
    /// </summary>
    private static readonly (string Name, string Hex)[] Swatches =
    {
        ("Charcoal", "#3A3F45"),
        ("Navy", "#1F3A5F"),
        ("Blue", "#2563A8"),
        ("Teal", "#1D6F72"),
        ("Green", "#2F6B3A"),
        ("Burgundy", "#7A1F2B"),
        ("Plum", "#5B3A6E"),
        ("Black", "#111111"),
    };

    public BrandingEditor()
    {
        _firm = Box();
        _address = Box(multiLine: true);
        _phone = Box();
        _website = Box();
        _footer = Box();
        _color = Box();

        _logoThumb = new Image { MaxHeight = 48, MaxWidth = 150, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        _logoNote = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), TextWrapping = TextWrapping.Wrap };

        _swatches = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };

        _preview = new Border();

        // Form on the left, the shape of the report on the right so the change is visible before anyone
        // has to print anything.
        var grid = new Grid();
        // The form takes the star column but never narrows below 280, the middle column is a fixed
        // 24 gap, and the preview column sizes itself to the sheet.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 280 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var form = new StackPanel();
        form.Children.Add(Field("Firm name", _firm));

        form.Children.Add(Label("Logo (PNG or JPG)"));
        var logoRow = new StackPanel { Orientation = Orientation.Horizontal };
        var well = new Border
        {
            Width = 160, Height = 56, BorderThickness = new Thickness(1), Padding = new Thickness(4),
            Background = Brushes.White,
            BorderBrush = (Brush)Application.Current.FindResource("Line"),
            Child = _logoThumb,
        };
        logoRow.Children.Add(well);
        logoRow.Children.Add(_logoNote);
        form.Children.Add(logoRow);

        var logoButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        logoButtons.Children.Add(SmallButton("Choose a logo…", PickLogo));
        // Remove clears the bytes and refreshes, which disables this button and raises Changed.
        _removeLogo = SmallButton("Remove", () => { _logo = null; Refresh(); });
        logoButtons.Children.Add(_removeLogo);
        form.Children.Add(logoButtons);

        form.Children.Add(Field("Address (optional)", _address));

        var twoUp = new Grid();
        twoUp.ColumnDefinitions.Add(new ColumnDefinition());
        twoUp.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        twoUp.ColumnDefinitions.Add(new ColumnDefinition());
        var phone = Field("Phone (optional)", _phone);
        var website = Field("Website (optional)", _website);
        // The website moves to column 2 and the phone stays in the default column 0, leaving
        // column 1 as a 10-wide gap.
        Grid.SetColumn(website, 2);
        twoUp.Children.Add(phone);
        twoUp.Children.Add(website);
        form.Children.Add(twoUp);

        form.Children.Add(Label("Accent color for titles and lines"));
        foreach (var (name, hex) in Swatches)
            _swatches.Children.Add(Swatch(name, hex));
        form.Children.Add(_swatches);

        var colorRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        colorRow.Children.Add(new TextBlock { Text = "Or a color code", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), Foreground = (Brush)Application.Current.FindResource("TextMuted") });
        _color.Width = 100;
        colorRow.Children.Add(_color);
        form.Children.Add(colorRow);

        form.Children.Add(Field("Footer text (optional, for example a confidentiality line)", _footer));

        // All six boxes share one handler, so any edit, including a swatch click that rewrites
        // _color, ends in a full Refresh unless the setter is loading.
        foreach (var box in new[] { _firm, _address, _phone, _website, _footer, _color })
            box.TextChanged += (_, _) => { if (!_loading) Refresh(); };

        var previewHolder = new StackPanel();
        previewHolder.Children.Add(Label("Preview"));
        previewHolder.Children.Add(_preview);
        Grid.SetColumn(previewHolder, 2);

        grid.Children.Add(form);
        grid.Children.Add(previewHolder);
        Content = grid;

        // Goes through the setter so the boxes start empty and the first preview is drawn without
        // raising Changed during construction.
        Value = ReportBranding.None;
    }

    /// <summary>The branding as it is shown right now, reading back into a branding value.</summary>
    public ReportBranding Value
    {
        get
        {
            var b = new ReportBranding
            {
                FirmName = _firm.Text.Trim(),
                Logo = _logo,
                Address = _address.Text.Trim(),
                Phone = _phone.Text.Trim(),
                Website = _website.Text.Trim(),
                Footer = _footer.Text.Trim(),
            };
            var hex = _color.Text.Trim();
            // ParseColor checks the untrimmed text and the trimmed text is what gets stored. Text
            // it rejects, including an empty box, becomes "#3A3F45", the Charcoal swatch, so a
            // typo such as "#12" still yields a usable accent.
            b.AccentColor = ReportBranding.ParseColor(_color.Text) != null ? hex : "#3A3F45";
            return b;
        }
        set
        {
            _loading = true;
            _firm.Text = value.FirmName;
            _address.Text = value.Address;
            _phone.Text = value.Phone;
            _website.Text = value.Website;
            _footer.Text = value.Footer;
            _color.Text = value.AccentHex;
            // Keeps the bytes only when the value reports HasLogo; otherwise _logo is cleared, so
            // Refresh shows "No logo yet." and disables Remove.
            _logo = value.HasLogo ? value.Logo : null;
            _loading = false;
            Refresh(raise: false);
        }
    }

    private void Refresh(bool raise = true)
    {
        // Reading through the getter means the thumbnail, swatches and preview all reflect the
        // trimmed values and the fallback accent color, not the raw box text.
        var b = Value;

        _logoThumb.Source = ReportPrint.Logo(b);
        _logoNote.Text = b.HasLogo ? "" : "No logo yet.";
        _logoNote.Foreground = (Brush)Application.Current.FindResource("TextMuted");
        _removeLogo.IsEnabled = b.HasLogo;

        // Mark the box red rather than silently falling back, so a typo is obvious.
        var hex = _color.Text.Trim();
        // Red only when the box holds text that does not parse; an empty box keeps the normal
        // border and quietly falls back to Charcoal in the getter.
        _color.BorderBrush = ReportBranding.ParseColor(_color.Text) == null && hex.Length > 0
            ? (Brush)Application.Current.FindResource("Danger")
            : (Brush)Application.Current.FindResource("Line");

        // The comparison ignores case, so "#1f3a5f" still outlines Navy. Every swatch whose Tag
        // does not match is reset to transparent, so an earlier selection never stays outlined.
        foreach (Border swatch in _swatches.Children)
            swatch.BorderBrush = string.Equals((string)swatch.Tag!, b.AccentHex, StringComparison.OrdinalIgnoreCase)
                ? Brushes.Black
                : Brushes.Transparent;

        // The whole sample is rebuilt on each refresh rather than updated in place.
        _preview.Child = SamplePage(b);

        if (raise) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A piece of an example report: letterhead across the top, footer across the bottom, content
    /// between, drawn on a small sheet.
    /// </summary>
    internal static UIElement SamplePage(ReportBranding b)
    {
        // Scale factor passed to the header and footer builders. The content font sizes below
        // follow it: 6.82 is 11 × 0.62 and 4.96 is 8 × 0.62.
        const double pts = 0.62;

        // RunBy and RunOn come from the current user and clock, so the sample letterhead changes
        // from one refresh to the next.
        var ctx = new ReportContext
        {
            Title = "QC report",
            Workspace = "Sample workspace",
            Client = "Sample client",
            Matter = "2026-0142",
            RunBy = Environment.UserName,
            RunOn = DateTime.Now,
        };

        // Header and footer are docked and added before the content, so LastChildFill hands the
        // content whatever height is left between them.
        var page = new DockPanel { LastChildFill = true };
        var header = ReportPrint.Header(b, ctx, pts);
        DockPanel.SetDock(header, Dock.Top);
        var footer = ReportPrint.Footer(b, ctx, "Page 1 of 3", pts);
        DockPanel.SetDock(footer, Dock.Bottom);
        page.Children.Add(header);
        page.Children.Add(footer);

        var content = new StackPanel();
        var accent = ReportPrint.AccentBrush(b);
        content.Children.Add(new TextBlock
        {
            Text = "Summary",
            FontSize = 6.82,
            FontWeight = FontWeights.SemiBold,
            Foreground = accent,
            Margin = new Thickness(0, 0, 0, 3),
        });

        // A few rows in the shape of the real summary table, so the page reads as a report rather than
        // a blank box with a header on it.
        string[][] rows =
        {
            new[] { "Check", "Documents", "Result" },
            new[] { "DocIDs in order", "12,480", "Passed" },
            new[] { "Text files found", "12,480", "Passed" },
            new[] { "Images found", "12,431", "49 missing" },
            new[] { "Dates read", "12,480", "Passed" },
        };
        // Row 0 is the header row, drawn semibold on a light grey fill; the later rows are
        // transparent with normal weight.
        for (var i = 0; i < rows.Length; i++)
        {
            var row = new Grid { Background = i == 0 ? new SolidColorBrush(Color.FromRgb(243, 245, 248)) : Brushes.Transparent };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition());
            for (var c = 0; c < 3; c++)
            {
                var cell = new TextBlock
                {
                    Text = rows[i][c],
                    FontSize = 4.96,
                    FontWeight = i == 0 ? FontWeights.SemiBold : FontWeights.Normal,
                    Margin = new Thickness(2, 1.5, 2, 1.5),
                    Foreground = Brushes.Black,
                };
                Grid.SetColumn(cell, c);
                row.Children.Add(cell);
            }
            // Each row gets only a 0.6 bottom rule, so the rows read as table lines without full
            // cell borders.
            content.Children.Add(new Border { Child = row, BorderBrush = new SolidColorBrush(Color.FromRgb(217, 221, 227)), BorderThickness = new Thickness(0, 0, 0, 0.6) });
        }
        page.Children.Add(content);

        // A letter-shaped sheet, on white with a shadow so it reads as a page.
        var sheet = new Border
        {
            Width = 252.96,
            Height = 327.36,
            Padding = new Thickness(18),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(208, 213, 220)),
            BorderThickness = new Thickness(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Opacity = 0.18 },
            Child = page,
        };
        // Snapping keeps the thin border and the 0.6 rules crisp at this small scale.
        sheet.SnapsToDevicePixels = true;

        // Fixes Arial as the inherited font for every text in the sheet, so the editor window's
        // font does not leak into the preview.
        return sheet.WithFont();
    }

    private void PickLogo()
    {
        var dialog = new OpenFileDialog { Title = "Choose your firm's logo", Filter = "Pictures (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg" };
        var owner = Window.GetWindow(this);
        // ShowDialog returns a nullable bool; Cancel or closing the dialog gives false, so only an
        // explicit open goes on.
        if (dialog.ShowDialog(owner) != true) return;

        byte[] bytes;
        try
        {
            // The size is checked before reading, so an oversized file is never loaded. For
            // example, a 6 MB file is 6,291,456 bytes, which is over the limit, so it is rejected.
            // Both the length check and the read can throw; those errors are caught below.
            if (new FileInfo(dialog.FileName).Length > MaxLogoBytes)
            {
                IdDialog.Show(owner, IdDialogKind.Problem, "That logo is too big", "Pick a picture under 5 MB. A logo a few hundred pixels wide is plenty for reports.", "OK");
                return;
            }
            bytes = File.ReadAllBytes(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            IdDialog.Show(owner, IdDialogKind.Problem, "The logo couldn't be read", "Check the file isn't open somewhere else.", "OK", details: ex.Message);
            return;
        }

        // Only PNG and JPG are accepted, and the picture has to draw. Reject early instead of keeping a
        // file that then fails to draw in the report.
        if (ReportBranding.FormatOf(bytes) == null || ReportPrint.Logo(new ReportBranding { Logo = bytes }) == null)
        {
            // The format check runs first and short-circuits, so bytes that are not PNG or JPG are
            // never handed to the decoder.
            IdDialog.Show(owner, IdDialogKind.Problem, "That isn't a PNG or JPG picture", "Save the logo as a PNG or JPG and pick it again.", "OK");
            return;
        }

        // Only reached once every check passes, so a rejected pick leaves the earlier logo
        // untouched.
        _logo = bytes;
        Refresh();
    }

    private Border Swatch(string name, string hex)
    {
        // Palette entries are known to parse, so the components are cast straight to bytes for the
        // inner fill.
        var (r, g, bl) = ReportBranding.ParseColor(hex)!.Value;
        var swatch = new Border
        {
            Width = 26, Height = 26,
            Margin = new Thickness(0, 0, 6, 6),
            BorderThickness = new Thickness(2),
            Tag = hex,
            ToolTip = name,
            Cursor = System.Windows.Input.Cursors.Hand,
            CornerRadius = new CornerRadius(3),
            Child = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)bl)),
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(1),
            },
        };
        // Only the text changes here; the TextChanged handler then refreshes, outlines this swatch
        // and raises Changed.
        swatch.MouseLeftButtonUp += (_, _) => _color.Text = hex;
        return swatch;
    }

    /// <summary>
    /// The multi-line variant, used for the address, is taller, wraps, accepts Enter and scrolls
    /// when needed. The single-line boxes stay 28 high and centered.
    /// </summary>
    private static TextBox Box(bool multiLine = false) => new TextBox
    {
        Height = multiLine ? 50 : 28,
        AcceptsReturn = multiLine,
        TextWrapping = multiLine ? TextWrapping.Wrap : TextWrapping.NoWrap,
        VerticalContentAlignment = multiLine ? VerticalAlignment.Top : VerticalAlignment.Center,
        VerticalScrollBarVisibility = multiLine ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
    };

    private static TextBlock Label(string text) => new TextBlock { Text = text, Margin = new Thickness(0, 10, 0, 4) };

    private static StackPanel Field(string label, Control box)
    {
        var panel = new StackPanel();
        panel.Children.Add(Label(label));
        panel.Children.Add(box);
        return panel;
    }

    /// <summary>
    /// Wraps the action in a Click handler and applies the app's secondary button style.
    /// </summary>
    private static Button SmallButton(string text, Action click)
    {
        var button = new Button
        {
            Content = text,
            Style = (Style)Application.Current.FindResource("SecondaryButton"),
            Margin = new Thickness(0, 0, 8, 0),
        };
        button.Click += (_, _) => click();
        return button;
    }
}
