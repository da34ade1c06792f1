/*
 * Edits the export override for one field of a project: a date format for Date and DateTime
 * fields, or the yes and no words for any other type. The constructor reads the field's current
 * mask from FieldMasks, fills the boxes that apply, and stacks the note, input row, preview and
 * buttons. For date fields, each edit to the format box reruns Sample, which previews the format
 * on a fixed moment. Save checks the format, writes a new mask through FieldMasks.Set, and closes
 * the dialog with a true result.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Studio.Core.Storage;
using Studio.Core.Model;

namespace Studio.App;

/// <summary>How one field is exported: its date format, or the words for yes and no.</summary>
internal sealed class ExportMaskWindow : Window
{
    private readonly Project _project;
    private readonly Field _field;

    private readonly TextBox _date = new() { Width = 220, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBox _yes = new() { Width = 120, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBox _no = new() { Width = 120, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBlock _sample = new() { Margin = new Thickness(0, 10, 0, 0) };

    public ExportMaskWindow(Project project, Field field)
    {
        _project = project;
        _field = field;
        ToolUi.Setup(this, $"How {field.Name} is exported", 520);

        var masks = FieldMasks.Load(project);
        // When the field has no saved mask, current stays null and every box below starts empty.
        masks.TryGetValue(field.Name, out var current);
        // This flag decides the whole layout. Date and DateTime fields get the format box and
        // preview, every other type gets the yes and no boxes, and Save receives the same flag.
        var dates = field.Type is FieldType.Date or FieldType.DateTime;

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(ToolUi.Note(dates
            ? "The date format used for this field in exported load files, in place of the export's own setting. "
                + "Leave it blank to use the export's setting. MM month, dd day, yyyy year, HH:mm:ss time."
            : "The words written for yes and no in this field, in place of the export's own setting. "
                + "Leave them blank to use the export's setting."));

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        if (dates)
        {
            row.Children.Add(new TextBlock { Text = "Date format", Width = 110, VerticalAlignment = VerticalAlignment.Center });
            _date.Text = current?.DateFormat ?? "";
            _date.TextChanged += (_, _) => Sample();
            row.Children.Add(_date);
        }
        else
        {
            row.Children.Add(new TextBlock { Text = "Yes", Width = 40, VerticalAlignment = VerticalAlignment.Center });
            _yes.Text = current?.YesText ?? "";
            row.Children.Add(_yes);
            row.Children.Add(new TextBlock { Text = "No", Width = 30, Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            _no.Text = current?.NoText ?? "";
            row.Children.Add(_no);
        }
        panel.Children.Add(row);

        _sample.Foreground = ToolUi.Muted;
        if (dates) panel.Children.Add(_sample);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        var save = ToolUi.Button("Save", (_, _) => Save(dates), primary: true);
        save.IsDefault = true;
        actions.Children.Add(save);
        var cancel = ToolUi.Button("Cancel", (_, _) => Close());
        cancel.IsCancel = true;
        actions.Children.Add(cancel);
        panel.Children.Add(actions);

        Content = panel;
        // Runs once so the preview matches the loaded format before any typing. For non-date
        // fields the preview text is set, but the preview is never added to the panel.
        Sample();
    }

    private void Sample()
    {
        var format = _date.Text.Trim();
        if (format.Length == 0)
        {
            _sample.Text = "Uses the export's date format.";
            return;
        }
        try
        {
            // The invariant culture keeps the preview independent of the user's regional settings,
            // and Save validates with the same culture.
            _sample.Text = "Looks like: " + new DateTime(2024, 3, 7, 14, 5, 9).ToString(format, CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
            _sample.Text = "That format isn't valid.";
        }
    }

    private void Save(bool dates)
    {
        // Blocks a format that .NET rejects. The message goes into the preview line and the method
        // returns before FieldMasks.Set, so nothing is stored and the dialog stays open.
        if (dates && _date.Text.Trim().Length > 0)
            try { DateTime.Now.ToString(_date.Text.Trim(), CultureInfo.InvariantCulture); }
            catch (FormatException)
            {
                _sample.Text = "That format isn't valid.";
                return;
            }
        // Only the members that apply to this field's type are filled, and the others are null.
        FieldMasks.Set(_project, _field.Name, dates
            ? new FieldMask(OrNull(_date.Text), null, null)
            : new FieldMask(null, OrNull(_yes.Text), OrNull(_no.Text)));
        DialogResult = true;
    }

    /// <summary>
    /// Trims the text and turns an empty or whitespace-only box into null, which the window's note
    /// presents as using the export's own setting. For example, "  Ja " becomes "Ja".
    /// </summary>
    internal static string? OrNull(string s) => s.Trim().Length == 0 ? null : s.Trim();
}
