using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Studio.App;

internal sealed class AboutPage : FilePage
{
    // The app's open-source parts and their licenses.
    private static readonly (string Package, string License)[] Components =
    [
        ("Fluent.Ribbon", "MIT License"),
        ("AvalonEdit", "MIT License"),
        ("ExcelDataReader", "MIT License"),
        ("PDFsharp", "MIT License"),
        ("PdfPig", "Apache License 2.0"),
        ("Microsoft.Data.Sqlite and SQLite", "MIT License; SQLite is public domain"),
        ("Roslyn (Microsoft.CodeAnalysis)", "MIT License"),
        ("Whisper.net and whisper.cpp (transcription)", "MIT License"),
        ("NAudio", "MIT License"),
        ("Whisper models (downloaded when asked)", "MIT License"),
        ("FFmpeg (videos with subtitles, downloaded when asked)", "LGPL 2.1 or later"),
        ("qpdf (fast web view PDFs, downloaded when asked)", "Apache License 2.0"),
        ("XstReader (Teams chats in PST files)", "Microsoft Public License (Ms-PL)"),
        ("WiX Toolset v5 (the installer)", "Microsoft Reciprocal License (MS-RL)"),
        ("Microsoft Edge WebView2", "Microsoft license, free to redistribute"),
        (".NET", "MIT License"),
    ];

    public AboutPage() : base("About")
    {
        var identity = Card("Valvarex");
        var wordmark = new Image
        {
            Source = (ImageSource)Application.Current.FindResource("AppWordmark"),
            Height = 44,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 0, 6),
            ToolTip = "Valvarex",
        };
        RenderOptions.SetBitmapScalingMode(wordmark, BitmapScalingMode.HighQuality);
        // Swaps the card's first child for the wordmark. Card must have added at least one child,
        // or RemoveAt(0) throws.
        identity.Children.RemoveAt(0);
        identity.Children.Insert(0, wordmark);
        // The informational version can carry a "+suffix". For example, "2.3.1+9f0c" is cut at
        // index 5 to "2.3.1". A plus at index 0 is left in place, and a missing attribute gives
        // just "Version ".
        var version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
        var plus = version.IndexOf('+');
        if (plus > 0) version = version[..plus];
        identity.Children.Add(new TextBlock { Text = "Version " + version, Foreground = Strong, Margin = new Thickness(0, 4, 0, 0) });
        identity.Children.Add(new TextBlock
        {
            Text = $"© {DateTime.Now.Year}. All rights reserved.",
            Foreground = Muted,
            Margin = new Thickness(0, 4, 0, 0),
        });
        // UseShellExecute must be true so the shell opens the URL in the default browser instead
        // of trying to run it as a program.
        identity.Children.Add(Link("valvarex.com", () =>
            Process.Start(new ProcessStartInfo("https://valvarex.com") { UseShellExecute = true })));

        var comp = Card("Built with", "These open-source parts are included under their own licenses.");
        foreach (var (pkg, lic) in Components)
        {
            // The license is docked right at a fixed 300 width, so all licenses line up in one
            // column. It is added before the name so the name, as the last child, fills the rest
            // of the row and wraps.
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var licText = new TextBlock { Text = lic, Foreground = Muted, Width = 300 };
            DockPanel.SetDock(licText, Dock.Right);
            row.Children.Add(licText);
            row.Children.Add(new TextBlock { Text = pkg, Foreground = Strong, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 16, 0) });
            comp.Children.Add(row);
        }
    }
}
