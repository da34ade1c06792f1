/*
 * Exports a trial binder to a folder, copies a finished binder elsewhere, builds the binder's Tabs
 * and Documents views, adds checked documents to a binder, and runs the startup update and
 * what's-new steps. An export goes through the item store, a quiet check, and a choice of target
 * folder (update in place, new edition or fresh folder), then runs `TrialBinder.Run` on a worker
 * thread over its own project connection. The results are written back onto the stored item, which
 * the Copy and Tabs parts later read (`last_folder`, the tab list). Everything here reads the
 * shared `_project`, and the checked-documents action also reads `_toolScope`. The startup part is
 * guarded by `_startDone` and drives `_updateTimer` and `AppUpdater.Current`.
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
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Studio.App.Pages;
using Studio.Core.Sets;
using Studio.Core.Storage;
using Studio.Core.Workspaces;
using Studio.Formats.Delivery;
using Studio.Imaging;
using Studio.Imaging.Binders;

namespace Studio.App;

public partial class MainWindow
{
	async Task ExportBinder(SetItem item)
	{
		if (_project is null)
			return;
		var store = new ItemStore(_project);
		// The item is read again from the store because the passed copy may be older than what is
		// saved; if the store has no such id, the passed copy is used.
		item = store.Get(item.Id) ?? item;
		// A null output means there is nowhere to write, and the message names the two ways to
		// provide one.
		var output = BinderOutputFor(item);
		if (output is null)
		{
			IdDialog.Show(this, IdDialogKind.Information, "Where should it go?", "Pick a Save to folder on the binder's Basic tab, or save the workspace so binders can go beside it.", "OK", null);
			return;
		}
		// The output must lie inside one of the active storage locations; the message lists their
		// names so the user knows where to pick.
		if (!StorageLocations.IsInside(output))
		{
			IdDialog.Show(this, IdDialogKind.Information,
				"Pick a folder in a storage location",
				"Save to folder isn't inside a storage location. Pick a folder inside one of them (" +
					string.Join(", ", StorageLocations.Active().Select(l => l.Name)) +
					"), or leave it blank to save beside the workspace. Once it's made, use Copy to... to put the binder on a USB drive.",
				"OK", null);
			return;
		}

		var check = await CheckBinderQuietly(item);
		// With no check result there is nothing to act on, so the export stops silently.
		if (check is null)
			return;
		if (!check.CanExport)
		{
			// Row ids from all findings are merged without duplicates, and the "Show those
			// documents" button is offered only when there are any.
			var rows = check.Findings.SelectMany(f => f.RowIds).Distinct().ToList();
			var issues = IdDialog.Show(this, IdDialogKind.Warning, "Fix these before exporting", "Nothing was made.", "Close", rows.Count > 0 ? "Show those documents" : null, null, FindingsText(check.Findings));
			if (issues == IdDialogChoice.Secondary)
				await ShowRowsInList(rows, "documents in " + item.Name + " to look at");
			return;
		}
		// Findings that don't block the export still need an explicit Export; Cancel or closing
		// the dialog stops here.
		if (check.Findings.Count > 0)
		{
			var go = IdDialog.Show(this, IdDialogKind.Question,
				"Export anyway?",
				"The check found things to look at. They don't stop the export.", "Export", null, "Cancel",
				FindingsText(check.Findings));
			if (go != IdDialogChoice.Primary)
				return;
		}

		// An export updates in place when this binder was made here before (and the folder is still there).
		var last = item["last_folder"];
		string? folder;
		// Incremental only when a folder was recorded and its manifest still reads; if that folder
		// was deleted the manifest read is null and this becomes a fresh export.
		var incremental = last.Length > 0 && BinderManifest.Read(last) is not null;
		if (incremental)
		{
			var path = _project.FilePath;
			// The change list is worked out on a worker thread with its own connection opened from
			// the file path, and it plans against the last folder with no password.
			var changes = await Task.Run(() =>
			{
				using var p = Project.Open(path);
				return TrialBinder.Changes(p, BinderPlanFor(p, store.Get(item.Id) ?? item, last, null));
			});
			var news = changes.Any
				? $"Since the last export: {changes.Added.Count:N0} added, {changes.Changed.Count:N0} changed, {changes.Removed.Count:N0} taken out, {changes.Unchanged:N0} the same."
				: "Nothing has changed since the last export. Updating it writes the index again.";
			var redo = IdDialog.Show(this, IdDialogKind.Question,
				"Update the binder, or make a new edition?",
				news + " Update this binder changes the files in its folder. New edition makes a fresh folder beside it, so the copy you already sent stays as it was.",
				"Update this binder", "New edition", "Cancel",
				changes.Any ? ChangeLines("Added", changes.Added) + ChangeLines("Changed", changes.Changed) + ChangeLines("Taken out", changes.Removed) : null);
			if (redo == IdDialogChoice.Cancel)
				return;
			// "Update this binder" reuses the last folder. A new edition goes beside it, in the
			// last folder's parent, or in the output folder when that parent is null.
			folder = redo == IdDialogChoice.Primary ? last : TrialBinder.NewEditionFolder(Path.GetDirectoryName(last) ?? output, item.Name);
		}
		else
		{
			// A binder with this name may be on the drive already; put this one in its own folder rather than over it.
			var made = TrialBinder.SafeName(item.Name, 60);
			// `SafeName` is limited to 60 characters, and an empty result falls back to "Trial
			// binder".
			folder = Path.Combine(output, made is { Length: > 0 } ? made : "Trial binder");
			// The new folder is moved aside only when it exists, is not empty and has no manifest;
			// an existing binder folder that has a manifest is written into as it is.
			if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any() && BinderManifest.Read(folder) is null)
				folder = TrialBinder.NewEditionFolder(output, item.Name);
		}

		// A zip that is also encrypted gets a fresh password.
		var password = BinderSetting(item, "zip") == "Yes" && BinderSetting(item, "zip_password") == "Yes" ? DeliveryPackager.NewPassword() : null;
		var projectPath = _project.FilePath;
		// Done is shown one-based and capped at Total. With a Total of 10, Done 0 shows "1 of 10"
		// and Done 9 or 10 shows "10 of 10"; a Total of 0 shows only the note.
		var progress = new Progress<(int Done, int Total, string Note)>(p =>
			StatusText.Text = p.Total > 0 ? $"{item.Name}: {p.Note} ({Math.Min(p.Done + 1, p.Total):N0} of {p.Total:N0})" : $"{item.Name}: {p.Note}");
		// This history line is written before the run, so an export that stops still leaves it,
		// followed by the "Export stopped" entry.
		store.AddHistory(item.Id, "Exporting to " + folder);
		Mouse.OverrideCursor = System.Windows.Input.Cursors.AppStarting;
		BinderResult result;
		// The cursor and status text are reset in `finally`, whether the run succeeds, fails with
		// a caught type, or throws something else.
		try
		{
			result = await Task.Run(() =>
			{
				// A second connection, so reading every document does not fight the copier's (nothing is changed here).
				using var p = Project.Open(projectPath);
				// The item is read again on the worker's own connection so the plan uses the saved
				// tabs and settings.
				return TrialBinder.Run(p, BinderPlanFor(p, new ItemStore(p).Get(item.Id) ?? item, folder, password), progress);
			});
		}
		catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or ArgumentException or SqliteException)
		{
			store.AddHistory(item.Id, "Export stopped: " + ex.Message);
			ShowError("The binder couldn't be made.", ex);
			return;
		}
		finally { Mouse.OverrideCursor = null; StatusText.Text = ""; }

		// The results are merged onto a copy read after the run, not onto the one read before it.
		var fresh = store.Get(item.Id) ?? item;
		store.Save(fresh.With(new Dictionary<string, string>
		{
			["status"] = result.Errors.Count > 0 ? "Exported, with problems" : "Exported",
			["exported_on"] = DateTime.Now.ToString("MMM d, yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture),
			["last_folder"] = result.Folder, ["doc_count"] = Number(result.Documents), ["tab_count"] = Number(BinderTabs.Read(fresh).Count),
			["pdf_count"] = Number(result.Pdfs),
			["native_count"] = Number(result.Natives),
			["redacted_count"] = Number(result.Redacted),
			["size"] = DeliveryPackager.Size(result.Bytes),
			["message"] = result.Errors.Count > 0 ? $"{result.Errors.Count:N0} document{(result.Errors.Count == 1 ? "" : "s")} couldn't be made." : ""
		}), $"Exported {result.Documents:N0} documents to {result.Folder} ({result.Made:N0} made, {result.Kept:N0} already up to date, {result.Removed:N0} taken out)");
		// Documents that got new exhibit numbers change what the viewer shows, so its layers are
		// refreshed.
		if (result.Numbered > 0)
			Viewer.RefreshLayers();
		var done = new List<string> { $"{Number(result.Documents)} documents: {Number(result.Pdfs)} PDFs and {Number(result.Natives)} natives, {Number(result.Redacted)} redacted. {DeliveryPackager.Size(result.Bytes)} in all." };
		if (result.Kept > 0)
			done.Add(Number(result.Kept) + " were already up to date and were kept as they were.");
		if (result.Removed > 0)
			done.Add(Number(result.Removed) + " taken out since last time.");
		if (result.Numbered > 0)
			done.Add(Number(result.Numbered) + " documents got new exhibit numbers.");
		if (result.Zip.Length > 0)
			done.Add("The zip is beside the folder: " + Path.GetFileName(result.Zip) + ".");

		var detail = new List<string>();
		// The password exists only in this dialog; it is not saved with the item.
		if (password is not null)
			detail.Add("Zip password (send it separately from the zip): " + password);
		detail.AddRange(result.Errors);
		detail.AddRange(result.Notes);
		// "Open the index" prefers the HTML index, then the PDF index, then the folder itself when
		// neither index was made.
		var open = result.HtmlIndex.Length > 0 ? result.HtmlIndex : result.PdfIndex.Length > 0 ? result.PdfIndex : result.Folder;
		var choice = IdDialog.Show(this, result.Errors.Count > 0 ? IdDialogKind.Warning : IdDialogKind.Information,
			result.Errors.Count > 0 ? "The binder is made, with problems" : "The binder is made",
			string.Join(" ", done), "Open the index", "Open the folder", "Close",
			detail.Count > 0 ? string.Join(Environment.NewLine, detail) : null);
		if (choice == IdDialogChoice.Primary)
			OpenBinderFile(open);
		else if (choice == IdDialogChoice.Secondary)
			OpenBinderFile(result.Folder);
		// The binder's page is reopened so it shows the status and counts just saved.
		ReopenKindItem(SetKinds.TrialBinder, item.Id);
	}

	// The binder's folder, copied somewhere whole (a USB drive, for handing it over), with its zip beside it. Links still work there.
	void CopyBinder(SetItem item)
	{
		var folder = item["last_folder"];
		// Nothing happens when the binder has never been exported or its folder is gone.
		if (folder.Length == 0 || !Directory.Exists(folder))
			return;
		var pick = new OpenFolderDialog { Title = "Copy the binder to" };
		if (pick.ShowDialog(this) != true)
			return;
		// Trimming the trailing separator keeps `GetFileName` from returning empty. For example,
		// `D:\Out\Binder\` gives `Binder`, so the copy goes to the picked folder's `Binder`.
		var target = Path.Combine(pick.FolderName, Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar)));
		// Files already in the target that aren't in the manifest are left there; only the
		// manifest's files are overwritten.
		if (Directory.Exists(target) && IdDialog.Show(this, IdDialogKind.Question, "Replace the copy there?", target + " is already there. Its files are replaced with the binder's.", "Replace", null, "Cancel") != IdDialogChoice.Primary)
			return;
		try
		{
			Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
			// Only files listed in the manifest are copied. Their names use '/' and are turned
			// into local relative paths so subfolders, and the links between them, keep their
			// layout.
			foreach (var (source, name) in BinderManifest.Files(folder))
			{
				var file = Path.Combine(target, name.Replace('/', Path.DirectorySeparatorChar));
				// Subfolders for each file are created as needed; creating one that already exists
				// does nothing.
				Directory.CreateDirectory(Path.GetDirectoryName(file)!);
				File.Copy(source, file, true);
			}
			// The zip sits beside the binder folder under the same name plus ".zip", and it goes
			// beside the copy in the same way.
			var zip = folder.TrimEnd(Path.DirectorySeparatorChar) + ".zip";
			if (File.Exists(zip))
				File.Copy(zip, Path.Combine(pick.FolderName, Path.GetFileName(zip)), true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Mouse.OverrideCursor = null;
			ShowError("The binder couldn't be copied.", ex);
			return;
		}
		finally { Mouse.OverrideCursor = null; }
		// History is written only after a successful copy.
		new ItemStore(_project!).AddHistory(item.Id, "Copied to " + target);
		if (IdDialog.Show(this, IdDialogKind.Information, "Copied", "The binder is in " + target + ". Its links work there too.", "Open it", null, "Close") == IdDialogChoice.Primary)
			OpenBinderFile(target);
	}

	/// <summary>
	/// Counts a tab's documents from whichever source it uses, tried in this order: checked
	/// documents, saved search, folder path, field value. It returns null with no project, with an
	/// unknown source, with a missing search, folder or field, or when a caught query error occurs.
	/// </summary>
	long? BinderTabCount(BinderTab tab)
	{
		if (_project is null)
			return null;
		try
		{
			if (tab.Documents == "Checked documents")
				return tab.RowIds.Distinct().LongCount();
			if (tab.SavedSearch is { } name)
			{
				var search = _project.SavedSearches.Find(name);
				return search is null ? null : _project.SavedSearches.Run(search).Length;
			}
			if (tab.Folder is { } path)
			{
				// The tab stores a folder path, so folders are matched by their full path,
				// ignoring case.
				var folder = _project.Folders.All().FirstOrDefault(f => _project.Folders.PathOf(f.Id).Equals(path, StringComparison.OrdinalIgnoreCase));
				return folder is null ? null : _project.Grid.Count(_project.Folders.Filter(folder.Id));
			}
			if (tab.FieldValue is { } pair && _project.Fields.Find(pair.Item1) is not null)
				return _project.Grid.Count(new FilterCondition(GridColumn.Field(pair.Item1), FilterOp.Equals, pair.Item2));
		}
		catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or SqliteException) { }
		return null;
	}

	// The tabs, in the order they appear inside the binder. A document that is in more than one tab is kept once in each tab's folder.
	FrameworkElement BinderTabsTab(SetItem item)
	{
		var tabs = BinderTabs.Read(item);
		// Each row keeps its list index as Order, which later selects the tab's documents. Counts
		// are worked out now, with one query per tab.
		var rows = tabs.Select((t, i) => new BinderTabRow(i, t, BinderTabCount(t))).ToList();
		var grid = new DataGrid
		{
			AutoGenerateColumns = false, IsReadOnly = true, HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
			BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.White, SelectionMode = DataGridSelectionMode.Single,
			ItemsSource = rows, CanUserSortColumns = false
		};
		AutomationProperties.SetName(grid, "Tabs");
		Col("#", nameof(BinderTabRow.Order), 36);
		Col("Tab", nameof(BinderTabRow.Name), 220);
		Col(Docs, nameof(BinderTabRow.Documents), 230);
		Col("Count", nameof(BinderTabRow.Count), 70);
		Col("Sorted by", nameof(BinderTabRow.Sort), 130);
		grid.Columns.Add(new DataGridTextColumn { Header = "Go in as", Binding = new System.Windows.Data.Binding(nameof(BinderTabRow.Form)), Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 130 });
		// The first tab is selected so Edit, Move and Remove are available straight away.
		if (rows.Count > 0)
			grid.SelectedIndex = 0;
		grid.MouseDoubleClick += (_, e) =>
		{
			// Double-clicks on headers or blank space are ignored; only a row opens its documents.
			if (RibbonTools.IsClickOnRow((DependencyObject)e.OriginalSource))
				_ = ShowBinderTabRows(item, rows[grid.SelectedIndex].Order);
		};
		// The menu is rebuilt each time it opens, so each action's enabled state follows the
		// selection at that moment.
		grid.ContextMenuOpening += (_, _) => grid.ContextMenu = RibbonActionsPanel.Build(Actions);
		grid.ContextMenu = new ContextMenu();

		void Col(string header, string path, double width) =>
			grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(path), Width = width });

		// Move up is disabled on the first tab and Move down on the last, so a move never goes
		// past either end of the list.
		IReadOnlyList<RibbonAction> Actions() =>
		[
			RibbonTools.New("Add tab...", [RibbonTools.Glyph(0xE710), new TextBlock { Text = "Add a tab", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold }], _ => _ = AddBinderTab(item)),
			RibbonTools.Separator,
			RibbonTools.New("Edit tab...", [RibbonTools.Glyph(0xE70F), new TextBlock { Text = "Edit the selected tab", VerticalAlignment = VerticalAlignment.Center }], _ => EditBinderTab(item, grid.SelectedIndex), grid.SelectedIndex >= 0),
			RibbonTools.New("Move up", [RibbonTools.Glyph(0xE74A), new TextBlock { Text = "Move the tab up", VerticalAlignment = VerticalAlignment.Center }], _ => _ = MoveBinderTab(item, grid.SelectedIndex, -1), grid.SelectedIndex > 0),
			RibbonTools.New("Move down", [RibbonTools.Glyph(0xE74B), new TextBlock { Text = "Move the tab down", VerticalAlignment = VerticalAlignment.Center }], _ => _ = MoveBinderTab(item, grid.SelectedIndex, 1), grid.SelectedIndex >= 0 && grid.SelectedIndex < rows.Count - 1),
			RibbonTools.New("Remove", [RibbonTools.Glyph(0xE74D), new TextBlock { Text = "Remove the tab", VerticalAlignment = VerticalAlignment.Center }], _ => _ = RemoveBinderTab(item, grid.SelectedIndex), grid.SelectedIndex >= 0),
			RibbonTools.New("Show the documents", [RibbonTools.Glyph(0xE8FD), new TextBlock { Text = "List the tab's documents here", VerticalAlignment = VerticalAlignment.Center }], _ => _ = ShowBinderTabRows(item, rows[grid.SelectedIndex].Order), grid.SelectedIndex >= 0)
		];

		var note = new TextBlock { Margin = new Thickness(12, 2, 12, 6), Foreground = Ui.Muted, TextWrapping = TextWrapping.Wrap, Text = tabs.Count == 0 ? "No tabs yet. Add one here, or check documents in the list and use Add to trial binder." : "A document can be in more than one tab: it gets a copy in each tab's folder. Saved searches, folders and field values are looked up again at each export." };
		var actions = new RibbonActionsPanel(Actions) { Background = System.Windows.Media.Brushes.White };
		DockPanel.SetDock(note, Dock.Bottom);
		actions.Children.Add(note);
		actions.Children.Add(grid);
		return actions;
	}

	async Task ShowBinderTabRows(SetItem item, int tab)
	{
		// The documents come from a quiet check, which resolves searches, folders and field values
		// into entries; entries are then kept by tab index.
		if (await CheckBinderQuietly(item) is not { } check)
			return;
		await ShowRowsInList(check.Entries.Where(e => e.TabIndex == tab).Select(e => e.RowId).ToList(), "documents in the tab " + BinderTabs.Read(item)[tab].Name);
	}

	// One place for the documents in the binder and each of them with the tab it is in.
	FrameworkElement BinderDocumentsTab(SetItem item)
	{
		var host = new DockPanel { Background = System.Windows.Media.Brushes.White };
		host.Children.Add(new TextBlock { Text = "Working out what goes in...", Foreground = Ui.Muted, Margin = new Thickness(14) });
		// The placeholder is shown at once, and the list replaces it when the check finishes.
		_ = BinderTabRowsAsync();
		return host;

		async Task BinderTabRowsAsync()
		{
			if (await CheckBinderQuietly(item) is not { } check)
				return;
			await ShowRowsInList(check.Entries.Select(e => e.RowId).ToList(), "documents in " + item.Name);
		}
	}

	void AddToBinder_Click(object sender, RoutedEventArgs e)
	{
		if (_project is null)
			return;
		// The checked ids come from the second part of `_toolScope` and must be non-empty.
		if (_toolScope is not (_, { Count: > 0 } checkedIds))
		{
			IdDialog.Show(this, IdDialogKind.Information, "Check some documents first", "Check the documents to put in the binder, then use Add to trial binder.", "OK");
			return;
		}
		var store = new ItemStore(_project);
		var binders = store.All(SetKinds.TrialBinder.Key);
		// "A new trial binder" is always the first choice, ahead of the existing binders.
		var names = binders.Select(b => b.Name).Prepend("A new trial binder").ToList();
		var answer = BinderTabDialog.AddTo(this, checkedIds.Count, names,
			name => name == "A new trial binder" ? [] : BinderTabs.Read(binders.First(b => b.Name == name)).Where(t => t.Documents == "Checked documents").Select(t => t.Name).ToList());
		if (answer is null)
			return;

		SetItem binder;
		if (answer.Binder == "A new trial binder")
		{
			// A blank name becomes "Trial binder". Clashes, ignoring case, get a number: "Trial
			// binder", then "Trial binder 2", "Trial binder 3" and so on.
			var wanted = answer.NewName.Trim().Length > 0 ? answer.NewName.Trim() : "Trial binder";
			var name = wanted;
			for (var n = 2; binders.Any(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); n++)
				name = $"{wanted} {n}";
			binder = store.Save(new SetItem { Kind = SetKinds.TrialBinder.Key, Name = name }, "Made from checked documents");
		}
		else
			binder = binders.First(b => b.Name == answer.Binder);

		// The checked ids are passed as a new list, together with the tab name chosen in the
		// dialog.
		var tabs = BinderTabs.AddChecked(BinderTabs.Read(binder), answer.Tab, [.. checkedIds]);
		store.Save(BinderTabs.Write(binder, tabs), $"Added {checkedIds.Count:N0} document(s) to the tab {answer.Tab}");
		if (IdDialog.Show(this, IdDialogKind.Information, "Added", $"{checkedIds.Count:N0} document(s) are in the tab {answer.Tab} of {binder.Name}.", "Open the binder", null, "Close") == IdDialogChoice.Primary)
			ReopenKindItem(SetKinds.TrialBinder, binder.Id);
	}

	/// <summary>The version this build is.</summary>
	internal static Version CurrentVersion => AppUpdater.CurrentVersion;

	/// <summary>Runs once the main window is on screen.</summary>
	async Task AfterStartAsync()
	{
		// `_startDone` makes this run only once, even if it is called again.
		if (_startDone)
			return;
		_startDone = true;
		ShowWhatsNew();

		// A non-null result from `AfterStart` carries a message and its detail for the dialog.
		if (AppUpdater.Current.AfterStart() is { } problem)
			IdDialog.Show(this, IdDialogKind.Problem, "The update didn't install", problem.Item1, "OK", null, null, problem.Item2);
		AppUpdater.Current.Changed += RefreshUpdateBadges;
		// An update that is ready installs when the application exits.
		Application.Current.Exit += (_, _) => AppUpdater.Current.InstallIfReady();

		// Every so often, and now.
		_updateTimer.Tick += async (_, _) => await AppUpdater.Current.CheckAsync();
		// The timer only covers later checks, so the first check is done right away.
		_updateTimer.Start();
		await AppUpdater.Current.CheckAsync();
	}

	void ShowWhatsNew()
	{
		// The first run is just opening the app the first time, so it isn't news about another version.
		var settings = AppSettings.Current;
		// Versions are compared by their first three parts, for example "2.4.1".
		var now = CurrentVersion.ToString(3);
		if (settings.LastRunVersion == now)
			return;
		var since = settings.LastRunVersion;
		// The new version is saved before anything is shown, so the dialog appears once per
		// version.
		settings.LastRunVersion = now;
		settings.Save();
		// A first run (no stored version) or an unreadable stored version shows nothing.
		if (since is null || !Version.TryParse(since, out var was))
			return;
		var news = WhatsNew.Since(was, CurrentVersion);
		if (news.Length == 0)
			return;
		IdDialog.Show(this, IdDialogKind.Information, "What's new in Begdocs " + now, news, "OK");
	}

	/// <summary>Looks for a newer build now; unless <paramref name="quiet"/>, the Updates page is shown as well.</summary>
	internal async Task CheckForUpdateAsync(bool quiet)
	{
		if (!quiet)
			ShowUpdatesPage();
		await AppUpdater.Current.CheckAsync();
	}

	internal void ShowUpdatesPage()
	{
		// With a project open, the page is shown on the backstage's Updates tab.
		if (ProjectShell.Visibility == Visibility.Visible)
		{
			BackstageTabs.SelectedItem = UpdatesTab;
			Backstage.IsOpen = true;
			return;
		}

		// No project is open, so the backstage is not there; the page gets its own window instead.
		if (Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is UpdatesPage) is { } open)
		{
			open.Activate();
			return;
		}

		// The window is owned by this one and kept off the taskbar, so it stays with the main
		// window.
		var window = new Window { Title = "Begdocs updates", Owner = this, Width = 760, Height = 600, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new UpdatesPage(), Icon = Icon, ShowInTaskbar = false };
		window.Show();
	}

	internal async Task DownloadAndRestartAsync()
	{
		// Nothing restarts unless the download reports success.
		if (!await AppUpdater.Current.DownloadAsync())
			return;
		RestartToUpdate();
	}

	internal void RestartToUpdate()
	{
		// A job still running keeps the window open; the update then installs when Begdocs closes.
		if (JobsStrip.Visibility == Visibility.Visible)
		{
			IdDialog.Show(this, IdDialogKind.Information, "The update is ready", "A job is still running, so Begdocs won't close now. The update installs when you close Begdocs.", "OK");
			return;
		}
		// The owned windows are copied to a list first, because closing them changes the window
		// collection being enumerated.
		foreach (var window in Application.Current.Windows.OfType<Window>().Where(w => w != this && w.Owner == this).ToList())
			window.Close();
		Close();
	}
}
