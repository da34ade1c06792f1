/*
 * Shows a modal report of one received volume's QC problems and returns which follow-up the user
 * picked. Show builds the window from the owner's resources. It adds a headline and a summary
 * line, then one bordered card per problem with up to five sample items and a link to its
 * documents, and finally a bottom button bar. It then blocks on ShowDialog and returns the tuple
 * that the click handlers captured. Closing or pressing Escape leaves the default (Close, null).
 * Letter returns no problem, while Documents returns the problem whose link was clicked.
 */
using Studio.App.Pages;
using Studio.Qc.Received;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using WinMedia = System.Windows.Media;

namespace Studio.App;

/// <summary>
/// A received volume's QC report, listing each kind of problem found, with
/// a way to draft a deficiency letter or to show the affected documents.
/// </summary>
internal static class ReceivedProblemsWindow
{
    public enum Pick { Close, Letter, Documents }

    public static (Pick Pick, ReceivedProblem? Check) Show(Window owner, ReceivedProduction p)
    {
        var gray = (WinMedia.Brush)owner.FindResource("TextMuted");
        // Each key must exist in the owner's resources, because FindResource throws when a key is
        // missing.
        WinMedia.Brush B(string key) => (WinMedia.Brush)owner.FindResource(key);

        var window = new Window
        {
            Title = "Problems found: " + p.Tag,
            Owner = owner,
            Width = 700,
            MaxHeight = 780,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.CanResizeWithGrip,
            FontFamily = App.UiFont,
            FontSize = 13,
            Background = B("Canvas")
        };

        // This stays as the answer unless a letter or documents click replaces it, which covers
        // Close, Escape and the title-bar close button.
        var result = (Pick.Close, (ReceivedProblem?)null);

        var panel = new StackPanel { Margin = new Thickness(20, 16, 20, 12) };

        // Having at least one problem decides the headline colour, whether the letter button
        // appears, and which button responds to Enter.
        bool standing = p.Problems.Count > 0;
        // The headline is pluralised from the count, so 1 reads "1 kind of problem" and 3 reads "3
        // kinds of problem".
        panel.Children.Add(new TextBlock
        {
            Text = standing
                ? $"{p.Problems.Count} kind{(p.Problems.Count == 1 ? "" : "s")} of problem found in {p.Tag}."
                : "No problems found in " + p.Tag + ".",
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = standing ? B("Danger") : B("TextStrong"),
            TextWrapping = TextWrapping.Wrap
        });

        // How the volume stands and when it was checked.
        var standing_line = new List<string>();
        // Each part is added only when it has a value. The counts use N0 grouping in the current
        // culture, so 1234 documents and 5678 pages read "1,234 documents, 5,678 pages" in an
        // English culture.
        if (p.Documents > 0) standing_line.Add($"{p.Documents:N0} documents, {p.Pages:N0} pages");
        if (p.BatesText.Length > 0) standing_line.Add(p.BatesText);
        // The check date always uses US English month names, whatever the machine's culture is.
        if (p.CheckedAt is { } at)
            standing_line.Add("Checked " + at.ToString("MMMM d, yyyy", CultureInfo.GetCultureInfo("en-US")));
        panel.Children.Add(new TextBlock
        {
            Text = string.Join(". ", standing_line) + ".",
            Foreground = gray,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });

        foreach (var pr in p.Problems)
        {
            var box = new StackPanel();
            box.Children.Add(new TextBlock
            {
                Text = pr.Issue + " (" + ReceivedWording.Count(pr.Count) + ")",
                Foreground = B("TextStrong"),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            // At most five sample items are listed per problem.
            foreach (var j in pr.Items.Take(5))
                box.Children.Add(new TextBlock
                {
                    Text = j, Foreground = gray,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 0)
                });
            // The remainder is counted from pr.Count rather than from the items list, so a Count
            // of 12 shows "and 7 more".
            if (pr.Count > 5)
                box.Children.Add(new TextBlock
                { Text = $"and {pr.Count - 5:N0} more", Foreground = gray, Margin = new Thickness(0, 3, 0, 0) });
            if (pr.DocIds.Count > 0)
            {
                // The click records this problem and then sets DialogResult, which closes the
                // window. Each card's handler captures its own pr.
                var show = Ui.Link(pr.DocIds.Count == 1
                    ? "Show the document" : $"Show the {pr.DocIds.Count:N0} documents",
                    () => { result = (Pick.Documents, pr); window.DialogResult = true; },
                    "Close this and show them in Documents.");
                show.Margin = new Thickness(0, 5, 0, 0);
                box.Children.Add(show);
            }

            panel.Children.Add(new Border
            {
                Background = WinMedia.Brushes.White,
                BorderBrush = B("Danger"),
                BorderThickness = new Thickness(3, 1, 1, 1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 10, 0, 0),
                Child = box
            });
        }

        var buttons = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right };
        // The letter button is always built but is added only when there are problems. With
        // problems it is the primary button and responds to Enter.
        var letter = new Button { Content = "Draft deficiency letter",
            Style = (Style)owner.FindResource(standing ? "PrimaryButton" : "SecondaryButton"),
            Margin = new Thickness(0, 0, 8, 0), IsDefault = standing };
        letter.Click += (_, _) => { result = (Pick.Letter, null); window.DialogResult = true; };
        if (standing) buttons.Children.Add(letter);
        // With no problems, Close becomes the primary and default button. IsCancel lets Escape
        // close with the default result.
        var acknowledge = new Button { Content = "Close",
            Style = (Style)owner.FindResource(standing ? "SecondaryButton" : "PrimaryButton"),
            IsCancel = true, IsDefault = !standing };
        buttons.Children.Add(acknowledge);

        var bar = new Border
        {
            Background = WinMedia.Brushes.White,
            BorderBrush = B("Line"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 12, 16, 12),
            Child = buttons
        };
        // The bar is docked and added before the scroll viewer, so it stays pinned at the bottom
        // while the scroll viewer fills the rest up to the window's MaxHeight.
        DockPanel.SetDock(bar, Dock.Bottom);

        var page = new DockPanel();
        page.Children.Add(bar);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
        AutomationProperties.SetName(scroll, "Problems found");
        page.Children.Add(scroll);
        window.Content = page;

        // This blocks until the window closes; the handlers have already set result by then.
        window.ShowDialog();
        return result;
    }
}
