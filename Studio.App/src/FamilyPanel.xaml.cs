using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>
/// The family above the review panel, and a way to say where a document sits within one. It shows where
/// the reader is and lets them move; nothing here changes the document they're reviewing.
/// </summary>
public partial class FamilyPanel : UserControl
{
    public FamilyPanel()
    {
        InitializeComponent();
        // This starts in the empty state, so "No document is open." shows until a host calls Show
        // with a document.
        Show(null, null);
    }

    /// <summary>A document in the family was chosen. The host moves to it, which is all a click here means.</summary>
    public event EventHandler<long>? MemberChosen;

    /// <summary>Take these into the workspace, because the workspace is where filters, totals and codes work.</summary>
    public event EventHandler<IReadOnlyList<long>>? CheckRequested;

    /// <summary>Hide the panel.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// What an attachment looks like beside its parent, and the one the reader reads first.
    /// </summary>
    private static readonly Brush ParentBrush = Freeze(new SolidColorBrush(Color.FromRgb(15, 82, 87)));
    private static readonly Brush ChildBrush = Freeze(new SolidColorBrush(Color.FromRgb(122, 122, 122)));

    /// <summary>
    /// Drawn rather than typed, so a connector meets the next row and lands on the icon instead of
    /// stopping in the gap the way text on a matching line does.
    /// </summary>
    private sealed record LineCell(bool Up, bool Down, bool Tick)
    {
        public Visibility UpVisibility => Up ? Visibility.Visible : Visibility.Hidden;
        public Visibility DownVisibility => Down ? Visibility.Visible : Visibility.Hidden;
        public Visibility TickVisibility => Tick ? Visibility.Visible : Visibility.Hidden;
    }

    private sealed record Member(long RowId, string DocId, string BegBates, List<LineCell> Lines, bool IsParent, bool IsCurrent)
    {
        public string Glyph => IsParent ? "\uE8A5" : "\uE723";
        public Brush GlyphBrush => IsParent ? ParentBrush : ChildBrush;
        public FontWeight Weight => IsCurrent ? FontWeights.SemiBold : FontWeights.Normal;
    }

    private bool _loading;

    /// <summary>Top to bottom, in the order the family is drawn.</summary>
    private List<Member> _members = [];

    /// <param name="rowId">Which member the reader is on, so the panel can highlight where they are.</param>
    public void Show(Project? project, long? rowId)
    {
        // Setting ItemsSource and SelectedItem below raises SelectionChanged. This flag keeps that
        // from firing MemberChosen and moving the host back to where it already is.
        _loading = true;
        try
        {
            var family = project is not null && rowId is { } id
                ? project.Documents.Family(id)
                : Array.Empty<FamilyMember>();

            _members = Build(family, rowId);
            List.ItemsSource = _members;
            // This is null when rowId is missing or not in the family, which leaves nothing
            // selected.
            List.SelectedItem = _members.FirstOrDefault(m => m.RowId == rowId);

            EmptyText.Visibility = _members.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            CheckButton.Visibility = _members.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            SummaryText.Text = _members.Count switch
            {
                0 => "",
                1 => "This document has no parent or attachments.",
                _ => $"{_members.Count:N0} documents: 1 parent and {FilterText.Count(_members.Count - 1, "attachment")}."
            };
        }
        finally
        {
            _loading = false;
        }
    }

    private void List_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading || List.SelectedItem is not Member member)
        {
            return;
        }

        MemberChosen?.Invoke(this, member.RowId);
    }

    private void Check_Click(object sender, RoutedEventArgs e) =>
        CheckRequested?.Invoke(this, _members.Select(m => m.RowId).ToList());

    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Reliability",
        "CA2000:Dispose objects before losing scope",
        Justification = "A frozen shared brush; nothing to dispose, and the analyser cannot tell Freeze returns its input.")]
    private static Brush Freeze(SolidColorBrush b)
    {
        // Freezing lets these static brushes be shared by every row without each row taking its
        // own copy.
        b.Freeze();
        return b;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

    private void Help_Click(object sender, RoutedEventArgs e) => HelpTopics.Show(Window.GetWindow(this), HelpTopics.Family);

    /// <summary>
    /// Drawing the connector for each row as the row's own lines, rather than text, so a cell meets the
    /// cell above it and the icon falls where the two lines cross instead of wherever the next glyph
    /// happens to start. A bar runs down the cells under an open ancestor and stops at the last one in
    /// its run, the elbow turns at the member's own level, and the bar holds on past it for any more of
    /// that member's siblings.
    /// </summary>
    private static List<Member> Build(IReadOnlyList<FamilyMember> family, long? selected)
    {
        var rows = new List<Member>(family.Count);
        for (var i = 0; i < family.Count; i++)
        {
            var f = family[i];
            var lines = new List<LineCell>();

            // Depth 0, the parent, gets no connector cells; a member at depth n gets n cells.
            for (var d = 1; d <= f.Depth; d++)
            {
                // An ancestor still has rows to come if anything below here is further in than this
                // member: that covers the rows between, and the deeper rows, while staying false once
                // we've come back out to where that ancestor is.
                var open = false;
                // The scan stops at the first row shallower than d, so a later cousin under
                // another branch can't keep this bar open. For depths [0,1,2,1], the depth-2 row
                // gets (Up, Down) at d=1 because the last row is at depth 1, and an elbow (Up, no
                // Down, Tick) at d=2.
                for (var j = i + 1; j < family.Count && family[j].Depth >= d; j++)
                {
                    if (family[j].Depth == d)
                    {
                        open = true;
                        break;
                    }
                }

                // At the member's own level the cell always comes up from the row above and ticks
                // right to the icon; it only carries on down if a sibling follows.
                lines.Add(d == f.Depth
                    ? new LineCell(Up: true, open, Tick: true)
                    : new LineCell(open, open, Tick: false));
            }

            rows.Add(new Member(f.RowId, f.DocId, f.BegBates, lines,
                IsParent: f.Depth == 0, IsCurrent: f.RowId == selected));
        }
        return rows;
    }
}
