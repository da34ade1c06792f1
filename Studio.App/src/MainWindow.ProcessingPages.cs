using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Studio.App.Pages;
using Studio.Core.Storage;
using Studio.Core.Workspaces;
using Studio.Processing;

namespace Studio.App;

/// <summary>The processing job's page, the processing profiles list, and what their actions reach.</summary>
public partial class MainWindow
{
    /// <summary>The profiles list on screen, refilled after a profile is saved, copied or deleted.</summary>
    private ProfilesHost? _profilesHost;

    /// <summary>One processing job's page, redone from the job's own state while it runs.</summary>
    private FrameworkElement ProcessingJobPage(long id)
    {
        var view = new ProcessingJobView { owner = this, id = id, shown = "", ribbon = [] };
        view.panel = new RibbonActionsPanel(view.GetRibbon);
        AutomationProperties.SetName(view.panel, "Processing job");
        view.panel.Loaded += view.OnLoaded;
        view.Refresh(true);
        return view.panel;
    }

    /// <summary>The processing profiles page: the list, refilled whenever it comes back on screen.</summary>
    private FrameworkElement ProcessingProfilesPage()
    {
        var host = new ProfilesHost { owner = this, host = new ContentControl() };
        host.host.IsVisibleChanged += host.OnVisibleChanged;
        _profilesHost = host;
        host.Refill();
        RibbonAction[] actions =
        [
            new("Profiles", "New profile", "\uE710", "Make a profile, starting from the standard choices.", () =>
            {
                var p = ProcessingProfiles.Standard();
                p.Name = ProcessingProfiles.FreeName("New profile");
                ShowItem("New processing profile", ProcessingProfileEditor(p, null), null);
            }, true),
        ];
        return CardsPageWithActions(actions, Ui.Card("Processing profiles", host.host,
            "Profiles are kept on this computer, so every workspace can use them."));
    }

    /// <summary>Every processing profile, one row each with its actions.</summary>
    private FrameworkElement ProcessingProfilesList()
    {
        var list = new StackPanel();
        var defaultName = ProcessingProfiles.DefaultName;
        foreach (var profile in ProcessingProfiles.All())
        {
            var row = new ProfileRow { owner = this, name = profile.Name,
                links = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center } };
            var line = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            DockPanel.SetDock(row.links, Dock.Right);
            line.Children.Add(row.links);
            var isDefault = profile.Name.Equals(defaultName, StringComparison.OrdinalIgnoreCase);
            line.Children.Add(new TextBlock
            {
                Text = profile.Name + (isDefault ? "  (new jobs start from it)" : "") + (profile.Description.Length > 0 ? " — " + profile.Description : ""),
                Foreground = Ui.Brush("TextStrong"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            });
            row.AddLink(Ui.Link("Open", row.Open, "See and change its choices."));
            row.AddLink(Ui.Link("Copy", row.Copy, "A new profile with the same choices."));
            if (!isDefault) row.AddLink(Ui.Link("Make default", row.MakeDefault, "New jobs start from this profile."));
            if (!ProcessingProfiles.IsStandard(profile.Name)) row.AddLink(Ui.Link("Delete", row.Delete, "Delete this profile. Jobs that used it aren't changed."));
            list.Children.Add(line);
        }
        return list;
    }

    private void RefreshProfilesList() => _profilesHost?.Refill();

    private void OpenProcessingProfile(string name)
    {
        if (ProcessingProfiles.Find(name) is { } profile)
            ShowItem(profile.Name, ProcessingProfileEditor(profile, profile.Name), profile.Name);
    }

    private void CopyProcessingProfile(string name)
    {
        if (ProcessingProfiles.Find(name) is not { } profile) return;
        var copy = profile.Copy();
        copy.Name = ProcessingProfiles.FreeName(name + " copy");
        ShowItem("New processing profile", ProcessingProfileEditor(copy, null), null);
    }

    private void DeleteProcessingProfile(string name)
    {
        if (!ConfirmDelete("“" + name + "”", 1)) return;
        try
        {
            ProcessingProfiles.Delete(name);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            ShowError("The profile couldn't be deleted.", ex);
        }
        RefreshProfilesList();
    }

    /// <summary>After a job is paused, resumed, stopped or forgotten: the jobs list, while it shows, and the counts.</summary>
    private void RefreshJobs()
    {
        if (ActiveTab?.Tag is TabInfo { PageKey: "ProcessingSets" }) ShowPage("ProcessingSets", true);
        QueueRailCounts();
    }

    /// <summary>The documents a processing job made, in the document list.</summary>
    private async void ShowJobDocuments(string name, IReadOnlyList<ProcessingItemRecord> items)
    {
        if (_project is null) return;
        var rows = items.Where(i => i.DocId.Length > 0).Select(i => _project.Documents.Find(i.DocId)?.RowId).OfType<long>().ToList();
        if (rows.Count == 0)
        {
            IdDialog.Show(this, IdDialogKind.Information, "No documents to show", "None of the documents " + name + " made are in the workspace now.", "OK");
            return;
        }
        await ShowRowsInList(rows, "documents from " + name);
    }

    /// <summary>The report the run kept, written beside the other temporary files and opened.</summary>
    private void OpenRunReport(ProcessingRunRecord? run)
    {
        if (_project is null || run is null) return;
        if (_project.Processing.Report(run.Id) is not { } bytes)
        {
            IdDialog.Show(this, IdDialogKind.Information, "No report kept", "This run has no report.", "OK");
            return;
        }
        var path = Path.Combine(Path.GetTempPath(), run.ReportName.Length > 0 ? run.ReportName : $"Processing report {run.Id}.pdf");
        File.WriteAllBytes(path, bytes);
        OpenInShell(path);
    }

    /// <summary>Tries the files a run couldn't open again, with a list of passwords, as process-retry does.</summary>
    private async void RetryRunErrors(ProcessingRunRecord? run, long jobId, string name)
    {
        if (_project is null || run is null || BlockedWhileReadOnly(null)) return;
        var pick = new OpenFileDialog { Title = "Passwords to try on " + name, Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*" };
        if (pick.ShowDialog(this) != true) return;
        var passwords = File.ReadAllLines(pick.FileName).Where(l => l.Length > 0).ToList();
        var source = Path.GetFileName(pick.FileName);
        var path = _project.FilePath;
        var isWorkspace = _workspace is not null;
        BusyText.Text = "Trying the passwords on " + name + "'s errors…";
        BusyOverlay.Visibility = Visibility.Visible;
        try
        {
            var result = await Task.Run(() =>
            {
                if (isWorkspace)
                {
                    using var workspace = Workspace.Open(path);
                    return ProcessingJob.RetryErrors(workspace, run.Id, passwords, source);
                }
                using var project = Project.Open(path);
                return ProcessingJob.RetryErrors(project, run.Id, passwords, source);
            });
            ReloadProject($"Tried again: {result.Summary.Documents:N0} documents, {result.Summary.Errors:N0} errors left.");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            ShowError("The errors couldn't be tried again.", ex);
        }
        finally
        {
            BusyOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Opens a file or folder the way the shell does.</summary>
    private void OpenInShell(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    /// <summary>The first scroll viewer inside an element, searched breadth-first.</summary>
    private static ScrollViewer? FindScroll(DependencyObject root)
    {
        var queue = new Queue<DependencyObject>([root]);
        while (queue.Count > 0)
        {
            var at = queue.Dequeue();
            if (at is ScrollViewer scroll) return scroll;
            foreach (var child in LogicalTreeHelper.GetChildren(at).OfType<DependencyObject>()) queue.Enqueue(child);
        }
        return null;
    }

    /// <summary>Export the documents a tool is run on, else those the list shows, with a load file.</summary>
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null) return;
        ExportRows(_toolScope is var (_, ids) ? [.. ids] : _rows?.Ids ?? _project.Grid.RowIds(GridSort.LoadOrder));
    }
}
