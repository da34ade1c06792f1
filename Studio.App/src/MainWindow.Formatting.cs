/*
 * Gathers the main window's small formatting helpers and the thin handlers that route ribbon,
 * backstage, viewer and keyboard events to other members of the window. The static helpers turn
 * counts into current-culture text, split Bates numbers, and read catalogue figures that may be
 * unavailable. Many backstage handlers close the backstage before starting their action. The key
 * handler tests F8, F1 and Ctrl+Shift+F before the plain Ctrl shortcuts, and most shortcuts need
 * an open project. The nested records hold pane rows, drop plans and page keys.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Fluent;
using Studio.App.Pages;
using Studio.Core;
using Studio.Core.Clawbacks;
using Studio.Core.Model;
using Studio.Core.Sets;
using Studio.Core.Storage;
using Studio.Core.Workspaces;
using Studio.Licensing;
using Studio.Media;

namespace Studio.App;

public partial class MainWindow : RibbonWindow
{
	/// <summary>A production set item's value, else the set's default for it.</summary>
	internal static string ProductionValue(SetItem i, string k) => i.Values.ContainsKey(k) ? i[k] : SetKinds.ProductionSet.Default(k);
	/// <summary>
	/// Uses the current culture's group separators, so 1234567 becomes "1,234,567" under an English
	/// culture.
	/// </summary>
	internal static string FormatCount(long n) => n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

	// The global catalogue's figure: a database another process may still be holding.
	internal static long? TryCount(Func<long> count)
	{
		// Null means the figure could not be read for one of the listed reasons; any other
		// exception still propagates.
		try { return count(); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
								   Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
		{ return null; }
	}

	/// <summary>A Begin Bates number's prefix and numeric part.</summary>
	internal static (string Prefix, long Number) SplitBates(string s)
	{
		// Skips the leading non-digits to find the prefix, then takes only the first run of digits
		// after it. For "ABC000123", i stops at 3 and j at 9, giving ("ABC", 123). For "ABC-12-3"
		// it gives ("ABC-", 12).
		int i = 0;
		while (i < s.Length && !char.IsAsciiDigit(s[i])) i++;
		int j = i;
		while (j < s.Length && char.IsAsciiDigit(s[j])) j++;
		// Digit runs of 18 or more are treated as 0, as is a string with no digits, so long.Parse
		// is only given at most 17 digits and cannot overflow.
		long n = j > i && j - i < 18 ? long.Parse(s[i..j], System.Globalization.CultureInfo.InvariantCulture) : 0;
		return (s[..i], n);
	}

	/// <summary>A count for the list, blank until there is one.</summary>
	internal static string CountOrBlank(long n) => n == 0 ? "" : n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

	/// <summary>
	/// These cast helpers throw InvalidCastException if the object is of another type.
	/// </summary>
	internal static Studio.Qc.Received.ReceivedProduction AsReceivedProduction(object o) => (Studio.Qc.Received.ReceivedProduction)o;
	/// <summary>
	/// Unsubscribes before asking, so AskForSeat runs only on the first ContentRendered.
	/// </summary>
	private void OnFirstRendered(object sender, EventArgs e) { ContentRendered -= OnFirstRendered; AskForSeat(); }
	private static TermResult AsTermResult(object o) => (TermResult)o;
	private static BatchInfo AsBatchInfo(object o) => (BatchInfo)o;

	/// <summary>One batch, in the document list.</summary>
	private void ShowBatch(BatchInfo b)
	{
		// Switches to the document list before the filter is replaced and re-sorted.
		ShowPage(Docs, false);
		// Called while _filter still holds the previous filter, before the batch's filter replaces
		// it.
		RememberFilter();
		_filter = new RowSetFilter(b.Rows, $"it's in {b.Name}");
		// Clears the quick filters so the list is narrowed only by the batch's rows.
		_quick.Clear();
		Resort(_sort, "Filtering…", false);
	}

	/// <summary>The column a built-in sort belongs to, for the header Sort reports.</summary>
	private string SortHeader(GridSort k) => _columns.FirstOrDefault(c => SameKey(c.Sort, k))?.Header ?? k.FieldName ?? k.BuiltIn.ToString();

	/// <summary>"n documents", singular for one.</summary>
	internal static string DocumentCount(int n) => $"{n:N0} document{(n == 1 ? "" : "s")}";

	/// <summary>A "head (n):" clause of a report, or nothing when there is none.</summary>
	internal static string ReportClause(string head, IReadOnlyList<string> items) =>
		items.Count == 0 ? "" :
			$"{head} ({items.Count:N0}):{Environment.NewLine}  " +
			string.Join(Environment.NewLine + "  ", items.Take(40)) +
			(items.Count > 40 ? $"{Environment.NewLine}  and {items.Count - 40:N0} more" : "") +
			Environment.NewLine;

	/// <summary>
	/// The int form of FormatCount, with the same culture rules.
	/// </summary>
	internal static string FormatNumber(int n) => n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

	/// <summary>A list page's count, while that page is the one showing.</summary>
	private void ShowListCount(ListPage page, string text)
	{
		// Leaves the text alone unless the page is in this window and visible, a tab is active,
		// and that tab is not the Documents tab.
		if (Window.GetWindow(page) != this || !page.IsVisible || ActiveTab is not { } active || active == DocumentsTab) return;
		ListCountText.Text = text;
	}

	// The Sheets folder beside the workspace's documents, or none yet.
	private string? SheetsFolder() => _workspace is null ? null : SheetDesignerWindow.SheetsFolderFor(_workspace.Folder);
	// The documents' field names, as the page's searches reach them.
	private IReadOnlyList<string> FieldNames() =>
		_project?.Fields.All.Select(f => f.Name).ToList() ?? new List<string>();
	private void OnOpenLog(object? a, EventArgs b) => OpenLogIfNeeded();
	private void OnCreateSample(object? a, EventArgs b) => CreateSample();
	private void OnCreateEmpty(object? a, EventArgs b) => CreateEmpty();
	/// <summary>
	/// A null path opens the file chooser instead of a specific project.
	/// </summary>
	private void OnOpenRecent(object? a, string? path) { if (path is null) Open_Click(this, new RoutedEventArgs()); else OpenProject(path); }
	/// <summary>
	/// This passes quitting: true, unlike a plain close from inside a project.
	/// </summary>
	private void OnCloseProject(object? a, EventArgs b) { Backstage.IsOpen = false; if (ConfirmStartNew()) CloseProject(quitting: true); }
	private void OnExit(object? a, EventArgs b) => Close();
	private void OnShowLicense(object? a, EventArgs b) { BackstageTabs.SelectedItem = LicenseTab; Backstage.IsOpen = true; }
	private void OnImport(object? a, EventArgs b) => StartImport(null, null);
	private void OnChooseVolume(object? a, EventArgs b) { Backstage.IsOpen = false; ChooseVolume(); }
	private void OnCreateTextProject(object? a, EventArgs b) { Backstage.IsOpen = false; CreateTextProject(); }
	private void OnCreateChatProject(object? a, EventArgs b) { Backstage.IsOpen = false; CreateChatProject(); }
	/// <summary>
	/// Both speech entries share one creator and differ only in the ModelUse they pass:
	/// Transcription here, Translation below.
	/// </summary>
	private void OnCreateSpeechLanguageProject(object? a, EventArgs b) { Backstage.IsOpen = false; CreateSpeechLanguageProject(ModelUse.Transcription); }
	private void OnCreateSpeechLocaleProject(object? a, EventArgs b) { Backstage.IsOpen = false; CreateSpeechLanguageProject(ModelUse.Translation); }
	private void OnViewerClosed(object? a, EventArgs b) => SetViewer(false);
	/// <summary>
	/// Unchecks the record toggle, then lays out the panels again from the other two toggles'
	/// current states.
	/// </summary>
	private void OnRecordClosed(object? a, EventArgs b) { RecordToggle.IsChecked = false; SetPanels(FieldsToggle.IsChecked == true, FamilyToggle.IsChecked == true); }
	private void OnRowChanged(object? a, long rowId)
	{
		// Fetches only this row; if the lookup does not return exactly one row, for example when
		// the row is gone, nothing is refreshed.
		var rows = _project?.Grid.Rows(new[] { rowId });
		if (rows is { Count: 1 }) _rows?.Refresh(rows[0]);
		// Runs whether or not a row was refreshed.
		UpdateUndo();
	}
	private void OnViewerStep(object? a, int step) => StepFromViewer(step);
	private void OnViewerTurn(object? a, int degrees) => TurnPage(degrees);
	private void OnStampExhibit(object? a, ExhibitStampRequest request) => StampExhibitFromViewer(request);
	private void OnExhibitStamps(object? a, EventArgs b) => ExhibitStamps_Click(this, new RoutedEventArgs());
	private void OnRemoveExhibit(object? a, ExhibitMark mark) => RemoveExhibitFromViewer(mark);

	/// <summary>
	/// Each panel's close only turns its own panel off and keeps the other as its toggle stands.
	/// </summary>
	private void OnFieldsPanelClosed(object? a, EventArgs b) => SetPanels(false, FamilyToggle.IsChecked == true);
	private void OnFamilyPanelClosed(object? a, EventArgs b) => SetPanels(FieldsToggle.IsChecked == true, false);
	private void OnLayoutChanged(object? a, EventArgs b) => ApplyHiddenFields();
	private async void OnFieldsChanged(object? a, EventArgs b) => await AfterFieldsChanged();
	private void OnOpenRow(object? a, long rowId) => GoToRow(rowId);
	/// <summary>
	/// UnionWith adds to the existing checks, and ids that are already checked add nothing.
	/// </summary>
	private void OnRowsChecked(object? a, IReadOnlyList<long> ids) { _checked.UnionWith(ids); RedrawChecks(); }
	/// <summary>
	/// Stopping first means one apply per timer start, however long the filtering takes.
	/// </summary>
	private async void OnQuickTimerTick(object? a, EventArgs b) { _quickTimer.Stop(); await ApplyQuickFilters(); }
	private void OnTitleLoaded(object? a, RoutedEventArgs b) => EnlargeTitleIcon();
	private async void OnStarted(object? a, EventArgs b) => await AfterStartAsync();
	private void OnBackstageOpenChanged(object? a, System.Windows.DependencyPropertyChangedEventArgs b)
	{
		// Runs on both open and close, so the viewer's native flag follows the backstage; the
		// steps below run only on open.
		Viewer.NativeCovered = Backstage.IsOpen;
		if (!Backstage.IsOpen) return;
		// Commits a pending grid edit before the backstage pages refresh.
		CommitGridEdit();
		BackstageStart.Refresh();
		InfoPage.Show(_project);
	}
	private void OnShowEventLog(object? a, EventArgs b) { Backstage.IsOpen = false; EventLog_Click(this, new RoutedEventArgs()); }
	private void OnKeyDown(object sender, KeyEventArgs e)
	{
		// A plain F8 toggles the viewer pane.
		if (e.Key == Key.F8 && _project is not null)
		{
			// Flips the viewer from the toggle's current state; a null IsChecked counts as off and
			// turns the viewer on.
			SetViewer(!(ViewerToggle.IsChecked == true));
			e.Handled = true;
			return;
		}

		// F1 shows help only when no modifier key is held.
		if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.F1) { ShowHelpPage(); e.Handled = true; return; }

		var mods = Keyboard.Modifiers;
		// Ctrl+Shift+F is tested here because the branch below accepts only Control held alone.
		if (mods == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.F && _project is not null) { Filter_Click(this, e); e.Handled = true; return; }

		// Any other modifier mix, such as Ctrl+Alt, ends handling here.
		if (mods != ModifierKeys.Control) return;
		// Ctrl+O works without a project; Ctrl+H and Ctrl+Z also need the project to be editable.
		if (e.Key == Key.S && _project is not null) { Save_Click(this, e); e.Handled = true; }
		else if (e.Key == Key.O) { Open_Click(this, e); e.Handled = true; }
		else if (e.Key == Key.H && _project is not null && !ReadOnlyMode) { FindReplace_Click(this, e); e.Handled = true; }
		else if (e.Key == Key.F && _project is not null) { FocusFind(); e.Handled = true; }
		else if (e.Key == Key.Z && _project is not null && !ReadOnlyMode && e.OriginalSource is not TextBoxBase)
		{ Undo_Click(this, e); e.Handled = true; }   // a text box's own undo keeps its keystrokes
	}

	// Rebuilds the ribbon's tab content: clear the selection, then select the first tab.
	private void ResetRibbonTab() { Ribbon.SelectedTabIndex = -1; Ribbon.SelectedTabIndex = 0; }
	// Every visual descendant, depth first.
	internal static IEnumerable<DependencyObject> Descendants(DependencyObject root)
	{
		// Yields each child before that child's own descendants, giving a pre-order walk through
		// nested iterators.
		for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
		{
			DependencyObject child = VisualTreeHelper.GetChild(root, i);
			yield return child;
			foreach (DependencyObject d in Descendants(child)) yield return d;
		}
	}

	private sealed record FieldValueNode(string Field, object? Value, string Label);

	// A column the grid can lead with but has nothing for the tree to hang on - built-ins.
	internal static ColumnInfo BuiltInColumnInfo(BuiltInColumn c, FieldType t = FieldType.Text) => new(GridColumn.Of(c), t, null);

	/// <summary>One clawback in the pane below the documents.</summary>
	private sealed record ClawbackRow(Clawback Clawback)
	{
		/// <summary>
		/// Wraps a Clawback as plain strings for the pane's columns, with counts formatted in the
		/// current culture; a date that is not yyyy-MM-dd is shown as stored.
		/// </summary>
		public string Name => Clawback.Name;
		/// <summary>The received date, as the document list shows a family's other dates.</summary>
		public string Date => DateTime.TryParseExact(Clawback.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
			System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("MMM d, yyyy", System.Globalization.CultureInfo.CurrentCulture) : Clawback.Date;
		public string Production => Clawback.ProductionName;
		public string Reason => Clawback.Reason;
		public string Documents => Clawback.Documents.Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
		public string Withheld => Clawback.Withheld.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
		public string Redacted => Clawback.Redacted.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
		public string Volume => Clawback.Volume;
		public string Status => Clawback.Status;
	}

	/// <summary>
	/// The project, data and image paths are optional and default to null.
	/// </summary>
	private sealed record DropPlan(DropKind Kind, string Title, string Text,
		string? Project = null, string? Data = null, string? Image = null);

	private sealed record ExplorerPage(string Key);
}
