using System.IO;
using System.Windows;
using System.Windows.Controls;
using Studio.Core.Workspaces;
using Studio.Formats;

namespace Studio.App;

/// <summary>
/// The dialog that names a new workspace and picks the storage location it is
/// saved in.
/// </summary>
internal sealed class NewWorkspaceWindow : Window
{
    public enum Mode { New, Make, Restore, Details, Save, Move }
    readonly Mode _mode;
    /// <summary>
    /// Drop-down of LocationItem entries; Location reads the selection back from it.
    /// </summary>
    readonly ComboBox _location = new() { Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
    readonly string? _currentPath;

    /// <summary>
    /// Set only by Finish, so it is valid only after the dialog closes with true.
    /// </summary>
    public WorkspaceInfo Info { get; private set; } = null!;
    public string? ProjectPath { get; private set; }

    /// <summary>Which template the new workspace starts from, or null for a blank workspace.</summary>
    public ProjectTemplate? ChosenTemplate { get; private set; }

    /// <summary>The file of another workspace whose whole setup is copied into the new one.</summary>
    public string? CopyFrom { get; private set; }
    readonly TextBox _name = Box();
    readonly ComboBox _client = new() { Height = 26, IsEditable = true, VerticalContentAlignment = VerticalAlignment.Center };
    readonly TextBox _matter = Box();
    readonly ComboBox _template = new() { Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
    readonly TextBlock _folder = new() { Foreground = ToolUi.Muted, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0) };
    readonly TextBlock _problem = new() { Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Danger"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    readonly WorkspaceInfo? _start;

    public NewWorkspaceWindow(Mode mode, WorkspaceInfo? start = null, bool pickTemplate = false, string? filesFolder = null, string? currentPath = null, string? copyFrom = null, bool pickWorkspace = false)
    {
        _mode = mode;
        _start = start;
        _currentPath = currentPath;
        ToolUi.Setup(this, mode switch
        {
            Mode.Make => "Make a Workspace",
            Mode.Restore => "Restore a Workspace",
            Mode.Details => "Workspace Details",
            Mode.Save => "Save as a Workspace",
            Mode.Move => "Move Workspace",
            _ => "New Workspace"
        }, 560);
        Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/valvarex.ico"));

        var panel = new StackPanel { Margin = new Thickness(18) };
        // Move isn't a new workspace: the filler below names what is being moved, and the only choices are
        // where to move it to and the folder that comes out.
        if (mode == Mode.Move)
        {
            panel.Children.Add(ToolUi.Note($"{start?.Name ?? "The workspace"} and every file it keeps are moved to the storage location you pick. It closes while it moves and opens again afterward.", 0));
        }
        else
        {
            panel.Children.Add(Label("Name", 0, "What it's called on Home and at the top of the window."));
            panel.Children.Add(_name);
            panel.Children.Add(Label("Client", 10, "Home can show one client's workspaces. Leave blank if there's no client."));
            panel.Children.Add(_client);
            panel.Children.Add(Label("Matter", 10, "The matter name or number."));
            panel.Children.Add(_matter);
        }

        if (mode == Mode.New)
        {
            panel.Children.Add(Label("Start from", 10, "A template, or another workspace, sets up fields, choices, coding layouts, saved searches and views. Documents and sets never come along."));
            panel.Children.Add(_template);
            _template.Items.Add(new TemplateItem(null));
            foreach (var template in ProjectTemplate.List()
                .OrderByDescending(t => t.IsWorkspaceTemplate)
                .ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                _template.Items.Add(new TemplateItem(template));
            }

            // Existing workspaces can stand in for a template, so a new workspace can be built from the setup of
            // everything finished before, not only from one made in advance.
            var copies = WorkspaceRegistry.All()
                .Where(w => File.Exists(w.ProjectPath))
                .OrderBy(w => w.Info.Client, StringComparer.CurrentCultureIgnoreCase).ThenBy(w => w.Info.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Taken before the copy entries are added, so it counts only the blank entry plus the
            // templates; more than 1 means at least one real template exists.
            var blank = _template.Items.Count;
            if (copies.Count > 0)
            {
                // A disabled heading, so it can't be selected, and it is neither a TemplateItem
                // nor a CopyItem, so Finish would treat it as a blank start.
                _template.Items.Add(new ComboBoxItem { Content = "Copy the setup of a workspace", IsEnabled = false, FontWeight = FontWeights.SemiBold, Foreground = ToolUi.Muted });
                foreach (var copy in copies)
                {
                    _template.Items.Add(new CopyItem(copy));
                }
            }

            var copying = copyFrom is null ? null : _template.Items.OfType<CopyItem>().FirstOrDefault(c => string.Equals(c.Workspace.ProjectPath, copyFrom, StringComparison.OrdinalIgnoreCase));
            // Order of preference is the workspace named by copyFrom, then the first workspace
            // when pickWorkspace asks for one, then the first template when pickTemplate asks and
            // one exists, else the blank entry; a copyFrom that isn't listed falls through to the
            // rest.
            _template.SelectedItem = copying ?? (pickWorkspace ? _template.Items.OfType<CopyItem>().FirstOrDefault() : null)
                ?? (pickTemplate && blank > 1 ? _template.Items[1] : _template.Items[0]);
        }

        if (PicksLocation)
        {
            // The workspace keeps a folder of its own, named after it and holding its client, so its file and the
            // documents it brings in sit together.
            //
            // Normal users are locked to the admin-chosen locations, so offering to make new ones is suppressed at
            // that level for everything below it; an admin still sees the option.
            var picker = new DockPanel { Margin = new Thickness(0, 10, 0, 4) };
            // An admin-locked list hides the button, so new locations can't be added from here.
            if (!StorageLocations.Locked)
            {
                var manage = new Button { Content = "Add a location…", Style = (Style)Application.Current.FindResource("TextLink"), VerticalAlignment = VerticalAlignment.Bottom };
                manage.Click += (_, _) => AddLocation();
                DockPanel.SetDock(manage, Dock.Right);
                picker.Children.Add(manage);
            }
            var header = Label(mode == Mode.Move ? "Move to" : "Storage location", 0, "The approved folder the workspace and all of its files are kept in.");
            header.Margin = new Thickness(0);
            picker.Children.Add(header);
            panel.Children.Add(picker);

            panel.Children.Add(_location);
            FillLocations(null);
            _location.SelectionChanged += (_, _) => ShowFolder();

            panel.Children.Add(Label(mode == Mode.Move ? "New folder" : "Saved in", 10, "The workspace gets a folder of its own, under its client, holding the workspace file and every file it keeps."));
            panel.Children.Add(_folder);
        }
        else if (mode == Mode.Make && filesFolder is not null)
        {
            panel.Children.Add(Label("Files go in", 10, "Every native, image and text file is copied here and kept by hash. The originals aren't touched."));
            panel.Children.Add(new TextBlock { Text = filesFolder, ToolTip = filesFolder, Foreground = ToolUi.Muted, TextTrimming = TextTrimming.CharacterEllipsis });
        }

        panel.Children.Add(_problem);

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var ok = ToolUi.Button(mode switch
        {
            Mode.Make => "Make Workspace",
            Mode.Restore => "Restore",
            Mode.Details or Mode.Save => "Save",
            Mode.Move => "Move",
            _ => "Create"
        }, (_, _) => Finish(), true);
        ok.IsDefault = true;
        row.Children.Add(ok);
        var cancel = ToolUi.Button("Cancel", (_, _) => DialogResult = false);
        cancel.IsCancel = true;
        row.Children.Add(cancel);
        panel.Children.Add(row);

        Content = panel;

        foreach (var client in WorkspaceRegistry.All().Select(w => w.Info.Client).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Order())
        {
            _client.Items.Add(client);
        }
        _name.Text = start?.Name ?? "";
        _client.Text = start?.Client ?? "";
        _matter.Text = start?.Matter ?? "";

        _name.TextChanged += (_, _) => ShowFolder();
        _matter.TextChanged += (_, _) => ShowFolder();
        // An editable ComboBox raises no text event of its own, so this listens for the
        // TextChanged that bubbles up from its inner text box, which covers typed clients.
        _client.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((_, _) => ShowFolder()));
        // Selecting an item in the editable client box sets the text only after SelectionChanged
        // has fired, so reading the text at once would show the previous client; deferring to the
        // dispatcher reads the new one.
        _client.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(ShowFolder);
        ShowFolder();

        Loaded += (_, _) =>
        {
            // Move has no name box, so focus goes to the destination instead.
            if (mode == Mode.Move) { _location.Focus(); } else { _name.Focus(); _name.SelectAll(); }
        };
    }

    /// <summary>
    /// The modes that write a workspace somewhere new, and so name a storage location. Make and Details have
    /// nowhere to pick.
    /// </summary>
    bool PicksLocation => _mode is Mode.New or Mode.Restore or Mode.Save or Mode.Move;

    /// <summary>The approved storage location the workspace is being saved in.</summary>
    public StorageLocation? Location => (_location.SelectedItem as LocationItem)?.Location;

    /// <summary>The approved storage locations, filling the drop-down and preselecting the chosen one.</summary>
    void FillLocations(string? selectId)
    {
        _location.Items.Clear();

        // Moving a workspace already sitting in a storage location means not offering its own location as a
        // destination, which would move it to where it already is.
        var here = _currentPath is null ? null : StorageLocations.Containing(_currentPath);

        foreach (var location in StorageLocations.Active())
        {
            // Compared by Id rather than path, so the location the workspace already sits in is
            // left out even if its path is written differently.
            if (_mode == Mode.Move && location.Id == here?.Id)
            {
                continue;
            }
            _location.Items.Add(new LocationItem(location));
        }
        var pick = selectId ?? StorageLocations.Default?.Id;
        // Falls back to the first listed location when the wanted one is absent, which includes
        // the default having been left out as the current location when moving; with no items the
        // selection is null and Target returns null.
        _location.SelectedItem = _location.Items.OfType<LocationItem>().FirstOrDefault(i => i.Location.Id == pick) ?? _location.Items.OfType<LocationItem>().FirstOrDefault();
    }

    void AddLocation()
    {
        var dialog = new AddStorageLocationWindow(false) { Owner = this };
        // The list is refilled only when a location was actually added, and the new one is
        // selected.
        if (dialog.ShowDialog() != true || dialog.Added is null)
        {
            return;
        }
        FillLocations(dialog.Added.Id);
    }

    /// <summary>
    /// Where the workspace is kept: under its storage location, in a folder of its own, named after it. The
    /// client is a folder inside the location rather than a prefix on the file name, so the location reads as the
    /// clients it holds and <see cref="WorkspaceRegistry"/> can show one client's workspaces from it.
    /// </summary>
    string? Target()
    {
        if (Location is not { } location)
        {
            return null;
        }
        // Moving keeps the name and client the workspace already has; only the location it runs from changes.
        if (_mode == Mode.Move)
        {
            return _currentPath is null ? null : WorkspaceMover.TargetFor(_currentPath, location.Path);
        }
        // A blank name still yields a path under "Untitled" so the folder preview has something to
        // show while typing; Finish refuses the blank name itself.
        return Workspace.PathIn(location.Path, _client.Text.Trim(), _name.Text.Trim().Length == 0 ? "Untitled" : _name.Text.Trim());
    }

    /// <summary>
    /// Says where the workspace will be saved, and clears any earlier problem.
    /// </summary>
    void ShowFolder()
    {
        if (!PicksLocation)
        {
            return;
        }
        var target = Target();
        _folder.Text = target is null
            ? _location.Items.Count == 0 ? "There's no other storage location to pick. Add one first." : ""
            : Path.GetDirectoryName(target);
        _folder.ToolTip = _folder.Text;
        _problem.Text = "";
    }

    void Finish()
    {
        var name = _name.Text.Trim();
        // Moving keeps the workspace's own name; the only thing being asked here is where it goes.
        if (_mode == Mode.Move)
        {
            // Move has no name box on screen, so the name comes from the starting info, or
            // "Workspace" when there is none, and the empty-name check below never stops a move.
            name = _start?.Name ?? "Workspace";
        }
        if (name.Length == 0)
        {
            _problem.Text = "Give it a name.";
            _name.Focus();
            return;
        }

        if (PicksLocation)
        {
            if (Target() is not { } path)
            {
                _problem.Text = "Pick a storage location.";
                _location.Focus();
                return;
            }

            // An existing folder is accepted at once. Otherwise a location that can't be reached stops here,
            // with the reason it gives, rather than failing on save.
            if (!Directory.Exists(Location!.Path) && StorageLocations.CheckFolder(Location.Path) is { } reason)
            {
                _problem.Text = $"{Location.Name} can't be reached right now. {reason}";
                return;
            }

            // A clash is either the workspace file itself or the folder it would keep its files
            // in, so a leftover folder without a file still blocks the name.
            if (File.Exists(path) || Directory.Exists(Workspace.FolderFor(path)))
            {
                _problem.Text = _mode == Mode.Move
                    ? "There's already a workspace with that name in that location."
                    : "There's already a workspace with that name there. Change the name or client.";
                return;
            }
            // Set only in modes that pick a location; Make and Details leave it null.
            ProjectPath = path;
        }

        // Starting from the existing info with a `with` copy keeps every other field it holds;
        // only name, client and matter are replaced.
        var baseInfo = _start ?? new WorkspaceInfo { Name = name };
        Info = baseInfo with
        {
            Name = name,
            Client = _client.Text.Trim(),
            Matter = _matter.Text.Trim()
        };

        // In modes other than New the template box is empty, so this stays null.
        ChosenTemplate = (_template.SelectedItem as TemplateItem)?.Template;
        // Only one of these can be non-null, since the selected item is either a TemplateItem or a
        // CopyItem; the heading or no selection leaves both null.
        CopyFrom = (_template.SelectedItem as CopyItem)?.Workspace.ProjectPath;
        DialogResult = true;
    }

    static TextBox Box() => new() { Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
    static TextBlock Label(string text, double top, string tip) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, top, 0, 4),
        ToolTip = tip
    };

    sealed record LocationItem(StorageLocation Location)
    {
        /// <summary>
        /// Shows the path next to the name so locations that share a name can be told apart.
        /// </summary>
        public override string ToString() => $"{Location.Name}   ({Location.Path})";
    }

    sealed record TemplateItem(ProjectTemplate? Template)
    {
        public override string ToString() => Template is null ? "Blank: no fields set up" : Template.IsWorkspaceTemplate ? $"{Template.Name} (workspace template)" : Template.Name;
    }

    sealed record CopyItem(FoundWorkspace Workspace)
    {
        /// <summary>
        /// The client is shown only when there is one, so workspaces without a client show just
        /// their name.
        /// </summary>
        public override string ToString() => Workspace.Info.Client.Length > 0 ? $"{Workspace.Info.Name}   ({Workspace.Info.Client})" : Workspace.Info.Name;
    }
}
