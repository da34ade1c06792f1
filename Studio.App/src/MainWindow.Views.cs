/*
 * Declares small immutable records that the window's views hold as data: entries that open
 * something, project facts, page definitions, tree node markers, filter state and grouped counts.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Studio.App.Pages;
using Studio.Core.Storage;

namespace Studio.App
{
    public partial class MainWindow : Fluent.RibbonWindow
    {
        private sealed record HomeGoItem(string Text, Action Open)
        {
            /// <summary>
            /// WPF lists and combo boxes without an item template show ToString, so returning Text
            /// makes them display the label.
            /// </summary>
            public override string ToString() => Text;
        }

        private sealed record ProjectFacts(int? Documents, long Size, string CreatedBy, DateTime? CreatedOn);

        private sealed partial record NavPage(string Key, string Title, string Group, bool More,
            Func<FrameworkElement> Build, string Tip = "")
        {
            public Func<string, FrameworkElement>? OpenItem { get; init; }
        }

        private sealed record ExplorerKindItem(SetKind Kind, long Id);

        private sealed record SavedSearchFolderNode(long? Id);

        private sealed record FoldersRoot;

        private sealed record FilterState(FilterNode? Filter, bool Families,
            Dictionary<string, FilterNode?> Quick, Dictionary<string, string> QuickText)
        {
            /// <summary>
            /// Calls the delegate on each use instead of storing a filter, and falls back to "every
            /// document" when it returns null.
            /// </summary>
            public string Describe(Func<FilterNode?> combined) =>
                combined() is FilterNode combined_ ? combined_.Describe() : "every document";
        }

        /// <summary>
        /// Children holds further GroupNode records, so groups can nest to any depth.
        /// </summary>
        private sealed record GroupNode(IReadOnlyList<object?> Path, string Text, long Count, List<GroupNode> Children);

    }
}
