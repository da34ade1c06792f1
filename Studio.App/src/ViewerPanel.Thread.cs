/*
 * Fills the related-documents host with either an email conversation or a near-duplicate group,
 * both built from rows that Members reads on a background task. Each loader increments
 * _relatedVersion first and drops its results if another load started while it awaited, so only
 * the newest request reaches the screen. LoadDupes also reads the text of the open document and
 * one chosen member and hands both to a side-by-side compare view. A Compare button stores its
 * choice in _compareWith and rebuilds the whole view by calling LoadDupes again. ShowSearchHits
 * stores and parses a query, resets the hit position and recounts hits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Studio.Core.Storage;
using Studio.Formats;
using Studio.Relativity;
using Studio.Search;
using Studio.Search.Analytics;

namespace Studio.App;

public partial class ViewerPanel
{
    // Reads every document that shares the given conversation or near-duplicate group, in
    // load order, with the analytics fields the panel shows.
    async Task<(List<Member>, string?)> Members(string field, string value, bool thread)
    {
        // The path is captured on the calling thread, so the background lambda works from this
        // local copy rather than reading the property itself.
        string path = RelatedProjectPath;
        try
        {
            var found = await Task.Run(() =>
            {
                // Each call opens its own project and disposes it when the lambda returns.
                using var project = global::Studio.Core.Storage.Project.Open(path);
                var threadNames = AnalyticsFields.ThreadNames(project);
                var dupeNames = AnalyticsFields.NearDupeNames(project);
                // If the project lacks the needed analytics field, the list comes back empty with
                // no problem message, so the caller shows an empty view rather than an error.
                string? name = thread ? threadNames?.ThreadId : dupeNames?.Group;
                if (name is null) return new List<Member>();

                // Only rows whose analytics column equals the given value are selected, and the
                // ids come back in load order.
                long[] ids = project.Grid.RowIds(GridSort.LoadOrder, new FilterCondition(GridColumn.Field(name), FilterOp.Equals, value, null), false);
                var fields = project.Fields.All;
                var members = new List<Member>();
                // Rows are fetched in batches of at most 2000 ids; for example, 4500 matching ids
                // are read as 2000, 2000 and 500.
                foreach (long[] chunk in ids.Chunk(2000))
                {
                    foreach (var row in project.Grid.Rows(chunk))
                    {
                        var doc = new global::Studio.Core.Model.Document(row.DocId);
                        // The row's values line up by index with project.Fields.All, and null
                        // cells are left off the document.
                        for (int i = 0; i < fields.Count; i++)
                        {
                            object? cell = row.Values[i];
                            if (cell is not null) doc[fields[i].Name] = cell;
                        }

                        // Looks a column up by name with a linear scan; a null name, meaning the
                        // analytics field is absent, yields null.
                        object? Cell(string? column)
                        {
                            if (column is null) return null;
                            for (int k = 0; k < fields.Count; k++)
                                if (fields[k].Name == column) return row.Values[k];
                            return null;
                        }

                        // A missing or non-matching cell turns Indent and Similarity into 0 and
                        // Pivot into false, but Inclusive stays null, which LoadThread uses to
                        // leave that row out.
                        members.Add(new Member(
                            row.RowId,
                            row.DocId,
                            AnalyticsText.Sent(doc),
                            AnalyticsText.Value(doc, EmailFieldNames.From) ?? "",
                            AnalyticsText.Value(doc, EmailFieldNames.Subject) ?? "",
                            Cell(threadNames?.Indent) as long? ?? 0,
                            Cell(threadNames?.Inclusive) as bool?,
                            Cell(dupeNames?.Similarity) as long? ?? 0,
                            Cell(dupeNames?.Pivot) as bool? ?? false));
                    }
                }
                return members;
            });
            return (found, null);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or SqliteException)
        {
            // Only I/O, data-format and SQLite failures become a message here; any other exception
            // still propagates to the awaiting loader.
            return (new List<Member>(), e.Message);
        }
    }

    async Task LoadThread()
    {
        // The counter is bumped before the guard, so even an early return makes any earlier load
        // still in flight discard its result.
        int version = ++_relatedVersion;
        if (_threadId is not { } id || _doc is not { } current) return;
        _relatedHost.Child = Waiting("Reading the conversation…");

        var (found, problem) = await Members("", id, thread: true);
        // Another load began while this one awaited, so its result would overwrite the newer view.
        if (version != _relatedVersion) return;
        if (problem is not null) { _relatedHost.Child = Waiting("The conversation couldn't be read. " + problem); return; }

        // Rows without an Inclusive value are dropped; the rest sort by sent time, with a missing
        // time treated as the default date and so sorting first, and ties broken by RowId.
        var emails = found.Where(m => m.Inclusive is not null).OrderBy(m => m.Sent.GetValueOrDefault()).ThenBy(m => m.RowId).ToList();
        int inclusive = emails.Count(m => m.Inclusive == true);

        var panel = new StackPanel { Margin = new Thickness(12, 10, 12, 6) };
        // The heading takes the subject of the earliest email kept, falling back to a generic
        // title when there is none.
        string? subject = emails.FirstOrDefault()?.Subject;
        panel.Children.Add(new TextBlock
        {
            Text = string.IsNullOrEmpty(subject) ? "Conversation" : subject,
            FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = (Brush)FindResource("TextStrong"),
        });
        // For example, 3 emails with 1 inclusive reads as the count of 3 emails followed by "1
        // inclusive: read that one to read it all."
        panel.Children.Add(new TextBlock
        {
            Text = $"{FilterText.Count(emails.Count, "email")} in this conversation. {inclusive:N0} inclusive: read {(inclusive == 1 ? "that one" : "those")} to read it all.",
            Foreground = ToolUi.Muted, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap,
        });

        var legend = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        legend.Children.Add(Dot(true));
        legend.Children.Add(new TextBlock { Text = "Inclusive", Foreground = ToolUi.Muted, Margin = new Thickness(5, 0, 14, 0) });
        legend.Children.Add(Dot(false));
        legend.Children.Add(new TextBlock { Text = "Its text is in a later email", Foreground = ToolUi.Muted, Margin = new Thickness(5, 0, 0, 0) });
        panel.Children.Add(legend);

        var rows = new StackPanel { Margin = new Thickness(8, 0, 8, 10) };
        foreach (var m in emails)
        {
            // Replies are indented by their depth in the conversation, up to a limit.
            var row = new Grid { Margin = new Thickness(Math.Min(m.Indent, 12L) * 18, 0, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());

            // An email whose Inclusive is not true gets the hollow dot.
            var dot = Dot(m.Inclusive.GetValueOrDefault());
            dot.Margin = new Thickness(0, 4, 8, 0);
            dot.VerticalAlignment = VerticalAlignment.Top;
            row.Children.Add(dot);

            var text = new StackPanel();
            Grid.SetColumn(text, 1);
            var header = new DockPanel();
            var sent = new TextBlock
            {
                Text = m.Sent is { } when ? $"{when:MMM d, yyyy} {when:t}" : "",
                Foreground = ToolUi.Muted, Margin = new Thickness(8, 0, 0, 0),
            };
            // The right-docked time is added before the sender's name, because the last child of a
            // DockPanel fills the remaining space.
            DockPanel.SetDock(sent, Dock.Right);
            header.Children.Add(sent);
            header.Children.Add(new TextBlock { Text = Who(m.From), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = (Brush)FindResource("TextStrong") });
            text.Children.Add(header);
            text.Children.Add(new TextBlock { Text = m.DocId + "  ·  " + m.Subject, Foreground = ToolUi.Muted, TextTrimming = TextTrimming.CharacterEllipsis });
            row.Children.Add(text);

            // The open document's row is highlighted and has no click handler; every other row
            // opens its document.
            rows.Children.Add(Pickable(row, m.RowId == current.RowId, m.DocId, m.Inclusive.GetValueOrDefault() ? "Inclusive: holds text no other email has" : "Its text is all in a later email"));
        }

        var dockPanel = new DockPanel();
        DockPanel.SetDock(panel, Dock.Top); dockPanel.Children.Add(panel);
        dockPanel.Children.Add(new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        _relatedHost.Child = dockPanel;
    }

    // The display name of a sender, without the address in angle brackets.
    static string Who(string from)
    {
        // For a value like "\"Name\" <addr>" this returns Name; a value with no '<', or one that
        // starts with '<', is returned unchanged.
        int at = from.IndexOf('<');
        if (at <= 0) return from;
        return from.Substring(0, at).Trim().Trim('"');
    }

    /// <summary>
    /// Inclusive dots are filled with the brand colour; the rest are white with a line-coloured
    /// border.
    /// </summary>
    Border Dot(bool inclusive) => new Border
    {
        Width = 10, Height = 10, CornerRadius = new CornerRadius(5), VerticalAlignment = VerticalAlignment.Center,
        Background = inclusive ? (Brush)FindResource("Brand") : Brushes.White,
        BorderBrush = inclusive ? (Brush)FindResource("Brand") : (Brush)FindResource("Line"),
        BorderThickness = new Thickness(1.5),
    };

    // A row that opens its document when clicked, unless it is the open document itself.
    Border Pickable(UIElement content, bool current, string docId, string tip)
    {
        var border = new Border
        {
            Child = content,
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 1, 0, 1),
            CornerRadius = new CornerRadius(4),
            Background = current ? (Brush)FindResource("BrandSoft") : Brushes.Transparent,
            Cursor = current ? null : Cursors.Hand,
            ToolTip = tip,
        };
        // Hover highlighting and the click to open are wired only for rows other than the open
        // document.
        if (!current)
        {
            border.MouseEnter += (_, _) => border.Background = (Brush)FindResource("Canvas");
            border.MouseLeave += (_, _) => border.Background = Brushes.Transparent;
            border.MouseLeftButtonUp += (_, _) => OpenDocId?.Invoke(docId);
        }
        // The document id becomes the row's automation name, so screen readers and UI automation
        // can identify the row.
        AutomationProperties.SetName(border, docId);
        return border;
    }

    // A message in place of the related documents; one that ends in an ellipsis is still working.
    FrameworkElement Waiting(string text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14) };
        // A spinner appears only for messages ending in an ellipsis; the failure messages end in
        // the exception's own text and so normally show none.
        if (text.EndsWith('…'))
            panel.Children.Add(new Spinner { Size = 16, Margin = new Thickness(0, 0, 8, 0) });
        panel.Children.Add(new TextBlock { Text = text, Foreground = ToolUi.Muted, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    async Task LoadDupes()
    {
        // Same versioning as LoadThread: clicking Compare calls this method again, and the newer
        // call supersedes any read still pending.
        int version = ++_relatedVersion;
        if (_groupId is not { } group || _doc is not { } current) return;
        _relatedHost.Child = Waiting("Reading the group…");

        var (all, problem) = await Members("", group, thread: false);
        if (version != _relatedVersion) return;
        if (problem is not null) { _relatedHost.Child = Waiting("The group couldn't be read. " + problem); return; }

        // The longest member is the pivot, and the table is sorted against it.
        all = all.OrderByDescending(m => m.Pivot).ThenByDescending(m => m.Similarity).ThenBy(m => m.RowId).ToList();
        // Null when no member has the pivot flag, in which case the explanatory line below is left
        // blank.
        var pivot = all.FirstOrDefault(m => m.Pivot);

        // Nothing chosen, or the chosen one is no longer in the group, falls back to the
        // pivot: comparing against the document the group is measured against is the one
        // comparison that is always meaningful. Or the open document is compared against
        // a neighbour, because choosing itself reads the same text twice.
        if (_compareWith is null || _compareWith == current.DocId || all.All(m => m.DocId != _compareWith))
            _compareWith = pivot is not null && pivot.RowId != current.RowId
                ? pivot.DocId
                : all.FirstOrDefault(m => m.RowId != current.RowId)?.DocId;

        var panel = new StackPanel { Margin = new Thickness(12, 10, 12, 6) };
        panel.Children.Add(new TextBlock { Text = $"Near-duplicate group of {all.Count:N0}", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextStrong") });
        panel.Children.Add(new TextBlock
        {
            Text = pivot is null ? "" : "Built around " + pivot.DocId + ", the longest. Percentages say how alike each is to it. Click Compare to see what differs.",
            Foreground = ToolUi.Muted, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap,
        });

        var rows = new StackPanel { Margin = new Thickness(8, 0, 8, 6) };
        foreach (var m in all)
        {
            var row = new DockPanel();
            // The button is disabled on the open document's row and on the row already being
            // compared.
            var pick = new Button { Content = m.DocId == _compareWith ? "Comparing" : "Compare", Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(8, 0, 0, 0), IsEnabled = m.RowId != current.RowId && m.DocId != _compareWith, ToolTip = "Show what differs between " + current.DocId + " and " + m.DocId };
            string docId = m.DocId;
            // Choosing a member stores its id and rebuilds the whole view; the returned task is
            // deliberately not awaited.
            pick.Click += (_, e) => { e.Handled = true; _compareWith = docId; _ = LoadDupes(); };
            DockPanel.SetDock(pick, Dock.Right);
            row.Children.Add(pick);
            // The percentage column is docked left after being added, and the id text added next
            // fills what remains.
            row.Children.Add(new TextBlock { Text = m.Pivot ? "Pivot" : m.Similarity + "%", Width = 52, FontWeight = FontWeights.SemiBold, Foreground = m.Pivot ? (Brush)FindResource("AmberText") : (Brush)FindResource("Brand"), VerticalAlignment = VerticalAlignment.Center }); DockPanel.SetDock(row.Children[^1], Dock.Left);
            row.Children.Add(new TextBlock { Text = m.DocId, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("TextStrong"), TextTrimming = TextTrimming.CharacterEllipsis });
            rows.Children.Add(Pickable(row, m.RowId == current.RowId, m.DocId, m.Pivot ? "The pivot: the group's longest document" : m.Similarity + "% alike the pivot"));
        }

        // Two columns are a useful width and a useless one on a narrow panel, so the button
        // that puts them in their own window is here rather than hidden inside.
        var compareView = new TextCompareView { Margin = new Thickness(12, 4, 12, 10) };
        // Without a member to compare there is nothing to open, so the button starts disabled.
        var act = new Button { Content = "Open larger", Padding = new Thickness(10, 2, 10, 2), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 12, 0), IsEnabled = _compareWith is not null };
        var dockPanel = new DockPanel();
        DockPanel.SetDock(panel, Dock.Top); dockPanel.Children.Add(panel);
        // The member list is capped at 180 pixels so the compare view below keeps room.
        var host = new ScrollViewer { Content = rows, MaxHeight = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; dockPanel.Children.Add(host);
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The star-sized last row gives the compare view all remaining height.
        grid.RowDefinitions.Add(new RowDefinition());
        grid.Children.Add(dockPanel);
        Grid.SetRow(act, 1); grid.Children.Add(act);
        Grid.SetRow(compareView, 2); grid.Children.Add(compareView);
        // The layout is shown before any text is read, so the list is visible while the comparison
        // loads.
        _relatedHost.Child = grid;

        // With no other member to compare against, the compare view is left empty.
        if (_compareWith is not { } other) return;
        var pm = RelatedProjectPath;
        // Both texts are read on a background task from a fresh project; a document that can't be
        // found contributes empty text.
        var (mine, theirs) = await Task.Run(() =>
        {
            using var project = global::Studio.Core.Storage.Project.Open(pm);
            var a = project.Documents.Find(current.DocId);
            var text = a is null ? "" : AnalyticsText.Read(a);
            var b = project.Documents.Find(other);
            return (text, b is null ? "" : AnalyticsText.Read(b));
        });
        // A newer load may have replaced this view during the read, so the stale texts are not
        // shown.
        if (version != _relatedVersion) return;
        // The handler is attached only once both texts are read, so clicking the button earlier
        // does nothing.
        act.Click += (_, _) =>
        {
            // NativeCovered is true for as long as the modal window is open, and the finally
            // resets it even if the window throws.
            NativeCovered = true;
            try { new TextCompareWindow(current.DocId, mine, other, theirs) { Owner = Window.GetWindow(this) }.ShowDialog(); }
            finally { NativeCovered = false; }
        };
        await compareView.Show(current.DocId, mine, other, theirs);
    }

    public string? SearchQuery => _searchText;

    public void ShowSearchHits(string query)
    {
        // A blank or whitespace-only query clears the search.
        _searchText = string.IsNullOrWhiteSpace(query) ? null : query;
        try
        {
            // A query with a syntax error keeps its text in _searchText but has no parsed search,
            // so no hits are counted.
            _search = _searchText is null ? null : QueryParser.Parse(_searchText);
        }
        catch (SearchSyntaxException)
        {
            _search = null;
        }
        // The current hit position is reset before hits are counted, so navigation starts over.
        _hitAt = -1;
        CountHits();
    }
}
