/*
 * Shows a library of scripts in a grouped, filterable list and lets the user configure and run one
 * against the project, off the UI thread. Picking a row builds the script and its settings form;
 * Run then opens the project on a worker thread, reports progress back, and switches to a results
 * view. Most other outcomes (pick, undo, edit, pack) are handed back to the caller through
 * properties set just before DialogResult closes the window. The window has three modes: normal,
 * pick-only (Run returns the configured script instead of running it) and tool-only (a single tool
 * script with the list hidden).
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.VisualBasic.FileIO;
using Studio.Core.Storage;
using Studio.Scripting;

namespace Studio.App;

/// <summary>
/// The scripts window: pick a script, fill in its settings, run it over some or all
/// of the project's rows, and undo what it did.
///
/// The list on the left is the library, grouped by category, with favorites first.
/// </summary>
public partial class ScriptsWindow : Window
{
	/// <summary>
	/// The project is kept by path rather than held open; each run or rebuild opens and disposes
	/// its own copy.
	/// </summary>
	private readonly string _projectPath;
	/// <summary>
	/// A snapshot of the project's field names and types, taken once at construction and given to
	/// each settings form built from the list.
	/// </summary>
	private readonly IReadOnlyList<(string Name, Studio.Core.Model.FieldType Type)> _fields;
	private readonly bool _pickOnly;
	private ScriptLibrary _library;

	private ScriptEntry? _entry;
	private Script? _script;
	private OptionsForm? _form;

	/// <summary>
	/// Non-null only while a run is in progress; Cancel_Click and OnClosing test it to decide
	/// between stopping the run and closing the window.
	/// </summary>
	private CancellationTokenSource? _cancel;
	/// <summary>
	/// Set by the last successful run; closing with DialogResult = _result != null tells the caller
	/// whether anything changed.
	/// </summary>
	private ScriptRunResult? _result;
	private readonly bool _toolOnly;

	public ScriptsWindow(
		Studio.Core.Storage.Project project,
		IReadOnlyList<ScopeChoice> scopes,
		ScriptLibrary? library = null,
		bool pickOnly = false,
		string? select = null)
	{
		InitializeComponent();
		_projectPath = project.FilePath;
		// Materialised with ToList so the list no longer depends on the project object after
		// construction.
		_fields = project.Fields.All.Select(f => (f.Name, f.Type)).ToList();
		_pickOnly = pickOnly;

		// A supplied library is reused as is; otherwise the default one is read here on the UI
		// thread.
		_library = library ?? ScriptLibrary.Load();
		ScopeCombo.ItemsSource = scopes;
		ScopeCombo.SelectedIndex = 0;

		if (pickOnly)
		{
			TitleText.Text = "Add a script to the pack";
			RunButton.Content = "Add to pack";
			CancelButton.Content = "Cancel";
		}

		FillList();

		// A selection name is only resolved after FillList, so the matching row already exists in
		// the view.
		var wanted = select == null ? null : _library.Find(select);
		// A tool script opened outside pick mode hides the library list and shows just its
		// settings; in pick mode it falls through to ordinary selection.
		if (wanted != null && wanted.IsTool && !pickOnly)
		{
			_toolOnly = true;
			Title = TitleText.Text = wanted.Name;
			ListPane.Visibility = Visibility.Collapsed;
			ListColumn.Width = new GridLength(0);
			SetupPane.BorderThickness = new Thickness(0);
			BackButton.Content = "Back to settings";
			MinWidth = 600;
			Width = 820;
			// The early return also skips the Loaded handler below, so a tool window never focuses
			// the search box.
			ShowEntry(new Item(wanted, false));
			return;
		}
		else if (wanted != null)
			ScriptList.SelectedItem = ScriptList.ItemsSource.OfType<Item>()
				.FirstOrDefault(i => i.Entry == wanted);

		// Focus and scrolling wait for Loaded because the list has no layout yet while the
		// constructor runs.
		Loaded += (_, _) =>
		{
			SearchBox.Focus();
			if (ScriptList.SelectedItem is { } selected) ScriptList.ScrollIntoView(selected);
		};
	}

	/// <summary>The result of the run, if anything was run.</summary>
	public ScriptRunResult? Result => _result;

	/// <summary>The caller should undo the last applied script rather than run one.</summary>
	public bool UndoRequested { get; private set; }

	/// <summary>The script the form is configuring, when this window was opened to pick one.</summary>
	public (ScriptEntry Entry, Script Script)? Picked { get; private set; }

	/// <summary>The script file the caller should open in the Script Editor, once this window has closed.</summary>
	public string? EditRequested { get; private set; }

	/// <summary>The scripts the caller should run one after another, in the order they are in the list.</summary>
	public IReadOnlyList<ScriptEntry>? PackRequested { get; private set; }

	// ---------- the library list ----------

	/// <summary>Whether the person has starred this script, in this computer's settings.</summary>
	private static bool IsFavorite(ScriptEntry entry) =>
		AppSettings.Current.FavoriteScripts.Contains(entry.Id, StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Rebuilds every row from the current library and favorites, sorted so favorites (GroupOrder
	/// 0) come first, then by category heading, then by name within each heading.
	/// </summary>
	private void FillList()
	{
		var items = _library.Listed.Select(s => new Item(s, IsFavorite(s))).ToList();
		var view = new ListCollectionView(items);
		view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(Item.Group)));
		view.SortDescriptions.Add(new SortDescription(nameof(Item.GroupOrder), ListSortDirection.Ascending));
		view.SortDescriptions.Add(new SortDescription(nameof(Item.Group), ListSortDirection.Ascending));
		view.SortDescriptions.Add(new SortDescription(nameof(Item.Name), ListSortDirection.Ascending));
		// The filter reads SearchBox.Text live, so Search_Changed only has to call Refresh for the
		// list to follow typing.
		view.Filter = o => Matches((Item)o, SearchBox.Text);
		ScriptList.ItemsSource = items;
		ScriptList.ItemsSource = view;

		// Unreadable script files do not stop the list from filling; they are only named in the
		// status line.
		if (_library.Problems.Count > 0)
			StatusText.Text = $"{_library.Problems.Count} of your script files couldn't be read: " +
			                  $"{string.Join(", ", _library.Problems.Select(p => Path.GetFileName(p.FilePath)))}. " +
			                  "Open them in the Script Editor to see why.";
	}

	/// <summary>
	/// Every space-separated word must appear somewhere, case-insensitively; for example "split
	/// date" matches only rows whose name, description, category or an alias contains "split" and
	/// whose text also contains "date".
	/// </summary>
	private static bool Matches(Item item, string search)
	{
		if (string.IsNullOrWhiteSpace(search)) return true;
		return search.Split(' ', StringSplitOptions.RemoveEmptyEntries)
			.All(w => item.Name.Contains(w, StringComparison.OrdinalIgnoreCase) ||
			          item.Entry.Description.Contains(w, StringComparison.OrdinalIgnoreCase) ||
			          item.Category.Contains(w, StringComparison.OrdinalIgnoreCase) ||
			          item.Entry.Aliases.Any(a => a.Contains(w, StringComparison.OrdinalIgnoreCase)));
	}

	private void Search_Changed(object sender, TextChangedEventArgs e) =>
		(ScriptList.ItemsSource as ListCollectionView)?.Refresh();

	private void Script_Selected(object sender, SelectionChangedEventArgs e)
	{
		// The pack button appears only outside pick mode and only when two or more rows are
		// selected.
		PackButton.Visibility = !_pickOnly && ScriptList.SelectedItems.Count > 1
			? Visibility.Visible : Visibility.Collapsed;
		// SelectedItem is null after the list is refilled, so a cleared selection leaves the
		// current form as it is.
		if (ScriptList.SelectedItem is not Item item) return;
		// More than one selected: keep what is selected, so "Run as a pack" has everything.
		if (ScriptList.SelectedItems.Count > 1 && _entry != null &&
		    ScriptList.SelectedItems.OfType<Item>().Any(i => i.Entry == _entry)) return;
		// Reached for a single selection or when the current script is no longer among the
		// selected rows.
		ShowEntry(item);
	}

	/// <summary>
	/// Builds a fresh script instance for the entry, restores its remembered settings, and puts its
	/// settings form (or a hint) in the form host.
	/// </summary>
	private void ShowEntry(Item item)
	{
		_entry = item.Entry;
		if (_toolOnly) ActionsPanel.Visibility = Visibility.Collapsed;
		else ShowActions(item);

		// Creating the script can fail in its constructor; only these two reflection failures are
		// caught, and the message shown is the inner one when there is one.
		try { _script = _entry.Create(); }
		catch (Exception ex) when (ex is MissingMethodException or System.Reflection.TargetInvocationException)
		{
			// With _script null, Run_Click does nothing until another script is picked.
			_script = null;
			ProblemText.Text = $"{_entry.Name} couldn't be started: {ex.InnerException?.Message ?? ex.Message}";
			return;
		}

		// Restore runs before GetOptions, so the form shows the settings used last time for this
		// entry.
		ScriptSettingsMemory.Restore(_entry, _script);

		ScriptName.Text = _entry.Name;
		ScriptDescription.Text = _entry.Description;
		ScopePanel.Visibility = _pickOnly ? Visibility.Collapsed : Visibility.Visible;

		// A script whose GetOptions returns null gets no form, and Run_Click then skips the
		// validity check.
		_form = _script.GetOptions() is { } options ? new OptionsForm(options, _fields) : null;
		FormHost.Content = _form ?? (FrameworkElement)new TextBlock
		{
			Text = "This script has no settings. Press Run to start it.",
			Style = (Style)FindResource("FormHint")
		};
		RunButton.IsEnabled = true;
		ProblemText.Text = "";
	}

	/// <summary>What you can do to the selected script: its properties, its favourite state, editing and deleting.</summary>
	private void ShowActions(Item item)
	{
		var entry = item.Entry;
		ActionsPanel.Visibility = Visibility.Visible;
		FavoriteButton.Content = item.IsFavorite ? "★ Remove from favorites" : "☆ Add to favorites";

		// Only scripts someone added can be edited and deleted.
		bool own = entry.Source is ScriptSource.User or ScriptSource.Shared or ScriptSource.Computer
		           && entry.FilePath != null;
		EditScriptButton.Visibility = own ? Visibility.Visible : Visibility.Collapsed;
		DeleteScriptButton.Visibility = own ? Visibility.Visible : Visibility.Collapsed;

		// A built-in script can be opened as your own copy.
		CopyScriptButton.Visibility = !own && !_pickOnly && BuiltInSource.Has(entry)
			? Visibility.Visible : Visibility.Collapsed;
		// Pick mode hides editing and deleting even for the user's own scripts.
		if (_pickOnly)
			EditScriptButton.Visibility = DeleteScriptButton.Visibility = Visibility.Collapsed;

		List<string> details =
		[
			entry.Source switch
			{
				ScriptSource.User => "Your script",
				ScriptSource.Shared => "Shared script",
				ScriptSource.Computer => "For everyone on this computer",
				_ => "Comes with Begdocs"
			},
			"Version " + entry.Version
		];
		if (entry.Author.Length > 0) details.Add("By " + entry.Author);
		if (entry.Company.Length > 0) details.Add(entry.Company);
		if (entry.ReadOnly) details.Add("Only reports; changes nothing");
		// The file path is appended on its own line only for scripts that have one.
		PropertiesText.Text = string.Join("  ·  ", details) + (own ? Environment.NewLine + entry.FilePath : "");
	}

	private void Favorite_Click(object sender, RoutedEventArgs e)
	{
		if (_entry == null) return;
		var favorites = AppSettings.Current.FavoriteScripts;
		// RemoveAll returning more than zero means the id was a favorite, so it is removed;
		// otherwise it is added, toggling the star in one step.
		bool was = favorites.RemoveAll(f => string.Equals(f, _entry.Id, StringComparison.OrdinalIgnoreCase)) > 0;
		if (!was) favorites.Add(_entry.Id);
		AppSettings.Current.Save();
		// The entry is kept in a local because refilling and reselecting the list raises selection
		// events that run ShowEntry again.
		var entry = _entry;
		// Refilling is needed because a row's group and sort order depend on its favorite state,
		// which is fixed when the row is built.
		FillList();
		if (ScriptList.ItemsSource.OfType<Item>().FirstOrDefault(i => i.Entry == entry) is { } shown)
		{
			ScriptList.SelectedItem = shown;
			ScriptList.ScrollIntoView(shown);
			ShowActions(shown);
		}
		StatusText.Text = was
			? entry.Name + " is no longer a favorite."
			: entry.Name + " is now a favorite. It's at the top of the list and on the Scripts tab.";
	}

	/// <summary>Open the script's own file in a Script Editor, either to edit it there or to copy it from.</summary>
	private void EditScript_Click(object sender, RoutedEventArgs e)
	{
		if (_entry?.FilePath is not { } file) return;
		EditRequested = file;
		// Setting DialogResult closes the window, and it is true only when a run has already
		// changed something, so the caller still sees that change.
		DialogResult = _result != null;
	}

	/// <summary>Open a built-in script as a copy to change: its own file in the user's scripts folder.</summary>
	private void CopyScript_Click(object sender, RoutedEventArgs e)
	{
		if (_entry == null) return;
		// Only built-in scripts with source text from BuiltInSource can be copied.
		if (BuiltInSource.CopyOf(_entry) is not { } source)
		{
			ProblemText.Text = "There's no copy of this script to open.";
			return;
		}
		try
		{
			Directory.CreateDirectory(_library.Folder);
			// Characters not allowed in file names become spaces, so "A/B" gives the stem "A B
			// (copy)".
			string stem = new string(_entry.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? ' ' : c).ToArray()).Trim() + " (copy)";
			string path = Path.Combine(_library.Folder, stem + ".cs");
			// Free names are found by counting up from 2: "A B (copy).cs", then "A B (copy) 2.cs",
			// "A B (copy) 3.cs", and so on.
			for (int n = 2; File.Exists(path); n++) path = Path.Combine(_library.Folder, $"{stem} {n}.cs");
			File.WriteAllText(path, source);
			EditRequested = path;
			DialogResult = _result != null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			ProblemText.Text = "The copy couldn't be saved: " + ex.Message;
		}
	}

	/// <summary>Delete the selected script's file, after saying what else goes with it.</summary>
	private async void DeleteScript_Click(object sender, RoutedEventArgs e)
	{
		if (_entry?.FilePath is not { } path) return;
		// One file can define several scripts; if three share this file, others is 2 and the
		// warning names the two that go with it.
		int others = _library.Scripts.Count(s => s.FilePath == path) - 1;
		string extra = others > 0
			? $"The file has {others} other script{(others == 1 ? "" : "s")} in it too, and they go with it. "
			: "";
		string sharedWarning = _entry.Source == ScriptSource.Shared
			? "It's a shared script, so it goes for everyone who uses the shared folder. "
			: "";
		if (IdDialog.Show(this, IdDialogKind.Warning, "Delete “" + _entry.Name + "”?",
			    extra + sharedWarning + "The file goes to the Recycle Bin, so you can get it back from there.",
			    "Delete", cancel: "Cancel") != IdDialogChoice.Primary) return;
		// The file goes to the Recycle Bin, and OperationCanceledException covers the user
		// cancelling the shell's own dialog.
		try { FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
		{
			ProblemText.Text = "The script couldn't be deleted: " + ex.Message;
			return;
		}
		// The form is cleared before reloading so no control still refers to a script whose file
		// is gone.
		_entry = null;
		_script = null;
		FormHost.Content = null;
		ActionsPanel.Visibility = ScopePanel.Visibility = Visibility.Collapsed;
		ScriptName.Text = "Pick a script";
		ScriptDescription.Text = PropertiesText.Text = "";
		RunButton.IsEnabled = false;

		StatusText.Text = "Reading your scripts…";
		// The library is read again on a worker thread because the deleted file may have held
		// other listed scripts.
		_library = await Task.Run(() => ScriptLibrary.Load(_library.Folder));
		FillList();
		StatusText.Text = "Deleted. It's in the Recycle Bin if you need it back.";
	}

	/// <summary>
	/// Run the selected scripts in the order they are listed, one after another,
	/// stopping at the first one that fails. Each script works on what the one
	/// before it did, and undo takes them all back as one step.
	/// </summary>
	private void RunAsPack_Click(object sender, RoutedEventArgs e)
	{
		// Selection order is the order of clicks, so rows are reordered by their place in the
		// sorted, grouped view before being handed over.
		var view = ScriptList.ItemsSource as ListCollectionView;
		var selected = ScriptList.SelectedItems.OfType<Item>()
			.OrderBy(i => view?.IndexOf(i) ?? 0)
			.Select(i => i.Entry)
			.Distinct()
			.ToList();
		if (selected.Count == 0) return;
		PackRequested = selected;
		DialogResult = _result != null;
	}

	private async void Run_Click(object sender, RoutedEventArgs e)
	{
		if (_entry == null || _script == null) return;
		// A form with invalid settings blocks both picking and running.
		if (_form is { AllValid: false })
		{
			ProblemText.Text = "Some settings need fixing first.";
			return;
		}
		ProblemText.Text = "";
		if (_pickOnly)
		{
			// In pick mode the configured script is returned to the caller and its settings are
			// remembered, but nothing runs.
			Picked = (_entry, _script);
			ScriptSettingsMemory.Remember(_entry, _script);
			DialogResult = true;
			return;
		}

		// A null scope is passed through when no scope choice is selected.
		var scope = (ScopeCombo.SelectedItem as ScopeChoice)?.Rows;
		_cancel = new CancellationTokenSource();
		SetBusy(true);

		// Progress<T> is created on the UI thread, so these updates run there even though the
		// script reports from the worker thread.
		var progress = new Progress<ScriptProgress>(p =>
		{
			// A total of zero means the script has not said how much work there is, so the bar
			// stays indeterminate; for example Done 250 of Total 1000 shows "250 of 1,000".
			Progress.IsIndeterminate = p.Total == 0;
			if (p.Total > 0)
			{
				Progress.Maximum = p.Total;
				Progress.Value = p.Done;
			}
			StatusText.Text = p.Status ?? (p.Total > 0 ? $"{p.Done:N0} of {p.Total:N0}" : "Working…");
		});

		// Locals capture the entry, script and token as they were at the start, so the worker
		// thread is unaffected if the fields change later.
		var entry = _entry;
		var script = _script;
		var token = _cancel.Token;
		try
		{
			// Settings are remembered before the run, so they are kept even if it fails or is
			// stopped.
			ScriptSettingsMemory.Remember(entry, script);
			_result = await Task.Run(() =>
			{
				// The project is opened and disposed on the worker thread for this run only.
				using var project = Studio.Core.Storage.Project.Open(_projectPath);
				return ScriptRunner.Run(project, script, scope, progress, token, entry.Name, !entry.ReadOnly);
			});
			ShowResult(_result);
		}
		catch (OperationCanceledException)
		{
			// Every failure path leaves its message in place; SetBusy(false) in finally keeps
			// status text that starts with "Stopped" or "Nothing".
			StatusText.Text = "Stopped. Nothing was changed.";
		}
		catch (ScriptFailedException ex)
		{
			ProblemText.Text = ex.Message;
			StatusText.Text = "Nothing was changed.";
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
		{
			ProblemText.Text = "The changes couldn't be saved: " + ex.Message;
			StatusText.Text = "Nothing was changed.";
		}
		finally
		{
			SetBusy(false);
			// Clearing the source here makes the Cancel button and closing the window close it
			// again rather than stop a run.
			_cancel = null;
		}
	}

	/// <summary>
	/// Turns the busy state on and off: shows the progress bar, disables the setup view and Run,
	/// and turns Cancel into Stop while a run is in progress.
	/// </summary>
	private void SetBusy(bool busy)
	{
		Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
		// The bar restarts as indeterminate until the first progress report gives a total.
		Progress.IsIndeterminate = true;
		RunButton.IsEnabled = !busy;
		SetupView.IsEnabled = !busy;
		// While a script runs, Cancel stops it; the rest of the time it closes the window.
		CancelButton.Content = busy ? "Stop" : (_pickOnly ? "Cancel" : "Close");
		// Status text is cleared when the run ends unless it is one of the outcome messages set in
		// Run_Click's catch blocks.
		if (!busy) StatusText.Text = StatusText.Text.StartsWith("Stopped", StringComparison.Ordinal) ||
		                             StatusText.Text.StartsWith("Nothing", StringComparison.Ordinal) ? StatusText.Text : "";
	}

	/// <summary>
	/// Swaps the setup view for the results view, logs the run's notes as warnings plus a closing
	/// summary note, and shows undo only when the run left a backup.
	/// </summary>
	private void ShowResult(ScriptRunResult r)
	{
		SetupView.Visibility = Visibility.Collapsed;
		ResultsView.Visibility = Visibility.Visible;
		ResultTitle.Text = r.ScriptName;
		AppEventLog.Report(r.ScriptName,
			r.Messages.Select(m => (EventSeverity.Warning, m.DocId, m.Text))
				.Append((EventSeverity.Note, null, r.Describe())));
		ResultSummary.Text = r.Describe() + (r.BackupPath != null ? " You can undo this." : "");
		ReportText.Text = r.Report.IsEmpty ? "The script didn't write a report." : r.Report.ToText();
		NotesList.ItemsSource = r.Messages.Select(m => new { Doc = m.DocId ?? "", Text = m.Text }).ToList();
		NotesTab.Header = r.Messages.Count == 0 ? "Notes" : $"Notes ({r.Messages.Count:N0})";
		// When there is no report but there are notes, the notes tab (index 1) opens first.
		ResultTabs.SelectedIndex = r.Report.IsEmpty && r.Messages.Count > 0 ? 1 : 0;
		RunButton.Visibility = Visibility.Collapsed;
		BackButton.Visibility = Visibility.Visible;
		SaveReportButton.Visibility = r.Report.IsEmpty && r.Messages.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
		UndoButton.Visibility = r.BackupPath != null ? Visibility.Visible : Visibility.Collapsed;
		CancelButton.Content = "Done";
		StatusText.Text = "";
	}

	/// <summary>Saves the run's report, with its notes folded in, as a web page or plain text (as the command line's --report does).</summary>
	private void SaveReport_Click(object sender, RoutedEventArgs e)
	{
		if (_result is not { } r) return;
		var save = new Microsoft.Win32.SaveFileDialog
		{
			Title = "Save the report",
			Filter = "Web page (*.html)|*.html|Text file (*.txt)|*.txt",
			FileName = string.Concat(r.ScriptName.Split(System.IO.Path.GetInvalidFileNameChars())) + " report.html",
		};
		if (save.ShowDialog(this) != true) return;
		try
		{
			foreach (var m in r.Messages)
				r.Report.Table("Notes", "Document", "Note").Add(m.DocId ?? "", m.Text);
			// Any name not ending in .txt is saved as HTML.
			if (save.FileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) r.Report.SaveText(save.FileName);
			else r.Report.SaveHtml(save.FileName);
		}
		catch (Exception x) when (x is System.IO.IOException or UnauthorizedAccessException)
		{
			IdDialog.Show(this, IdDialogKind.Problem, "The report wasn't saved", "Check the file isn't open in another program.", "OK", details: x.Message);
		}
	}

	/// <summary>
	/// Returns from the results view to the setup view, hiding the results-only buttons.
	/// </summary>
	private void Back_Click(object sender, RoutedEventArgs e)
	{
		SetupView.Visibility = Visibility.Visible;
		ResultsView.Visibility = Visibility.Collapsed;
		RunButton.Visibility = Visibility.Visible;
		BackButton.Visibility = Visibility.Collapsed;
		SaveReportButton.Visibility = Visibility.Collapsed;
		UndoButton.Visibility = Visibility.Collapsed;
		CancelButton.Content = "Close";
		// The settings form is rebuilt from a freshly opened project, so its field list includes
		// any fields the run may have added or changed.
		if (_entry != null && _script?.GetOptions() is { } options)
		{
			using var project = Studio.Core.Storage.Project.Open(_projectPath);
			var fields = project.Fields.All.Select(f => (f.Name, f.Type)).ToList();
			_form = new OptionsForm(options, fields);
			FormHost.Content = _form;
		}
	}

	/// <summary>
	/// The window does not undo anything itself; the caller checks UndoRequested after the window
	/// closes.
	/// </summary>
	private void Undo_Click(object sender, RoutedEventArgs e)
	{
		UndoRequested = true;
		DialogResult = true;
	}

	private void OpenFolder_Click(object sender, RoutedEventArgs e)
	{
		// The folder is created first so the shell has something to open even before any script
		// has been added.
		Directory.CreateDirectory(_library.Folder);
		Process.Start(new ProcessStartInfo(_library.Folder) { UseShellExecute = true });
	}

	private async void AddScript_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Add a script", Filter = "C# script (*.cs)|*.cs" };
		if (dialog.ShowDialog(this) != true) return;
		var who = IdDialog.Show(this, IdDialogKind.Question, "Who should have this script?",
			"Just you: it goes in your own scripts folder. Everyone on this computer: anyone who signs in to this computer sees it too (this may need IT's help).",
			"Just me", "Everyone on this computer", "Cancel");
		if (who == IdDialogChoice.Cancel) return;
		try
		{
			// Choosing Secondary ("Everyone on this computer") installs for the whole machine; the
			// returned path is where the file ended up.
			string path = ScriptLibrary.Install(dialog.FileName, who == IdDialogChoice.Secondary, _library.Folder);
			_library = await Task.Run(() => ScriptLibrary.Load(_library.Folder));
			FillList();
			StatusText.Text = "Added " + Path.GetFileName(path) +
			                  (who == IdDialogChoice.Secondary ? " for everyone on this computer." : ".");
		}
		catch (InvalidDataException ex)
		{
			// InvalidDataException carries a message meant for the user, so it is shown as is.
			IdDialog.Show(this, IdDialogKind.Problem, "The script wasn't added", ex.Message, "OK");
		}
		catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
		{
			IdDialog.Show(this, IdDialogKind.Problem, "The script wasn't added",
				who == IdDialogChoice.Secondary
					? "This computer's shared scripts folder can't be written to with your sign-in. Ask IT to add it, or add it just for yourself."
					: "The script couldn't be copied into your scripts folder.", "OK", details: ex.Message);
		}
	}

	private async void Reload_Click(object sender, RoutedEventArgs e)
	{
		StatusText.Text = "Reading your scripts…";
		_library = await Task.Run(() => ScriptLibrary.Load(_library.Folder));
		FillList();
		// The script count is shown only when every file was read; otherwise FillList has already
		// put the problem list in the status line.
		if (_library.Problems.Count == 0) StatusText.Text = $"{_library.Listed.Count()} scripts.";
	}

	private void Help_Click(object sender, RoutedEventArgs e) => IdDialog.Show(this, IdDialogKind.Information, "About scripts",
		"A script changes or checks many documents at once: tidying values, splitting dates, " +
		"counting email domains, renumbering pages and so on.\n\n" +
		"• Pick a script, fill in its settings and choose which documents it runs on.\n" +
		"• Nothing is saved until the script finishes. If it stops part-way, nothing changes.\n" +
		"• A copy of the workspace is kept before any change, so Undo puts everything back.\n" +
		"• Star a script with Add to favorites: favorites sit at the top of the list and under Favorites on the Scripts tab.\n" +
		"• Open a copy makes your own version of a built-in script to change in the Script Editor; the original stays as it was.\n" +
		"• Pick several scripts (Ctrl or Shift and click) and press Run as a pack to run them one after another.\n" +
		"• Your own scripts go in your scripts folder. A team can share scripts from one folder: set it under File, Options.\n" +
		"• Add a script brings in a .cs file for just you or for everyone who uses this computer.\n" +
		"• Calculated Field can keep its field up to date by itself after edits, scripts and imports.",
		"OK");

	/// <summary>
	/// Cancel is also Stop: during a run it only signals the token and waits for Run_Click to
	/// finish.
	/// </summary>
	private void Cancel_Click(object sender, RoutedEventArgs e)
	{
		if (_cancel != null)
		{
			_cancel.Cancel();
			StatusText.Text = "Stopping…";
			return;
		}
		DialogResult = _result != null;
	}

	private void Close_Click(object sender, RoutedEventArgs e) => Cancel_Click(sender, e);

	private void Maximize_Click(object sender, RoutedEventArgs e) =>
		WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

	/// <summary>
	/// Closing mid-run stops the run but keeps the window open, so Run_Click's finally block still
	/// runs against a live window.
	/// </summary>
	protected override void OnClosing(CancelEventArgs e)
	{
		// Closing mid-run stops the script and keeps the window open.
		if (_cancel != null)
		{
			e.Cancel = true;
			_cancel.Cancel();
		}
		base.OnClosing(e);
	}

	/// <summary>
	/// A double-click on the custom header toggles maximise; otherwise a held left button drags the
	/// window, as DragMove needs.
	/// </summary>
	private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
		if (e.ClickCount == 2) Maximize_Click(sender, e);
		else if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
	}

	/// <summary>A row in the run window's list plus the star shown beside a favourite.</summary>
	private sealed record Item(ScriptEntry Entry, bool IsFavorite)
	{
		/// <summary>
		/// Item forwards its entry's name and category for the bindings, sorting and grouping that
		/// refer to these properties by name.
		/// </summary>
		public string Name => Entry.Name;
		public string Category => Entry.Category;

		/// <summary>The heading the row sits under: Favorites at the top, then the categories.</summary>
		public string Group => IsFavorite ? FavoritesGroup : Entry.Category;

		/// <summary>Favorites sort before every category heading.</summary>
		public int GroupOrder => IsFavorite ? 0 : 1;

		/// <summary>The star placed in front of a favourite's name; other rows show nothing.</summary>
		public string Star => IsFavorite ? "★ " : "";

		/// <summary>Where the script comes from and what it does, for a quick read in the list.</summary>
		public string Note => Entry.Source switch
		{
			ScriptSource.User => "Your script · " + Entry.Description,
			ScriptSource.Shared => "Shared script · " + Entry.Description,
			ScriptSource.Computer => "For everyone on this computer · " + Entry.Description,
			_ => Entry.Description
		};
	}

	/// <summary>The heading the favourites take.</summary>
	private const string FavoritesGroup = "★ Favorites";

	/// <summary>One way of limiting a script: a label and the rows it covers.</summary>
	public sealed record ScopeChoice(string Text, IReadOnlyCollection<long> Rows);
}
