using System.Globalization;

using Fluent;

using Studio.Core.Sets;
using Studio.Core.Storage;
using Studio.Core.Workspaces;
using Studio.Imaging.Binders;

namespace Studio.App;

public partial class MainWindow : RibbonWindow
{
    private sealed partial record TermResult;

    /// <summary>One batch of a set: its name, its size, its first and last document, and its rows.</summary>
    private sealed record BatchInfo(string Name, int Count, string First, string Last, List<long> Rows);

    /// <summary>One label of a binder, as the tab grid shows it.</summary>
    private sealed record BinderTabRow(int Order, BinderTab Tab, long? Counted)
    {
        public string Name => Tab.Name;

        public string Documents => Tab.DescribeDocuments();

        /// <summary>
        /// A tab not yet counted has a null Counted and shows "-" rather than zero.
        /// </summary>
        public string Count => Counted is { } counted ? counted.ToString("N0", CultureInfo.CurrentCulture) : "-";

        public string Sort => Tab.Sort;

        /// <summary>
        /// An empty form falls back to BinderOwnChoice, so a tab without a fixed form shows that
        /// choice instead of a blank cell.
        /// </summary>
        public string Form => Tab.Form.Length != 0 ? Tab.Form : BinderOwnChoice;
    }

    /// <summary>One document of a binder, under the tab and form it goes in with.</summary>
    private sealed record BinderDocRow(BinderEntry Entry, string OwnForm)
    {
        public string Tab => Entry.Tab;

        public string Exhibit => Entry.Exhibit;

        public string DocId => Entry.DocId;

        public string Description => Entry.Description;

        public string GoesInAs => Entry.Form.Length != 0 ? Entry.Form : "Nothing to put in";

        /// <summary>
        /// Any non-empty OwnForm counts as chosen by hand, whatever its value.
        /// </summary>
        public string Chosen => OwnForm.Length != 0 ? "Set by hand" : "";

        /// <summary>
        /// A redacted entry shows "Redacted" only when it has no form note; a non-empty note always
        /// wins.
        /// </summary>
        public string Note => Entry.Redacted && Entry.FormNote.Length <= 0 ? "Redacted" : Entry.FormNote;
    }

    /// <summary>A column view while it is being edited.</summary>
    private sealed class ViewDraft
    {
        public FilterNode? Conditions;
        public bool SortDescending;
        /// <summary>
        /// Stays null until the draft is tied to a saved view.
        /// </summary>
        public string? Original;
        public string Name = "";
        public string Notes = "";
        public List<ColumnViewColumn> Columns = new List<ColumnViewColumn>();
        public string SortField = "";
    }
}
