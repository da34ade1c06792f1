/*
 * A WPF dialog that collects chat export options, turns them into a ChatExportSettings, and runs
 * ChatExport.Export on a worker thread against a project opened from the stored path. The
 * constructor fills the scope, split and time-zone lists and lays out the controls, and the Export
 * button calls RunAsync. While a run is going, _cancel is set, so the Close button and closing the
 * window both cancel the run instead of closing. When the run succeeds, Result is set and
 * DialogResult is made true, so a caller using ShowDialog can then read Result and Folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Studio.Core.Storage;
using Studio.Formats.Chat;

namespace Studio.App;

/// <summary>
/// Exports held chat conversations: one or more conversations, out to RSMF,
/// plain text, HTML, or .eml, on any date split, with a time-zone choice and
/// an optional cap on messages per file.
/// </summary>
internal sealed class ChatExportWindow : Window
{
    private readonly string _projectPath;
    /// <summary>
    /// Turns the chosen scope's id set, which may be null, into document id strings; RunAsync calls
    /// it once per run, on the UI thread.
    /// </summary>
    private readonly Func<IReadOnlyCollection<long>?, IReadOnlyCollection<string>> _docIds;
    /// <summary>
    /// nameof gives "Text" whatever the type argument is, so this path works for the
    /// Choice&lt;T&gt; items of every combo box.
    /// </summary>
    private readonly ComboBox _scope = new() { Height = 28, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, DisplayMemberPath = nameof(Choice<int>.Text) };
    private readonly TextBox _folder = new() { Height = 28, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
    private readonly CheckBox _rsmf = new() { Content = "RSMF 2.0 (.rsmf) for Relativity and other review tools", IsChecked = true };
    private readonly CheckBox _html = new() { Content = "HTML transcript (.html)", Margin = new Thickness(0, 6, 0, 0) };
    private readonly CheckBox _text = new() { Content = "Plain text transcript (.txt)", Margin = new Thickness(0, 6, 0, 0) };
    private readonly CheckBox _emlBatch = new() { Content = "One email per file, transcript as the body (.eml)", Margin = new Thickness(0, 6, 0, 0) };
    private readonly CheckBox _emlEach = new() { Content = "One email per message (.eml, in a folder per file)", Margin = new Thickness(0, 6, 0, 0) };
    private readonly ComboBox _split = new() { Height = 28, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, DisplayMemberPath = nameof(Choice<int>.Text) };
    /// <summary>
    /// Starts at "0", which the label calls no limit; text that isn't a whole number becomes -1 in
    /// RunAsync and is left to Validate.
    /// </summary>
    private readonly TextBox _max = new() { Height = 28, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Text = "0" };
    private readonly ComboBox _zone = new() { Height = 28, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, DisplayMemberPath = nameof(Choice<int>.Text) };
    private readonly TextBox _custodian = new() { Height = 28, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
    private readonly Button _go;
    /// <summary>
    /// Non-null only while an export runs; the Close button and OnClosing read it to decide between
    /// cancelling and closing.
    /// </summary>
    private CancellationTokenSource? _cancel;

    /// <summary>What the run wrote, once it has finished.</summary>
    public ChatExportResult? Result { get; private set; }

    /// <summary>The folder the files were written to.</summary>
    public string Folder => _folder.Text.Trim();

    public ChatExportWindow(string projectPath,
        IReadOnlyList<(string Label, IReadOnlyCollection<long>? Ids)> scopes,
        Func<IReadOnlyCollection<long>?, IReadOnlyCollection<string>> docIds,
        string startFolder)
    {
        _projectPath = projectPath;
        _docIds = docIds;

        ToolUi.Setup(this, "Export chat", 640);
        Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/valvarex.ico"));

        // Each scope becomes a Choice that carries its id set; with no selected item, RunAsync's
        // ?. hands null to _docIds.
        _scope.ItemsSource = scopes.Select(s => new Choice<IReadOnlyCollection<long>?>(s.Ids, s.Label)).ToList();
        _scope.SelectedIndex = 0;
        _folder.Text = startFolder;

        _split.ItemsSource = new List<Choice<ChatSplit>>
        {
            new(ChatSplit.None, "One file per conversation"),
            new(ChatSplit.Day, "A file for each day"),
            new(ChatSplit.Week, "A file for each week (Monday to Sunday)"),
            new(ChatSplit.Month, "A file for each month"),
            new(ChatSplit.Year, "A file for each year"),
        };
        _split.SelectedIndex = 0;

        // UTC first, then this computer's zone, then the rest.
        _zone.Items.Add(new Choice<TimeZoneInfo>(TimeZoneInfo.Utc, "UTC"));
        _zone.Items.Add(new Choice<TimeZoneInfo>(TimeZoneInfo.Local, $"This computer's time ({TimeZoneInfo.Local.StandardName})"));
        // Leaves out the local zone and the "UTC" id, so neither appears twice after the two fixed
        // entries above.
        foreach (var zone in TimeZoneInfo.GetSystemTimeZones().Where(z => z.Id != TimeZoneInfo.Local.Id && z.Id != "UTC"))
            _zone.Items.Add(new Choice<TimeZoneInfo>(zone, zone.DisplayName));
        _zone.SelectedIndex = 0;

        var stack = new StackPanel { Margin = new Thickness(18) };
        stack.Children.Add(ToolUi.Note("Each conversation is written in the kinds of file you tick. Big conversations can be cut by date or by a most-messages limit. A chat summary.csv lists every file written."));

        stack.Children.Add(Label("Conversations"));
        stack.Children.Add(_scope);

        stack.Children.Add(Label("Write to"));
        var folderRow = new DockPanel();
        // Docked right and added before _folder, so the text box, as the last child, fills the
        // rest of the row.
        var browse = ToolUi.Button("Browse…", (_, _) => Browse(), left: 8);
        DockPanel.SetDock(browse, Dock.Right);
        folderRow.Children.Add(browse);
        folderRow.Children.Add(_folder);
        stack.Children.Add(folderRow);

        stack.Children.Add(Label("Files"));
        foreach (var box in new[] { _rsmf, _html, _text, _emlBatch, _emlEach })
            stack.Children.Add(box);

        var columns = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var left = new StackPanel();
        left.Children.Add(Label("Cut conversations into"));
        left.Children.Add(_split);
        left.Children.Add(Label("Most messages in one file (0 = no limit)"));
        left.Children.Add(_max);
        columns.Children.Add(left);

        var right = new StackPanel();
        Grid.SetColumn(right, 2);
        right.Children.Add(Label("Times are shown in"));
        right.Children.Add(_zone);
        right.Children.Add(Label("Custodian (for RSMF; blank = the conversation's own)"));
        right.Children.Add(_custodian);
        columns.Children.Add(right);
        stack.Children.Add(columns);
        stack.Children.Add(ToolUi.Note("Days, weeks and months follow the time zone picked. RSMF files always keep their times in UTC, as the format asks.", top: 8));

        var row = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        // During a run this only cancels; the window stays open and RunAsync reports the stop.
        var close = ToolUi.Button("Close", (_, _) => { if (_cancel is not null) _cancel.Cancel(); else Close(); });
        _go = ToolUi.Button("Export", async (_, _) => await RunAsync(), primary: true);
        // Close is docked first, so it sits at the far right with Export to its left, and _status,
        // added last, fills what is left.
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(_go, Dock.Right);
        row.Children.Add(close);
        row.Children.Add(_go);
        row.Children.Add(_status);
        stack.Children.Add(row);

        Content = stack;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing the window during an export cancels the run and keeps the window open, as the
        // Close button does. A close started by setting DialogResult goes ahead.
        if (_cancel is not null && DialogResult != true)
        {
            _cancel.Cancel();
            e.Cancel = true;
        }
        // By this point e.Cancel is already set, so handlers of the Closing event see the
        // decision.
        base.OnClosing(e);
    }

    private static TextBlock Label(string text) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 12, 0, 4),
    };

    private void Browse()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose where to write the chat files" };
        // Only a path that exists is passed on as the starting folder.
        if (Directory.Exists(_folder.Text)) dialog.InitialDirectory = _folder.Text;
        // ShowDialog returns bool?; cancelling the picker leaves the typed folder as it was.
        if (dialog.ShowDialog(this) == true) _folder.Text = dialog.FolderName;
    }

    private async Task RunAsync()
    {
        // The ticked boxes are OR-ed into one flag set; with none ticked it stays None, and
        // Validate gets to decide on that.
        ChatOutput outputs = ChatOutput.None;
        if (_rsmf.IsChecked == true) outputs |= ChatOutput.Rsmf;
        if (_html.IsChecked == true) outputs |= ChatOutput.Html;
        if (_text.IsChecked == true) outputs |= ChatOutput.Text;
        if (_emlBatch.IsChecked == true) outputs |= ChatOutput.EmlBatched;
        if (_emlEach.IsChecked == true) outputs |= ChatOutput.EmlEach;

        var settings = new ChatExportSettings
        {
            Folder = Folder,
            Outputs = outputs,
            Split = (_split.SelectedItem as Choice<ChatSplit>)?.Value ?? ChatSplit.None,
            MaxMessages = int.TryParse(_max.Text.Trim(), out var cap) ? cap : -1,
            TimeZone = (_zone.SelectedItem as Choice<TimeZoneInfo>)?.Value ?? TimeZoneInfo.Utc,
            Custodian = _custodian.Text.Trim(),
            DocIds = _docIds((_scope.SelectedItem as Choice<IReadOnlyCollection<long>?>)?.Value),
        };

        // Problems are joined with spaces into the status line; returning here leaves _cancel null
        // and Export enabled.
        var problems = settings.Validate();
        if (problems.Count > 0)
        {
            _status.Text = string.Join(" ", problems);
            return;
        }

        _cancel = new CancellationTokenSource();
        _go.IsEnabled = false;
        // Progress<string> is made on the UI thread, so reports from the worker update _status
        // through that thread's context.
        var progress = new Progress<string>(s => _status.Text = s);
        try
        {
            // The project is opened and disposed inside the worker, so every run uses its own
            // instance opened from _projectPath.
            Result = await Task.Run(() =>
            {
                using var project = Project.Open(_projectPath);
                return ChatExport.Export(project, settings, progress, _cancel.Token);
            });
            // _cancel is still set here because the finally block hasn't run yet, which is why
            // OnClosing lets a close through when DialogResult is true.
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            // Result stays null and the window stays open after a stop.
            _status.Text = "Stopped. Files already written are kept.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors get this dialog; any other exception leaves RunAsync.
            IdDialog.Show(this, IdDialogKind.Problem, "The chat couldn't be written",
                "Check that the folder can be written to and isn't full.",
                "OK", details: ex.Message);
            _status.Text = "";
        }
        finally
        {
            // Clearing _cancel makes Close close the window again, and enabling Export allows
            // another run.
            _cancel = null;
            _go.IsEnabled = true;
        }
    }
}
