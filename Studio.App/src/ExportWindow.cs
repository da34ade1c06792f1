using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Studio.Core.Storage;
using Studio.Formats;
using Studio.Imaging;

namespace Studio.App;

/// <summary>
/// Exports documents with a load file, the way the command line's export does: a saved profile or a layout,
/// the image lists, whether the files are copied (with exhibit stamps and marked redactions burned in), and a
/// volume name. Only the picked documents go when some were picked.
/// </summary>
internal sealed class ExportWindow : Window
{
    private readonly Project _project;
    private readonly IReadOnlySet<string>? _docIds;
    private readonly TextBox _folder = new() { Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBox _volume = new() { Height = 28, VerticalContentAlignment = VerticalAlignment.Center, Text = "VOL001" };
    private readonly ComboBox _profile = new() { Height = 28, DisplayMemberPath = nameof(Choice<int>.Text) };
    private readonly ComboBox _layout = new() { Height = 28, DisplayMemberPath = nameof(Choice<int>.Text) };
    private readonly CheckBox _opticon = new() { Content = "Opticon (.opt)", IsChecked = true };
    private readonly CheckBox _ipro = new() { Content = "IPRO (.lfp)", Margin = new Thickness(12, 0, 0, 0) };
    private readonly CheckBox _summation = new() { Content = "Summation (.dii)", Margin = new Thickness(12, 0, 0, 0) };
    private readonly CheckBox _trial = new() { Content = "TrialDirector (.oll)", Margin = new Thickness(12, 0, 0, 0) };
    private readonly CheckBox _copy = new() { Content = "Copy the images, natives and text into the export", IsChecked = true, Margin = new Thickness(0, 10, 0, 0) };
    private readonly CheckBox _marks = new() { Content = "Put exhibit stamps and marked redactions on the copied images", IsChecked = true, Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
    private readonly Button _go;
    private CancellationTokenSource? _cancel;

    /// <summary>What the export wrote, once it has finished.</summary>
    public ExportResult? Result { get; private set; }

    public ExportWindow(Project project, IReadOnlySet<string>? docIds)
    {
        _project = project;
        _docIds = docIds is { Count: > 0 } ? docIds : null;
        ToolUi.Setup(this, "Export", 620);

        _folder.Text = Path.Combine(Path.GetDirectoryName(project.FilePath) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), project.Name + " export");
        var profiles = new List<Choice<ExportProfile?>> { new(null, "None: choose below") };
        try
        {
            profiles.AddRange(LoadFileProfiles.ListExport().Select(p => new Choice<ExportProfile?>(p, p.Name ?? "(no name)")));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            _status.Text = "The saved export profiles couldn't be read: " + ex.Message;
        }
        _profile.ItemsSource = profiles;
        _profile.SelectedIndex = 0;
        _layout.ItemsSource = new List<Choice<(DelimitedFormat, string, DataFileKind)>>
        {
            new((DelimitedFormat.Concordance, ".dat", DataFileKind.Delimited), "Concordance (.dat)"),
            new((DelimitedFormat.Presets.First(p => p.Name == "Tab").Format, ".txt", DataFileKind.Delimited), "Tab-delimited text (.txt)"),
            new((DelimitedFormat.Concordance, ".xlsx", DataFileKind.Excel), "Excel spreadsheet (.xlsx)"),
            new((DelimitedFormat.Concordance, ".xml", DataFileKind.EdrmXml), "EDRM XML (.xml)"),
        };
        _layout.SelectedIndex = 0;
        _profile.SelectionChanged += (_, _) => _layout.IsEnabled = _profile.SelectedIndex == 0;
        _copy.Click += (_, _) => _marks.IsEnabled = _copy.IsChecked == true;

        var stack = new StackPanel { Margin = new Thickness(18) };
        stack.Children.Add(ToolUi.Note(_docIds is null
            ? "Every document in the workspace is exported."
            : $"The {_docIds.Count:N0} picked documents are exported."));
        stack.Children.Add(Label("Write to"));
        var folderRow = new DockPanel();
        var browse = ToolUi.Button("Browse…", (_, _) => Browse(), left: 8);
        DockPanel.SetDock(browse, Dock.Right);
        folderRow.Children.Add(browse);
        folderRow.Children.Add(_folder);
        stack.Children.Add(folderRow);
        stack.Children.Add(Label("Saved export profile"));
        stack.Children.Add(_profile);
        stack.Children.Add(Label("Load file"));
        stack.Children.Add(_layout);
        stack.Children.Add(Label("Image lists"));
        var images = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var box in new[] { _opticon, _ipro, _summation, _trial }) images.Children.Add(box);
        stack.Children.Add(images);
        stack.Children.Add(Label("Volume name"));
        stack.Children.Add(_volume);
        stack.Children.Add(_copy);
        stack.Children.Add(_marks);

        var row = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        // While an export runs, Close cancels it instead of closing the window.
        var close = ToolUi.Button("Close", (_, _) => { if (_cancel is not null) _cancel.Cancel(); else Close(); });
        _go = ToolUi.Button("Export", async (_, _) => await RunAsync(), primary: true);
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(_go, Dock.Right);
        row.Children.Add(close);
        row.Children.Add(_go);
        row.Children.Add(_status);
        stack.Children.Add(row);
        Content = stack;
    }

    private static TextBlock Label(string text) => new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) };

    private void Browse()
    {
        var dialog = new OpenFolderDialog { Title = "Export to", InitialDirectory = Directory.Exists(_folder.Text) ? _folder.Text : "" };
        if (dialog.ShowDialog(this) == true) _folder.Text = dialog.FolderName;
    }

    /// <summary>What was picked in the window, read on its own thread before the export starts.</summary>
    private sealed record Picked(string Folder, ExportProfile? Profile, (DelimitedFormat Format, string Extension, DataFileKind Kind) Layout,
        HashSet<ImageFileKind> Lists, bool Copy, bool Marks, string Volume);

    private Picked Pick()
    {
        var lists = new HashSet<ImageFileKind>();
        if (_opticon.IsChecked == true) lists.Add(ImageFileKind.Opticon);
        if (_ipro.IsChecked == true) lists.Add(ImageFileKind.Ipro);
        if (_summation.IsChecked == true) lists.Add(ImageFileKind.Summation);
        if (_trial.IsChecked == true) lists.Add(ImageFileKind.TrialDirector);
        return new Picked(_folder.Text.Trim(), (_profile.SelectedItem as Choice<ExportProfile?>)?.Value,
            ((Choice<(DelimitedFormat, string, DataFileKind)>)_layout.SelectedItem).Value, lists,
            _copy.IsChecked == true, _marks.IsChecked == true, _volume.Text.Trim());
    }

    /// <summary>The settings as the command line builds them: defaults, then the profile, then what's ticked here.</summary>
    private ExportSettings Settings(Project project, Picked picked)
    {
        var settings = new ExportSettings
        {
            OutputFolder = picked.Folder,
            Columns = ExportSettings.DefaultColumns(project),
            OnlyDocIds = _docIds,
        };
        if (picked.Profile is { } profile)
        {
            profile.ApplyTo(settings, project);
        }
        else
        {
            settings.DataFormat = picked.Layout.Format;
            settings.DataExtension = picked.Layout.Extension;
            settings.DataKind = picked.Layout.Kind;
            settings.ImageFiles = picked.Lists;
            settings.CopyFiles = picked.Copy;
        }
        if (picked.Volume.Length > 0) settings.VolumeName = picked.Volume;
        if (settings.CopyFiles && settings.CopyImages && picked.Marks)
            settings.ImageProcessor = ExportImages.WithMarks(settings.ImageProcessor as ExportImages, project, true, true, true);
        return settings;
    }

    private async Task RunAsync()
    {
        if (_folder.Text.Trim().Length == 0)
        {
            _status.Text = "Choose a folder to export to.";
            return;
        }
        // What's picked is read here, on the window's thread; the export itself runs over its own
        // connection to the workspace, as the command line's does.
        var picked = Pick();
        ExportSettings? settings = null;
        var path = _project.FilePath;
        _cancel = new CancellationTokenSource();
        _go.IsEnabled = false;
        var progress = new Progress<ImportProgress>(p => _status.Text = p.Stage + (p.Records > 0 ? $" ({p.Records:N0})" : "") + "…");
        var cancel = _cancel.Token;
        try
        {
            Result = await Task.Run(() =>
            {
                using var project = Project.Open(path);
                settings = Settings(project, picked);
                return Exporter.Run(project, settings, progress, cancel);
            });
            var r = Result;
            _status.Text = r.Cancelled ? "The export was stopped."
                : $"{r.Documents:N0} documents, {r.Pages:N0} pages written" + (r.FilesCopied > 0 ? $", {r.FilesCopied:N0} files copied" : "")
                  + (r.MissingFiles.Count > 0 ? $"; {r.MissingFiles.Count:N0} files weren't found" : "") + ".";
            AppEventLog.Report("Export", r.Warnings.Select(w => (EventSeverity.Warning, (string?)null, w))
                .Concat(r.MissingFiles.Select(f => (EventSeverity.Warning, (string?)f, "Not found, not copied.")))
                .Append((EventSeverity.Note, null, _status.Text)));
            if (!r.Cancelled && IdDialog.Show(this, IdDialogKind.Information, "Export finished", _status.Text, "Open the folder", null, "Close") == IdDialogChoice.Primary)
            {
                try { Process.Start(new ProcessStartInfo(settings!.LoadFileFolder) { UseShellExecute = true }); }
                catch (System.ComponentModel.Win32Exception) { }
            }
        }
        catch (OperationCanceledException)
        {
            _status.Text = "The export was stopped.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException or ArgumentException or Microsoft.Data.Sqlite.SqliteException)
        {
            _status.Text = "";
            IdDialog.Show(this, IdDialogKind.Problem, "The export didn't finish.", ex.Message);
        }
        finally
        {
            _cancel = null;
            _go.IsEnabled = true;
        }
    }
}
