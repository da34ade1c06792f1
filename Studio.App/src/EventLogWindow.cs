/*
 * Shows the shared application event log in a filterable table and can save what is shown. The
 * constructor builds the filter bar, grid and buttons, then subscribes to AppEventLog.Changed so
 * new entries refill the task list and re-run the filter. Refresh rebuilds _shown from
 * AppEventLog.All on every filter change. Save and GoTo both work from that list, so they only see
 * rows that pass the current filters. Opening a document is left to the goTo callback passed in.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Studio.Formats;

namespace Studio.App;

/// <summary>
/// The shop-wide log, with level, task and word filters over <see cref="AppEventLog"/>.
/// A plain table so it can be read line by line; double-click a line to open the document it's about.
/// </summary>
internal sealed class EventLogWindow : Window
{
	/// <summary>
	/// Read-only with extended selection, so rows can be picked but not edited; the Message column
	/// wraps rather than widening the grid.
	/// </summary>
	private readonly DataGrid _grid = new()
	{
		AutoGenerateColumns = false, IsReadOnly = true,
		HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
		CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Extended,
		Background = Brushes.White, RowBackground = Brushes.White, BorderThickness = new Thickness(1),
		HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(227, 232, 238)),
	};

	private readonly ComboBox _level = new() { Width = 150, Margin = new Thickness(0, 0, 8, 0) };
	private readonly ComboBox _task = new() { Width = 200, Margin = new Thickness(0, 0, 8, 0) };
	private readonly TextBox _words = new() { Width = 200, Margin = new Thickness(0, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center };
	private readonly CheckBox _group = new() { Content = "Group by task", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
	/// <summary>
	/// Shows the shown-of-total summary from Refresh, or the result of the last save.
	/// </summary>
	private readonly TextBlock _count = ToolUi.Note("");
	private readonly Action<string> _goTo;
	/// <summary>
	/// The filtered rows currently bound to the grid, newest first; Save exports exactly these.
	/// </summary>
	private List<AppEvent> _shown = [];

	public EventLogWindow(Action<string> goTo)
	{
		_goTo = goTo;
		Title = "Event log";
		Width = 1000;
		Height = 620;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		Background = Brushes.White;

		_level.ItemsSource = new[] { "Everything", "Problems and warnings", "Problems only" };
		// Set before the handler is attached, so this first selection doesn't trigger a Refresh.
		_level.SelectedIndex = 0;
		_level.SelectionChanged += (_, _) => Refresh();
		_task.SelectionChanged += (_, _) => Refresh();
		_words.TextChanged += (_, _) => Refresh();
		_group.Click += (_, _) => Refresh();

		_grid.Columns.Add(new DataGridTextColumn { Header = "Time", Binding = new System.Windows.Data.Binding(nameof(AppEvent.Time)), Width = 90 });
		_grid.Columns.Add(new DataGridTextColumn { Header = "Task", Binding = new System.Windows.Data.Binding(nameof(AppEvent.Task)), Width = 170 });
		_grid.Columns.Add(new DataGridTextColumn { Header = "Kind", Binding = new System.Windows.Data.Binding(nameof(AppEvent.Level)), Width = 80 });
		_grid.Columns.Add(new DataGridTextColumn { Header = "Code", Binding = new System.Windows.Data.Binding(nameof(AppEvent.Code)), Width = 60 });
		_grid.Columns.Add(new DataGridTextColumn { Header = "Document", Binding = new System.Windows.Data.Binding(nameof(AppEvent.DocId)), Width = 130 });
		_grid.Columns.Add(new DataGridTextColumn
		{
			Header = "Message", Binding = new System.Windows.Data.Binding(nameof(AppEvent.Message)), Width = new DataGridLength(1, DataGridLengthUnitType.Star),
			ElementStyle = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap) } },
		});
		_grid.MouseDoubleClick += (_, _) => GoTo();
		// Marking Enter handled keeps the DataGrid from also moving the selection to the next row.
		_grid.KeyDown += (_, e) =>
		{
			if (e.Key == Key.Enter)
			{
				GoTo();
				e.Handled = true;
			}
		};

		var filters = new WrapPanel { Margin = new Thickness(14, 12, 14, 8) };
		filters.Children.Add(Label("Show"));
		filters.Children.Add(_level);
		filters.Children.Add(Label("from"));
		filters.Children.Add(_task);
		filters.Children.Add(Label("with the words"));
		filters.Children.Add(_words);
		filters.Children.Add(_group);

		var auto = new CheckBox
		{
			Content = "Open this log after a task with problems or warnings",
			IsChecked = AppSettings.Current.OpenEventLogAfterProblems, VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(16, 0, 0, 0),
		};
		// The setting is saved on each click, not when the window closes.
		auto.Click += (_, _) =>
		{
			AppSettings.Current.OpenEventLogAfterProblems = auto.IsChecked == true;
			AppSettings.Current.Save();
		};
		filters.Children.Add(auto);

		var buttons = new DockPanel { Margin = new Thickness(14, 8, 14, 12), LastChildFill = true };
		var close = ToolUi.Button("Close", (_, _) => Close());
		var save = ToolUi.Button("Save…", (_, _) => Save());
		var clear = ToolUi.Button("Clear the log", (_, _) => AppEventLog.Clear());
		var goToButton = ToolUi.Button("Go to document", (_, _) => GoTo(), primary: true);
		// With Dock.Right the first button added sits furthest right, so Close is rightmost and
		// "Go to document" is leftmost of the four; _count, added last, fills the space left over.
		foreach (var button in new[] { close, save, clear, goToButton })
		{
			DockPanel.SetDock(button, Dock.Right);
			buttons.Children.Add(button);
		}
		_count.VerticalAlignment = VerticalAlignment.Center;
		buttons.Children.Add(_count);

		var panel = new DockPanel();
		DockPanel.SetDock(filters, Dock.Top);
		DockPanel.SetDock(buttons, Dock.Bottom);
		panel.Children.Add(filters);
		panel.Children.Add(buttons);
		_grid.Margin = new Thickness(14, 0, 14, 0);
		// Added last so it fills the room between the filter bar and the button row.
		panel.Children.Add(_grid);
		Content = panel;

		AppEventLog.Changed += OnChanged;
		// AppEventLog.Changed is static, so without this a closed window would stay subscribed and
		// keep refreshing.
		Closed += (_, _) => AppEventLog.Changed -= OnChanged;
		Activated += (_, _) => AppEventLog.MarkSeen();
		// Filling the task list changes _task's selection, which already triggers Refresh through
		// its handler; the explicit Refresh covers the case where no change event fires.
		FillTasks();
		Refresh();
	}

	private static TextBlock Label(string text)
		=> new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };

	/// <summary>
	/// BeginInvoke queues the update onto this window's UI thread, so controls are only touched
	/// there even if the log changes from another thread.
	/// </summary>
	private void OnChanged() => Dispatcher.BeginInvoke(new Action(() => { FillTasks(); Refresh(); }));

	private void FillTasks()
	{
		// Keeps the chosen task across a refresh when it is still in the list.
		var chosen = _task.SelectedItem as string;
		var tasks = new List<string> { "every task" };
		// Task names that differ only in case become one entry, keeping the first spelling, which
		// matches the case-insensitive filter in Refresh.
		tasks.AddRange(AppEventLog.All.Select(e => e.Task).Distinct(StringComparer.OrdinalIgnoreCase));
		_task.ItemsSource = tasks;
		// Contains here is case-sensitive, so a chosen task only survives if its exact spelling is
		// still listed; otherwise the choice falls back to "every task".
		_task.SelectedItem = chosen != null && tasks.Contains(chosen) ? chosen : tasks[0];
	}

	private void Refresh()
	{
		var all = AppEventLog.All;
		// Index 0 uses Note as the minimum, so nothing is filtered out by level; index 1 keeps
		// warnings and problems; index 2 keeps problems only.
		var minimum = _level.SelectedIndex switch { 1 => EventSeverity.Warning, 2 => EventSeverity.Problem, _ => EventSeverity.Note };
		// Index 0 is the "every task" entry, which means no task filter.
		var task = _task.SelectedIndex > 0 ? _task.SelectedItem as string : null;
		var words = _words.Text.Trim();
		// Newest first — the answer to "what just went wrong" is at the top.
		_shown = all.Where(e => e.Severity >= minimum
			&& (task == null || e.Task.Equals(task, StringComparison.OrdinalIgnoreCase))
			&& (words.Length == 0 || e.Message.Contains(words, StringComparison.OrdinalIgnoreCase) || (e.DocId?.Contains(words, StringComparison.OrdinalIgnoreCase) ?? false)))
			.Reverse().ToList();

		var view = new System.Windows.Data.ListCollectionView(_shown);
		// A new view is built on each refresh, so the grouping follows the checkbox without
		// undoing an earlier grouping.
		if (_group.IsChecked == true)
		{
			view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription(nameof(AppEvent.Task)));
		}
		_grid.GroupStyle.Clear();
		if (_group.IsChecked == true)
		{
			// The grid only draws group headers when it has a group style.
			_grid.GroupStyle.Add(GroupStyle.Default);
		}
		_grid.ItemsSource = view;

		// These counts cover the whole log, not just the filtered rows; for example 1 problem and
		// 3 warnings read "1 problem, 3 warnings".
		var problems = all.Count(e => e.Severity == EventSeverity.Problem);
		var warnings = all.Count(e => e.Severity == EventSeverity.Warning);
		_count.Text = all.Count == 0
			? "Nothing logged yet. Imports, exports, scripts and image tools add what they find here."
			: $"Showing {_shown.Count:N0} of {all.Count:N0}: {problems:N0} problem{(problems == 1 ? "" : "s")}, {warnings:N0} warning{(warnings == 1 ? "" : "s")}.";
	}

	private void GoTo()
	{
		// Nothing happens with no selection or a row without a document; with several rows
		// selected, SelectedItem is the first selected.
		if (_grid.SelectedItem is AppEvent row && row.DocId != null)
		{
			_goTo(row.DocId);
		}
	}

	private void Save()
	{
		var dialog = new SaveFileDialog
		{
			Title = "Save the event log", Filter = "CSV file (*.csv)|*.csv|Excel workbook (*.xlsx)|*.xlsx", FileName = "Event log.csv",
		};
		if (dialog.ShowDialog(this) != true)
		{
			return;
		}

		var columns = new[] { "Time", "Task", "Kind", "Code", "Document", "Message" };
		// The file gets the full date and time from When, while the grid shows the Time property.
		var rows = _shown.Select(e => new[] { e.When.ToString("yyyy-MM-dd HH:mm:ss"), e.Task, e.Level, e.Code, e.DocId ?? "", e.Message });
		try
		{
			// Only the extension decides the format; any other name is written as CSV.
			if (dialog.FileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
			{
				using var excel = new ExcelWriter(dialog.FileName, "Event log");
				excel.Brand(Studio.Core.Reporting.FirmBranding.Load(), new Studio.Core.Reporting.ReportContext { Title = "Event log" });
				excel.WriteHeader(columns);
				foreach (var row in rows)
				{
					excel.Write(row);
				}
			}
			else
			{
				// The byte order mark lets spreadsheet programs recognise the file as UTF-8.
				using var writer = DelimitedWriter.Create(dialog.FileName, DelimitedFormat.Csv with { Encoding = TextEncodings.Utf8WithBom });
				writer.Write(columns);
				foreach (var row in rows)
				{
					writer.Write(row);
				}
			}
			_count.Text = $"Saved {_shown.Count:N0} lines to {dialog.FileName}.";
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			IdDialog.Show(this, IdDialogKind.Problem, "The log couldn't be saved.", "Check the file isn't open in another program.", "OK", details: e.Message);
		}
	}
}
