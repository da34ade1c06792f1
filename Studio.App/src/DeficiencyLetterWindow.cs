/*
 * Shows an editable cover letter for one received production and saves it as Word or PDF. The To,
 * Matter and From boxes start from the production's stored values, and the Date box starts at
 * today. The letter is the production's saved letter when that has text; otherwise
 * DeficiencyLetter.Draft builds it from those heading entries. Refill can draft it again. After
 * the window closes, the caller reads LetterText, Details and MarkedSent. Saving writes only the
 * letter box's text, so edits to a heading count only once the letter is filled in again.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Studio.Qc.Received;

namespace Studio.App;

/// <summary>
/// The deficiency cover letter for a production that has problems to report.
/// Everything the wording fills in can still be edited before the letter is saved as Word or PDF.
/// </summary>
internal sealed class DeficiencyLetterWindow : Window
{
    private readonly ReceivedProduction _item;
    private readonly TextBox _date = Box();
    private readonly TextBox _to = Box();
    private readonly TextBox _matter = Box();
    private readonly TextBox _from = Box();
    private readonly TextBox _letter = new()
    {
        AcceptsReturn = true,
        AcceptsTab = false,
        TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        FontFamily = new FontFamily("Calibri"),
        FontSize = 14,
        Padding = new Thickness(14, 10, 14, 10),
        MinHeight = 380
    };

    /// <summary>
    /// Holds the text of the last draft this window produced. Refill compares it with the letter
    /// box to tell whether the reviewer has edited the letter since then. It stays null when the
    /// letter came from the production.
    /// </summary>
    private string? _filled;

    /// <summary>The letter text as the reviewer left it.</summary>
    public string LetterText => _letter.Text;

    /// <summary>The heading entries as the reviewer left them.</summary>
    public LetterDetails Details => new(
        _date.Text.Trim(), _to.Text.Trim(), _matter.Text.Trim(), _from.Text.Trim());

    /// <summary>True when the reviewer marked the letter as sent.</summary>
    public bool MarkedSent { get; private set; }

    public DeficiencyLetterWindow(ReceivedProduction item)
    {
        _item = item;
        ToolUi.Setup(this, "Deficiency letter: " + item.Tag, 820);
        Height = 820;
        SizeToContent = SizeToContent.Manual;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        // Uses month name, day and four-digit year in US English whatever the machine's culture,
        // so the letter's wording does not depend on the reviewer's settings.
        _date.Text = DateTime.Today.ToString("MMMM d, yyyy", System.Globalization.CultureInfo.GetCultureInfo("en-US"));

        // These boxes must be filled before the draft below, because Details reads them to build
        // the draft's heading.
        _to.Text = item.LetterTo;
        _matter.Text = item.LetterMatter;
        _from.Text = item.LetterFrom;

        // A letter that is only whitespace counts as none and gets a fresh draft. A letter kept
        // from earlier is shown as it is and leaves _filled null, so Refill asks before replacing
        // it.
        if (item.Letter.Trim().Length > 0)
        {
            _letter.Text = item.Letter;
        }
        else
        {
            _letter.Text = _filled = DeficiencyLetter.Draft(item, item.Problems, Details);
        }
        AutomationProperties.SetName(_letter, "Letter");

        var body = new StackPanel { Margin = new Thickness(20, 16, 20, 8) };
        body.Children.Add(ToolUi.Note(
            "Fill in the details and press Fill in the letter. The wording is fixed; you can still change anything in the letter before you save it.", 0));

        var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        // Four columns alternate between a 70-pixel label column (indexes 0 and 2) and a
        // star-sized entry column (indexes 1 and 3), giving two label and entry pairs per row.
        for (var i = 0; i < 4; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = i % 2 == 0 ? new GridLength(70) : new GridLength(1, GridUnitType.Star)
            });
        }
        grid.RowDefinitions.Add(new RowDefinition());
        // This thin middle row only spaces the two rows of fields, which is why Field is called
        // with rows 0 and 2.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
        grid.RowDefinitions.Add(new RowDefinition());
        Field("To", _to, 0, 0, grid);
        Field("Date", _date, 0, 2, grid);
        Field("Matter", _matter, 2, 0, grid);
        Field("From", _from, 2, 2, grid);
        body.Children.Add(grid);

        var fill = ToolUi.Button("Fill in the letter", (_, _) => Refill());
        fill.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        fill.Margin = new Thickness(0, 10, 0, 0);
        body.Children.Add(fill);

        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(20, 10, 20, 14)
        };
        actions.Children.Add(ToolUi.Button("Save as Word", (_, _) => SaveAs(true), primary: true));
        actions.Children.Add(ToolUi.Button("Save as PDF", (_, _) => SaveAs(false)));
        // MarkedSent is set before Close so the caller can read it afterwards. No DialogResult is
        // set, so the caller must check this flag.
        actions.Children.Add(ToolUi.Button("Mark as sent", (_, _) => { MarkedSent = true; Close(); }));
        var close = ToolUi.Button("Close", (_, _) => Close());
        close.IsCancel = true;
        actions.Children.Add(close);

        var dock = new DockPanel();
        DockPanel.SetDock(body, System.Windows.Controls.Dock.Top);
        DockPanel.SetDock(actions, System.Windows.Controls.Dock.Bottom);
        dock.Children.Add(body);
        dock.Children.Add(actions);
        _letter.Margin = new Thickness(20, 4, 20, 0);
        // The letter is added last so the DockPanel's last child fills the space left between the
        // top and bottom bands.
        dock.Children.Add(_letter);
        Content = dock;
    }

    private static TextBox Box() => new() { Height = 28, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };

    private void Refill()
    {
        // Asks only when the box has text that differs from the last draft. A blank box, or an
        // untouched draft, is replaced without a prompt. Any answer other than 0 keeps the
        // reviewer's text.
        if (_letter.Text.Trim().Length > 0 && _letter.Text != _filled &&
            IdDialog.Show(this, IdDialogKind.Warning, "Fill in the letter again?", "Changes you made to the letter are replaced.",
                "Fill it in", null, "Keep my changes", null) != 0)
        {
            return;
        }
        _letter.Text = _filled = DeficiencyLetter.Draft(_item, _item.Problems, Details);
    }

    private void SaveAs(bool word)
    {
        // Splitting on invalid file-name characters and joining the pieces removes those
        // characters. For example, volume "VOL/001" gives "Deficiency letter VOL001".
        var name = string.Concat(("Deficiency letter " + _item.Volume).Split(System.IO.Path.GetInvalidFileNameChars()));
        var dialog = new SaveFileDialog
        {
            Title = word ? "Save the letter as Word" : "Save the letter as PDF",
            FileName = name + (word ? ".docx" : ".pdf"),
            Filter = word ? "Word document|*.docx" : "PDF|*.pdf"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            if (word)
            {
                DeficiencyLetter.WriteWord(_letter.Text, dialog.FileName);
            }
            else
            {
                DeficiencyLetter.WritePdf(_letter.Text, dialog.FileName);
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Only file-access failures are reported here; any other exception from the writers
            // propagates.
            IdDialog.Show(this, IdDialogKind.Problem, "The letter couldn't be saved.",
                "Check the file isn't open in another program, then try again.", "OK", null, null, ex.Message);
            return;
        }
        if (IdDialog.Show(this, IdDialogKind.Information, "Letter saved", dialog.FileName, "Open it", null, "Close", null) == 0)
        {
            // Shell execute opens the file in whatever program is registered for it. A failure
            // such as having no registered program is ignored, because the file is already saved.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception) { }
        }
    }

    private static void Field(string label, System.Windows.FrameworkElement box, int row, int col, Grid grid)
    {
        var t = new TextBlock { Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center, FontWeight = System.Windows.FontWeights.SemiBold };
        Grid.SetRow(t, row); Grid.SetColumn(t, col);
        Grid.SetRow(box, row); Grid.SetColumn(box, col + 1);
        box.Margin = new Thickness(0, 0, col == 0 ? 16 : 0, 0);
        AutomationProperties.SetName(box, label);
        grid.Children.Add(t);
        grid.Children.Add(box);
    }
}
