/*
 * The Relativity window's page handling: the left steps rail, the pages in the right-hand box, the
 * footer buttons, the result box, the connection combo and the loading of workspaces. ShowPage is
 * the single redraw point. It reads the current page (_page), the cached page results (_results),
 * the loading banner (_loading) and whether a project is open, then rebuilds the rail and footer.
 * Picking a connection goes through UseConnection. That drops the old client, workspace and
 * results, then starts LoadWorkspacesAsync, which may pick a workspace itself. A shared
 * cancellation source (_listCancel) lets a newer connection or a manual workspace pick stop a
 * listing that is still running.
 */
using System.IO;
using System.Net.Http;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Relativity;
using Studio.Relativity.Connections;
using Studio.Relativity.Helpers;
using Studio.Relativity.Http;
using Studio.Relativity.Overlay;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Control = System.Windows.Controls.Control;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using TextDataFormat = System.Windows.TextDataFormat;
using ZipArchive = System.IO.Compression.ZipArchive;
using ZipArchiveMode = System.IO.Compression.ZipArchiveMode;

namespace Studio.App;

/// <summary>The Relativity window: the steps rail on the left, the page the user is on in the right-hand
/// box, the connection bar across the top, and Back / the page's own button / Close along the bottom.</summary>
public partial class RelativityWindow : Window
{
    public RelativityWindow(Project? project, RelativityPage startPage, IReadOnlyList<Scope> scopes,
        ConnectionStore? store = null, string? recentPath = null)
    {
        InitializeComponent();
        _store = store ?? new ConnectionStore();
        _recentPath = recentPath;
        _recent = RelativityRecent.Load(recentPath);
        _projectPath = project?.FilePath;
        // Without a project the field list is empty rather than null, so later code can enumerate
        // it without checks.
        _projectFields = project?.Fields.All.Select(f => (f.Name, f.Type)).ToList() ?? new();
        // An empty scope list is replaced by one scope named "All documents" with a null second
        // value, so there is always at least one scope to offer.
        _scopes = scopes.Count > 0 ? scopes : new[] { new Scope("All documents", null) };

        // How to sign in.
        AuthCombo.ItemsSource = new List<Choice<RelativityAuthKind>>
        {
            new(RelativityAuthKind.WebLogin, "Relativity's login page (works with codes, no setup)"),
            new(RelativityAuthKind.ClientCredentials, "Client ID and secret"),
            new(RelativityAuthKind.Password, "User name and password"),
            new(RelativityAuthKind.Browser, "OAuth2 sign-in page (needs a client ID)"),
        };
        // Index 0 is the WebLogin entry, the first item in the list above.
        AuthCombo.SelectedIndex = 0;
        SetUpStaticChoices();

        // Each picker item is cast to RelativityWorkspace, so the picker's Items must hold only
        // workspaces or the cast throws.
        WorkspacePicker.TextOf = w => ((RelativityWorkspace)w).Name;
        WorkspacePicker.Placeholder = "Pick a workspace";
        WorkspacePicker.FindHint = "Type part of a workspace name";
        WorkspacePicker.ItemsName = "workspaces";
        WorkspacePicker.Picked += WorkspacePicker_Picked;

        // F1 anywhere on a page opens that page's help.
        PreviewKeyDown += (_, e) =>
        {
            // The handler is attached to PreviewKeyDown, so F1 is caught before the focused
            // control sees it; marking it handled stops the key going further.
            if (e.Key == System.Windows.Input.Key.F1)
            {
                Help_Click(this, e);
                e.Handled = true;
            }
        };

        // The steps run in order: connection list, then connection combo, then page.
        // FillConnectionCombo can call UseConnection, and because IsLoaded is already true here it
        // redraws, so ShowPage below is the final redraw.
        Loaded += (_, _) =>
        {
            LoadConnectionList(null);
            FillConnectionCombo(_recent.Connection);
            // If no connection exists and the start page is not the zero-valued one, the window
            // opens on Connections instead. For example, starting on Get with an empty combo shows
            // Connections plus the status hint below.
            ShowPage(startPage != 0 && ConnectionCombo.Items.Count == 0 ? RelativityPage.Connections : startPage);
            if (ConnectionCombo.Items.Count == 0 && startPage != 0) { StatusText.Text = "Add a connection to Relativity first."; }
        };
    }

    /// <summary>The open project's fields were changed from here. The host should
    /// save and refresh.</summary>
    public bool ProjectChanged { get; private set; }
    /// <summary>What the workspace work did.</summary>
    public string? ResultMessage { get; private set; }
    /// <summary>For Production check: which documents to look at. Null means all of them.</summary>
    public IReadOnlyCollection<string>? DocumentsToCheck { get; private set; }

    /// <summary>
    /// Whether a project is open is judged only by its file path being non-null.
    /// </summary>
    private bool HasProject => _projectPath is not null;
    /// <summary>Connection is the only page that doesn't need an open project: a person who wants to
    /// sign in should not have to open a case first.</summary>
    private static bool NeedsProject(RelativityPage page) => page != RelativityPage.Connections;

    // ----- The rail and the pages -----

    private void BuildRail()
    {
        // The rail is rebuilt from nothing on each call, so the highlight, bold title and
        // background always follow the current _page.
        PageRail.Children.Clear();
        foreach (var (page, title, summary, icon) in Pages)
        {
            var current = page == _page;
            var marker = new Border { Width = 3, Background = current ? (Brush)FindResource("Amber") : Brushes.Transparent, Margin = new Thickness(0, 0, 12, 0) };
            var glyph = new TextBlock { Text = icon, FontFamily = (FontFamily)FindResource("IconFont"), FontSize = 16,
                Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0), Opacity = current ? 1 : 0.8 };
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = title, Foreground = Brushes.White, FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal });
            text.Children.Add(new TextBlock { Text = summary, Foreground = (Brush)FindResource("InkText"), FontSize = 11 });

            var row = new DockPanel();
            System.Windows.Controls.DockPanel.SetDock(marker, System.Windows.Controls.Dock.Left);
            System.Windows.Controls.DockPanel.SetDock(glyph, System.Windows.Controls.Dock.Left);
            row.Children.Add(marker);
            row.Children.Add(glyph);
            row.Children.Add(text);

            var button = new Button { Content = row, Style = (Style)FindResource("RailButton"),
                Background = current ? (Brush)FindResource("InkRaised") : Brushes.Transparent };
            // The button's content is a composite panel, so the title is set as its automation
            // name for screen readers.
            System.Windows.Automation.AutomationProperties.SetName(button, title);
            // The foreach variable is fresh on each pass, so each button opens its own page.
            button.Click += (_, _) => ShowPage(page);
            PageRail.Children.Add(button);
        }
    }

    /// <summary>
    /// Exactly one content panel is chosen, in this priority: the no-project text, then a cached
    /// result, then the loading panel, then the page's form. For example, Get with a project, no
    /// result and _loading set shows only LoadingPanel. The Connections panel ignores results and
    /// loading.
    /// </summary>
    private void ShowPage(RelativityPage page)
    {
        _page = page;
        ProblemText.Text = "";
        var needsProject = NeedsProject(page) && !HasProject;
        var result = needsProject ? null : _results.GetValueOrDefault(page);
        // The loading panel never replaces the zero-valued page, and it is not shown over a cached
        // result.
        var loading = _loading is not null && page != 0 && !needsProject && result is null;
        ConnectionsPage.Visibility = Vis(page == RelativityPage.Connections);
        GetPage.Visibility = Vis(page == RelativityPage.Get && !needsProject && result is null && !loading);
        LoadPage.Visibility = Vis(page == RelativityPage.Load && !needsProject && result is null && !loading);
        OverlayPage.Visibility = Vis(page == RelativityPage.Overlay && !needsProject && result is null && !loading);
        CheckPage.Visibility = Vis(page == RelativityPage.ProductionCheck && !needsProject && result is null && !loading);
        ResultPage.Visibility = Vis(result is not null);
        NoProjectText.Visibility = Vis(needsProject);
        LoadingPanel.Visibility = Vis(loading);
        WorkspaceBar.Visibility = Vis(page != RelativityPage.Connections);
        // The result box is shared by all pages, so the cached result has to draw itself into it
        // on each show.
        result?.Render();
        BuildRail();
        UpdateFooter();
    }

    private static Visibility Vis(bool show) => show ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>A page's own button hands over what it did; the page reloads with it instead of the form.</summary>
    private void ShowResult(RelativityPage page, PageResult result)
    {
        // The result is cached on every call. The view redraws only if the user is still on that
        // page, so a run that finishes after the user moved away does not pull them back.
        _results[page] = result;
        if (_page == page) { ShowPage(page); }
    }

    private void UpdateFooter()
    {
        var busy = _busy is not null;
        _results.TryGetValue(_page, out var result);
        // This mirrors ShowPage: a result hidden behind the no-project text gets no Back, Extra or
        // result action either.
        if (NeedsProject(_page) && !HasProject) { result = null; }
        BackButton.Visibility = Vis(result is not null);
        BackButton.Content = result?.BackText ?? "Change settings";
        SetExtra(Extra1Button, result?.Extra1);
        SetExtra(Extra2Button, result?.Extra2);
        string? action = null;
        var enabled = false;
        if (result is not null)
        {
            // Primary deconstructs into its text, a second value and whether it can be used; only
            // the text and the usable flag drive the button.
            if (result.Primary is (var text, _, var usable)) { action = text; enabled = usable; }
        }
        else if (!NeedsProject(_page) || HasProject)
        {
            action = _page switch
            {
                RelativityPage.Get => "Get documents",
                RelativityPage.Load => "Check the load",
                RelativityPage.Overlay => "Check",
                RelativityPage.ProductionCheck => "Run the check",
                _ => null,
            };
            // A form's action is enabled only when both a signed-in client and a chosen workspace
            // exist.
            enabled = _ws is not null && _client is not null;
        }
        ActionButton.Visibility = Vis(action is not null);
        ActionButton.Content = action ?? "";
        ActionButton.IsEnabled = enabled && !busy;
        // IsDefault lets Enter press the action button, except on the zero-valued page.
        ActionButton.IsDefault = action is not null && _page != 0;
        // The chained assignment gives Back and both Extra buttons the same enabled state: off
        // while a run is busy.
        BackButton.IsEnabled = Extra1Button.IsEnabled = Extra2Button.IsEnabled = !busy;
        CloseButton.Content = busy ? "Cancel" : "Close";
    }

    /// <summary>
    /// The extra's callback is parked in the button's Tag; Extra1_Click and Extra2_Click read it
    /// back, and a null extra hides the button and clears the Tag.
    /// </summary>
    private static void SetExtra(Button button, (string Text, Action Run)? extra)
    {
        button.Visibility = Vis(extra is not null);
        button.Content = extra?.Text ?? "";
        button.Tag = extra?.Run;
    }

    private void Action_Click(object sender, RoutedEventArgs e)
    {
        if (_busy is not null) { return; } // one run at a time; the button is disabled anyway
        // A cached result's own primary action takes precedence over the page's form action.
        if (_results.TryGetValue(_page, out var result)) { result.Primary?.Run(); return; }
        switch (_page)
        {
            // The async runs are started without awaiting, so the click handler returns at once.
            case RelativityPage.Get: RunGetAsync(); break;
            case RelativityPage.Load: PreviewLoadAsync(); break;
            case RelativityPage.Overlay: PreviewOverlayAsync(); break;
            case RelativityPage.ProductionCheck: RunCheckAsync(); break;
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Dropping the cached result makes ShowPage fall back to the page's form.
        _results.Remove(_page);
        ShowPage(_page);
    }

    private void Extra1_Click(object sender, RoutedEventArgs e) => (Extra1Button.Tag as Action)?.Invoke();
    private void Extra2_Click(object sender, RoutedEventArgs e) => (Extra2Button.Tag as Action)?.Invoke();

    // ----- The result box: heading, tiles, sections, an optional grid -----

    private void ResetResult(string title, string summary)
    {
        // The result box is shared, so everything a previous result added is cleared first. The
        // default grid headers are put back, and the grid row collapses to zero height while the
        // text row takes all the space.
        ResultTitle.Text = title;
        ResultSummary.Text = summary;
        ResultTiles.Children.Clear();
        ResultSections.Children.Clear();
        StepsPanel.Visibility = Visibility.Collapsed;
        StepsBox.Text = "";
        FindingsGrid.Visibility = Visibility.Collapsed;
        FindingsGrid.ItemsSource = null;
        var headers = new[] { "Finding", "Document", "First page", "Last page", "More" };
        // The loop stops at whichever is shorter, the columns or the headers, so a grid with fewer
        // columns just skips the extra names.
        for (var i = 0; i < FindingsGrid.Columns.Count && i < headers.Length; i++) { FindingsGrid.Columns[i].Header = headers[i]; }
        ResultTextRow.Height = new GridLength(1, GridUnitType.Star);
        ResultGridRow.Height = new GridLength(0);
        ResultScroll.MaxHeight = double.PositiveInfinity;
    }

    private void AddTile(string label, long value, bool alarm = false)
    {
        // The tile turns red only when it is an alarm and the value is above zero. An alarm tile
        // reading 0 keeps the normal brand colour.
        var tile = new Border
        {
            Background = alarm && value > 0 ? (Brush)FindResource("DangerSoft") : (Brush)FindResource("BrandSoft"),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(14, 8, 14, 8),
            Margin = new Thickness(0, 0, 10, 8),
            MinWidth = 120,
        };
        var stack = new StackPanel();
        // "N0" adds group separators and no decimals, so 12345 shows as "12,345" in an English
        // culture.
        stack.Children.Add(new TextBlock
        {
            Text = value.ToString("N0"), FontSize = 18, FontWeight = FontWeights.SemiBold,
            Foreground = alarm && value > 0 ? (Brush)FindResource("Danger") : (Brush)FindResource("TextStrong"),
        });
        stack.Children.Add(new TextBlock { Text = label, Foreground = (Brush)FindResource("TextMuted"), FontSize = 11 });
        tile.Child = stack;
        ResultTiles.Children.Add(tile);
    }

    private void AddSection(string title, IEnumerable<string> lines, bool problem = false)
    {
        // Blank and whitespace-only lines are dropped. If none remain, no heading is drawn either.
        var items = lines.Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        if (items.Count == 0) { return; }
        // The first section gets no top margin, and later ones get 14, so the spacing sits only
        // between sections.
        var heading = new TextBlock
        {
            Text = title, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, ResultSections.Children.Count == 0 ? 0 : 14, 0, 4),
            Foreground = problem ? (Brush)FindResource("Danger") : (Brush)FindResource("TextStrong"),
        };
        ResultSections.Children.Add(heading);
        foreach (var line in items)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var bullet = new TextBlock { Text = "•", Margin = new Thickness(2, 0, 8, 0),
                Foreground = problem ? (Brush)FindResource("Danger") : (Brush)FindResource("TextMuted") };
            System.Windows.Controls.DockPanel.SetDock(bullet, System.Windows.Controls.Dock.Left);
            row.Children.Add(bullet);
            row.Children.Add(new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("TextStrong") });
            ResultSections.Children.Add(row);
        }
    }

    // ----- The connection list -----

    private void FillConnectionCombo(string? select)
    {
        IReadOnlyList<ConnectionProfile> profiles;
        // A store that can't be read shows an empty list and the error in the bar instead of
        // failing the window.
        try { profiles = _store.List(); } catch (InvalidDataException ex) { profiles = Array.Empty<ConnectionProfile>(); SetBarStatus(ex.Message, true); }
        var choices = profiles.Select(p => new Choice<ConnectionProfile>(p, p.Name)).ToList();
        // _suppress stops ConnectionCombo_SelectionChanged from switching connections while the
        // list is refilled; the code below decides whether to switch.
        _suppress = true;
        ConnectionCombo.ItemsSource = choices;
        // The saved name is matched case-insensitively. With no match, a single connection is
        // picked on its own; otherwise nothing is selected.
        ConnectionCombo.SelectedItem = choices.FirstOrDefault(c => string.Equals(c.Text, select, StringComparison.OrdinalIgnoreCase))
            ?? (choices.Count == 1 ? choices[0] : null);
        _suppress = false;
        var selected = (ConnectionCombo.SelectedItem as Choice<ConnectionProfile>)?.Value;
        // Sign in again only when the connection is not the one already in use: picking the same
        // connection twice should not contact the source again.
        if (selected is null || _profile is null || !SameProfile(selected, _profile)) { UseConnection(selected); }
    }

    /// <summary>
    /// Secrets and passwords are compared too, so a connection whose saved secret changed counts as
    /// different and signs in again.
    /// </summary>
    private static bool SameProfile(ConnectionProfile a, ConnectionProfile b) =>
        string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase) && a.Host == b.Host && a.Platform == b.Platform
        && a.Auth == b.Auth && a.ClientId == b.ClientId && a.UserName == b.UserName && a.ClientSecret == b.ClientSecret && a.Password == b.Password;

    private void ConnectionCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppress) { return; }
        UseConnection((ConnectionCombo.SelectedItem as Choice<ConnectionProfile>)?.Value);
    }

    // Switching connections throws away the workspaces and the result boxes of the old one, so a page
    // can never act on a workspace that belongs to somewhere else.
    private void UseConnection(ConnectionProfile? profile)
    {
        // The order matters: the old listing is stopped and its client disposed before anything
        // else changes. This is why LoadWorkspacesAsync checks that _client is still the one it
        // began with.
        _listCancel?.Cancel();
        _client?.Dispose();
        _client = null;
        _profile = profile;
        _ws = null;
        // Only the workspace pages' results are dropped; a cached Connections result is kept.
        _results.Remove(RelativityPage.Get);
        _results.Remove(RelativityPage.Load);
        _results.Remove(RelativityPage.Overlay);
        _results.Remove(RelativityPage.ProductionCheck);
        WorkspacePicker.Items = Array.Empty<RelativityWorkspace>();
        WorkspacePicker.SelectedItem = null;
        WorkspacePicker.SetLoading(null);
        SetLoading(null);
        ClearWorkspacePages();
        // The redraw is skipped before the window has loaded, because the Loaded handler draws the
        // first page itself.
        if (IsLoaded) { ShowPage(_page); }
        if (profile is null)
        {
            SetBarStatus(ConnectionCombo.Items.Count == 0 ? "No connections yet. Add one on the Connections page." : "Pick a connection.",
                false, addLink: ConnectionCombo.Items.Count == 0);
            return;
        }
        var problems = profile.Validate();
        // A secret that can't be unlocked gets its own message in place of the first validation
        // problem. Either way the bar offers the link and no client is made.
        if (problems.Count > 0) { SetBarStatus(profile.SecretNeedsReentry ? "Enter the secret again for this connection: the saved one can't be unlocked on this Windows account." : problems[0], true, addLink: true); return; }
        // The connection is remembered as soon as it passes validation, before the sign-in
        // succeeds.
        _recent.Connection = profile.Name;
        _client = new RelativityClient(profile);
        LoadWorkspacesAsync(_client);
    }

    // ----- Workspaces -----

    private async Task LoadWorkspacesAsync(RelativityClient client)
    {
        // Each listing owns its token source, and _listCancel points at the newest one.
        // UseConnection or a manual workspace pick can then cancel it.
        var cancel = new CancellationTokenSource();
        _listCancel = cancel;
        SetBarStatus("");
        WorkspacePicker.SetLoading("Loading workspaces…");
        SetLoading(("Loading workspaces", "Signing in to " + client.Profile.Name + " and reading the workspaces you can open. " +
            "If Relativity's login page opens, sign in there."));
        try
        {
            try
            {
                var all = await client.ListWorkspacesAsync(cancel.Token);
                // After the await, the results are thrown away if this listing was cancelled or
                // the connection changed meanwhile.
                if (cancel.IsCancellationRequested || _client != client) { return; }
                WorkspacePicker.SetLoading(null);
                SetLoading(null);
                WorkspacePicker.Items = all.ToList();
                var remembered = _recent.WorkspaceFor(_profile?.Name);
                // A workspace is chosen in this order: the one remembered for this connection's
                // name (case-insensitive), then the only workspace, then none.
                WorkspacePicker.SelectedItem = all.FirstOrDefault(w => string.Equals(w.Name, remembered, StringComparison.OrdinalIgnoreCase))
                    ?? (all.Count == 1 ? all[0] : null);
                if (all.Count == 0) { SetBarStatus("This account can't see any workspaces. Ask your Relativity administrator for access.", true); }
                else if (WorkspacePicker.SelectedItem is RelativityWorkspace picked) { await LoadWorkspaceAsync(client, picked); }
                else { SetBarStatus($"Pick one of the {all.Count:N0} workspaces."); }
            }
            catch (OperationCanceledException) { return; }
            catch (RelativityException ex) { if (_client == client) { SetBarStatus(ex.Message, true, ex.Detail); } return; }
            catch (HttpRequestException ex) { if (_client == client) { SetBarStatus("Couldn't reach Relativity. Check the address and your network.", true, ex.Message); } return; }
        }
        finally
        {
            // The loading banner is cleared here only when no workspace got chosen and no newer
            // listing has taken over.
            if (_client == client) { WorkspacePicker.SetLoading(null); if (_ws is null && _listCancel == cancel) { SetLoading(null); } }
            // _listCancel is cleared only if it still points at this listing's source, so a newer
            // one stays cancellable; the source is disposed either way.
            if (_listCancel == cancel) { _listCancel = null; }
            cancel.Dispose();
        }
    }

    private void WorkspacePicker_Picked(object? sender, EventArgs e)
    {
        // Nothing happens without a client or a real workspace selection.
        if (_client is null || WorkspacePicker.SelectedItem is not RelativityWorkspace w) { return; }
        // Any listing still running is cancelled, so its own automatic pick does not also load a
        // workspace.
        _listCancel?.Cancel();
        LoadWorkspaceAsync(_client, w);
    }

    // ----- Status text -----

    private void SetLoading((string title, string text)? loading)
    {
        // A null value clears the banner. Either way the page is redrawn once loaded, so the
        // loading panel appears or disappears at once.
        _loading = loading;
        LoadingTitle.Text = loading?.title ?? "";
        LoadingText.Text = loading?.text ?? "";
        if (IsLoaded) { ShowPage(_page); }
    }
}
