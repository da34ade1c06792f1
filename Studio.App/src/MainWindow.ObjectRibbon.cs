using System;
using System.IO;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows;
using Fluent;
using Studio.App.Pages;
using Studio.Core;
using Studio.Core.Sets;
using Studio.Core.Storage;
using Studio.Formats;
using Studio.Relativity;
using Studio.Search;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Studio.App
{
    /// <summary>The app's window: the ribbon, the left rail, and the page host.</summary>
    public partial class MainWindow : RibbonWindow
    {
        /// <summary>The contextual tab that carries the open page's own actions, rebuilt whenever a page says they changed.</summary>
        private void SetUpObjectRibbon()
        {
            _objectTools = new RibbonContextualTabGroup { Visibility = Visibility.Collapsed };
            _objectTab = new RibbonTabItem { Group = _objectTools };
            Ribbon.ContextualGroups.Add(_objectTools);
            Ribbon.Tabs.Add(_objectTab);
            RibbonActionsHub.Refresh += QueueObjectRibbon;
        }

        /// <summary>Rebuilds the object tab once, after the changes queued in this pass have all been made.</summary>
        private void QueueObjectRibbon()
        {
            if (_objectRibbonQueued) return;
            _objectRibbonQueued = true;
            Dispatcher.BeginInvoke(() => { _objectRibbonQueued = false; UpdateObjectRibbon(); }, System.Windows.Threading.DispatcherPriority.Background);
        }

        private void UpdateObjectRibbon()
        {
            // Startup can reach here before the group is built.
            if (_objectTools is null || _objectTab is null) return;
            // An open drop-down belongs to the groups about to be cleared, so rebuilding now would
            // pull its menu out from under the user; the refresh waits until it closes.
            if (_objectTab.Groups.OfType<RibbonGroupBox>().SelectMany(g => g.Items.OfType<DropDownButton>()).Any(d => d.IsDropDownOpen)) return;
            // With no project or no active tab there is no page, and the tools tab is then hidden.
            DependencyObject page = _project is null || ActiveTab is null ? null : ActiveTab.Content as DependencyObject;
            // The documents page takes its actions from the workspace itself rather than from the
            // page's visual tree.
            bool documents = page is not null && ActiveTab == DocumentsTab;

            // Groups in the order their first action is added, and one ribbon button
            // per action within them.
            var actions = new List<RibbonAction>();
            string context;
            bool any, current;
            if (documents)
            {
                actions.AddRange(DocumentsRibbonActions());
            }
            else if (page is not null)
            {
                actions.AddRange(ObjectActions());
                foreach (var source in RibbonSources(page)) actions.AddRange(source.RibbonActions());
            }

            // The groups are rebuilt from scratch on every call, so a button from the previous
            // page never survives into the next.
            _objectTab.Groups.Clear();
            // GroupBy keeps the order in which each key first appears, so a group's place follows
            // its first action and each action stays in its given order within the group.
            foreach (var group in ForAccess(actions).GroupBy(a => a.Group))
            {
                var tab = new RibbonGroupBox { Header = group.Key };
                foreach (var action in group) tab.Items.Add(ObjectRibbonButton(action));
                _objectTab.Groups.Add(tab);
            }
            // The header names the rail entry for object pages and the documents label for the
            // workspace.
            context = documents ? Docs : EntryOf(_rail).Name;
            _objectTools.Header = context + " tools";
            _objectTab.Header = context;
            any = actions.Count > 0;
            // This is read before anything changes the selection, so it still says whether the
            // user was on the object tab.
            current = Ribbon.SelectedTabItem == _objectTab;
            _objectTools.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            // With nothing to offer, the tab is collapsed, and if it was the selected tab the
            // ribbon falls back to the first tab so that a hidden tab is never left selected.
            if (!any)
            {
                if (current) Ribbon.SelectedTabIndex = 0;
                // Clearing the remembered page means the tab comes forward again when this page
                // later gains actions.
                _objectRibbonPage = null;
                return;
            }
            else if (!ReferenceEquals(_objectRibbonPage, page) && !Ribbon.IsMinimized && !documents)
            {
                // The tab only comes forward when another object's page opens.
                Ribbon.SelectedTabItem = _objectTab;
            }
            // The page is remembered so that a rebuild of the same page, such as after a selection
            // change, leaves the tab the user chose where it is.
            _objectRibbonPage = page;
        }

        /// <summary>A page's own commands for the object ribbon; none by default.</summary>
        private List<RibbonAction> ObjectActions()
        {
            return new List<RibbonAction>();
        }

        /// <summary>The visible parts of a page that offer ribbon actions, the page itself included.</summary>
        private static List<IRibbonActions> RibbonSources(DependencyObject page)
        {
            // Sources are found in visual-tree order, parents before children, and that order sets
            // the order of their actions.
            var found = new List<IRibbonActions>();
            void Walk(DependencyObject d, bool root)
            {
                // The root page always counts, even before it has been laid out and made visible;
                // a descendant counts only while it is visible.
                if (d is IRibbonActions source && (root || d is UIElement e && e.IsVisible)) found.Add(source);
                // A hidden element's whole subtree is skipped, so a collapsed panel contributes no
                // actions even if its children report that they are visible.
                if (d is UIElement el && !el.IsVisible && !root) return;
                // VisualTreeHelper only accepts Visual or Visual3D, so other nodes, such as
                // content elements, are treated as leaves.
                int count = d is Visual or Visual3D ? VisualTreeHelper.GetChildrenCount(d) : 0;
                for (int i = 0; i < count; i++) Walk(VisualTreeHelper.GetChild(d, i), false);
            }
            Walk(page, true);
            return found;
        }

        /// <summary>One action as a ribbon button — or, for a drop-down, as one: its members in
        /// a menu, with <see cref="RibbonAction.Run"/> doing the drop-down itself.</summary>
        private System.Windows.Controls.Control ObjectRibbonButton(RibbonAction a)
        {
            var tip = new ScreenTip { Title = a.Label, Text = a.Tip };
            var size = new RibbonControlSizeDefinition(a.Large ? "Large" : "Middle");
            var members = a.Menu;
            // A non-null Menu turns the action into a drop-down, and its members become menu
            // items; a single button is not made for it.
            if (members is not null)
            {
                var drop = new DropDownButton { Header = a.Label, ToolTip = tip, SizeDefinition = size };
                if (a.Large) drop.LargeIcon = Glyph(a.Glyph, true); else drop.Icon = Glyph(a.Glyph, false);
                foreach (var member in members)
                {
                    // A disabled item keeps its tip — that's where the why goes.
                    var run = member.Run;
                    // An item with no Run is still shown, only disabled.
                    var item = new Fluent.MenuItem { Header = member.Label, ToolTip = member.Tip, IsEnabled = run != null };
                    if (member.Glyph.Length > 0) item.Icon = Glyph(member.Glyph, false);
                    // The captured delegate is invoked, so a null Run on a disabled item does
                    // nothing if it is clicked anyway.
                    item.Click += (_, _) => run?.Invoke();
                    ToolTipService.SetShowOnDisabled(item, true);
                    drop.Items.Add(item);
                }
                AutomationProperties.SetName(drop, a.Label);
                return drop;
            }
            Action action = a.Run;
            var button = RibbonButton(a.Label, a.Glyph, a.Tip, (_, _) => action?.Invoke(), a.Large);
            // Disabled buttons still show their why: WPF stops delivering tooltips to
            // disabled elements unless we ask, and which command is available is exactly
            // what someone new is here to find out.
            button.IsEnabled = action != null;
            ToolTipService.SetShowOnDisabled(button, true);
            AutomationProperties.SetName(button, a.Label);
            return button;
        }

        private void Package_Click(object sender, RoutedEventArgs e)
        {
            var window = new PackageWindow(_project is null || _project.IsUntitled ? null : _project.FilePath) { Owner = this };
            // The flag is cleared in finally, so the native view comes back even if the dialog
            // throws.
            Viewer.NativeCovered = true; // the native renderer visibly paints over a dialog at the window's centre
            try { window.ShowDialog(); }
            finally { Viewer.NativeCovered = false; }
        }

        /// <summary>
        /// List order is the order of the rail within each group; the first string is the key that
        /// ShowPage and OpenItem use.
        /// </summary>
        private List<NavPage> MakePages() => new()
        {
            // Documents — the workspace itself.
            new(Docs, Docs, Docs, false, static () => new Border(),
                "Browse, search, code and preview documents."),

            // Everything else by category.
            new("ProcessingSets", "Jobs", Proc, false, ProcessingSetsPage, "Each processing job: what went in, where it got to, and its counts.") { OpenItem = id => long.TryParse(id, out long pid) ? ProcessingSetPage(pid) : null },
            new("Files", "Files", Proc, false, StoredFilesPage, "Every file this workspace keeps, by hash."),
            new("Reports", "Reports", Proc, false, ReportsPage, "Checks and reports for this workspace."),
            Kind(SetKinds.PasswordEntry, Proc, more: true, workspace: true),
            Kind(SetKinds.DataSource, Proc, more: true, workspace: true),
            ProcessingProfilesNavPage(),
            new("SavedSearches", "Saved Searches", Find, false, SavedSearchesPage, "Saved searches and their folders."),
            Kind(SetKinds.SearchTermReport, Find),
            Kind(SetKinds.HighlightSet, Find),
            new("SearchIndexes", "Search Indexes", Find, true, SearchIndexesPage, "The word index used by searches."),
            Kind(SetKinds.ImagingSet, Img),
            Kind(SetKinds.ProductionSet, Img),
            Kind(SetKinds.TrialBinder, Img),
            ClawbacksNavPage(),
            Kind(SetKinds.OcrSet, Img),
            Kind(SetKinds.ImagingProfile, Img, more: true),
            Kind(SetKinds.OcrProfile, Img, more: true),
            Kind(SetKinds.Placeholder, Img, more: true),
            Kind(SetKinds.BatchSet, "Review"),
            Kind(SetKinds.RedactionSet, "Review"),
            TranscriptsNavPage(),
            new(PrivilegeLogKey, "Privilege log", "Review", false, PrivilegeLogPage,
                "Build, check and save the privilege log, and send it for review offline."),
            new("ChangeHistory", "Change History", "Review", true, ChangeHistoryPage, "Everything done to the documents, newest first."),
            new("ReviewerStats", "Reviewer Stats", "Review", true, ReviewerStatsPage, "Who coded what, and how much."),
            new("Fields", "Fields", Set, false, FieldsPage, "Fields and their choices.") { OpenItem = name => _project?.Fields.Find(name) is null ? null : FieldPage(name, false) },
            new("Layouts", "Layouts", Set, false, LayoutsPage, "Coding layouts: which fields the tag pane shows, and how."),
            new("Views", "Views", Set, false, ViewsPage, "Column sets: which columns the document list shows."),
            Kind(SetKinds.FieldGroup, Set),
            new("ProjectDetails", "Workspace Details", Set, true, ProjectDetailsPage, "The name, client and matter, and where it's kept."),
            new("ReportBranding", "Report Branding", Set, true, ReportBrandingPage, "The firm name and logo on reports saved from this workspace."),
            new("Scripts", "Scripts", Set, true, ScriptsPage, "Scripts that change many documents at once."),
            Kind(SetKinds.Automation, Set, more: true),
            new("Templates", "Templates", Set, true, TemplatesPage, "Start other workspaces set up like this one."),
            new(SettingsKey, "Workspace settings", Set, false, ProjectSettingsPage,
                "Tags, coding layouts, column sets, redaction layers, profiles and templates, in one place."),
        };

        private static string TitleCase(string text)
        {
            // Only the first letter of a word that doesn't already start with an upper-case letter
            // is raised; the rest is kept as written, so "saved searches" becomes "Saved Searches"
            // and "OCR sets" stays as it is. Runs of spaces give empty words, which pass through
            // unchanged.
            return string.Join(' ', text.Split(' ')
                .Select(w => w.Length > 0 && !char.IsUpper(w[0]) ? char.ToUpperInvariant(w[0]) + w[1..] : w));
        }

        /// <summary>The page for a set kind: its stored items as a grid, each row opening
        /// its own page.</summary>
        private NavPage Kind(SetKind kind, string group, bool more = false, bool workspace = false) => new(kind.Page, TitleCase(kind.Many), group, more,
            // Before a workspace exists these pages say so with one button.
            () => workspace && !WorkspaceReady() ? CardsPage(SaveFirstCard(TitleCase(kind.Many))) : KindListPage(kind),
            kind.EmptyText ?? TitleCase(kind.Many))
        { OpenItem = id => long.TryParse(id, out long itemId) && new ItemStore(_project).Get(itemId) is { } it && it.Kind == kind.Key ? KindItemPage(kind, it.Id, false) : null };

        /// <summary>Cards in a scrolling column.</summary>
        private static FrameworkElement CardsPage(params UIElement[] cards)
        {
            var column = new StackPanel { Margin = new Thickness(20, 14, 20, 20), MaxWidth = 980, HorizontalAlignment = HorizontalAlignment.Left };
            foreach (var card in cards) column.Children.Add(card);
            return new ScrollViewer { Content = column, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Ui.Brush("Canvas") };
        }
        /// <summary>As <see cref="CardsPage"/>, but offering <paramref name="actions"/> to the
        /// ribbon while the page is the active tab.</summary>
        private static FrameworkElement CardsPageWithActions(IReadOnlyList<RibbonAction> actions, params UIElement[] cards) =>
            new RibbonActionsPanel(() => actions) { Children = { CardsPage(cards) } };

        /// <summary>Plain lines of text for a card.</summary>
        private static StackPanel Lines(params string[] lines)
        {
            var panel = new StackPanel();
            foreach (var line in lines)
                panel.Children.Add(new TextBlock { Text = line, Foreground = Ui.Brush("TextStrong"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
            return panel;
        }

        /// <summary>A card's buttons, in a row.</summary>
        private static StackPanel ButtonRow(params System.Windows.Controls.Button[] buttons)
        {
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            foreach (var b in buttons) { b.Margin = new Thickness(0, 0, 8, 0); panel.Children.Add(b); }
            return panel;
        }

        // Runs a document command from the document page, once that page is showing.
        private void FromPage(RoutedEventHandler command)
        {
            ShowPage(Docs);
            // ShowPage may not land on the documents page, for example with no workspace open, so
            // the command runs only once it does.
            if (_page == Docs) command(this, new RoutedEventArgs());
        }

        private bool ConfirmDelete(string what, int count = 1) =>
            IdDialog.Show(this, IdDialogKind.Question, count == 1 ? $"Delete {what}?" : $"Delete {count:N0} {what}?",
                "This can't be undone.", "Delete", cancel: "Cancel") == IdDialogChoice.Primary;

        /// <summary>A saved stamp as the date and time this computer shows everywhere else.</summary>
        private static string When(string stamp) =>
            DateTimeOffset.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out var when)
                ? $"{when.LocalDateTime:MMM d, yyyy} {when.LocalDateTime:t}"
                : stamp;

        // ------------------------------------------------------------------
        // Kind lists: one page per settings kind, a simple grid of the saved
        // items that opens each one for editing, with the kind's buttons below.

        private FrameworkElement KindListPage(SetKind kind)
        {
            var store = new ItemStore(_project);
            var items = store.All(kind.Key);
            var columns = new List<ListColumn>
            {
                // The name links to the item, then the kind's own columns.
                new() { Header = "Name", Value = o => ((SetItem)o).Name, Link = true, Width = 240 },
            };
            foreach (var (key, label) in kind.Columns)
            {
                var field = kind.Fields.FirstOrDefault(f => f.Key == key);
                columns.Add(new ListColumn
                {
                    Header = label,
                    Value = o => CellText(kind, (SetItem)o, key),
                    PickFilter = key is "status" || field?.Kind is SetFieldKind.Choice,
                    Width = key == "status" ? 140 : 160,
                });
            }
            // Always the last column.
            columns.Add(new ListColumn { Header = "Last changed", Value = o => When(((SetItem)o).Modified), Width = 170 });

            // Copy and delete refresh the list with ShowPage so that the grid reloads from the
            // store rather than from the items it already holds.
            var copy = new ListAction("Copy", $"Make a copy of each selected {kind.One.ToLowerInvariant()}.", rows =>
            {
                foreach (var item in rows.Cast<SetItem>()) store.Copy(item);
                ShowPage(kind.Page, refresh: true);
            });
            var edit = new ListAction("Edit", $"Open the first selected {kind.One.ToLowerInvariant()} to change it.",
                rows => OpenKindItem(kind, (SetItem)rows[0], edit: true));
            var delete = new ListAction("Delete", $"Delete the selected {kind.Many}.", rows =>
            {
                // Redaction sets have their own confirmation, which also handles their layers; a
                // false result from either path cancels the delete before anything is removed.
                if (kind == SetKinds.RedactionSet ? !DeleteRedactionLayers(rows.Cast<SetItem>().ToList()) :
                    !ConfirmDelete(rows.Count == 1 ? $"“{((SetItem)rows[0]).Name}”" : kind.Many, rows.Count)) return;
                foreach (var item in rows.Cast<SetItem>()) store.Delete(item.Id);
                // Deleted redaction sets may still be drawn in the viewer, so its layers are
                // reloaded after the delete.
                if (kind == SetKinds.RedactionSet) RefreshViewerLayers();
                ShowPage(kind.Page, refresh: true);
            });
            var export = new ListAction("Export to a spreadsheet", "Save the list as a CSV file.", rows => ExportRows(kind, rows.Cast<SetItem>().ToList()));

            // The kind's default action leads the toolbar; the others follow in the menu.
            var more = new List<ListAction>();
            // Whichever of Edit or Copy is the default goes on the toolbar, so it is left out of
            // the menu to avoid showing it twice; Delete and Export are always in the menu.
            if (kind.DefaultAction != "Edit") more.Add(edit);
            if (kind.DefaultAction != "Copy") more.Add(copy);
            more.Add(delete);
            more.Add(export);

            return new ListPage(new ListPageSpec
            {
                Noun = kind.Many,
                New = () => ShowItem($"New {kind.One.ToLowerInvariant()}", KindItemPage(kind, null, false)),
                NewMenu = kind.IsProfile ? [] : [($"Quick create", $"A short step-by-step window for a new {kind.One.ToLowerInvariant()}.", () => ShowItem($"New {kind.One.ToLowerInvariant()}", KindItemPage(kind, null, false)))],
                Views = new[] { $"All {TitleCase(kind.Many)}" },
                Columns = columns,
                Items = [.. items],
                Open = o => OpenKindItem(kind, (SetItem)o, edit: false),
                Edit = o => OpenKindItem(kind, (SetItem)o, edit: true),
                DefaultAction = kind.DefaultAction == "Copy" ? copy : edit,
                MoreActions = more,
                EmptyGlyph = kind.Glyph,
                EmptyText = kind.EmptyText,
            });
        }

        /// <summary>A list column's value for one item: its settings if they hold that field,
        /// else the kind's default.</summary>
        private static string CellText(SetKind kind, SetItem item, string key)
        {
            if (key == "status")
                return item["status"] is { Length: > 0 } stamp ? stamp : kind.IsProfile ? "" : "Not run yet";
            if (key == "term_count")
                return item["terms"].Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length.ToString("N0", CultureInfo.CurrentCulture);
            // A field the item never saved shows the kind's default, the same fallback the CSV
            // export uses.
            return item.Values.ContainsKey(key) ? item[key] : kind.Default(key);
        }

        /// <summary>One CSV cell: quoted when it holds a comma, a quote or a line break.</summary>
        private static string CsvCell(string value) =>
            value.IndexOfAny([',', '"', '\n', '\r']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";

        /// <summary>The processing profiles' entry among the pages; an item opens one profile by name.</summary>
        private NavPage ProcessingProfilesNavPage() => new("ProcessingProfiles", "Processing profiles", Proc, true, ProcessingProfilesPage,
            "How processing treats files: what to extract, skip and flag.")
        {
            OpenItem = name => Studio.Processing.ProcessingProfiles.Find(name) is { } profile ? ProcessingProfileEditor(profile, profile.Name) : null,
        };

        /// <summary>The privilege log page: the log's table, one entry's fields and the checks, over the open workspace.</summary>
        private FrameworkElement PrivilegeLogPage() =>
            _project is null ? new Grid() : new PrivilegeLogView(this, _project, OpenProject);

        /// <summary>Saves the given items, one row each, to a CSV file the user picks.</summary>
        private void ExportRows(SetKind kind, System.Collections.Generic.IReadOnlyList<SetItem> rows)
        {
            var save = new Microsoft.Win32.SaveFileDialog { FileName = $"{TitleCase(kind.Many)}.csv", Filter = "CSV file|*.csv" };
            if (save.ShowDialog(this) != true) return;
            var keys = kind.Fields.Select(f => f.Key).ToList();
            // The header uses the labels of every field in the kind, not just the list's columns,
            // so the CSV has more columns than the grid shows.
            var lines = new List<string> { string.Join(',', new[] { "Name" }.Concat(kind.Fields.Select(f => f.Label.Trim())).Select(CsvCell)) };
            lines.AddRange(rows.Select(r => string.Join(',', new[] { r.Name }.Concat(keys.Select(k => r.Values.ContainsKey(k) ? r[k] : kind.Default(k))).Select(CsvCell))));
            try
            {
                // A failure to write is reported and leaves the status line unchanged; exceptions
                // other than IO and access errors are not caught here.
                System.IO.File.WriteAllLines(save.FileName, lines);
                StatusText.Text = $"Saved {rows.Count:N0} {kind.Many} to {Path.GetFileName(save.FileName)}";
            }
            catch (IOException ex) { ShowError("The file couldn't be saved.", ex); }
            catch (UnauthorizedAccessException ex) { ShowError("The file couldn't be saved.", ex); }
        }
    }
}
