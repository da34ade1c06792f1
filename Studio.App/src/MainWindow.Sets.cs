using Studio.App.Pages;
using Studio.Core.Sets;

namespace Studio.App;

/// <summary>What the generic set page does that has no page of its own: deleting an item, and a production after its settings change.</summary>
public partial class MainWindow
{
    /// <summary>Deletes the item once the person agrees, then goes on (back to the list).</summary>
    private void DeleteKindItem(SetKind kind, SetItem item, Action after)
    {
        if (!ConfirmDelete("the " + kind.One.ToLowerInvariant() + " “" + item.Name + "”", 1)) return;
        new ItemStore(_project!).Delete(item.Id);
        QueueRailCounts();
        after();
    }

    /// <summary>A production whose settings were just saved shows again on its own page, as saved.</summary>
    private void SyncProduction(SetItem item) =>
        OpenProductionPage(new ItemStore(_project!).Get(item.Id) ?? item);

    /// <summary>Shows the active page in a pane of the split: "1" the left (beside All documents' tab), "2" the right,
    /// side by side with the document list, so what a run does to the documents shows beside its page.</summary>
    private void OpenPane(string pane)
    {
        if (ActiveTab is not { } tab || !CanMove(tab)) return;
        var target = pane == "2" ? _sideTabs : DocTabs;
        if (target is not null && OwnerOf(tab) != target) MoveTab(tab, target, null);
    }
}
