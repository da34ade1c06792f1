using System.Globalization;
using System.Windows;
using Studio.Core.Sets;
using Studio.Core.Storage;
using Studio.Core.Workspaces;
using Studio.App.Pages;
using Studio.Processing;

namespace Studio.App;

/// <summary>The main window of Studio — a Fluent-styled tabbed document workspace.</summary>
public partial class MainWindow
{
    /// <summary>A preset-kind item, from Documents or the Sets tree.</summary>
    private void OpenKindItem(SetKind kind, SetItem item, bool edit = false)
    {
        // A production opened for viewing gets its own page; in edit mode it falls through to the
        // generic preset form like every other kind.
        if (ReferenceEquals(kind, SetKinds.ProductionSet) && !edit)
        {
            OpenProductionPage(item);
            return;
        }
        ShowItem(item.Name, KindItemPage(kind, item.Id, edit), item.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>One item of a generic set kind, as its page — view by default, edit in edit mode, a fresh item fields first.</summary>
    private SetPage KindItemPage(SetKind kind, long? id, bool edit = false)
    {
        // The item's own identity once saved, so a page opened while viewing a row — then edited into creation —
        // stays that item instead of becoming a new one.
        long current = id ?? 0;
        return new SetPage(() =>
        {
            // The spec is rebuilt from current on every render, so after a first save the page
            // reads the stored item (current is no longer 0) rather than showing an empty form
            // again.
            return KindSpec(kind, current, saved => current = saved);
        }, edit || id == null);
    }

    /// <summary>The generic preset form of one kind item: fields from the page's definition, then — once saved — its history, the commands that shape what the kind does, and its child tabs.</summary>
    private SetPageSpec KindSpec(SetKind kind, long id, Action<long> saved)
    {
        ItemStore store = new(_project);
        SetItem? item = id == 0 ? null : store.Get(id);
        IReadOnlyList<SetItem> all = store.All(kind.Key);
        // The position drives the previous and next arrows; FindIndex gives -1 if the item is
        // missing from the list, which Index clamps to 0 below.
        int at = item == null ? 0 : all.ToList().FindIndex(i => i.Id == item.Id);

        SetField fName = new() { Key = "name", Label = "Name", Value = item?.Name ?? "", Required = true };
        List<SetCard> cards = [];
        // Cards come from the kind's field definitions, one card per card name.
        foreach (string cardName in kind.Fields.Select(f => f.Card).Distinct())
        {
            List<SetFieldDef> defs = [.. kind.Fields.Where(f => f.Card == cardName)];
            List<SetField> fields = [];
            if (cards.Count == 0)
            {
                // The name belongs on the first card, among its top fields.
                fields.Add(fName);
            }
            fields.AddRange(defs.Where(f => f.Tab == null).Select(f => kind.Field(f, item, OpenFor)));
            List<(string Name, IReadOnlyList<SetField> Fields)> tabs = [.. defs.Where(f => f.Tab != null)
                .GroupBy(f => f.Tab!)
                .Select(g => (g.Key, (IReadOnlyList<SetField>)g.Select(f => kind.Field(f, item, OpenFor)).ToList()))];
            // A first card with nothing but its tabs and the name has no top fields to stack — the name moves
            // onto its first tab.
            if (cards.Count == 0 && fields.Count == 1 && tabs.Count > 0)
            {
                fields.Clear();
                tabs[0] = (tabs[0].Name, [fName, .. tabs[0].Fields]);
            }
            cards.Add(new SetCard
            {
                Title = cardName,
                Fields = fields,
                Tabs = tabs,
                Columns = fields.Count + tabs.Sum(t => t.Fields.Count) > 6 ? 2 : 1,
                CollapsedInEdit = cardName == "Other",
            });
        }

        // Status, last run and summary of a saved item; a fresh item has none.
        IReadOnlyList<SetStep> steps;
        IReadOnlyList<(string Label, string Value)> summary;
        IReadOnlyList<(string Title, IReadOnlyList<string> Text)> status;
        if (item != null)
        {
            (steps, summary, status) = KindStatus(kind, item);
        }
        else
        {
            steps = [];
            summary = [];
            status = [];
        }
        // Physical jobs (make a binder, produce a set) get their job steps and job fields instead of the
        // kind's own commands.
        bool physical = IsJobKind(kind);
        return new SetPageSpec
        {
            Kind = kind.One,
            Title = item?.Name ?? "",
            Layouts = [$"{kind.One} layout"],
            Steps = item != null && physical ? JobSteps(kind, item) : steps,
            Summary = summary,
            Status = status,
            StatusTitle = item?.Name,
            Cards = cards,
            Console = item != null && !physical ? KindConsole(kind, item) : [],
            Job = item == null ? null : KindJob(kind, item),
            IsJob = physical,
            ChildTabs = item != null ? KindChildTabs(kind, item) : [],
            Back = () => ShowPage(Docs, false),
            Delete = item == null ? null : () => DeleteKindItem(kind, item, () => ShowPage(Docs, true)),
            History = item == null ? null : () => ShowHistory(item.Name, item.History()),
            AfterEdit = ReferenceEquals(kind, SetKinds.ProductionSet) && item != null ? () => SyncProduction(item) : null,
            New = () => OpenKindItem(kind, store.Create(kind.Key), true),
            Index = Math.Max(0, at),
            Count = item == null ? 0 : all.Count,
            Move = delta =>
            {
                if (item == null)
                {
                    return;
                }
                // The current item stays open when the step would run past either end, so moving
                // before the first row or after the last re-opens the same item.
                SetItem row = item;
                int j = at + delta;
                if (j >= 0 && j < all.Count)
                {
                    row = all[j];
                }
                OpenKindItem(kind, row);
            },
            // Save re-renders the page as a view of what was saved — Save never takes the user back to the list.
            Save = values =>
            {
                // Name emptiness is read from the shared name field, not from values, so a name
                // typed into any card or tab is the one checked; a blank name stops the save
                // before anything is created.
                if (fName.Value.Length == 0)
                {
                return PageText.NameCannotBeEmpty;
                }
                // A clash by name is refused too.
                SetItem? existing = store.Find(kind.Key, fName.Value);
                // The item being edited may keep its own name, so a match on the same id is not a
                // clash; for a fresh page id is 0 and any match refuses the save.
                if (existing != null && existing.Id != id)
                {
                return string.Format(PageText.AnotherWithThatName, kind.One);
                }
                // A fresh item is created only once validation has passed, and the callback
                // records its id so the next render of the page views that item instead of a blank
                // form.
                SetItem before = item ?? store.Create(kind.Key);
                saved(before.Id);
                // The update finds the item by the name it has now and takes the new name from the
                // values, so it relies on the name clash check above having run first.
                store.Update(kind.Key, before.Name, values);
                // Boxes are kept by their layer's name, so a renamed redaction layer takes its boxes along.
                if (ReferenceEquals(kind, SetKinds.RedactionSet) && before.Name != fName.Value.Trim())
                    RedactionLayerRenamed(before.Name, fName.Value.Trim());
                return null;
            },
        };
    }

    /// <summary>A list-to-page arrow for a searchable choice — opens the set it points at, by name, and is
    /// hidden (null) when it is not one of the kinds below or the value is blank.</summary>
    private Action? OpenFor(SetFieldDef d, string value)
    {
        // A blank value points at nothing, so no arrow is shown.
        if (value.Length == 0)
        {
            return null;
        }
        // Only the choice sources listed here lead to a page; any other source shows no arrow.
        SetKind? target = d.From switch
        {
            ChoiceSource.ImagingProfiles => SetKinds.ImagingProfile,
            ChoiceSource.OcrProfiles => SetKinds.OcrProfile,
            ChoiceSource.Placeholders => SetKinds.Placeholder,
            ChoiceSource.RedactionSets => SetKinds.RedactionSet,
            ChoiceSource.ProductionSets => SetKinds.ProductionSet,
            _ => null,
        };
        if (target == null)
        {
            return null;
        }
        return () =>
        {
            // The lookup runs on click, by name, so a renamed or deleted target just leaves the
            // click doing nothing.
            SetItem? found = new ItemStore(_project).Find(target.Key, value);
            if (found == null)
            {
                return;
            }
            // The kind's list page is shown first, so the item opens from that kind's own list.
            ShowPage(target.Page, false);
            OpenKindItem(target, found);
        };
    }

    /// <summary>Show one item's history as a dialog window, newest first.</summary>
    private void ShowHistory(string name, IReadOnlyList<SetHistoryEntry> history)
    {
        string text = history.Count == 0 ? "Nothing yet."
            : string.Join(Environment.NewLine, history.Select(h => When(h.When) + "  ·  " + h.What));
        IdDialog.Show(this, IdDialogKind.Information,
            "History of “" + name + "”", $"{history.Count:N0} entries, newest first.", "OK", null, null, text);
    }

    /// <summary>The steps, summary and status of a kind item; profile kinds have none.</summary>
    private static (IReadOnlyList<SetStep> Steps, IReadOnlyList<(string Label, string Value)> Summary,
        IReadOnlyList<(string Title, IReadOnlyList<string> Text)> Status) KindStatus(SetKind kind, SetItem item)
    {
        // Profiles keep settings only and never run, so they carry no steps, summary or status.
        if (kind.IsProfile)
        {
            return ([], [], []);
        }
        string status = item["status"];
        string last = item["last_run"];
        // A status with no text reads as not run; a non-empty status is shown as a sentence ending
        // in a full stop.
        List<string> note = [status.Length > 0 ? status + "." : "Not run yet."];
        if (last.Length > 0)
        {
            note.Add("Last run " + When(last) + ".");
        }
        string message = item["message"];
        // The message line is added only when it has text; an empty message adds no line.
        if (message != null && message.Length > 0)
        {
            note.Add(message);
        }

        IReadOnlyList<SetStep> steps = [];
        // A production shows its steps and summary; binders, search-term reports and batch sets their own summary.
        List<(string Label, string Value)> summary = [];
        if (ReferenceEquals(kind, SetKinds.ProductionSet))
        {
            bool staged = item.Flag("staged");
            bool produced = item.Flag("produced");
            steps = new SetStep[]
            {
                new("Stage", staged ? StepState.Done : StepState.NotStarted, ""),
                new("Produce", produced ? StepState.Done : StepState.NotStarted, ""),
                new("Write numbers back", item.Flag("written_back") ? StepState.Done : item["write_back"] == "No" ? StepState.Skipped : StepState.NotStarted, ""),
            };
            summary.AddRange(ProductionSummary(item));
        }
        else if (ReferenceEquals(kind, SetKinds.TrialBinder))
        {
            summary.AddRange(BinderSummary(item));
        }
        else if (ReferenceEquals(kind, SetKinds.SearchTermReport))
        {
            summary.Add(("Terms", CellText(kind, item, "term_count")));
            summary.Add(("Documents with hits", item["hit_docs"] is { Length: > 0 } hits ? hits : "—"));
        }
        else if (ReferenceEquals(kind, SetKinds.BatchSet))
        {
            summary.Add(("Batches", item["batch_count"] is { Length: > 0 } batches ? batches : "—"));
            summary.Add((Docs, item["doc_count"] is { Length: > 0 } docs ? docs : "—"));
        }
        return (steps, summary, [("Status", note)]);
    }

    /// <summary>Each kind's own commands, then Copy in the set's group.</summary>
    private IReadOnlyList<ConsoleGroup> KindConsole(SetKind kind, SetItem item)
    {
        ItemStore store = new(_project);
        ConsoleItem copy = new("Copy", () =>
        {
            SetItem copyItem = store.Create(kind.Key);
            // Only the editable keys are copied, and the name is then overwritten, so the copy
            // never takes its source's name and can pass the name clash check on save.
            foreach ((string key, _, _) in kind.Editable)
            {
                copyItem[key] = item[key];
            }
            copyItem["name"] = item.Name + " (copy)";
            store.AddHistory(copyItem.Id, PageText.CopiedFrom(item.Name));
            // The copy opens in edit mode so its name and fields can be changed before it is
            // saved.
            OpenKindItem(kind, copyItem, true);
        }, false, "Make a copy of this " + kind.One.ToLowerInvariant() + ".", false);
        // A profile kind has a single group: its own extras, then Copy.
        if (kind.IsProfile)
        {
            List<ConsoleItem> left;
            if (ReferenceEquals(kind, SetKinds.Placeholder))
            {
                left = [.. PlaceholderCommands(item), copy];
            }
            else
            {
                left = [copy];
            }
            return [new ConsoleGroup("Profile", left)];
        }
        if (ReferenceEquals(kind, SetKinds.ProductionSet))
        {
            bool staged = item.Flag("staged");
            bool produced = item.Flag("produced");
            return
            [
                new ConsoleGroup("Production",
                [
                    // Lock in the selection, then produce, since the scope can't shift under a produce that
                    // has started.
                    new ConsoleItem("Stage", !staged ? () =>
                    {
                        // Populate stages the production's documents, and the page reopens on the
                        // returned item so the new staged state shows.
                        StageProduction(item);
                    } : null, !staged, "Lock in which documents go out, before numbering.", false),
                    new ConsoleItem("Produce", staged && !produced ? () => StartProduction(item) : null, staged && !produced, "Number, image, stamp and export the staged documents.", false),
                    new ConsoleItem("Unstage", staged && !produced ? () =>
                    {
                        // Unstaging is only offered before produce, so the selection can change
                        // without affecting numbers already given out.
                        item["staged"] = PageText.No;
                        store.Update(SetKinds.ProductionSet.Key, item.Name, item);
                        OpenKindItem(SetKinds.ProductionSet, item, true);
                    } : null, false, "Change which documents go out.", false),
                    new ConsoleItem("Write numbers back", produced && item["write_back"] != "No" && !item.Flag("written_back") ? () => { } : null, false, "Fill in the first and last number fields on each document.", false),
                ]),
                new ConsoleGroup(Docs, [
                    new ConsoleItem("Show documents", () => _ = ShowProductionDocuments(item), false, "Show the documents in this production.", true),
                    new ConsoleItem("Package", produced ? () => FromPage(Package_Click) : null, false, "Gather the produced files for delivery.", true),
                ]),
                new ConsoleGroup("Set", [copy]),
            ];
        }
        if (ReferenceEquals(kind, SetKinds.TrialBinder))
        {
            List<ConsoleGroup> groups = [.. BinderConsole(item)];
            groups.Add(new ConsoleGroup("Set", [copy]));
            return groups;
        }
        // What the kind's own run command does — null where the kind has none.
        RoutedEventHandler? run = ReferenceEquals(kind, SetKinds.ImagingSet) ? new RoutedEventHandler(ImageNatives_Click)
            : ReferenceEquals(kind, SetKinds.OcrSet) ? new RoutedEventHandler(OcrImages_Click)
            : null;
        List<ConsoleItem> commands = [];
        if (run != null)
        {
            commands.Add(new("Run", () => { OpenPane("2"); run(this, new RoutedEventArgs()); }, true, "Run it on the set's documents.", false));
            // Offered only when the error count is non-empty and not "0".
            commands.Add(new("Run only errors", item["error_count"] is { Length: > 0 } count and not "0" ? () => { } : null, false, "Run again on just the documents that had problems.", false));
            commands.Add(new("Stop", null, false, "Stop it while it runs.", false));
        }
        else if (ReferenceEquals(kind, SetKinds.SearchTermReport))
        {
            commands.Add(new("Run all terms", () => { OpenPane("2"); _ = RunTermReport(item, false); }, true, "Count the documents each term hits.", false));
            // Pending terms are offered only once the report has some term results.
            commands.Add(new("Run pending terms", TermResults(item).Count > 0 ? () =>
            {
                OpenPane("2");
                _ = RunTermReport(item, true);
            } : null, false, "Count only terms that haven't been counted yet.", false));
        }
        else if (ReferenceEquals(kind, SetKinds.BatchSet))
        {
            commands.Add(new("Make batches", () => { OpenPane("2"); MakeBatches(item); }, true, "Split the documents into batches for reviewers.", false));
            // Purge is offered only when the batch count is non-empty and not "0".
            commands.Add(new("Purge batches", item["batch_count"] is { Length: > 0 } count and not "0" ? () =>
            {
                PurgeBatches(item);
            } : null, false, "Remove this set's batches.", false));
        }
        commands.Add(new("Show documents", () => _ = ShowProductionDocuments(item), false, "Show this set's documents.", true));
        return
        [
            new ConsoleGroup(kind.One, commands),
            new ConsoleGroup("Set", [copy]),
        ];
    }

    /// <summary>Processing and its Job sets — the manager view of what each job is doing now, and its page.</summary>
    private FrameworkElement ProcessingSetsPage()
    {
        return !WorkspaceReady()
            ? (FrameworkElement)CardsPage([SaveFirstCard(Proc)])
            : new ListPage(new ListPageSpec
            {
                Noun = "processing jobs",
                NewLabel = "New processing job",
                New = () => FromPage(Process_Click),
                Views = ["All processing jobs"],
                Columns =
                [
                    new() { Header = "Name", Value = o => ((JobStatus)o).Job!.Name, Link = true, Width = 240 },
                    new() { Header = "Status", Value = o => ((JobStatus)o).StateText, PickFilter = true, Width = 160 },
                    new() { Header = "Stage", Value = o => ((JobStatus)o).Job!.Stage, PickFilter = true, Width = 120 },
                    new() { Header = "Progress", Value = o =>
                    {
                        ProcessingJobRecord? job = ((JobStatus)o).Job;
                        // A job with no total yet shows a blank cell rather than "0 of 0".
                        return job == null || job.Total <= 0 ? "" : $"{job.Done:N0} of {job.Total:N0}";
                    }, Width = 140 },
                    new() { Header = "Started", Value = o => When(((JobStatus)o).Job!.Started), Width = 170 },
                    new() { Header = "Finished", Value = o => When(((JobStatus)o).Job!.Finished), Width = 170 },
                ],
                Items = [.. BackgroundJobs.InProject(_project!.FilePath).Cast<object>()],
                Open = o =>
                {
                    ProcessingJobRecord job = ((JobStatus)o).Job!;
                    ShowItem(job.Name, ProcessingSetPage(job.Id), job.Id.ToString(CultureInfo.InvariantCulture));
                },
                DefaultAction = new("Remove from the list",
                    "Take finished or stopped sets off the list. Their documents stay.",
                    rows =>
                    {
                        // Only sets that have stopped — a set still running can't be removed.
                        List<JobStatus> done = [.. rows.Cast<JobStatus>().Where(s => !s.CanStop)];
                        if (done.Count == 0)
                        {
                            IdDialog.Show(this, IdDialogKind.Information, "Nothing to remove", "Only finished or stopped sets can be removed.", "OK", null, null, null);
                            return;
                        }
                        foreach (JobStatus status in done)
                        {
                            BackgroundJobs.Forget(_project.FilePath, status.Job!.Id);
                        }
                        // The list is rebuilt from the store after removal so the removed rows
                        // disappear.
                        ShowPage("ProcessingSets", true);
                    }, true),
                EmptyGlyph = "\uE9F5",
                EmptyText = "No processing jobs yet. A processing job brings in folders, PSTs, ZIPs and loose files.",
            });
    }

    /// <summary>One run of processing, as its page.</summary>
    private FrameworkElement ProcessingSetPage(long id) => ProcessingJobPage(id);

    /// <summary>The files copied into the selected workspace, with their types, sizes and hashes.</summary>
    private FrameworkElement StoredFilesPage()
    {
        // The page needs both a ready workspace and an open workspace object; without either it
        // asks for a save first.
        if (!WorkspaceReady() || _workspace is not { } workspace)
        {
            return CardsPage([SaveFirstCard("Copying files in")]);
        }
        IReadOnlyList<StoredFile> files = workspace.Store.All();
        return new ListPage(new ListPageSpec
        {
            Noun = "files",
            Views = ["All Files"],
            InfoBar = $"{files.Count:N0} files, {Studio.Formats.Delivery.DeliveryPackager.Size(files.Sum(f => f.Size))}. Each file is kept once, by its hash, and never changed.",
            Columns =
            [
                new() { Header = "Type", Value = o => ((StoredFile)o).Extension.TrimStart('.').ToUpperInvariant(), PickFilter = true, Width = 90 },
                new() { Header = "Size", Value = o => Studio.Formats.Delivery.DeliveryPackager.Size(((StoredFile)o).Size), Width = 110 },
                new() { Header = "SHA-1", Value = o => ((StoredFile)o).Sha1, Width = 330 },
                new() { Header = "MD5", Value = o => ((StoredFile)o).Md5, Width = 270 },
            ],
            Items = [.. files.Cast<object>()],
            DefaultAction = new("Check every file",
                "Hash every stored file again and compare it with the hash it was stored with.",
                _ => CheckStoredFiles_Click(this, new RoutedEventArgs()), false),
            EmptyGlyph = "\uE8B7",
            EmptyText = "No files copied into the workspace yet. Processing copies files in, and so does Copy files in on the workspace details.",
        });
    }
}
