using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Studio.App.Pages;
using Studio.Core.Reporting;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>
/// Connecting to a Relativity workspace: bringing documents in, loading to
/// it, sending coding back and checking productions, all through
/// RelativityWindow. Also the workspace's report branding page.
/// </summary>
public partial class MainWindow
{
    // ---- Relativity --------------------------------------------------------

    private void GetFromRelativity_Click(object sender, RoutedEventArgs e) =>
        OpenRelativity(RelativityPage.Get);

    private void LoadToRelativity_Click(object sender, RoutedEventArgs e) =>
        OpenRelativity(RelativityPage.Load);

    private void SendCodingBack_Click(object sender, RoutedEventArgs e) =>
        OpenRelativity(RelativityPage.Overlay);

    private void ProductionCheck_Click(object sender, RoutedEventArgs e) =>
        OpenRelativity(RelativityPage.ProductionCheck);

    private void RelativityConnections_Click(object sender, RoutedEventArgs e) =>
        OpenRelativity(RelativityPage.Connections);

    /// <summary>
    /// Opens RelativityWindow at the given page, then reloads the workspace or shows its note, and
    /// checks any documents it names.
    /// </summary>
    public void OpenRelativity(RelativityPage page)
    {
        Backstage.IsOpen = false;
        // Opening fresh gives an empty workspace to bring documents into.
        if (_project is null && page == RelativityPage.Get)
        {
            // Creating the workspace can fail or be cancelled; the window needs one, so it doesn't
            // open without it.
            CreateEmpty();
            if (_project is null) return;
        }
        // The scopes of the open workspace are offered as places to start;
        // the whole workspace carries no list of its own.
        var seeds = _project is null ? new List<RelativityWindow.Scope>()
            : ScopeRows().Select(s => new RelativityWindow.Scope(s.Label, s.Kind == DocScope.All ? null : s.RowIds)).ToList();
        // The window covers the native viewer, so it is marked covered while
        // the window is up.
        var win = new RelativityWindow(_project!, page, seeds, null, null) { Owner = this };
        // Reset in finally, so the viewer isn't left covered if the dialog throws.
        Viewer.NativeCovered = true;
        try { win.ShowDialog(); }
        finally { Viewer.NativeCovered = false; }
        if (win.ProjectChanged) ReloadProject(win.ResultMessage ?? "Brought in from Relativity.");
        else if (win.ResultMessage is { } note) StatusText.Text = note;
        // Documents the window asks to check, resolved to rows in this
        // workspace.
        if (win.DocumentsToCheck is { Count: > 0 } toCheck && _project is not null)
        {
            // Ids not found in this workspace are skipped, so the count reported can be lower than
            // the number asked for.
            var rows = toCheck.Select(id => _project.Documents.Find(id)?.RowId)
                .OfType<long>().ToList();
            // Added to what is already checked, not a replacement for it.
            _checked.UnionWith(rows);
            RedrawChecks();
            StatusText.Text = $"Checked the {rows.Count:N0} documents with production findings.";
        }
    }

    /// <summary>
    /// Workspace-level branding: your firm's, this workspace's own, or none.
    /// </summary>
    private FrameworkElement ReportBrandingPage()
    {
        if (_project is not { } project)
            return CardsPage(Lines("Open a workspace to choose its report branding."));
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = "Report branding", FontSize = 15,
            FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong") });
        stack.Children.Add(new TextBlock { Foreground = Ui.Muted, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 6),
            Text = "The name and logo at the top of the reports saved from this workspace. Your firm's details are set in File > Options > Your firm." });
        var choice = WorkspaceBranding.Choice(project);
        var mine = FirmBranding.Load();
        var asMine = R(mine.IsEmpty ? "Your firm's branding (not set up yet: reports show no firm name or logo)"
            : "Your firm's branding (" + (mine.HasFirm ? mine.FirmName : "logo only") + ")", BrandingChoice.Default);
        var custom = R("Different branding for this workspace (for example, a co-counsel's or client's name and logo)", BrandingChoice.Custom);
        var none = R("No branding: just the report title and details", BrandingChoice.None);
        stack.Children.Add(asMine);
        stack.Children.Add(custom);
        stack.Children.Add(none);
        var editor = new BrandingEditor { Margin = new Thickness(24, 8, 0, 0) };
        var saved = WorkspaceBranding.Custom(project);
        // With no custom branding saved yet, the editor starts from the firm's branding as a base
        // to change.
        editor.Value = saved.IsEmpty ? mine : saved;
        stack.Children.Add(editor);
        var show = new CheckBox
        {
            Content = new TextBlock { Text = "Show the client and matter under the report title", TextWrapping = TextWrapping.Wrap },
            IsChecked = WorkspaceBranding.ShowClientMatter(project),
            Margin = new Thickness(0, 14, 0, 0),
        };
        stack.Children.Add(show);
        var saveNote = new TextBlock { Foreground = Ui.Muted, Margin = new Thickness(0, 8, 0, 0) };
        stack.Children.Add(saveNote);
        // Saving on every keystroke would write the file hundreds of times over.
        var pause = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        foreach (var rb in new[] { asMine, custom, none }) rb.Checked += (_, _) => Update();
        // The flag is stored as "1" or "0" and written at once on each click.
        show.Click += (_, _) => { WorkspaceBranding.Save(project, WorkspaceBranding.Choice(project), null, show.IsChecked == true); saveNote.Text = "Saved with the workspace."; };
        pause.Tick += (_, _) => { pause.Stop(); SaveCustom(); };
        // Each change restarts the 600 ms timer, so saving waits for a pause in typing.
        editor.Changed += (_, _) => { pause.Stop(); pause.Start(); };
        // Once the page goes, a pending save is written at once rather than left to fire after the
        // editor is gone; not when the page goes because the workspace was closed.
        editor.Unloaded += (_, _) => { if (pause.IsEnabled && _project == project) SaveCustom(); pause.Stop(); };
        // Runs once at build time, which writes the current choice back and sets whether the
        // editor is enabled.
        Update();
        RadioButton R(string label, BrandingChoice which)
        {
            return new RadioButton { GroupName = "Branding", Content = label, Tag = which, IsChecked = choice == which };
        }
        void Update()
        {
            // The choice falls to UseNone when neither of the other two is checked.
            var pick = (asMine.IsChecked == true ? BrandingChoice.Default
                : custom.IsChecked == true ? BrandingChoice.Custom : BrandingChoice.None);
            WorkspaceBranding.Save(project, pick, null, show.IsChecked == true);
            editor.IsEnabled = pick == BrandingChoice.Custom;
            saveNote.Text = pick == BrandingChoice.Custom
                ? "Fill in this workspace's own branding, and it is saved with it." : "Saved with the workspace.";
        }
        void SaveCustom()
        {
            WorkspaceBranding.Save(project, BrandingChoice.Custom, editor.Value, show.IsChecked == true);
            saveNote.Text = "Saved with the workspace.";
        }
        var card = new Border { Style = (Style)FindResource("Card"), Child = stack };
        return CardsPage(card);
    }
}
