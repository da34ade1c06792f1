/*
 * Builds the chat and clawback parts of the main window. AskChatFolder and AskChatSplit each build
 * a small WPF form, show it through IdDialog.Form and return the user's choice, or null if the
 * dialog is cancelled. MakeChatPieces takes a chat document through ChatPieceDialog, makes the new
 * documents with ChatPieces.MakeMany, then queues a reload and a jump to the first new document on
 * the dispatcher. DocGrid_PreparingCellForEdit attaches a filtering choice list to a cell's editor
 * and tracks it in the shared _choicePopup field, so a newer list replaces an older one.
 * ClawbacksPage shows the clawback store in a read-only grid, with a details pane and ribbon
 * actions that read the store again when they run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Studio.App.Pages;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Core.Chat;
using Studio.Core.Clawbacks;
using Studio.Core.Sets;
using Studio.Formats;
using Studio.Formats.Chat;
using Studio.Imaging;
using Studio.Licensing;
using Studio.Natives;
using Studio.Processing;
using Studio.Relativity;
using Studio.Scripting;

namespace Studio.App;

	public partial class MainWindow : Fluent.RibbonWindow
	{
		/// <summary>Asks which workspace folder the chats brought in go to, with a way to make a new one.</summary>
		internal ChatFolderChoice? AskChatFolder(Project? project, Action<IdDialog>? loaded = null)
		{
			// The entry with an empty value stands for the top of the workspace and stays first;
			// the New folder handler keeps items[0] in place when it re-sorts.
			var options = new List<Choice<string>> { new("", "Top of the workspace") };
			// With no project only the top entry is offered. Folder paths are de-duplicated
			// ignoring case, so two folders with the same path give one entry.
			if (project is not null)
				options.AddRange(project.Folders.All()
					.Select(f => project.Folders.PathOf(f.Id))
					.Distinct(StringComparer.OrdinalIgnoreCase)
					.Order(StringComparer.CurrentCultureIgnoreCase)
					.Select(p => new Choice<string>(p, p)));

			// Nothing is selected at first, so the form's validator makes the user pick before
			// Bring in can succeed.
			var combo = new ComboBox { ItemsSource = options, DisplayMemberPath = "Text", Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
			AutomationProperties.SetName(combo, "Workspace folder");
			var muted = (Brush)FindResource("TextMuted");
			var hint = new TextBlock { Text = "Pick a folder, or the top of the workspace.", Foreground = muted, FontSize = 12,
				TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
			// The hint covers four cases: no pick, the top (empty value), a folder added in this
			// dialog (its text ends in NewFolderMark), and a folder that already exists.
			combo.SelectionChanged += (_, _) => hint.Text = combo.SelectedItem is not Choice<string> c
				? "Pick a folder, or the top of the workspace."
				: c.Value.Length == 0
					? "The documents go at the top of the workspace."
					: c.Text.EndsWith(NewFolderMark, StringComparison.Ordinal)
						? "The folder is made when the documents are brought in."
						: "The documents go in this folder.";
			// Hides any validation message the dialog is showing once something is picked, so an
			// earlier complaint doesn't linger.
			combo.SelectionChanged += (_, _) =>
			{
				if (combo.SelectedItem is not null && Window.GetWindow(combo) is IdDialog { InputProblem: { } problem })
					problem.Visibility = Visibility.Collapsed;
			};

			var add = new Button { Content = "New folder…", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(10, 0, 10, 0),
				ToolTip = "Make a folder for these documents, inside the one picked." };
			if (TryFindResource("SecondaryButton") is Style style) add.Style = style;
			add.Click += (_, _) =>
			{
				// Parent is empty when nothing or the top is picked, so the new folder then goes
				// at the top.
				string parent = (combo.SelectedItem as Choice<string>)?.Value ?? "";
				string? name = IdDialog.Ask(Window.GetWindow(add), "New folder",
					parent.Length > 0 ? "Inside “" + parent + "”." : "At the top of the workspace.", "", "Make", null, false)?.Trim();
				// Ask gives null on cancel, and ?.Trim keeps that null; both null and blank names
				// stop here.
				if (string.IsNullOrEmpty(name)) return;
				// The path below is joined with '\\', so a name with a separator would read as
				// more than one folder level.
				if (name.IndexOfAny(new[] { '\\', '/' }) >= 0)
				{
					IdDialog.Show(Window.GetWindow(add), IdDialogKind.Problem, "That folder couldn't be made", "A folder name can't have \\ or / in it.", "OK");
					return;
				}
				// Example: parent "Custodians" and name "Smith" give "Custodians\\Smith"; with no
				// parent it is just "Smith".
				string path = parent.Length > 0 ? parent + "\\" + name : name;
				// A copy is edited and then swapped in. The cast holds because both the first and
				// every later ItemsSource are List<Choice<string>>.
				List<Choice<string>> items = ((List<Choice<string>>)combo.ItemsSource).ToList();
				// A path that is already offered, in any letter case, is selected instead of being
				// added a second time.
				Choice<string>? pick = items.FirstOrDefault(c => string.Equals(c.Value, path, StringComparison.OrdinalIgnoreCase));
				if (pick is null)
				{
					// The value stays the plain path; only the shown text gets NewFolderMark,
					// which the hint handler looks for.
					pick = new Choice<string>(path, path + NewFolderMark);
					// The top entry is kept first, and the rest, the new one included, are sorted
					// by path.
					var sorted = new List<Choice<string>> { items[0] };
					sorted.AddRange(items.Skip(1).Append(pick).OrderBy(c => c.Value, StringComparer.CurrentCultureIgnoreCase));
					combo.ItemsSource = sorted;
				}
				// Selection is set after ItemsSource is replaced, so it lands in the new list.
				combo.SelectedItem = pick;
			};

			var perCustodian = new CheckBox { Content = "A subfolder for each custodian", Margin = new Thickness(0, 10, 0, 0),
				ToolTip = "Each custodian's documents go in a folder named after them, inside the one picked." };
			var row = new DockPanel();
			DockPanel.SetDock(add, Dock.Right);
			row.Children.Add(add);
			row.Children.Add(combo);
			var form = new StackPanel();
			form.Children.Add(new TextBlock { Text = "Workspace folder to put the documents in", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
			form.Children.Add(row);
			form.Children.Add(hint);
			form.Children.Add(perCustodian);
			// The validator returns null to accept and a message to refuse; a false result means
			// cancelled, so null goes back.
			if (!IdDialog.Form(this, "Which folder?", "Every document brought in goes in this folder, attachments included.", form, "Bring in",
				() => combo.SelectedItem is not null ? null : "Pick the workspace folder the documents go in.", 480, loaded))
				return null;
			// The validator made sure there is a selection, so the cast and ! hold here.
			return new ChatFolderChoice(((Choice<string>)combo.SelectedItem!).Value, perCustodian.IsChecked == true);
		}

		/// <summary>
		/// Piece files go under local application data, in a folder named from the workspace name
		/// through ChatText.SafeName, or from "Workspace" when no project is open.
		/// </summary>
		private string ChatPieceFolder() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"Valvarex", "Chat files", ChatText.SafeName(_project?.Name ?? "Workspace") + " pieces");

		/// <summary>Makes new documents from picked messages of a chat, or from its saved selections.</summary>
		private bool MakeChatPieces(string docId, IReadOnlyCollection<int> picks, bool fromSaved)
		{
			// False tells the caller nothing was made: no project, or the document isn't a
			// conversation.
			if (_project is null || _project.Chat.ConversationOf(docId) is not { } conversation) return false;
			IReadOnlyList<ChatEvent> events = _project.Chat.EventsOf(conversation);
			// Saved selections are loaded only when asked for; otherwise saved stays null and the
			// picked messages are used.
			IReadOnlyList<(string Name, IReadOnlyList<int> Picks)>? saved = fromSaved ? _project.Chat.Selections(conversation) : null;
			// An empty list of saved selections stops with a hint instead of opening the piece
			// dialog.
			if (saved is not null && saved.Count == 0)
			{
				IdDialog.Show(this, IdDialogKind.Information, "No saved selections yet", "Tick messages, then use Keep selection to save them by name.", "OK");
				return false;
			}
			// Null means the piece dialog was cancelled.
			IReadOnlyList<PieceSettings>? settings = ChatPieceDialog.Ask(this, _project, docId, events, picks, saved, ChatPieceFolder(), null);
			if (settings is null) return false;

			IReadOnlyList<PieceResult> made;
			try
			{
				// A PieceException's message is shown as it is; the listed file and database
				// errors go through ShowError; any other exception goes on to the caller.
				made = ChatPieces.MakeMany(_project, settings, null);
			}
			catch (PieceException ex)
			{
				IdDialog.Show(this, IdDialogKind.Problem, "The new document wasn't made", ex.Message, "OK");
				return false;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException or InvalidDataException)
			{
				ShowError("The new document couldn't be made.", ex);
				return false;
			}
			// One note per made document goes to the event log, with its id and summary.
			AppEventLog.Report("Chat: new document", made.Select(r => (EventSeverity.Note, r.DocId, r.Summary)));
			// Example: one piece of 3 messages from DOC-1 reads "Made <id> from 3 messages of
			// DOC-1."; several name the first and last new ids as a range.
			string status = made.Count == 1
				? $"Made {made[0].DocId} from {Count(made[0].Messages, "message")} of {docId}."
				: $"Made {made.Count:N0} documents from {docId}'s saved selections: {made[0].DocId} to {made[made.Count - 1].DocId}.";
			string first = made[0].DocId;
			// Queued on the dispatcher, so the reload and the jump run after this method has
			// returned true.
			Dispatcher.BeginInvoke(() =>
			{
				ReloadProject(status);
				OpenDocId(first);
			});
			return true;
		}

		private void OpenDocId(string docId)
		{
			// The document may have been removed by the reload, so it is looked up again by id.
			var doc = _project?.Documents.Find(docId);
			if (doc is null)
			{
				StatusText.Text = docId + " isn't in this workspace any more.";
				return;
			}
			// GoToRow needs the row in the current view; a search or filter that hides it gets a
			// status message instead.
			if (_rows is null || _rows.IndexOfRow(doc.RowId) < 0)
			{
				StatusText.Text = docId + " is hidden by the search or filter. Clear it to see " + docId + ".";
				return;
			}
			GoToRow(doc.RowId);
		}

		/// <summary>
		/// Example: Count(1, "message") gives "1 message"; Count(1200, "message") gives "1,200
		/// messages", with digit grouping from the current culture.
		/// </summary>
		private static string Count(int n, string noun) => $"{n:N0} {noun}{(n == 1 ? "" : "s")}";

		/// <summary>Asks whether long chats are split into blocks of time, and in which time zone.</summary>
		internal (ChatTimeSplit Split, TimeZoneInfo Zone)? AskChatSplit(Action<IdDialog>? loaded = null)
		{
			var form = new StackPanel();
			(string Text, ChatTimeSplit Split)[] splits =
			[
				("Don't split: one document for each conversation", ChatTimeSplit.None),
				("Every 4 hours", ChatTimeSplit.Hours4),
				("Every 8 hours", ChatTimeSplit.Hours8),
				("Every 12 hours", ChatTimeSplit.Hours12),
				("Every day (24 hours)", ChatTimeSplit.Hours24),
				("Every week, Monday to Sunday", ChatTimeSplit.Week),
			];
			// The combo shows only the texts; its SelectedIndex maps back into splits at the end.
			var split = new ComboBox { ItemsSource = splits.Select(s => s.Text).ToList(), SelectedIndex = 0, Height = 28,
				VerticalContentAlignment = VerticalAlignment.Center };
			AutomationProperties.SetName(split, "Split long chats");

			List<TimeZoneInfo> zones = TimeZoneInfo.GetSystemTimeZones().ToList();
			var zone = new ComboBox { ItemsSource = zones, DisplayMemberPath = "DisplayName", Height = 28,
				VerticalContentAlignment = VerticalAlignment.Center };
			// UTC is preferred by id, then the first zone with a zero base offset; if neither
			// exists no zone is selected.
			zone.SelectedItem = zones.FirstOrDefault(z => z.Id == TimeZoneInfo.Utc.Id)
				?? zones.FirstOrDefault(z => z.BaseUtcOffset == TimeSpan.Zero);
			// The zone matters only when splitting, so it is enabled only for an index above 0
			// ("Don't split").
			zone.IsEnabled = false;
			AutomationProperties.SetName(zone, "Time zone");
			split.SelectionChanged += (_, _) => zone.IsEnabled = split.SelectedIndex > 0;

			var muted = (Brush)FindResource("TextMuted");
			form.Children.Add(new TextBlock { Text = "Split long chats", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
			form.Children.Add(split);
			form.Children.Add(new TextBlock { Text = "Blocks start at midnight. A period with no messages makes no document.", Foreground = muted,
				TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 4, 0, 12) });
			form.Children.Add(new TextBlock { Text = "In the time zone", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
			form.Children.Add(zone);
			form.Children.Add(new TextBlock { Text = $"Any conversation over {10000:N0} messages is cut into parts either way. A reply that ends up in a different document from the message it answers is marked.",
				Foreground = muted, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 10, 0, 0) });
			// With no split, or split at index 0, a zone isn't needed; otherwise one must be
			// picked.
			if (!IdDialog.Form(this, "Split long chats?", "Long conversations can come in as one document for each block of time.", form, "Bring in",
				() => split.SelectedIndex <= 0 || zone.SelectedItem is not null ? null : "Pick the time zone the blocks line up with.", 480, loaded))
				return null;
			// Math.Max turns an index of -1 into "Don't split", and a missing zone falls back to
			// UTC.
			return (splits[Math.Max(0, split.SelectedIndex)].Split, zone.SelectedItem as TimeZoneInfo ?? TimeZoneInfo.Utc);
		}

		private void DocGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
		{
			// Any list left from an earlier edit is closed first.
			_choicePopup?.SetCurrentValue(Popup.IsOpenProperty, false);
			if (_project is null || e.EditingElement is not TextBox box) return;
			// The column's SortMemberPath holds its index in _columns as text; a column that isn't
			// numeric or is out of range gets a plain edit.
			if (!int.TryParse(e.Column.SortMemberPath, out int col) || col >= _columns.Count) return;
			Field? field = _columns[col].Info.Field;
			if (field is null || !field.Type.IsChoice()) return;
			IReadOnlyList<string> choices = _project.Fields.OrderedChoices(field.Name);
			// A choice field with no choices defined also gets a plain text edit.
			if (choices.Count == 0) return;
			bool multi = field.Type == FieldType.MultiChoice;
			// The list is at least 160 wide, or as wide as the cell.
			var list = new ListBox { MaxHeight = 220, MinWidth = Math.Max(160, box.ActualWidth), BorderThickness = new Thickness(1) };
			// StaysOpen is true, so the list is closed by Take, Step, Text, Leave and Detach
			// below.
			var popup = new Popup { PlacementTarget = box, Placement = PlacementMode.Bottom, StaysOpen = true, AllowsTransparency = false, Child = list, IsOpen = true };
			_choicePopup = popup;

			// Set while Take writes the cell, so the Text handler ignores its own writes.
			bool internalEdit = false;
			// Both are captured by the local functions and replaced by each Fill.
			IReadOnlyList<string> matching = choices;
			HashSet<string> ticked = new(StringComparer.OrdinalIgnoreCase);

			// Take a choice without finishing the edit, writing the ';' list for a multi-choice.
			void Take(CheckBox picked)
			{
				string choice = (string)picked.Content;
				if (multi)
				{
					// Example: cell "A; B", clicking unticked "C" gives "A; B; C"; clicking ticked
					// "B" gives "A".
					List<string> parts = [.. box.Text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
					// The box's current tick decides whether the choice is added or removed.
					bool on = picked.IsChecked != true;
					picked.IsChecked = on;
					if (on) { if (!parts.Any(p => string.Equals(p.Trim(), choice, StringComparison.OrdinalIgnoreCase))) parts.Add(choice); }
					else parts.RemoveAll(p => string.Equals(p.Trim(), choice, StringComparison.OrdinalIgnoreCase));
					internalEdit = true;
					box.Text = string.Join("; ", parts);
					internalEdit = false;
					// The caret goes to the end, so further typing adds after the list.
					box.CaretIndex = box.Text.Length;
				}
				else
				{
					internalEdit = true;
					box.Text = choice;
					internalEdit = false;
					box.CaretIndex = box.Text.Length;
					// A single choice is done once taken, so its list closes.
					popup.IsOpen = false;
				}
				box.Focus();
			}

			// Pick a choice with one click.
			void Pick(object? s, MouseButtonEventArgs ev)
			{
				// The click can land on the check glyph or the text inside a CheckBox, so the
				// visual tree is walked up to the CheckBox itself.
				if (ev.OriginalSource is not DependencyObject start) return;
				CheckBox? clicked = null;
				for (DependencyObject? node = start; node is not null; node = VisualTreeHelper.GetParent(node))
					if (node is CheckBox cb) { clicked = cb; break; }
				// Only CheckBoxes that are items of this list count.
				if (clicked is null || list.Items.IndexOf(clicked) < 0) return;
				Take(clicked);
				// Marking the event handled stops it going on to the CheckBox, which would
				// otherwise change its tick after Take already set it.
				ev.Handled = true;
			}

			// Arrow keys step through the choices, Enter takes the highlighted one, Escape closes the list.
			void Step(object? s, KeyEventArgs ev)
			{
				// While the list is closed, keys go to the cell as usual.
				if (!popup.IsOpen) return;
				switch (ev.Key)
				{
					// Example: with 3 items and nothing highlighted (-1), Down gives 0; at 2 it
					// stays at 2.
					case Key.Down: list.SelectedIndex = Math.Min(list.Items.Count - 1, list.SelectedIndex + 1); break;
					case Key.Up: list.SelectedIndex = Math.Max(0, list.SelectedIndex - 1); break;
					// Enter with nothing highlighted falls to default and isn't handled, so the
					// grid can still commit the edit.
					case Key.Enter when list.SelectedItem is CheckBox selected:
						Take(selected);
						break;
					case Key.Escape:
						popup.IsOpen = false;
						break;
					// Other keys are left unhandled, so typing reaches the text box.
					default:
						return;
				}
				ev.Handled = true;
			}

			// Close the list once focus has left both the cell and the list.
			void Leave(object? s, KeyboardFocusChangedEventArgs ev)
			{
				// Deferred at Input priority so focus has reached its new element before both
				// places are checked.
				Dispatcher.BeginInvoke(() =>
				{
					// Detach nulls Child, so this marks a list that is already gone.
					if (popup.Child is null) return;    // already taken down
					if (list.IsKeyboardFocusWithin || box.IsKeyboardFocusWithin) return;
					popup.SetCurrentValue(Popup.IsOpenProperty, false);
					if (_choicePopup == popup) _choicePopup = null;
				}, DispatcherPriority.Input);
			}

			// Take the list down and detach exactly what was attached.
			void Detach(object? s, RoutedEventArgs ev)
			{
				// Child set to null below is the marker that Leave also checks.
				if (popup.Child is null) return;    // already taken down
				popup.SetCurrentValue(Popup.IsOpenProperty, false);
				popup.Child = null;
				if (_choicePopup == popup) _choicePopup = null;
				list.PreviewMouseLeftButtonUp -= Pick;
				box.TextChanged -= Text;
				box.PreviewKeyDown -= Step;
				box.LostKeyboardFocus -= Leave;
				// Detach also removes itself, so a second Unloaded does nothing.
				box.Unloaded -= Detach;
			}

			void Text(object? s, TextChangedEventArgs ev)
			{
				// Ticking a box rewrote the cell; the list already shows what was ticked.
				if (internalEdit) return;
				// Fill runs first so matching is current for the check below.
				Fill();
				if (_choicePopup != popup) return;  // this list was taken down and a later one took its place
				// A single-choice field whose text still matches a choice exactly is done.
				string typed = box.Text.Trim();
				// Typing never closes a multi-choice list; only an exact single choice does.
				bool done = !multi && matching.Any(c => string.Equals(c, typed, StringComparison.OrdinalIgnoreCase));
				popup.SetCurrentValue(Popup.IsOpenProperty, !done);
			}

			// List the choices that hold what is typed (the last part for a multi-choice), ticking those in the cell.
			void Fill()
			{
				string text = box.Text;
				// For a multi-choice only the text after the last ';' filters. Example: "Red; Gr"
				// filters on "Gr" and lists the choices that contain it.
				string part = multi ? text[(text.LastIndexOf(';') + 1)..].Trim() : text.Trim();
				matching = part.Length == 0
					? choices
					: choices.Where(c => c.Contains(part, StringComparison.OrdinalIgnoreCase)).ToList();
				// Every part already in the cell is ticked; for a single choice the whole text is
				// the one part.
				ticked = (multi ? text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : [text]).Select(p => p.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
				// Reuse the boxes already in the list: only their names and ticks change.
				while (list.Items.Count < matching.Count) list.Items.Add(new CheckBox());
				while (list.Items.Count > matching.Count) list.Items.RemoveAt(list.Items.Count - 1);
				for (int i = 0; i < matching.Count; i++)
				{
					var item = (CheckBox)list.Items[i];
					string name = matching[i];
					item.Content = name;
					item.IsChecked = ticked.Contains(name);
				}
			}
			list.PreviewMouseLeftButtonUp += Pick;
			box.TextChanged += Text;
			box.PreviewKeyDown += Step;
			box.LostKeyboardFocus += Leave;
			// Close the list once the edit does: the row can leave the view while the list stays
			// open above the grid, and LostKeyboardFocus does not always fire on the way out.
			box.Unloaded += Detach;
			// The first fill uses the cell's text as it was when the edit began.
			Fill();
			popup.IsOpen = true;

		}
		private NavPage ClawbacksNavPage() => new(ClawbacksKey, ClawbacksKey, Img, false, ClawbacksPage,
			"Take back documents produced by mistake: a replacement volume, the privilege log, and the letter.");

		/// <summary>The names and data folders of the produced productions. A production with no output
		/// folder has nothing on disk to take back, so it is left out.</summary>
		private List<(long Id, string Name, string DataFolder)> ProducedProductions()
		{
			var found = new List<(long Id, string Name, string DataFolder)>();
			// Only production sets flagged "produced" are considered.
			foreach (SetItem p in new ItemStore(_project!).All(Pages.SetKinds.ProductionSet.Key).Where(p => p.Flag("produced")))
			{
				string? output = OutputFolderFor(p);
				// The data folder is the output folder plus the volume name from VolumeOf.
				if (output is not null) found.Add((p.Id, p.Name, Path.Combine(output, VolumeOf(p))));
			}
			return found;
		}
	private static string VolumeOf(SetItem p)
		{
			string volume = p["volume"].Trim();
			// Example: " Vol 2 " becomes SafeName("Vol 2"); a blank volume gives "VOL001".
			return volume.Length > 0 ? SafeName(volume) : "VOL001";
		}

		private FrameworkElement ClawbacksPage()
		{
			var store = new ClawbackStore(_project!);
			// Read once for the grid; the actions read the store again when they run.
			IReadOnlyList<Clawback> all = store.All();

			// Sorting is off so that the grid's SelectedIndex lines up with store.All(), which the
			// actions below index by.
			var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, HeadersVisibility = DataGridHeadersVisibility.Column,
				GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, BorderThickness = new Thickness(0), Background = Brushes.White,
				SelectionMode = DataGridSelectionMode.Single, CanUserSortColumns = false,
				ItemsSource = all.Select(c => new ClawbackRow(c)).ToList() };
			AutomationProperties.SetName(grid, ClawbacksKey);
			Column("Name", "Name", 120);
			Column("Date", "Date", 100);
			Column("Production", "Production", 170);
			Column("Reason", "Reason", 170);
			Column("Documents", "Documents", 84);
			Column("Withheld", "Withheld", 74);
			Column("Redacted", "Redacted", 74);
			Column("Replacement volume", "Volume", 165);
			grid.Columns.Add(new DataGridTextColumn { Header = "Status", Binding = new Binding(nameof(ClawbackRow.Status)),
				Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 120 });

			var details = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Ui.Brush("TextStrong"),
				Margin = new Thickness(16, 10, 16, 14) };
			grid.SelectionChanged += (_, _) => ShowDetails();
			// The first row is selected so the details pane has something to show.
			if (all.Count > 0) grid.SelectedIndex = 0;
			ShowDetails();

			var split = new Border { Background = Ui.Brush("Surface"), BorderBrush = Ui.Brush("Line"),
				BorderThickness = new Thickness(0, 1, 0, 0), MaxHeight = 320,
				Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = details } };

			// The callback builds the actions from the current selection; an action is given null
			// where it can't run, such as with no row picked.
			var actions = new RibbonActionsPanel(() =>
			{
				ClawbackRow? row = grid.SelectedItem as ClawbackRow;
				var list = new List<RibbonAction>
				{
					new(ClawbacksKey, "Take back…", "", "List a case, a matter, or documents back into the review, producing a replacement volume and a privilege log: the ones these documents left under, and one that counts them again.",
						!store.IntegrityOk() || row is null ? null : () =>
					{
						// The store is read again and the index checked, in case the list changed
						// since the page was built.
						IReadOnlyList<Clawback> current = store.All();
						if (grid.SelectedIndex < 0 || grid.SelectedIndex >= current.Count) return;
						NewClawback(new ItemStore(_project!).Get(current[grid.SelectedIndex].ProductionId));
					}),
					new(ClawbacksKey, "Copy volume…", "", "Copy a volume that left this workspace by mistake, with the privilege log it shipped with next to it, and note the copy here so it can be taken back like any other.",
						row is null ? null : () =>
					{
						IReadOnlyList<Clawback> current = store.All();
						if (grid.SelectedIndex < 0 || grid.SelectedIndex >= current.Count) return;
						ClawbackActions.CopyVolume(this, _project!, current[grid.SelectedIndex]);
					}),
				};
				// With no row picked, offer to take back each produced volume still on disk.
				if (row is null && _project is not null)
					foreach ((long id, string name, string folder) in ProducedProductions())
						if (new DirectoryInfo(folder).Exists)
							list.Add(new RibbonAction(ClawbacksKey, $"Take back “{Shorten(name, 16)}”…", "", $"File the volume {name} wrote to {folder} as a clawback.",
								() => NewClawback(new ItemStore(_project!).Get(id))));
				// The list holds the two fixed actions and, with no row picked, one more per
				// produced volume folder that exists.
				return list;
			}) { Background = Brushes.White };
			// The details pane sits at the bottom, under the grid.
			DockPanel.SetDock(split, Dock.Bottom);
			actions.Children.Add(split);
			actions.Children.Add(grid);
			return actions;

			void ShowDetails()
			{
				if (grid.SelectedItem is not ClawbackRow row) { details.Text = ""; return; }
				var notes = new List<string>();
				// Only the first 12 characters of the privilege log fingerprint are shown.
				if (row.Clawback.PrivlogFingerprint.Length > 0)
					notes.Add("The privilege log the volume shipped with is filed under " +
						row.Clawback.PrivlogFingerprint[..Math.Min(12, row.Clawback.PrivlogFingerprint.Length)] + ". It still leaves the tool as it was calculated, even after a fresh privilege pass.");
				// ProducedProductions is read again on each selection, so a production removed
				// since then is reported.
				if (!ProducedProductions().Any(p => p.Id == row.Clawback.ProductionId))
					notes.Add("The production those documents were taken from is no longer in the workspace. Its record of what was produced is unchanged.");
				details.Text = notes.Count == 0 ? "" : string.Join("\n", notes);
			}

			// Each column's width is also its minimum width.
			void Column(string header, string path, double width) => grid.Columns.Add(new DataGridTextColumn { Header = header,
				Binding = new Binding(path), Width = new DataGridLength(width), MinWidth = width });
		}
	}
