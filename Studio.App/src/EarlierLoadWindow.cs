/*
 * Lists earlier loads and returns the one the reviewer chooses. Each list row keeps its LoadRecord
 * in Tag. Double-click and Next both go through Pick, which reads the record back, stores it in
 * Picked and ends the dialog. Cancel leaves Picked null.
 */
using System.Windows;
using System.Collections.Generic;
using System.Windows.Automation;
using System.Windows.Controls;
using Studio.Qc.Received;

namespace Studio.App;

/// <summary>
/// Lets the reviewer pick a load brought in earlier so it can be logged.
/// </summary>
internal sealed class EarlierLoadWindow : Window
{
    private readonly ListBox _list = new() { Height = 240 };

    /// <summary>The load the reviewer picked.</summary>
    public LoadRecord? Picked { get; private set; }

    public EarlierLoadWindow(IReadOnlyList<LoadRecord> loads)
    {
        ToolUi.Setup(this, "Log an earlier load", 560);
        AutomationProperties.SetName(_list, "Earlier loads");
        // With horizontal scrolling off, rows are held to the list's width, so the long second
        // line is cut with an ellipsis instead of widening the list.
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        foreach (var load in loads)
        {
            // Tag carries the record so Pick can recover it from the selected row.
            var item = new ListBoxItem { Tag = load, Padding = new Thickness(6, 5, 6, 5) };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = load.FileName.Length > 0 ? load.FileName : "Load file",
                FontWeight = System.Windows.FontWeights.SemiBold
            });
            stack.Children.Add(new TextBlock
            {
                Text = $"Brought in {load.LoadedOn}, {load.Documents:N0} {(load.Documents == 1 ? "document" : "documents")}. {load.VolumeFolder}",
                Foreground = ToolUi.Muted,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            });
            item.Content = stack;
            AutomationProperties.SetName(item, load.FileName);
            _list.Items.Add(item);
        }
        if (_list.Items.Count > 0)
        {
            // The first load is preselected so that Next or Enter works without a click. An empty
            // list leaves nothing selected.
            _list.SelectedIndex = 0;
        }
        _list.MouseDoubleClick += (_, _) => Pick();

        var body = new StackPanel { Margin = new Thickness(20, 16, 20, 14) };
        body.Children.Add(ToolUi.Note("Pick a load you brought in earlier. Its documents are marked with the production, and the volume is checked.", 0));
        _list.Margin = new Thickness(0, 12, 0, 0);
        body.Children.Add(_list);
        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        var next = ToolUi.Button("Next", (_, _) => Pick(), primary: true);
        next.IsDefault = true;
        actions.Children.Add(next);
        var cancel = ToolUi.Button("Cancel", (_, _) => Close());
        cancel.IsCancel = true;
        actions.Children.Add(cancel);
        body.Children.Add(actions);
        Content = body;
    }

    private void Pick()
    {
        // Does nothing when no row is selected, such as when the list is empty.
        if (_list.SelectedItem is not ListBoxItem item || item.Tag is not LoadRecord load)
        {
            return;
        }
        Picked = load;
        // Setting DialogResult to true closes a window opened with ShowDialog and makes that call
        // return true.
        DialogResult = true;
    }
}
