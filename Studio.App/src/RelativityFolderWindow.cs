/*
 * Modal dialog for picking a folder in a Relativity workspace. When loaded it reads the workspace
 * root, then adds it selected and expanded. Each folder with children gets a placeholder child so
 * the expander shows, and expanding replaces that placeholder with the real subfolders. New folder
 * creates under the selection, rereads that level and selects the result. Use walks from the
 * selected item up to the root, builds a backslash-joined path without the root's name, sets
 * Picked and closes with DialogResult true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Studio.Relativity;
using Studio.Relativity.Helpers;
using Studio.Relativity.Http;

namespace Studio.App;

/// <summary>
/// The Relativity folder chooser: the workspace's folder tree, read a level at a time as
/// folders are opened, with a button that makes a new folder under the selected one.
/// </summary>
internal sealed class RelativityFolderWindow : Window
{
    private readonly RelativityClient _client;
    private readonly int _workspaceId;
    private readonly TreeView _tree = new() { Height = 340, BorderThickness = new Thickness(1) };
    private readonly TextBlock _status = ToolUi.Note("", 8);
    private readonly Button _ok;

    /// <summary>
    /// Null until Use runs; the path is empty when the root itself is picked.
    /// </summary>
    public (RelativityFolder Folder, string PathBelowWorkspaceRoot)? Picked { get; private set; }

    public RelativityFolderWindow(RelativityClient client, int workspaceId, string workspaceName)
    {
        _client = client;
        _workspaceId = workspaceId;
        ToolUi.Setup(this, "Choose the Relativity folder", 460);

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(ToolUi.Note(
            $"Documents go into the folder picked in “{workspaceName}”. Folders from a field are made under it.", 0));
        _tree.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(_tree);
        panel.Children.Add(_status);

        var buttons = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        buttons.LastChildFill = false;
        var newFolder = ToolUi.Button("New folder…", async (_, _) => await NewFolderAsync(), width: 0);
        DockPanel.SetDock(newFolder, Dock.Left);
        buttons.Children.Add(newFolder);
        var cancel = ToolUi.Button("Cancel", (_, _) => { DialogResult = false; }, width: 0);
        _ok = ToolUi.Button("Use this folder", (_, _) => Use(), primary: true, width: 0);
        DockPanel.SetDock(cancel, Dock.Right);
        DockPanel.SetDock(_ok, Dock.Right);
        buttons.Children.Add(cancel);
        buttons.Children.Add(_ok);
        panel.Children.Add(buttons);

        Content = panel;
        // The placeholder has no Tag, so OK is enabled only for real folder items.
        _tree.SelectedItemChanged += (_, _) => _ok.IsEnabled = _tree.SelectedItem is TreeViewItem { Tag: RelativityFolder };
        _ok.IsEnabled = false;
        Loaded += async (_, _) => await LoadRootAsync();
    }

    private async Task LoadRootAsync()
    {
        _status.Text = "Reading the folders…";
        try
        {
            RelativityFolder root = await RelativityFolders.GetWorkspaceRootFolderAsync(_client, _workspaceId);
            TreeViewItem item = Item(root);
            _tree.Items.Add(item);
            item.IsSelected = true;
            // Expanding raises Expanded, so the root's first level is read straight away.
            item.IsExpanded = true;
            _status.Text = "";
        }
        catch (RelativityException e)
        {
            _status.Text = "Couldn't read the folders. " + e.Message;
        }
    }

    private TreeViewItem Item(RelativityFolder folder)
    {
        var item = new TreeViewItem { Header = folder.Name, Tag = folder };
        if (folder.HasChildren)
            item.Items.Add(new TreeViewItem { Header = "…" }); // the placeholder TreeView needs to draw the expander
        item.Expanded += async (_, e) =>
        {
            // Expanded bubbles up from nested items, so without this check a parent would react
            // when one of its children opens.
            if (!ReferenceEquals(e.OriginalSource, item)) return;
            await FillAsync(item);
        };
        return item;
    }

    private async Task FillAsync(TreeViewItem item, bool force = false)
    {
        // Without force it loads only when the sole child is the untagged placeholder, so
        // reopening a folder does not read it again.
        if (!force && (item.Items.Count != 1 || item.Items[0] is not TreeViewItem placeholder
            || placeholder.Tag is not null)) return;

        var folder = (RelativityFolder)item.Tag;
        _status.Text = "Reading the folders…";
        try
        {
            var children = await RelativityFolders.ListSubfoldersAsync(_client, _workspaceId, folder.ArtifactId);
            // Items are cleared only after the read succeeds, so after a failure the placeholder
            // stays and a later expand tries again.
            item.Items.Clear();
            foreach (var child in children)
                item.Items.Add(Item(child));
            _status.Text = "";
        }
        catch (RelativityException e)
        {
            _status.Text = "Couldn't read the folders. " + e.Message;
        }
    }

    private async Task NewFolderAsync()
    {
        // Needs a folder item selected; nothing happens on the placeholder.
        if (_tree.SelectedItem is not TreeViewItem parent || parent.Tag is null) return;
        var folder = (RelativityFolder)parent.Tag;

        // The validator returns null to accept; blank names and names with \ or / are refused.
        string? name = IdDialog.Ask(this, "New folder", $"Name of the new folder in “{folder.Name}”:", "", "Make it",
            n => string.IsNullOrWhiteSpace(n) ? "Type a name."
                : n.IndexOfAny(new[] { '\\', '/' }) >= 0 ? "A folder name can't contain \\ or /." : null);
        if (name is null) return;

        _status.Text = "Making the folder…";
        try
        {
            RelativityFolder made = await RelativityFolders.CreateFolderAsync(_client, _workspaceId, folder.ArtifactId, name);
            // Expanding may start its own load while the placeholder is still there. The forced
            // load that follows rereads anyway, so the new folder appears even if this level was
            // already filled.
            parent.IsExpanded = true;
            await FillAsync(parent, force: true);
            // Items are rebuilt as new objects, so the new folder is found by ArtifactId.
            foreach (TreeViewItem child in parent.Items)
                if (child.Tag is RelativityFolder f && f.ArtifactId == made.ArtifactId)
                    child.IsSelected = true;
            _status.Text = "";
        }
        catch (RelativityException e)
        {
            _status.Text = "Couldn't make the folder. " + e.Message;
        }
    }

    private void Use()
    {
        if (_tree.SelectedItem is not TreeViewItem item || item.Tag is null) return;
        var names = new List<string>();
        // At the top level the parent container is the TreeView, not a TreeViewItem, so the cast
        // gives null and the loop stops there.
        for (TreeViewItem? i = item; i is not null;
             i = ItemsControl.ItemsControlFromItemContainer(i) as TreeViewItem)
            names.Insert(0, ((RelativityFolder)i.Tag).Name);
        // For root, Inbox, Batch A the names list is [root, Inbox, Batch A], and the path is
        // "Inbox\Batch A".
        Picked = ((RelativityFolder)item.Tag,
            string.Join("\\", names.Skip(1))); // Relativity names the workspace root itself
        DialogResult = true;
    }
}
