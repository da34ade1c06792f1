using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using Studio.Core;
using Studio.Core.Transcripts;
using Studio.Qc;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Formats.Tar;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Studio.Core.PrivilegeLogs;
using Studio.Core.Sets;
using Studio.Imaging;
using Studio.Relativity;
using Studio.Search;
using Fluent;

namespace Studio.App;

public partial class MainWindow : RibbonWindow
{
    // One entry of the Review rail: its visuals, and the entry it stands for.
    private sealed class RailItem
    {
        /// <summary>
        /// Back, Marker, Icon, Name, Badge and BadgeText must all be given when the item is built;
        /// only Count can change afterwards.
        /// </summary>
        public required System.Windows.Controls.Border Back { get; init; }
        public required System.Windows.Controls.Border Marker { get; init; }
        public required System.Windows.Controls.TextBlock Icon { get; init; }
        public required System.Windows.Controls.TextBlock Name { get; init; }
        public required System.Windows.Controls.Border Badge { get; init; }
        public required System.Windows.Controls.TextBlock BadgeText { get; init; }
        public required RailEntry Entry { get; init; }

        /// <summary>The number the badge shows; null when there is nothing to count.</summary>
        public long? Count { get; set; }
    }

    // The exhibits tab: one node, by its key.
    private sealed record ExhibitNode(string Key);

    // One choice from the log: what it picks, and how the button reads.
    private sealed record LogPick(string What, string Label);

    /// <summary>
    /// One job in the jobs list, by its id and the name it shows.
    /// </summary>
    private sealed record JobNode(long Id, string Name);

    // One exhibit, as the Exhibits tab lists it in its grid.
    private sealed record ExhibitRow(string Key, string Name, string Description,
        Studio.Core.Transcripts.Transcript? MarkedIn, PageLine? At, ExhibitLink? Link,
        IReadOnlyList<Studio.Core.Transcripts.Transcript> In, string Bates)
    {
        // What it links to - the document's id, or the file's name.
        public string LinkedTo => Link is null ? "" : Link.DocumentId.HasValue ? Link.DocId! : Path.GetFileName(Link.FilePath);
        // Which transcript it was marked in, and where in it.
        public string Where => MarkedIn is null ? "" : MarkedIn.Title + (At.HasValue ? $", {At.Value.Page}:{At.Value.Line}" : "");
    }

    // One action on the reference rail, always there.
    private sealed record RailLink(string Glyph, string Text, string Tip, Action Open);

    // What the reference rail knows about a record - a back reference from the row you have open.
    private sealed class RailLinkData
    {
        /// <summary>
        /// Keyed by id, so a second entry with the same id takes the place of the first.
        /// </summary>
        public Dictionary<long, LogEntry> Log { get; } = new();
        /// <summary>
        /// The set's name travels with each item, since one item can turn up in several
        /// productions.
        /// </summary>
        public List<(SetItem Item, string SetName)> Productions { get; } = new();
    }

    // One step of the search bar's scope - what it is limited to, shown beside the box.
    private sealed record BarScope(long? Id, string Text)
    {
        /// <summary>
        /// The scope box shows Text directly; a null Id still displays its Text.
        /// </summary>
        public override string ToString() => Text;
    }

    // One row of the term-search results - one searched term, what it turned up.
    private sealed partial record TermResult(string Term, int Documents, int Unique, int WithFamilies, string Problem);
}
