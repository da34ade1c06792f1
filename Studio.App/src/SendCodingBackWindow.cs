/*
 * Lets the user choose a set of documents, the fields to send, an identifier heading and a format,
 * then writes a coding overlay file through CodingOverlayFile.Write. The constructor builds the
 * whole form in code and pre-ticks the fields of the given coding layout, or of the first layout
 * when no id is given. Write reads those controls only when clicked, asks for a path, resolves the
 * documents and reports either the written count or the error. Each scope choice is a Scope record
 * holding either a fixed row set or a saved search id.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats;

namespace Studio.App;

/// <summary>
/// Writes the coding of the chosen documents to an overlay load file, to be loaded back where
/// the documents came from. The fields to send are the ones ticked.
/// </summary>
internal sealed class SendCodingBackWindow : Window
{
    private readonly Project _project;
    private readonly ComboBox _scope;
    private readonly StackPanel _fields;
    private readonly TextBox _identifier;
    private readonly CheckBox _onlyCoded;
    private readonly ComboBox _format;

    public SendCodingBackWindow(Project project, IReadOnlyList<(string Text, IReadOnlyCollection<long> Rows)> scopes, long? layoutId)
    {
        _project = project;
        ToolUi.Setup(this, "Coding Overlay File", width: 520);
        Icon = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Assets/valvarex.ico"));

        // Which of the layout's fields (if any) are ticked by default.
        CodingLayout? layout = layoutId is { } id ? project.CodingLayouts.Get(id) : project.CodingLayouts.All().FirstOrDefault();
        // Names match case-insensitively, so a layout field spelled "custodian" still ticks
        // "Custodian"; with no layout the set is empty and nothing starts ticked.
        HashSet<string> ticked = (layout?.Fields.Select(f => f.FieldName) ?? Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(Label("Documents"));

        _scope = new ComboBox { Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
        foreach (SavedSearch s in project.SavedSearches.All())
            _scope.Items.Add(new Scope($"Saved search “{s.Name}”", null, s.Id));

        // The current search as you've left it comes first and is the one selected.
        foreach (var (text, rows) in scopes)
            _scope.Items.Insert(0, new Scope(text, rows, null));

        // Picks position Count - 1, which after the reversal is the first scope passed: with [A,
        // B] the items are B at 0 and A at 1, so A is selected; with no scopes it falls to index
        // 0.
        _scope.SelectedIndex = scopes.Count - 1 >= 0 ? scopes.Count - 1 : 0;
        panel.Children.Add(_scope);

        panel.Children.Add(Label("Fields to send", 12));
        _fields = new StackPanel();
        // The checkbox Content is the field name itself, because Write casts Content back to
        // string to build the field list.
        foreach (Field f in project.Fields.All)
            _fields.Children.Add(new CheckBox { Content = f.Name, IsChecked = ticked.Contains(f.Name), Margin = new Thickness(0, 2, 0, 2) });

        panel.Children.Add(new Border
        {
            BorderBrush = (System.Windows.Media.Brush)FindResource("Line"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 4, 8, 4),
            Child = new ScrollViewer { Content = _fields, MaxHeight = 200, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        });
        panel.Children.Add(ToolUi.Note(layout is null ? "Tick the fields that were coded." : $"The fields on “{layout.Name}” are ticked.", top: 4));

        panel.Children.Add(Label("Identifier heading", 12));
        _identifier = new TextBox { Height = 26, VerticalContentAlignment = VerticalAlignment.Center, Text = "Control Number" };
        _identifier.ToolTip = "What the identifier field is called where the documents are loaded back. The DocID goes in this column.";
        panel.Children.Add(_identifier);

        // Write tells the formats apart by SelectedIndex == 1 meaning CSV, so this list's order
        // carries meaning.
        _format = new ComboBox { Height = 26, VerticalContentAlignment = VerticalAlignment.Center, ItemsSource = new[] { "Concordance (.dat)", "Comma-separated (.csv)" }, SelectedIndex = 0 };
        panel.Children.Add(Label("Format", 10));
        panel.Children.Add(_format);

        _onlyCoded = new CheckBox { Content = "Only documents with something coded", IsChecked = true, Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(_onlyCoded);

        // IsDefault lets Enter write, and IsCancel on Close lets Escape close the window.
        Button write = ToolUi.Button("Write…", (_, _) => Write(), primary: true);
        write.IsDefault = true;

        Button close = ToolUi.Button("Close", (_, _) => Close());
        close.IsCancel = true;

        panel.Children.Add(new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0), Children = { write, close } });
        Content = panel;
    }

    private static TextBlock Label(string text, double top = 0) =>
        new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, top, 0, 4) };

    private void Write()
    {
        var fields = _fields.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Content!).ToList();
        // Nothing is asked or written until at least one field is ticked.
        if (fields.Count == 0)
        {
            IdDialog.Show(this, IdDialogKind.Information, "Pick the fields", "Tick at least one field to send back.", "OK");
            return;
        }

        // With no scope selected the click does nothing.
        if (_scope.SelectedItem is not Scope scope) return;
        bool csv = _format.SelectedIndex == 1;
        var save = new SaveFileDialog
        {
            Title = "Save the overlay load file",
            Filter = csv ? "CSV files (*.csv)|*.csv" : "Concordance load files (*.dat)|*.dat",
            FileName = LoadFileProfiles.SafeName(_project.Name) + " coding" + (csv ? ".csv" : ".dat"),
        };

        if (save.ShowDialog(this) != true) return;

        try
        {
            // A saved search is run now, so it reflects the data at write time; a passed scope
            // uses the rows captured when the window was built.
            IReadOnlyCollection<long> rows = scope.SearchId is { } id ? _project.SavedSearches.Run(id) : scope.Rows;
            // A blank identifier falls back to "Control Number", and any other entry is trimmed;
            // the message below repeats the same rule so it names the heading actually written.
            long n = CodingOverlayFile.Write(_project, save.FileName, new CodingOverlaySettings
            {
                Fields = fields,
                IdentifierHeader = string.IsNullOrWhiteSpace(_identifier.Text) ? "Control Number" : _identifier.Text.Trim(),
                RowIds = rows,
                OnlyCoded = _onlyCoded.IsChecked == true,
                Format = csv ? DelimitedFormat.Csv : DelimitedFormat.Concordance,
            });

            IdDialog.Show(this, IdDialogKind.Information, $"Wrote {FilterText.Count(n, "document")}",
                $"Overlay the file onto the documents where they came from, matching on {(string.IsNullOrWhiteSpace(_identifier.Text) ? "Control Number" : _identifier.Text.Trim())}.", "OK");
            Close();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            // Only these exception kinds are caught; the window stays open so the user can change
            // the path or settings and try again.
            IdDialog.Show(this, IdDialogKind.Problem, "The file wasn't written", ex.Message, "OK");
        }
    }

    /// <summary>
    /// The constructor fills exactly one of Rows or SearchId, and ToString supplies the text the
    /// ComboBox shows.
    /// </summary>
    private sealed record Scope(string Text, IReadOnlyCollection<long>? Rows, long? SearchId)
    {
        public override string ToString() => Text;
    }
}
