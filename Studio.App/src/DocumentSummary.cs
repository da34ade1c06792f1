using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Studio.App;

/// <summary>
/// The picked document at a glance: its DocID, where it is in the list, its Bates range and page
/// count - and a visible Open review for anyone who would rather click it than press Enter.
/// </summary>
internal sealed class DocumentSummary : UserControl
{
    readonly TextBlock _doc;
    readonly TextBlock _position;
    readonly StackPanel _lines;
    readonly Button _open;
    readonly TextBlock _hint;

    /// <summary>
    /// Only what the panel shows; PageCount 0 reads as "No images".
    /// </summary>
    public sealed record Facts(string DocId, string BegBates, string EndBates, int PageCount);

    /// <summary>
    /// Raised by the Open review button. The shell handles it, and also fires OpenButton on Enter.
    /// </summary>
    public event EventHandler OpenReview;

    public DocumentSummary()
    {
        _doc = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        _position = new TextBlock { Margin = new Thickness(0, 2, 0, 0) };

        _lines = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };

        _doc.Foreground = Studio.App.Pages.Ui.Brush("TextStrong");
        _position.Foreground = Studio.App.Pages.Ui.Muted;

        _open = ToolUi.Button("Open review", (_, _) => OpenReview?.Invoke(this, EventArgs.Empty),
            true, 0);
        _open.HorizontalAlignment = HorizontalAlignment.Left;
        _open.Margin = new Thickness(0, 12, 0, 0);
        _open.ToolTip = "Open this document's review page: the viewer, with its tags beside it";

        _hint = ToolUi.Note(
            "Tag documents on their review page. Click a DocID in the list, or press Open review.", 8);

        var panel = new StackPanel
        {
            Margin = new Thickness(12, 4, 12, 12),
            Children = { _doc, _position, _lines, _open, _hint },
        };
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
        Background = Brushes.Transparent;
    }

    /// <summary>The review page's default button, for the shell to fire on Enter.</summary>
    internal Button OpenButton => _open;

    /// <summary>Shows <paramref name="doc"/>, or, when it is null, that the list is empty or nothing is picked.</summary>
    public void Show(Facts doc, int index, int count)
    {
        // Cleared on every call so that showing another document doesn't stack its Bates and page
        // lines on the old ones.
        _lines.Children.Clear();

        if (doc == null)
        {
            // An empty list and a list with nothing picked read differently. Only the second shows
            // the hint, because there is something to click.
            _doc.Text = count == 0 ? "No documents" : "No document picked";
            _position.Text = count == 0 ? "" : $"{count:N0} documents in the list";
            _open.Visibility = Visibility.Collapsed;
            _hint.Visibility = count == 0 ? Visibility.Collapsed : Visibility.Visible;
            return;
        }

        _doc.Text = doc.DocId;
        _position.Text = ReviewText.Position(index, count);

        string bates = ReviewText.Range(doc.BegBates, doc.EndBates);
        // The Bates line is left out when both ends are blank. Pages always shows.
        if (bates.Length > 0)
            Line("Bates", bates);
        Line("Pages", doc.PageCount > 0 ? doc.PageCount.ToString("N0") : "No images");

        _open.Visibility = Visibility.Visible;
        _hint.Visibility = Visibility.Visible;
    }

    void Line(string label, string value)
    {
        _lines.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = Studio.App.Pages.Ui.Muted,
            FontSize = 11.5,
            Margin = new Thickness(0, 6, 0, 1),
        });
        _lines.Children.Add(new TextBlock
        {
            Text = value,
            Foreground = Studio.App.Pages.Ui.Brush("TextStrong"),
            TextWrapping = TextWrapping.Wrap,
        });
    }
}
