/*
 * Find and replace options are collected here, and each change to them restarts a 450 ms timer
 * that then runs a preview on a worker thread over a separate connection opened from the project's
 * file path. A version counter drops previews and errors from runs that a newer run has overtaken.
 * Apply makes the same FindReplace call with apply set to true, keeps the result and closes with
 * true, and Cancel does nothing while it runs. Only editable text or choice columns are offered as
 * fields.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.App;

// ----------------------------------------------------------------
// Find and replace
//
// Find what / Replace with, Whole value only, Match case, Use pattern,
// the fields to look in and the documents to change.
//
// The grid shows a preview of the first 500 changes made as you type.
// With Whole value only and nothing to find, "Replace" fills in the blank values.
// ----------------------------------------------------------------

/// <summary>The Find and Replace window.</summary>
public partial class FindReplaceWindow : Window
{
    private readonly Project _project;
    private readonly IReadOnlyDictionary<DocScope, IReadOnlyCollection<long>> _scopes;
    private readonly List<FieldItem> _fields;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private bool _running;

    public FindReplaceWindow(Project project, IReadOnlyList<ColumnInfo> columns, ColumnInfo? start,
        IReadOnlyList<(DocScope Scope, string Label, IReadOnlyCollection<long>? Rows)> scopes)
    {
        InitializeComponent();
        _project = project;

        // The timer debounces typing, so a preview runs 450 ms after the last change; Tick stops
        // the timer so it fires once, and the preview task is not awaited.
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        _timer.Tick += (_, _) => { _timer.Stop(); _ = Preview(); };

        // A scope whose Rows is null keeps null here, and Rows later hands that null to
        // FindReplace unchanged; two entries with the same scope would make ToDictionary throw.
        _scopes = scopes.ToDictionary(s => s.Scope, s => s.Rows!);
        // With a start column only its field is ticked, and with none every field is.
        _fields = columns
            .Where(c => c.CanEdit && (c.Type.IsText() || c.Type.IsChoice()))
            .Select(c => new FieldItem(c.Name) { Include = start == null || c.Column == start.Column })
            .ToList();
        // When the start column is not an editable text or choice field, nothing would be ticked,
        // so every field is ticked instead.
        if (_fields.Count > 0 && !_fields.Any(f => f.Include))
            foreach (var field in _fields)
                field.Include = true;
        FieldList.ItemsSource = _fields;
        ScopeCombo.ItemsSource = scopes.Select(s => new Choice<DocScope>(s.Scope, s.Label)).ToList();
        ScopeCombo.SelectedIndex = 0;
        PreviewKeyDown += (_, e) =>
            {
        // Handled keeps F1 from reaching the focused control after help opens.
        if (e.Key == System.Windows.Input.Key.F1) { Help_Click(this, e); e.Handled = true; }
            };

        Loaded += (_, _) => FindBox.Focus();
        Show(_fields.Count == 0
            ? "There are no text or choice fields that can be changed."
            : "Type what to find.");
    }

    /// <summary>The result, when <c>DialogResult</c> is <c>true</c>.</summary>
    public EditResult? Result { get; private set; }

    // ----------------------------------------------------------------
    // The options
    // ----------------------------------------------------------------

    private void Settings_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized)
            return;              // events the XAML raises while it loads come before the timer exists
        // Stopping before starting resets the wait, so a change made mid-wait pushes the preview
        // back a full interval.
        _timer.Stop();
        _timer.Start();
    }

    private void AllFields_Click(object sender, RoutedEventArgs e) => SetAll(true);
    private void NoFields_Click(object sender, RoutedEventArgs e) => SetAll(false);

    private void SetAll(bool include)
    {
        foreach (var field in _fields)
            field.Include = include;
        // Going through Settings_Changed makes ticks set from code refresh the preview just as a
        // click would.
        Settings_Changed(this, new RoutedEventArgs());
    }

    /// <summary>
    /// This snapshot of the controls is taken on the UI thread, because the worker thread cannot
    /// read them.
    /// </summary>
    private FindReplaceSpec Spec() => new()
    {
        Find = FindBox.Text,
        Replace = ReplaceBox.Text,
        Fields = _fields.Where(f => f.Include).Select(f => f.Name).ToList(),
        MatchCase = CaseCheck.IsChecked == true,
        WholeValue = WholeCheck.IsChecked == true,
        UsePattern = PatternCheck.IsChecked == true,
    };

    /// <summary>
    /// With no scope selected, an empty row set is used.
    /// </summary>
    private IReadOnlyCollection<long>? Rows =>
        ScopeCombo.SelectedItem is Choice<DocScope> c ? _scopes[c.Value] : Array.Empty<long>();

    // ----------------------------------------------------------------
    // The preview
    // ----------------------------------------------------------------

    private int _version;

    private async Task Preview()
    {
        // Each run takes a new version number; if runs 3 and 4 overlap and run 3 finishes later,
        // it sees _version 4 and shows nothing.
        var version = ++_version;
        // Apply stays off until a current preview finds at least one value.
        ApplyButton.IsEnabled = false;
        var spec = Spec();
        if (spec.Fields.Count == 0)
        {
            Show("Tick at least one field to look in.", error: true);
            PreviewList.ItemsSource = null;
            return;
        }
        // An empty find is allowed only with Whole value, where it targets blank values.
        if (spec.Find.Length == 0 && !spec.WholeValue)
        {
            Show("Type what to find, or tick Whole value only to fill in blank values.");
            PreviewList.ItemsSource = null;
            return;
        }

        Show("Looking…");
        // Rows and the path are read before Task.Run, since the combo box can only be read on the
        // UI thread.
        var rows = Rows;
        var path = _project.FilePath;
        try
        {
            // A separate connection, opened on a worker thread.
            var result = await Task.Run(() =>
            {
                using var project = Project.Open(path);
                // Only 500 changes come back for the grid, while Values counts every match.
                return project.Edits.FindReplace(spec, rows, apply: false, 500);
            });
            if (version != _version)
                return;                        // the reader has changed its mind since

            PreviewList.ItemsSource = result.Preview.Select(BatchUpdateWindow.Row.From).ToList();
            // With 1,200 values and 500 previewed, the title reads "first 500 shown".
            PreviewTitle.Text = result.Values > result.Preview.Count
                ? $"What will change (first {result.Preview.Count:N0} shown)"
                : "What will change";
            Show(result.Values == 0
                ? "No matches."
                : $"{FilterText.Count(result.Values, "value")} in {FilterText.Count(result.Documents, "document")} will change.");
            ApplyButton.IsEnabled = result.Values > 0;
            ApplyButton.Content = result.Values > 0 ? "Replace " + FilterText.Count(result.Values, "value") : "Replace";
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or SqliteException or RegexMatchTimeoutException)
        {
            // A stale run's error is dropped so it cannot overwrite the current status; other
            // exception types are not caught here.
            if (version == _version)
                Show(ex is RegexMatchTimeoutException
                    ? "That pattern takes too long to run. Make it simpler."
                    : ex.Message,
                    error: true);
        }
    }

    /// <summary>Carries out the replacement and closes with <c>true</c>.</summary>
    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Spec and rows are taken at click time, so they reflect the controls now, even when the
        // shown preview came from earlier settings.
        var spec = Spec();
        var rows = Rows;
        var path = _project.FilePath;
        // While this flag is set, Cancel does not close the window.
        _running = true;
        ApplyButton.IsEnabled = false;
        Show("Replacing…");
        try
        {
            // Its own connection
            Result = await Task.Run(() =>
            {
                using var project = Project.Open(path);
                return project.Edits.FindReplace(spec, rows, apply: true, 200);
            });
            // Setting DialogResult closes the window; WPF allows this only for a window shown as a
            // dialog.
            DialogResult = true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or SqliteException or RegexMatchTimeoutException)
        {
            Show("Nothing was changed. " + ex.Message, error: true);
            // The window stays open, and Apply is enabled again so the options can be changed or
            // the replacement tried again.
            ApplyButton.IsEnabled = true;
        }
        finally
        {
            _running = false;
        }
    }

    // ----------------------------------------------------------------
    // Internals
    // ----------------------------------------------------------------

    private void Show(string message, bool error = false)
    {
        StatusText.Text = message;
        // FindResource throws if no resource has that key.
        StatusText.Foreground = (Brush)FindResource(error ? "Danger" : "TextStrong");
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (!_running)
            DialogResult = false;
    }
    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
            // DragMove works only while the left button is down, hence the check.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }

    private void Help_Click(object sender, RoutedEventArgs e) => HelpTopics.Show(this, HelpTopics.FindReplace);

    /// <summary>A field in the list, ticked when it is looked in.</summary>
    private sealed class FieldItem : INotifyPropertyChanged
    {
        private bool _include;

        public FieldItem(string name) => Name = name;

        public string Name { get; }

        public bool Include
        {
            get => _include;
            set
            {
                // PropertyChanged is raised on every set, even when the value is unchanged, so
                // ticks changed in code also show in the list.
                _include = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Include)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
