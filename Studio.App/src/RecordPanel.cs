/*
 * Shows one document's fields as a two-column editable form and writes edits back through the
 * project's Edits. Show stores the project, row id and document id, then Fill rebuilds every row
 * from scratch; the hide-empty checkbox reruns Fill too. Each box's handlers share a local copy of
 * the shown text, which Save updates by ref after a successful write, so Esc and the
 * unchanged-text check compare against the last saved value rather than the first one loaded. Save
 * parses the text for the field's type, reports parse or storage errors in the summary line, and
 * raises ValueChanged with the row id on success.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats;

namespace Studio.App;

/// <summary>
/// The selected document as a form: every field as a label and an editable box.
/// A box saves when you leave it or press Enter; Esc puts the old value back.
/// Locked fields are shown read-only.
/// </summary>
public sealed class RecordPanel : UserControl
{
    private readonly TextBlock _title = new()
    {
        FontWeight = FontWeights.SemiBold,
        FontSize = 13,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };
    private readonly TextBlock _summary = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 0),
    };
    private readonly CheckBox _hideEmpty = new() { Content = "Hide empty fields", Margin = new Thickness(0, 6, 0, 0) };
    private readonly Grid _form = new() { Margin = new Thickness(10, 6, 10, 10) };

    private Project? _project;
    /// <summary>
    /// Row id used only by Save; when it is null the form still shows the document but no edit is
    /// written.
    /// </summary>
    private long? _rowId;
    private string? _docId;

    /// <summary>Fires when a cell is saved, so the grid under it can redraw that cell.</summary>
    public event EventHandler<long>? ValueChanged;

    /// <summary>Fires when the panel's close button is clicked.</summary>
    public event EventHandler? CloseRequested;

    public RecordPanel()
    {
        Background = Brushes.White;
        _summary.Foreground = (Brush)Application.Current.FindResource("TextMuted");
        _hideEmpty.Click += (_, _) => Fill();

        // Names get a fixed 120-pixel column and the boxes take the remaining width.
        _form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        _form.ColumnDefinitions.Add(new ColumnDefinition());

        var close = new Button
        {
            Content = "\uE711",
            Style = (Style)Application.Current.FindResource("IconButton"),
            ToolTip = "Close the Record panel"
        };
        close.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);

        var header = new DockPanel { Margin = new Thickness(10, 8, 6, 4) };
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        var text = new StackPanel();
        text.Children.Add(_title);
        text.Children.Add(_summary);
        text.Children.Add(_hideEmpty);
        header.Children.Add(text);
        var top = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        top.Children.Add(header);
        var rule = new Border { Height = 1, Background = (Brush)Application.Current.FindResource("LineLight") };
        DockPanel.SetDock(rule, Dock.Top);
        top.Children.Add(rule);

        top.Children.Add(new ScrollViewer
        {
            Content = _form,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        Content = top;
    }

    /// <summary>Point the panel at a document. Call it again whenever the selection moves.</summary>
    public void Show(Project project, long? rowId, string? docId)
    {
        _project = project;
        _rowId = rowId;
        _docId = docId;
        Fill();
    }

    private void Fill()
    {
        // Both collections are cleared because each Fill adds its own row definitions; leaving
        // them would stack stale rows under the new ones.
        _form.Children.Clear();
        _form.RowDefinitions.Clear();

        // A missing project, document id or document leaves the form empty with the placeholder
        // text.
        var doc = _project is null || _docId is null ? null : _project.Documents.Find(_docId);
        if (_project is null || doc is null)
        {
            _title.Text = "No document selected";
            _summary.Text = "Select a row in the grid to see its fields here.";
            return;
        }

        var fields = _project.Fields.All;
        // Empty fields are counted over all fields whether or not they are hidden, so with 3 of 12
        // empty the summary says so even when those 3 rows are not shown.
        int empty = fields.Count(f => IsEmpty(doc[f.Name]));
        _title.Text = doc.DocId;
        _summary.Text = empty == 0
            ? $"All {fields.Count} fields have a value."
            : $"{empty} of {fields.Count} fields are empty.";

        // Counts only the rows actually added, so each box sits in the same grid row as its name.
        int row = 0;
        foreach (var field in fields)
        {
            object? value = doc[field.Name];
            if (_hideEmpty.IsChecked == true && IsEmpty(value))
                continue;   // the rows under it close the gap; nothing else needs a map

            _form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The name beside its box, dimmed when the field is empty.
            var name = new TextBlock
            {
                Text = field.Name,
                Margin = new Thickness(0, 5, 8, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = field.Name + " (" + field.Type.DisplayName() + ")",
                Foreground = (Brush)Application.Current.FindResource(IsEmpty(value) ? "TextMuted" : "TextStrong")
            };
            Grid.SetRow(name, row);
            _form.Children.Add(name);

            // A string longer than 500 characters goes into the box as it is, not formatted.
            string original = CellFormat.Format(value) ?? "";
            if (value is string s && s.Length > 500)
                original = s;
            // LongText boxes wrap, take Return and cap at 120 pixels with a scroll bar; other
            // types stay on one line.
            var box = new TextBox
            {
                Text = original,
                Margin = new Thickness(0, 2, 0, 2),
                Padding = new Thickness(3, 2, 3, 2),
                Tag = field,
                IsReadOnly = field.Locked,
                TextWrapping = field.Type == FieldType.LongText ? TextWrapping.Wrap : TextWrapping.NoWrap,
                MaxHeight = field.Type == FieldType.LongText ? 120 : double.PositiveInfinity,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                AcceptsReturn = field.Type == FieldType.LongText,
                ToolTip = field.Locked ? field.Name + " is locked." : null,
                Background = field.Locked ? (Brush)Application.Current.FindResource("Canvas") : Brushes.White,
            };
            // Esc puts the old value back; Enter saves unless the box takes returns itself.
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    box.Text = original;
                    e.Handled = true;
                }
                else if (e.Key == Key.Return && !box.AcceptsReturn)
                {
                    // Original is passed by ref so a successful save moves the Esc target to the
                    // new value.
                    Save(box, ref original);
                    e.Handled = true;
                }
            };
            // After Enter has saved, the text equals the updated original, so the save on focus
            // loss returns at once.
            box.LostKeyboardFocus += (_, _) => Save(box, ref original);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            _form.Children.Add(box);
            row++;
        }
    }

    /// <summary>
    /// Null, an empty string or an empty string array count as empty; any other value counts as
    /// filled.
    /// </summary>
    private static bool IsEmpty(object? value) => value is null or ""
        || (value is string[] list && list.Length == 0);

    private void Save(TextBox box, ref string original)
    {
        // The unchanged-text check keeps a focus loss without an edit from writing anything.
        if (_project is null || _rowId is not { } row || box.Tag is not Field field
            || field.Locked || box.Text == original)
            return;

        // Dates are read day first and ';' is passed as the separator argument. On failure the
        // original stays as it was, so Esc still restores it.
        if (!ValueParser.TryParse(field.Type, box.Text, DateOrder.DayFirst, ';', out object? value, out string? error))
        {
            box.BorderBrush = (Brush)Application.Current.FindResource("Danger");
            box.ToolTip = error;
            _summary.Text = error + " Fix it, or press Esc to keep the old value.";
            return;
        }

        try
        {
            // Original moves only after SetCells returns, so if it throws the text still counts as
            // changed and the next Enter or focus loss tries again.
            _project.Edits.SetCells([(row, field.Name, value)]);
            original = box.Text;
            // Drops the danger border left by an earlier failed parse.
            box.ClearValue(Border.BorderBrushProperty);
            box.ToolTip = null;
            _summary.Text = "Saved " + field.Name + ". Ctrl+Z in the grid puts it back.";
            ValueChanged?.Invoke(this, row);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException
            or Microsoft.Data.Sqlite.SqliteException)
        {
            _summary.Text = e.Message;
        }
    }
}
