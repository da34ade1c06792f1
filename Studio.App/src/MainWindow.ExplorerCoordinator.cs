using System.Globalization;
using System.Windows.Controls;
using Studio.App.Pages;
using Studio.Core.Model;
using Studio.Core.Sets;
using Studio.Core.Storage;

namespace Studio.App;

public partial class MainWindow
{
    /// <summary>Fills the saved searches node: folders first, by name, each holding its own folders and searches.</summary>
    private void FillSavedSearches(TreeViewItem node, Project project)
    {
        var store = project.SavedSearches;
        var all = store.All();

        void AddLevel(ItemsControl parent, long? parentId)
        {
            // Folders come before searches at every level, sorted by name ignoring case; searches
            // keep the store's order.
            foreach (SearchFolder folder in store.Folders().Where(f => f.ParentId == parentId).OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                TreeViewItem child = new()
                {
                    Header = TreeHeader("\uE8B7", folder.Name, null),
                    IsExpanded = true,
                    Tag = new SavedSearchFolderNode(folder.Id),
                    ToolTip = "Right-click to make a new saved search in this folder.",
                };
                // Children are filled before the node is added, recursing once per folder depth.
                AddLevel(child, folder.Id);
                parent.Items.Add(child);
            }
            foreach (SavedSearch search in all.Where(s => s.FolderId == parentId))
                parent.Items.Add(new TreeViewItem { Header = TreeHeader("\uE721", search.Name, null), Tag = search, ToolTip = search.Describe() });
        }

        AddLevel(node, null);
        // Only checked at the top level, so a tree with empty folders shows no hint.
        if (node.Items.Count == 0)
            node.Items.Add(Empty("No saved searches yet", "Right-click Saved searches to make one, or save a filter from the grid's toolbar."));
    }

    /// <summary>Lists a field's values with how many documents hold each, and then the documents that have none.</summary>
    private void FillFieldValues(TreeViewItem values, Field field, Project project)
    {
        // Yes/no fields list both values whatever is stored; other fields list their ordered
        // choices with the label as the value.
        List<(object Value, string Label)> choices = field.Type == FieldType.YesNo
            ? [(true, "Yes"), (false, "No")]
            : project.Fields.OrderedChoices(field.Name).Select(c => ((object)c, c)).ToList();
        foreach (var (value, label) in choices)
        {
            // One count query per value, so a field with many choices costs as many queries.
            long count = project.Grid.Count(new FilterCondition(GridColumn.Field(field.Name), FilterOp.Equals, ValueCodec.Text(value), null), false);
            values.Items.Add(Node("\uE73E", label, count, new FieldValueNode(field.Name, value, label), null));
        }
        // The not-set row is always added last, even when its count is zero.
        long notSet = project.Grid.Count(new FilterCondition(GridColumn.Field(field.Name), FilterOp.IsBlank, null, null), false);
        values.Items.Add(Node("\uE711", "(Not set)", notSet, new FieldValueNode(field.Name, null, "(Not set)"), null));
    }

    /// <summary>
    /// Null when no kind belongs to the page.
    /// </summary>
    private static SetKind? KindOf(IEnumerable<SetKind> kinds, ExplorerPage page) => kinds.FirstOrDefault(k => k.Page == page.Key);

    private void NewKindItem(SetKind kind)
    {
        ShowPage(kind.Page, false);
        ShowItem("New " + kind.One.ToLower(CultureInfo.CurrentCulture), KindItemPage(kind, null, false), null);
    }

    private void RefreshKindNode(TreeViewItem item, SetKind kind)
    {
        item.IsExpanded = true;
        RefreshExplorerKind(kind.Page);
    }

    private void OpenKindItemNode(ExplorerKindItem entry)
    {
        SetItem? set = new ItemStore(_project).Get(entry.Id);
        // The item may have been deleted since the tree was filled; then nothing opens.
        if (set is null) return;
        ShowPage(entry.Kind.Page, false);
        OpenKindItem(entry.Kind, set, true);
    }

    private void MoveSearchFolder(SearchFolder moving, long? to) => _project.SavedSearches.MoveFolder(moving.Id, to);
}
