/*
 * Runs the search term reports and review batch sets of the main window, supplies sample values to
 * the print sheet designer, and lists the brought-in chat conversations. Term counting and batch
 * making run in a background task against a second project opened from the same file path, with
 * the busy overlay shown meanwhile. Their outcome is written as JSON into the set item through an
 * item store, and the item is then reopened so that its tabs from KindChildTabs are rebuilt from
 * the saved values. The tabs read that JSON back, and missing or unreadable values become empty
 * lists. The short messages page builds its rows from the chat conversations and narrows them by
 * the app or custodian picked on the left.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Studio.App.Pages;
using Studio.Core.Model;
using Studio.Core.Sets;
using Studio.Core.Storage;
using Studio.Search;

namespace Studio.App;

public partial class MainWindow
{
    // ----------------------------------------------------------------------
    // Search term reports and review batches.
    // ----------------------------------------------------------------------

    private async Task RunTermReport(SetItem item, bool pendingOnly)
    {
        // Counts, for each term of the report, the documents it hits within the report's source,
        // the hits no other term shares, and the hits after whole families are added. A run starts
        // only if a project is open and the report has terms.
        if (_project is null)
        {
            return;
        }

        var store = new ItemStore(_project);
        var terms = Terms(item);
        if (terms.Count == 0)
        {
            IdDialog.Show(this, IdDialogKind.Information, "No terms yet",
                "Edit the report and type one term or search per line.", "OK");
            return;
        }

        // Counts already done, so "Pending only" runs just the terms without one.
        var already = TermResults(item).Where(r => r.Problem is null).ToDictionary(r => r.Term, r => r, StringComparer.OrdinalIgnoreCase);
        // Decides whether there is anything to run and gives the number shown in the busy text and
        // the status line.
        var todo    = pendingOnly ? terms.Where(t => !already.ContainsKey(t)).ToList() : terms;
        if (todo.Count == 0)
        {
            IdDialog.Show(this, IdDialogKind.Information, "Nothing pending",
                "Every term has been counted. Use Run all terms to count them again.", "OK");
            return;
        }

        var path = _project.FilePath;
        // Collections under 25,000 documents get their index built without asking. Closing the
        // dialog or choosing "Not now" cancels the run.
        if (!SearchIndex.Exists(path) && _project.Documents.Count >= 25_000)
        {
            var ask = IdDialog.Show(this, IdDialogKind.Warning, "Build the search index?",
                $"To count the terms, the text of all {_project.Documents.Count:N0} documents is read and indexed first. This can take a long time.",
                "Build the index", null, "Not now");
            if (ask != IdDialogChoice.Primary)
            {
                return;
            }
        }

        // The item's values are read here, on the UI thread, before the work moves to the
        // background task.
        var source       = item["source"];
        var withFamilies = item.Flag("families");
        BusyText.Text    = $"Counting {todo.Count:N0} terms…";
        BusyOverlay.Visibility = Visibility.Visible;
        try
        {
            var (results, hitDocs, missingSource) = await Task.Run(() =>
            {
                // The background task opens its own project from the file path instead of using
                // _project, and disposes it when the lambda returns.
                using var project = Project.Open(path);

                // The documents the search is made of.
                var rows = SourceRows(project, source);
                // A null row list means the named source can't be found. The empty result is
                // flagged so the UI thread can say so.
                if (rows is null)
                {
                    return (new List<TermResult>(), 0, true);
                }
                var inSource = new HashSet<long>(rows);
                // FamilyRoots maps each row to its family's root row.
                var families = withFamilies ? project.Grid.FamilyRoots() : null;
                // Inverts the row-to-root map into root to member rows. For example {1→1, 2→1,
                // 3→3} becomes {1: [1, 2], 3: [3]}.
                var byRoot   = families is null ? null : families.GroupBy(kv => kv.Value).ToDictionary(g => g.Key, g => g.Select(kv => kv.Key).ToList());

                // Only the counts are kept here, not whole lists of documents:
                // a term can hit most of the collection.
                var hitRowsByTerm = new Dictionary<string, HashSet<long>>(StringComparer.OrdinalIgnoreCase);
                var brokenQueries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Each term is searched in the whole index and its rows are then cut down to the
                // source. A term written twice with different case keeps one entry, so its rows
                // count once below.
                foreach (var term in terms)
                {
                    try
                    {
                        hitRowsByTerm[term] = SearchIndex.FindRows(project, term).Where(inSource.Contains).ToHashSet();
                    }
                    catch (Exception ex) when (ex is SearchSyntaxException or ArgumentException or InvalidOperationException)
                    {
                        brokenQueries[term] = ex.Message;
                    }
                }
                // Row to the number of terms that hit it. For example, if A hits {1, 2} and B hits
                // {2, 3}, the map is {1: 1, 2: 2, 3: 1}. Its size, 3, becomes the count of
                // documents with hits.
                var hitCount = new Dictionary<long, int>();
                foreach (var set in hitRowsByTerm.Values)
                {
                    foreach (var row in set)
                    {
                        hitCount[row] = hitCount.GetValueOrDefault(row) + 1;
                    }
                }

                var outcome = new List<TermResult>();
                foreach (var term in terms)
                {
                    // A broken term keeps its place in the list, with zero counts and its error
                    // message.
                    if (brokenQueries.TryGetValue(term, out var err))
                    {
                        outcome.Add(new TermResult(term, 0, 0, 0, err));
                        continue;
                    }

                    var hits   = hitRowsByTerm[term];
                    // A hit is unique when no other term reaches that row. In the example above,
                    // A's unique hit is row 1 and B's is row 3.
                    var unique = hits.Count(row => hitCount[row] == 1);
                    // Without families, the family count equals the plain hit count.
                    var fams   = hits.Count;
                    if (families is not null && byRoot is not null)
                    {
                        // A document's family is found through its root: every
                        // hit in a family adds its whole family once.
                        var expanded = new HashSet<long>(hits);
                        foreach (var row in hits)
                        {
                            if (families.TryGetValue(row, out var root) && byRoot.TryGetValue(root, out var group))
                            {
                                foreach (var member in group)
                                {
                                    // Family members outside the source are left out. For example,
                                    // a hit on row 2 in family [1, 2, 5], with row 5 outside the
                                    // source, gives a count of 2.
                                    if (inSource.Contains(member))
                                    {
                                        expanded.Add(member);
                                    }
                                }
                            }
                        }
                        fams = expanded.Count;
                    }
                    outcome.Add(new TermResult(term, hits.Count, unique, fams, null));
                }
                return (outcome, hitCount.Count, false);
            });

            if (missingSource)
            {
                // This return still runs the finally block, which hides the overlay, but skips
                // reopening the item.
                IdDialog.Show(this, IdDialogKind.Information, "The saved search is gone",
                    $"The report searches in “{source}”, which no longer exists. Edit the report and pick other documents.", "OK");
                return;
            }

            var failed = results.Count(r => r.Problem is not null);
            // The item is reloaded from the store, so the save builds on the stored copy. The item
            // passed in is used if the stored one is not found.
            var fresh  = store.Get(item.Id) ?? item;
            // term_count is kept in invariant digits. hit_docs is a display string with the
            // current culture's grouping. last_run uses the round-trip "O" format. The message is
            // cleared after a run with no failures.
            store.Save(fresh.With("results", JsonSerializer.Serialize(results))
                            .With("term_count", terms.Count.ToString(CultureInfo.InvariantCulture))
                            .With("hit_docs", hitDocs.ToString("N0", CultureInfo.CurrentCulture))
                            .With("status", failed > 0 ? "Done with problems" : "Done")
                            .With("message", failed > 0
                                 ? $"{failed:N0} terms couldn't be counted. See the Terms tab."
                                 : "")
                            .With("last_run", DateTime.Now.ToString("O", CultureInfo.InvariantCulture)),
                $"{(pendingOnly ? $"Counted {todo.Count:N0} pending terms" : $"Counted {terms.Count:N0} terms")}");
            StatusText.Text = $"Counted {todo.Count:N0} terms: {hitDocs:N0} documents have hits.";
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            // After an error the overlay is hidden and the item is still reopened below.
            ShowError("The terms couldn't be counted.", ex);
        }
        finally
        {
            BusyOverlay.Visibility = Visibility.Collapsed;
        }

        // Reopening rebuilds the item's page and its Terms tab from the values just saved.
        ReopenKindItem(SetKinds.SearchTermReport, item.Id);
    }

    private UIElement TermResultsTab(SetItem item)
    {
        // Results come from the item's saved values, so the tab shows the last run until the item
        // is reopened.
        var results = TermResults(item);
        var page = new ListPage(new ListPageSpec
        {
            Noun = "terms",
            Columns =
            [
                new ListColumn { Header = "Term", Value = o => ((TermResult)o).Term, Link = true, Width = 280 },
                new ListColumn { Header = "Documents with hits", Value = o => ((TermResult)o).Problem is null ? ((TermResult)o).Documents.ToString("N0", CultureInfo.CurrentCulture) : "—", Width = 150 },
                new ListColumn { Header = "Unique hits", Value = o => ((TermResult)o).Problem is null ? ((TermResult)o).Unique.ToString("N0", CultureInfo.CurrentCulture) : "—", Width = 110 },
                new ListColumn { Header = "With families", Value = o => ((TermResult)o).Problem is null && item.Flag("families") ? ((TermResult)o).WithFamilies.ToString("N0", CultureInfo.CurrentCulture) : "—", Width = 120 },
                new ListColumn { Header = "Problem", Value = o => ((TermResult)o).Problem ?? "", Width = 320 },
            ],
            Items = results.Cast<object>().ToList(),
            Open = o => ShowTermHits(item, ((TermResult)o).Term),
            DefaultAction = new ListAction("Show documents", "Show the documents the first selected term hits.",
                rows => ShowTermHits(item, ((TermResult)rows[0]).Term), AlwaysOn: true),
            EmptyGlyph = "\uE721",
            EmptyText = "Not run yet. Use Run all terms to count the documents each term hits.",
        });
        return page;
    }

    private void ShowTermHits(SetItem item, string term)
    {
        // The search tools search in the whole collection, so what a term hits
        // is shown there; the saved search limits the same text count in the report.
        ShowPage(Docs);
        // The term is typed into the search bar and run there, so the search page shows its hits
        // in the whole collection.
        _barTerms.Text = term;
        RunSearchBar();
    }

    private static List<BatchInfo> Batches(SetItem item)
    {
        // Returns the batches saved on the item. A missing or empty value gives an empty list,
        // which is also how removed batches read back.
        var raw = item["batches"];
        if (raw is null || raw.Length == 0)
        {
            return [];
        }
        try
        {
            // A stored JSON "null" and text that fails to parse both give an empty list.
            return JsonSerializer.Deserialize<List<BatchInfo>>(raw) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private async Task MakeBatches(SetItem item)
    {
        if (_project is null)
        {
            return;
        }

        var store = new ItemStore(_project);
        var size = 0;
        // The size is parsed in the current culture, with a sign and surrounding spaces allowed.
        // "abc", "0" and "-5" all get the prompt.
        if (!int.TryParse(item["size"], NumberStyles.Integer, CultureInfo.CurrentCulture, out size) || size < 1)
        {
            IdDialog.Show(this, IdDialogKind.Information, "Pick a batch size",
                "Edit the review batch and type how many documents a batch can hold.", "OK");
            return;
        }
        // Existing batches are replaced only after the user confirms.
        if (Batches(item).Count > 0)
        {
            var again = IdDialog.Show(this, IdDialogKind.Warning, "Make the batches again?",
                "This set already has batches. Making them again replaces them.", "Make again", null, "Cancel");
            if (again != IdDialogChoice.Primary)
            {
                return;
            }
        }

        var path       = _project.FilePath;
        var source     = item["source"];
        var keepFamilies = item.Flag("families");
        var unitField  = item["unit_field"].Trim();
        // A blank prefix falls back to "Batch".
        var prefix     = item["prefix"].Trim().Length > 0 ? item["prefix"].Trim() : "Batch";
        BusyText.Text  = "Making batches…";
        BusyOverlay.Visibility = Visibility.Visible;
        try
        {
            // The plan reads the source's documents, keeps families and units together and names the
            // batches with the prefix and a three-digit number; a saved search that's gone comes back flagged.
            var (batches, docCount, missingSource) = await Task.Run(() => new BatchPlan
            {
                ProjectPath = path, Source = source, KeepFamilies = keepFamilies,
                UnitField = unitField, Prefix = prefix, Size = size,
            }.Build());

            // As with the term report, this return hides the overlay but doesn't reopen the item.
            if (missingSource)
            {
                IdDialog.Show(this, IdDialogKind.Information, "The saved search is gone",
                    $"The review batch uses “{source}”, which no longer exists. Edit it and pick other documents.", "OK");
                return;
            }

            // Saves onto the stored copy of the item. batch_count is an invariant number and
            // doc_count is a display string.
            var fresh = store.Get(item.Id) ?? item;
            store.Save(fresh.With("batches", JsonSerializer.Serialize(batches))
                            .With("batch_count", batches.Count.ToString(CultureInfo.InvariantCulture))
                            .With("doc_count", docCount.ToString("N0", CultureInfo.CurrentCulture))
                            .With("status", "Batches made")
                            .With("last_run", DateTime.Now.ToString("O", CultureInfo.InvariantCulture)),
                $"Made {batches.Count:N0} batches");
            StatusText.Text = $"Made {batches.Count:N0} batches from {docCount:N0} documents.";
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            ShowError("The batches couldn't be made.", ex);
        }
        finally
        {
            BusyOverlay.Visibility = Visibility.Collapsed;
        }

        // Reopening rebuilds the Batches tab from the saved list.
        ReopenKindItem(SetKinds.BatchSet, item.Id);
    }

    private void PurgeBatches(SetItem item)
    {
        // Only the set's saved batch values are cleared; the documents themselves are left alone.
        var go = IdDialog.Show(this, IdDialogKind.Warning, "Remove the batches?",
            "The documents stay as they are; only this set's batches go.", "Remove batches", null, "Cancel");
        if (go != IdDialogChoice.Primary)
        {
            return;
        }

        var store = new ItemStore(_project!);
        var fresh = store.Get(item.Id) ?? item;
        // An empty batches value reads back as no batches through Batches, and the status is
        // cleared as well.
        store.Save(fresh.With("batches", "").With("batch_count", "0").With("status", ""),
            "Removed the batches");
        ReopenKindItem(SetKinds.BatchSet, item.Id);
    }

    private UIElement BatchesTab(SetItem item)
    {
        // Builds the list from the JSON saved on the item, with one row per batch.
        var batches = Batches(item);
        return new ListPage(new ListPageSpec
        {
            Noun = "batches",
            Columns =
            [
                new ListColumn { Header = "Name", Value = o => ((BatchInfo)o).Name, Link = true, Width = 160 },
                new ListColumn { Header = Docs, Value = o => ((BatchInfo)o).Count.ToString("N0", CultureInfo.CurrentCulture), Width = 110 },
                new ListColumn { Header = "First DocID", Value = o => ((BatchInfo)o).First, Width = 180 },
                new ListColumn { Header = "Last DocID", Value = o => ((BatchInfo)o).Last, Width = 180 },
            ],
            Items = batches.Cast<object>().ToList(),
            Open = o => ShowBatch((BatchInfo)o),
            DefaultAction = new ListAction("Show documents", "Show the first selected batch's documents.",
                rows => ShowBatch((BatchInfo)rows[0]), AlwaysOn: true),
            EmptyGlyph = "\uE8FD",
            EmptyText = "No batches yet. Use Make batches to split the documents for reviewers.",
        });
    }

    private IReadOnlyList<(string Name, Func<UIElement> Create)> KindChildTabs(SetKind kind, SetItem item)
    {
        // Kinds are matched by reference, so only the instances held in SetKinds get extra tabs.
        // Each tab comes with a factory, so its content is built only when Create is called.
        if (ReferenceEquals(kind, SetKinds.ProductionSet))
        {
            return
            [
                ("Data sources", () => ProductionSourcesTab(item)),
            ];
        }

        if (ReferenceEquals(kind, SetKinds.TrialBinder))
        {
            return
            [
                ("Tabs", () => BinderTabsTab(item)),
                (Docs, () => BinderDocumentsTab(item)),
            ];
        }

        if (ReferenceEquals(kind, SetKinds.SearchTermReport))
        {
            return
            [
                ("Terms", () => TermResultsTab(item)),
            ];
        }

        if (ReferenceEquals(kind, SetKinds.BatchSet))
        {
            return
            [
                ("Batches", () => BatchesTab(item)),
            ];
        }

        // Any other kind has no child tabs.
        return [];
    }

    private void ReopenKindItem(SetKind kind, long id)
    {
        if (_project is null)
        {
            return;
        }

        // The item is looked up again by its id after the page is shown. If it no longer exists,
        // the page stays open with no item.
        ShowPage(kind.Page, true);
        var item = new ItemStore(_project).Get(id);
        if (item is not null)
        {
            OpenKindItem(kind, item);
        }
    }

    // ----------------------------------------------------------------------
    // Sheets of a document, and short messages.
    // ----------------------------------------------------------------------

    /// <summary>
    /// The document the print designer works on: either the one selected in the
    /// document grid, or none at all to design a sheet for any document.
    /// </summary>
    private Document? SelectedDocument() =>
        _project is not null && DocGrid.SelectedItem is RowView v ? _project.Documents.Find(v.Row.DocId) : null;

    /// <summary>
    /// The sample document the print designer is previewed with: its DocID, its
    /// original file name (without its folders), its native extension, and the
    /// text of selected metadata fields.
    /// </summary>
    internal static System.Func<string, string>? SampleValues(Document? doc) => doc is null ? null : key =>
    {
        // Maps a designer variable to the sample document's text. With no document there is no
        // lookup at all, and the designer gets null.
        switch (key)
        {
            case Variables.DocId:                           return doc.DocId;
            case Variables.FileName:
            {
                // The original file name field comes first. Otherwise the native path is used,
                // with backslashes turned into slashes so that GetFileName drops Windows folders
                // as well, for example "C:\in\Report.final.pdf" gives "Report.final.pdf" and then
                // "Report.final".
                var original = doc.Values.TryGetValue(Variables.OriginalFileName, out var v)
                    ? System.Convert.ToString(v, CultureInfo.CurrentCulture) ?? ""
                    : System.IO.Path.GetFileName(doc.Native?.Path.Replace('\\', '/') ?? "");
                return System.IO.Path.GetFileNameWithoutExtension(original);
            }
            case Variables.FileExtension:
            {
                var source = doc.Values.TryGetValue(Variables.FileExtension, out var raw)
                    ? System.Convert.ToString(raw, CultureInfo.CurrentCulture) ?? ""
                    : System.IO.Path.GetFileName(doc.Native?.Path.Replace('\\', '/') ?? "");
                // From a native path "D:\x\scan.TIF", GetExtension gives ".TIF" and the leading
                // dot is dropped, giving "TIF". With neither a field nor a native file, the result
                // is an empty string.
                var extension = System.IO.Path.GetExtension(source);
                return extension.StartsWith(".") ? extension[1..] : extension;
            }
            default:
                // Any other key is read as a metadata field, and a missing field gives an empty
                // string.
                return doc.Values.TryGetValue(key, out var value)
                    ? System.Convert.ToString(value, CultureInfo.CurrentCulture) ?? ""
                    : "";
        }
    };

    private void SheetDesigner_Click(object sender, RoutedEventArgs e) =>
        new SheetDesignerWindow(SampleValues(SelectedDocument()), null, false, SheetsFolder()) { Owner = this }.ShowDialog();

    /// <summary>
    /// Every conversation that has been brought in: one row per chat document,
    /// with the metadata its chat export carried.
    /// </summary>
    private List<MessageRow> MessageRows()
    {
        var rows = new List<MessageRow>();
        var project = _project;
        // Without an open project or any chat data, the list is empty.
        if (project is null || !project.Chat.Any)
        {
            return rows;
        }
        foreach (var conversation in project.Chat.Conversations())
        {
            var docId = project.Chat.DocIdOf(conversation.Id);
            // Conversations without a document id, or whose document can't be found, are left out.
            if (docId is null)
            {
                continue;
            }
            var document = project.Documents.Find(docId);

            // The local helpers read the document captured above. They are only called after the
            // null check below.
            string Text(string field) => document.Values.TryGetValue(field, out var value)
                ? System.Convert.ToString(value, CultureInfo.CurrentCulture) ?? ""
                : "";
            // Counts are parsed in the invariant culture. A missing, empty or non-numeric value
            // gives 0.
            long Number(string field) => document.Values.TryGetValue(field, out var value)
                && value is not null
                && long.TryParse(System.Convert.ToString(value, CultureInfo.InvariantCulture), out var n) ? n : 0;

            if (document is null)
            {
                continue;
            }
            // A non-empty "Conversation" field takes precedence over the name the chat store
            // holds.
            rows.Add(new MessageRow(conversation.Id, docId, document.RowId,
                Text("Conversation") is { Length: > 0 } named ? named : conversation.Name,
                Text("Chat Platform"), Text("Custodian"), Text("Participants"),
                Number("Message Count"), Number("Attachment Count"),
                Text("First Message"), Text("Last Message")));
        }
        return rows;
    }

    /// <summary>The short messages: every conversation, or those of the app or custodian picked on the left.</summary>
    private FrameworkElement ShortMessagesPage()
    {
        var all     = MessageRows();
        var pick    = _messagePick;
        // The picked app or custodian is compared ignoring case. With no pick, or a pick of
        // another kind, every conversation is shown.
        var shown   = pick switch
        {
            { Kind: "app" }       => all.Where(r => string.Equals(r.App, pick.Value, StringComparison.OrdinalIgnoreCase)),
            { Kind: "custodian" } => all.Where(r => string.Equals(r.Custodian, pick.Value, StringComparison.OrdinalIgnoreCase)),
            _                     => all,
        };

        return new ListPage(new ListPageSpec
        {
            Noun      = "conversations",
            NewLabel  = "Bring in",
            New       = () => BringInChat_Click(this, new RoutedEventArgs()),
            InfoBar   = pick is null ? null
                : $"Showing the conversations {(pick.Kind == "app" ? "from " : "of ")}{pick.Value}. " +
                  "Click All conversations on the left to show every one.",
            Columns =
            [
                new ListColumn { Header = "Conversation", Value = o => ((MessageRow)o).Name, Link = true, Width = 260 },
                new ListColumn { Header = "App", Value = o => ((MessageRow)o).App, PickFilter = true, Width = 110 },
                new ListColumn { Header = "Custodian", Value = o => ((MessageRow)o).Custodian, PickFilter = true, Width = 140 },
                new ListColumn { Header = "People", Value = o => ((MessageRow)o).People, Width = 240 },
                new ListColumn { Header = "Messages", Value = o => ((MessageRow)o).Messages.ToString("N0", CultureInfo.CurrentCulture), Width = 80 },
                new ListColumn { Header = "Files", Value = o => ((MessageRow)o).Files.ToString("N0", CultureInfo.CurrentCulture), Width = 60 },
                new ListColumn { Header = "First message", Value = o => ((MessageRow)o).First, Width = 160 },
                new ListColumn { Header = "Last message", Value = o => ((MessageRow)o).Last, Width = 160 },
                new ListColumn { Header = "Control number", Value = o => ((MessageRow)o).DocId, Width = 130 },
            ],
            Items     = shown.Cast<object>().ToList(),
            Open      = o => OpenConversation((MessageRow)o),
            DefaultAction = new ListAction("Export to RSMF",
                "Write the selected conversations (or every one shown, when none is selected) as RSMF, HTML, text or email.",
                picked => ExportMessages(picked.Count > 0
                    ? picked.Cast<MessageRow>().ToList()
                    : shown.ToList())),
            MoreActions =
            [
                new ListAction("Open", "Read the conversation in the viewer.",
                    picked => { if (picked.FirstOrDefault() is MessageRow row) OpenConversation(row); }, AlwaysOn: true),
                new ListAction("Edit details", "Fix the conversation's name, app, custodian and the names of the people in it.",
                    picked =>
                    {
                        // The page is rebuilt only when the edit dialog reports a change, so the
                        // new details appear.
                        if (picked.FirstOrDefault() is MessageRow row
                            && EditChatDetails(row.Conversation))
                        {
                            ShowPage(ShortMessagesKey, true);
                        }
                    }, AlwaysOn: true),
            ],
            EmptyGlyph = "\uE8BD",
            EmptyText  = "No short messages yet. Use Bring in to add chat exports (RSMF, Slack, Teams, Google Chat, CSV) or a phone extraction.",
        });
    }

    /// <summary>
    /// Open one conversation: put its document in the viewer and show its messages.
    /// </summary>
    private void OpenConversation(MessageRow row)
    {
        // The conversation's document row is opened in the viewer first, and its messages are
        // shown after that.
        OpenDocumentRow(row.RowId);
        ShowConversationInViewer();
    }

    /// <summary>Exports the given conversations through the chat export window.</summary>
    private void ExportMessages(IReadOnlyList<MessageRow> rows) =>
        ExportChat([(rows.Count == 1 ? "The conversation " + rows[0].Name : $"The {rows.Count:N0} conversations picked",
            (IReadOnlyCollection<long>?)rows.Select(r => r.RowId).ToList())]);
}
