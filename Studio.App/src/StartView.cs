/*
 * Builds the start screen's list of recent projects and workspaces and turns its buttons and links
 * into events for the host window to handle. LoadItems merges the recent-projects store with the
 * workspace registry into ProjectListItem rows. Refresh passes them to RefreshWith, which refills
 * the client filter, applies the client and search filters, sorts, and splits pinned rows from the
 * rest. The _filling flag lets Filter_Changed ignore selection changes made while the filter is
 * being refilled. Pinning writes through RecentProjects and then rebuilds the list.
 */
using System.IO;
using Studio.Core.Storage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Studio.Core.Workspaces;

namespace Studio.App;

/// <summary>A project in the start view – either a loose project or a
/// workspace, which groups several.</summary>
public sealed class ProjectListItem
{
  public required RecentProject           Recent    { get; init; }
  public          string                  Location  { get; init; } = "";
  public          WorkspaceInfo?          Workspace { get; init; }

  /// <summary>
  /// True only when a WorkspaceInfo was attached, not whenever the recent's kind says workspace.
  /// </summary>
  public bool   IsWorkspace => Workspace != null;
  /// <summary>
  /// A workspace's own name wins over the name stored in the recent entry.
  /// </summary>
  public string Name        => Workspace?.Name ?? Recent.Name;
  public string Path        => Recent.Path;

  /// <summary>The workspace's client, for the filter and the list.</summary>
  public string Client => Workspace?.Client ?? "";

  public string Matter => Workspace?.Matter ?? "";
  /// <summary>
  /// There are three cases. A missing file shows a note. A loose project shows its directory. A
  /// workspace shows Location, Client and Matter joined by " · " with empty parts dropped, so
  /// location "Share", client "C1" and no matter give "Share · C1".
  /// </summary>
  public string Folder =>
    !Recent.Exists        ? "Can't be found any more"
    : !IsWorkspace ? System.IO.Path.GetDirectoryName(Recent.Path) ?? ""
    : string.Join(" · ", new[] { Location, Client, Matter }.Where(s => s.Length > 0));

  /// <summary>
  /// LoadFile and Workspace kinds get no label. Every other kind shows ProjectKinds.Label.
  /// </summary>
  public string KindText   => ProjectKinds.Parse(Recent.Kind) is ProjectKind.LoadFile or ProjectKind.Workspace
                            ? "" : ProjectKinds.Label(ProjectKinds.Parse(Recent.Kind));
  public bool   Pinned     => Recent.Pinned;
  public bool   Exists     => Recent.Exists;
  /// <summary>
  /// An entry with no recorded opening, such as one built fresh from the registry, shows a blank
  /// date.
  /// </summary>
  public string LastOpenedText =>
    Recent.LastOpened == default ? "" : Recent.LastOpenedText;

  public string PinGlyph => Pinned ? "\uE718" : "";   // unpin / pin
  public string PinTip   => Pinned ? "Unpin" : "Pin to the top";
}

/// <summary>
/// The start view: what is shown when no project is open – New, Open,
/// sample, and the list of workspaces and workspaces recently worked in, which
/// can be filtered to one <see cref="WorkspaceInfo.Client"/>.
/// </summary>
public partial class StartView : UserControl
{
  private const string AllClients = "All clients";

  /// <summary>
  /// Set while FillClients rebuilds the filter. Filter_Changed checks it, so selection changes made
  /// there do not start another Refresh.
  /// </summary>
  private bool _filling;

  public StartView()
  {
    InitializeComponent();

    var version = typeof(StartView).Assembly.GetName().Version;
    VersionText.Text = version is null ? "" : $"Version {version.Major}.{version.Minor}.{version.Build}";
  }

  public event EventHandler?        SampleRequested;
  public event EventHandler?        EmptyRequested;
  public event EventHandler<string>? OpenRequested;   // null = show the dialog
  public event EventHandler?        CloseProjectRequested;
  public event EventHandler?        ExitRequested;
  public event EventHandler?        LicenseRequested;
  public event EventHandler?        ImportRequested;
  public event EventHandler?        VolumeRequested;
  public event EventHandler?        TextFolderRequested;
  public event EventHandler?        ChatRequested;
  public event EventHandler?        TranscriptionRequested;
  public event EventHandler?        TranslationRequested;
  public event EventHandler<bool>?  NewWorkspaceRequested;
  public event EventHandler?        RestoreWorkspaceRequested;

  /// <summary>Whether a project is open, which enables "Close project".</summary>
  public bool ProjectOpen
  {
    // This is set-only. It just shows or collapses the close link.
    set => CloseProjectLink.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
  }

  /// <summary>Rereads the list, from the start view or when the workspace
  /// of the open project has been renamed.</summary>
  public void Refresh()
  {
    var items = LoadItems();
    RefreshWith(items);
  }

  /// <summary>The recently-worked-on – known and freshly made workspaces –
  /// as the start view lists them.</summary>
  public static List<ProjectListItem> LoadItems()
  {
    var recents = RecentProjects.Load();
    var list    = new List<ProjectListItem>();
    // Path keys are case-insensitive, so "C:\A.x" and "c:\a.X" count as one project.
    var shown   = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var lingering = new Dictionary<string, RecentProject>(StringComparer.OrdinalIgnoreCase);

    foreach (var recent in recents)
    {
      // A workspace that lingers as a recent as well becomes its entry below.
      if (recent.Path.EndsWith(".idws", StringComparison.OrdinalIgnoreCase))
      {
        // An .idws recent is held back here and is listed only if the registry below reports the
        // same path. If it does not, it is not shown.
        lingering[recent.Path] = recent;
        continue;
      }
      shown.Add(recent.Path);
      // Peek runs only for files that exist and that the kind or the file check marks as a
      // workspace. Other projects get a null Workspace.
      var workspace = recent.Exists && (recent.Kind == nameof(ProjectKind.Workspace)
                                        || Project.IsWorkspaceFile(recent.Path))
                        ? Workspace.Peek(recent.Path) : null;
      list.Add(new ProjectListItem { Recent    = recent,
                                     Workspace = workspace,
                                     Location  = LocationOf(recent.Path) });
    }

    // Workspaces not among the recents – made elsewhere.
    foreach (var found in WorkspaceRegistry.All())
    {
      // HashSet.Add returns false for a path already listed, whether from the recents or from an
      // earlier registry entry, so each path appears once.
      if (!shown.Add(found.ProjectPath)) continue;
      // Reusing the lingering recent keeps its pin and last-opened date. A new RecentProject has a
      // default date, so it sorts after all dated rows and shows no date.
      list.Add(new ProjectListItem
      {
        Recent = lingering.TryGetValue(found.ProjectPath, out var lingered) ? lingered
               : new RecentProject { Path     = found.ProjectPath,
                                     Kind     = nameof(ProjectKind.Workspace) },
        Workspace = found.Info,
        Location  = LocationOf(found.ProjectPath)
      });
    }

    return list;
  }

  /// <summary>The storage location a workspace lists under, or a note that it
  /// is in none.</summary>
  private static string LocationOf(string path) =>
    StorageLocations.Containing(path)?.Name ?? "Not in a storage location";

  private void RefreshWith(List<ProjectListItem> items)
  {
    FillClients(items);
    var search = SearchBox.Text.Trim();
    var client = ClientFilter.SelectedItem as string;
    // A null selection or "All clients" both mean no client filtering.
    var filter = client is null || client == AllClients ? null : client;

    // The client match ignores case by current culture. The search matches any part of name, path,
    // client or matter, ignoring case ordinally. Ties on date fall back to client, then name.
    var visible = items
      .Where(i => filter is null ||
                  string.Equals(i.Client, filter, StringComparison.CurrentCultureIgnoreCase))
      .Where(i => search.Length == 0 ||
           i.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
           i.Path.Contains(search, StringComparison.OrdinalIgnoreCase) ||
           i.Client.Contains(search, StringComparison.OrdinalIgnoreCase) ||
           i.Matter.Contains(search, StringComparison.OrdinalIgnoreCase))
      .OrderByDescending(i => i.Recent.LastOpened)   // most recent first
      .ThenBy(i => i.Client, StringComparer.CurrentCultureIgnoreCase)
      .ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
      .ToList();

    // Pinned projects, whatever their name or category, at the very top.
    var pinned   = visible.Where(p => p.Pinned).ToList();
    // Both lists keep the sort order from above.
    var rest     = visible.Where(p => !p.Pinned).ToList();

    PinnedList.ItemsSource = pinned;
    RecentList.ItemsSource = rest;
    PinnedSection.Visibility = pinned.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    RecentSection.Visibility = rest.Count    > 0 ? Visibility.Visible : Visibility.Collapsed;

    EmptyState.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    // With no items at all the hint explains the list. With items that are all filtered out it
    // says nothing matches.
    EmptyText.Text = items.Count == 0
      ? "Workspaces and workspaces you open or make will be listed here."
      : "Nothing matches.";
  }

  /// <summary>Fills the client filter with the clients of the projects shown,
  /// keeping its choice when that client is still listed.</summary>
  private void FillClients(List<ProjectListItem> items)
  {
    // Empty clients are left out. Distinct ignores case and keeps the first spelling met.
    var clients = items.Select(i => i.Client)
                       .Where(c => c.Length > 0)
                       .Distinct(StringComparer.CurrentCultureIgnoreCase)
                       .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
                       .ToList();
    // The current choice is read before Items.Clear wipes it.
    var keep    = ClientFilter.SelectedItem as string ?? AllClients;

    _filling = true;
    ClientFilter.Items.Clear();
    ClientFilter.Items.Add(AllClients);
    foreach (var client in clients) ClientFilter.Items.Add(client);
    // Contains uses the default comparison, so the kept choice survives only when its spelling
    // matches a listed client exactly.
    ClientFilter.SelectedItem = clients.Contains(keep) ? keep : AllClients;
    // Nothing to choose between without a client on any project.
    ClientFilter.Visibility   = clients.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    _filling = false;
  }

  private void Filter_Changed(object sender, RoutedEventArgs e)
  {
    // Changes raised before the control is loaded, for example during InitializeComponent, are
    // ignored.
    if (IsLoaded && !_filling) Refresh();
  }

  /// <summary>
  /// The flag is false for a blank workspace and true in the template handler below.
  /// </summary>
  private void NewWorkspace_Click(object sender, RoutedEventArgs e) =>
    NewWorkspaceRequested?.Invoke(this, false);

  private void NewWorkspaceFromTemplate_Click(object sender, RoutedEventArgs e) =>
    NewWorkspaceRequested?.Invoke(this, true);

  private void RestoreWorkspace_Click(object sender, RoutedEventArgs e) =>
    RestoreWorkspaceRequested?.Invoke(this, EventArgs.Empty);

  private void Search_TextChanged(object sender, TextChangedEventArgs e)
  {
    if (IsLoaded) Refresh();
  }

  private void ProjectRow_Click(object sender, MouseButtonEventArgs e)
  {
    // The pin button keeps its own click.
    if (e.OriginalSource is DependencyObject o && FindParent<Button>(o) is not null) return;
    // Each row's Tag carries its ProjectListItem, and the row opens by that item's path.
    if (sender is FrameworkElement { Tag: ProjectListItem item })
      OpenRequested?.Invoke(this, item.Path);
  }

  private void Pin_Click(object sender, RoutedEventArgs e)
  {
    if (sender is FrameworkElement { Tag: ProjectListItem item })
    {
      // This toggles the stored pin. The Refresh then moves the row between the pinned and recent
      // sections.
      RecentProjects.SetPinned(item.Path, !item.Pinned);
      Refresh();
    }
    e.Handled = true;
  }

  private void Open_Click(object sender, RoutedEventArgs e) =>
    OpenRequested?.Invoke(this, null!);

  private void Sample_Click(object sender, RoutedEventArgs e) =>
    SampleRequested?.Invoke(this, EventArgs.Empty);

  private void Empty_Click(object sender, RoutedEventArgs e) =>
    EmptyRequested?.Invoke(this, EventArgs.Empty);

  private void CloseProject_Click(object sender, RoutedEventArgs e) =>
    CloseProjectRequested?.Invoke(this, EventArgs.Empty);

  private void Exit_Click(object sender, RoutedEventArgs e) =>
    ExitRequested?.Invoke(this, EventArgs.Empty);

  private void License_Click(object sender, RoutedEventArgs e) =>
    LicenseRequested?.Invoke(this, EventArgs.Empty);

  private void Import_Click(object sender, RoutedEventArgs e) =>
    ImportRequested?.Invoke(this, EventArgs.Empty);

  private void Volume_Click(object sender, RoutedEventArgs e) =>
    VolumeRequested?.Invoke(this, EventArgs.Empty);

  private void TextFolder_Click(object sender, RoutedEventArgs e) =>
    TextFolderRequested?.Invoke(this, EventArgs.Empty);

  private void Chat_Click(object sender, RoutedEventArgs e) =>
    ChatRequested?.Invoke(this, EventArgs.Empty);

  private void Transcription_Click(object sender, RoutedEventArgs e) =>
    TranscriptionRequested?.Invoke(this, EventArgs.Empty);

  private void Translation_Click(object sender, RoutedEventArgs e) =>
    TranslationRequested?.Invoke(this, EventArgs.Empty);

  /// <summary>
  /// The walk starts at the child itself, so a Button clicked directly matches.
  /// </summary>
  private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
  {
    // Visuals climb the visual tree and other elements, such as a Run inside text, climb the
    // logical tree. The walk ends with null at the root.
    for (var p = child; p is not null; p = p is Visual
                                           ? VisualTreeHelper.GetParent(p)
                                           : LogicalTreeHelper.GetParent(p))
      if (p is T match) return match;
    return null;
  }
}
