/*
 * Builds pages for the File tab's right-hand pane. FilePage lays out a scrolling column with a
 * large title. It gives subclasses helpers for cards, links, buttons and opening paths in
 * Explorer, all styled from application resources. InfoPage creates two cards once and refills
 * them on each Show call, one with a label-and-value grid describing the project and one with
 * links to the load files that Importer.SourcesOf records. Show clears everything below each
 * card's heading first, so it can be called again with another project or null.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using Studio.App;
using Studio.Formats;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>
/// A page in the File tab's right-hand pane: a title and whatever it holds beneath it, on its
/// own instead of inside a row of the box list.
/// </summary>
internal abstract class FilePage : UserControl
{
    /// <summary>
    /// Each card that Card creates is appended here in call order, below the title.
    /// </summary>
    protected readonly StackPanel Body;

    protected FilePage(string title)
    {
        Body = new StackPanel { Margin = new Thickness(40, 28, 40, 28), MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Left };

        Background = (Brush)Application.Current.FindResource("Canvas");
        Foreground = (Brush)Application.Current.FindResource("TextStrong");
        FontFamily = App.UiFont;
        FontSize = 13;

        Body.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 26,
            FontWeight = FontWeights.Light,
            Foreground = Strong,
            Margin = new Thickness(0, 0, 0, 18)
        });

        // Only Body scrolls, and only vertically, so a long list of cards or links stays reachable
        // in a small pane.
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Body };
    }

    /// <summary>
    /// Each access looks the brush up again instead of caching it.
    /// </summary>
    protected static Brush Strong => (Brush)Application.Current.FindResource("TextStrong");
    protected static Brush Muted => (Brush)Application.Current.FindResource("TextMuted");
    protected static Brush BrandBrush => (Brush)Application.Current.FindResource("Brand");

    /// <summary>
    /// A titled card as in the Settings page, anchored by the panel it returns for its
    /// caller to fill.
    /// </summary>
    protected StackPanel Card(string heading, string? note = null)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = heading,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = Strong
        });
        if (note != null)
            panel.Children.Add(new TextBlock
            {
                Text = note,
                Foreground = Muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });
        // The Border becomes the panel's parent, and InfoPage.Show relies on this when it hides a
        // whole card by casting Parent to Border.
        Body.Children.Add(new Border
        {
            Style = (Style)Application.Current.FindResource("Card"),
            Margin = new Thickness(0, 0, 0, 14),
            Child = panel
        });
        // The heading is child 0, and the note is child 1 when one is given. Code that clears a
        // card must keep those leading children.
        return panel;
    }

    /// <summary>A link in the page's tone.</summary>
    protected static TextBlock Link(string text, Action click)
    {
        var link = new Hyperlink(new Run(text)) { Foreground = BrandBrush };
        link.Click += (_, _) => click();
        // A Hyperlink is inline content, so it is wrapped in a TextBlock to sit in a panel.
        return new TextBlock(link) { Margin = new Thickness(0, 6, 0, 0) };
    }

    protected static Button Action(string text, Action click, bool primary = false)
    {
        var button = new Button
        {
            Content = text,
            Style = (Style)Application.Current.FindResource(primary ? "PrimaryButton" : "SecondaryButton"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 12, 8, 0)
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Selects the file in Explorer, or opens the folder itself.</summary>
    protected static void OpenInExplorer(string path)
    {
        try
        {
            // A file is selected in its folder, a directory is opened, and any other path does
            // nothing. Failures to start Explorer are swallowed.
            if (File.Exists(path))
                Process.Start("explorer.exe", $"/select,\"{path}\"");
            else if (Directory.Exists(path))
                Process.Start("explorer.exe", $"\"{path}\"");
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
        }
    }
}

/// <summary>
/// Where the open workspace lives, and what has been imported into it.
/// </summary>
internal sealed class InfoPage : FilePage
{
    private readonly StackPanel _details;
    private readonly StackPanel _sources;

    private Project? _project;

    public InfoPage() : base("Info")
    {
        // Neither card has a note, so each holds only its heading as child 0 until Show adds to
        // it.
        _details = Card("This workspace");
        _sources = Card("Load files brought in");
    }

    public void Show(Project? project)
    {
        _project = project;
        while (_details.Children.Count > 1) _details.Children.RemoveAt(1);
        while (_sources.Children.Count > 1) _sources.Children.RemoveAt(1);

        // With no project, only a message remains and the sources card is hidden. A later call
        // with a project makes the card visible again when that project has sources.
        if (project == null)
        {
            _details.Children.Add(Line("No workspace is open."));
            ((Border)_sources.Parent).Visibility = Visibility.Collapsed;
            return;
        }

        var grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        // Appends one auto-height grid row. Its index is the row count before the add, so labels
        // and values line up in call order.
        void Row(string label, string value)
        {
            var row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var header = new TextBlock { Text = label, Foreground = Muted, Margin = new Thickness(0, 3, 12, 3) };
            var cell = new TextBlock { Text = value, Foreground = Strong, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3) };
            Grid.SetRow(header, row);
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, 1);
            grid.Children.Add(header);
            grid.Children.Add(cell);
        }

        Row("Name", project.Name);
        // The Kind row appears only for kinds other than LoadFile and Workspace.
        if (ProjectKinds.Of(project) is not (ProjectKind.LoadFile or ProjectKind.Workspace))
            Row("Kind", ProjectKinds.Label(ProjectKinds.Of(project)));
        Row("Saved in", project.IsUntitled ? "Not saved to a file yet" : project.FilePath);
        Row("Documents", project.Documents.Count.ToString("N0"));
        Row("Pages", project.Documents.PageCount.ToString("N0"));
        Row("Fields", project.Fields.Count.ToString("N0"));
        Row("Natives", project.Documents.FileCount(FileKind.Native).ToString("N0"));
        Row("Text files", project.Documents.FileCount(FileKind.Text).ToString("N0"));
        // Size and dates come only from a saved file that still exists on disk.
        if (!project.IsUntitled && File.Exists(project.FilePath))
        {
            var file = new FileInfo(project.FilePath);
            Row("Size on disk", Size(file.Length));
            // A created value in the project metadata takes precedence; it is parsed round-trip
            // and shown in local time. When that value is missing or cannot be parsed, the file
            // system's creation time is used.
            Row("Created",
                (DateTime.TryParse(project.GetMeta("created"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var created)
                    ? created.ToLocalTime() : file.CreationTime).ToString("MMMM d, yyyy"));
            Row("Last changed", $"{file.LastWriteTime:MMMM d, yyyy} {file.LastWriteTime:t}");
        }

        _details.Children.Add(grid);

        if (!project.IsUntitled)
            _details.Children.Add(Link("Open the folder it's saved in", () => OpenInExplorer(project.FilePath)));

        var sources = Importer.SourcesOf(project);
        ((Border)_sources.Parent).Visibility = sources.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Takes the last twelve sources, newest first in list order. Each source gives up to two
        // links, because OfType<string> drops a null data or image path.
        foreach (var s in sources.Reverse().Take(12))
            foreach (var path in new[] { s.DataFile, s.ImageFile }.OfType<string>())
            {
                // A path that no longer exists stays listed with a note, but its link is disabled.
                var there = File.Exists(path);
                var link = Link(path + (there ? "" : "  (no longer there)"), () => OpenInExplorer(path));
                link.IsEnabled = there;
                _sources.Children.Add(link);
            }
    }

    private static TextBlock Line(string text) =>
        new() { Text = text, Foreground = Muted, Margin = new Thickness(0, 8, 0, 0) };

    /// <summary>
    /// Sizes below 1 MiB are shown in whole KB, then in MB with one decimal, then in GB with two.
    /// For example, 512,000 bytes gives 500 KB, 1,572,864 gives 1.5 MB, and 300 bytes rounds to 0
    /// KB.
    /// </summary>
    private static string Size(long bytes) => bytes switch
    {
        < 1024 * 1024 => $"{bytes / 1024.0:N0} KB",
        < 1024 * 1024 * 1024 => $"{bytes / 1024.0 / 1024.0:N1} MB",
        _ => $"{bytes / 1024.0 / 1024.0 / 1024.0:N2} GB"
    };
}
