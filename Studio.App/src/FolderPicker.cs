using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>A folder chooser for Move and placement.</summary>
internal sealed class FolderPicker : Window
{
    private readonly TreeView _tree;
    public sealed record Pick_(long? Id);

    private Pick_? _picked;

    private FolderPicker(Project project, string title, string message, long? current, long? leaveOut)
    {
        ToolUi.Setup(this, title, 440);
        Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/valvarex.ico"));

        _tree = new TreeView { Height = 300, Margin = new Thickness(0, 10, 0, 14) };

        // Grouping every folder by parent once lets Fill find each level's children without
        // rescanning the list; the null key holds the top-level folders.
        var children = project.Folders.All().ToLookup(f => f.ParentId);
        void Fill(ItemsControl parent, long? parentId)
        {
            // Skipping leaveOut also drops its whole subtree, since Fill never recurses into it,
            // so a folder can't be moved into itself or its descendants.
            foreach (var folder in children[parentId].Where(f => f.Id != leaveOut))
            {
                // Items are expanded as they are built, so a selected folder at any depth is
                // visible when the dialog opens.
                var item = new TreeViewItem { Header = folder.Name, Tag = new Pick_(folder.Id), IsExpanded = true, IsSelected = folder.Id == current };
                Fill(item, folder.Id);
                parent.Items.Add(item);
            }
        }

        // The top item carries a pick with a null Id, which is a valid answer and distinct from no
        // pick at all.
        var top = new TreeViewItem { Header = "Top of the workspace", Tag = new Pick_(null), IsExpanded = true, IsSelected = current is null };
        Fill(top, null);
        _tree.Items.Add(top);
        _tree.MouseDoubleClick += (_, _) => Done();

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(_tree);
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        row.Children.Add(ToolUi.Button("New folder…", (_, _) => NewHere(project)));
        row.Children.Add(ToolUi.Button("OK", (_, _) => Done(), primary: true));
        row.Children.Add(ToolUi.Button("Cancel", (_, _) => Close()));
        panel.Children.Add(row);
        Content = panel;
    }

    /// <summary>Asks for a name and files the new folder under the selected one (or at the top).</summary>
    private void NewHere(Project project)
    {
        // With nothing selected, the new folder goes at the top, matching the node chosen on the
        // next line.
        var parent = (_tree.SelectedItem as TreeViewItem)?.Tag is Pick_ chosen ? chosen.Id : null;
        var name = IdDialog.Ask(this, "New folder", parent is { } under ? $"Inside “{project.Folders.PathOf(under)}”." : "At the top of the workspace.", "", "Make");
        if (name is null) return;
        try
        {
            var folder = project.Folders.Create(name, parent);
            var item = new TreeViewItem { Header = folder.Name, Tag = new Pick_(folder.Id) };
            // The fallback is the top item, always the first and only root added to the tree.
            var into = _tree.SelectedItem as TreeViewItem ?? (TreeViewItem)_tree.Items[0]!;
            into.Items.Add(item);
            into.IsExpanded = true;
            item.IsSelected = true;
            // Set only after Create succeeds, so a failed name leaves the caller with nothing to
            // refresh.
            Created = true;
        }
        catch (ArgumentException e) { IdDialog.Show(this, IdDialogKind.Problem, "That folder couldn't be made", e.Message); }
    }

    /// <summary>Whether a folder was made in this dialog, which the caller has to refresh.</summary>
    public bool Created { get; private set; }

    private void Done()
    {
        // "Top of the workspace" is a real answer, not a missing one, so this must not test for null.
        if (_tree.SelectedItem is not TreeViewItem { Tag: Pick_ chosen }) return;
        _picked = chosen;
        DialogResult = true;
    }

    /// <summary>Null when nothing was chosen. A pick with a null Id is the top of the workspace.</summary>
    public static Pick_? Pick(Window owner, Project project, string title, string message, long? current, long? leaveOut = null)
    {
        var dialog = new FolderPicker(project, title, message, current, leaveOut) { Owner = owner };
        dialog.ShowDialog();
        // A folder made here stays, even if nothing ends up moving into it, so the main window refreshes.
        if (dialog.Created && owner is MainWindow main) main.RefreshFoldersFromPicker();
        // Stays null on Cancel or close, because only Done assigns it.
        return dialog._picked;
    }
}
