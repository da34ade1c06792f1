using Studio.Core.Model;
using Studio.Core.Storage;
using System.Collections.ObjectModel;
using System.Linq;

namespace Studio.App;

/// <summary>The New and Change saved search window.
///
/// A search is a list of conditions joined by and, or by any of; a group is a list of conditions under
/// its own join, built into the grid's filter as a FilterGroup. Each row's field is a picker that
/// searches as you type over the case's own fields. The count under the heading recounts, after a
/// short pause, for what is being shown here, whether or not it has been saved yet.
/// </summary>
partial class SavedSearchEditWindow : System.Windows.Window
{
	readonly Project _project;
	readonly System.Collections.Generic.IReadOnlyList<ColumnInfo> _columns;
	readonly SavedSearch? _start;
	readonly FilterGroupVm _top;
	readonly ObservableCollection<RowSetFilter> _rowSets = new();
	readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = System.TimeSpan.FromMilliseconds(400) };
	int _countVersion;
	bool _countOk;
	double _share;

	// The field picker: the condition it changes, the group it adds to, or the fields shown.
	FilterVm? _pickFor;
	FilterGroupVm? _pickInto;
	bool _pickShown;

	/// <summary>The columns showing in the list the window was opened from, in their order. A new
	/// search with no columns of its own starts with them, and they can be taken again.</summary>
	public System.Collections.Generic.IReadOnlyList<string>? ListColumns { get; init; }

	public SavedSearch? Result { get; private set; }

	/// <summary>True when the search is to be shown as soon as it is saved - the Save and Show button.</summary>
	public bool ShowAfter { get; private set; }

	internal SavedSearchEditWindow(Project project, System.Collections.Generic.IReadOnlyList<ColumnInfo> columns,
		SavedSearch? start, long? folder = null)
	{
		_project = project;
		_columns = columns;
		// Only a search that already has a stored id counts as one being changed; anything else,
		// with an id of zero or below, opens as a new search and is saved with an id of 0.
		_start = start != null && start.Id > 0 ? start : null;
		InitializeComponent();

		TitleText.Text = _start == null ? "New saved search" : "Change saved search";
		Title = _start == null ? "New Saved Search" : "Change Saved Search";

		var choices = new System.Collections.Generic.List<FolderChoice> { new(null, "Top level") };
		// Folders are listed by their full path, sorted case-insensitively, after the fixed Top
		// level choice, which always stays first.
		choices.AddRange(project.SavedSearches.Folders()
			.Select(f => new FolderChoice(f.Id, string.Join(" › ", project.SavedSearches.FolderPath(f.Id))))
			.OrderBy(c => c.Text, System.StringComparer.OrdinalIgnoreCase));
		FolderBox.ItemsSource = choices;
		// The search's own folder wins over the folder the window was opened from; an id that
		// matches no choice falls back to Top level.
		long? inFolder = start?.FolderId ?? folder;
		FolderBox.SelectedItem = choices.FirstOrDefault(c => c.Id == inFolder) ?? choices[0];

		// Load fills _rowSets as it goes, so it has to run after _rowSets is created and before
		// RowSetList is bound.
		_top = Load(start?.Conditions);
		// Words are folded into the tree as a text search, and Current always saves Words as null,
		// so a changed search is written back with its words inside the conditions.
		if (start?.HasWords == true) _top = WithWords(_top, start.Words!.Trim());
		_top.IsTop = true;
		TopItems.ItemsSource = _top.Items;
		// Index 1 is "any of these" in the XAML; the order of the two items must match this and
		// TopJoin_Changed.
		TopJoin.SelectedIndex = _top.Any ? 1 : 0;
		RowSetList.ItemsSource = _rowSets;

		// The layout follows the conditions; a change to the row sets also queues a recount.
		_top.Items.CollectionChanged += (_, _) => { Layout(); };
		_rowSets.CollectionChanged += (_, _) => { Layout(); Changed(); };
		NameBox.Text = start?.Name ?? "";
		NotesBox.Text = start?.Notes ?? "";
		FamiliesCheck.IsChecked = start?.IncludeFamilies ?? false;
		FieldChips.ItemsSource = _shown;
		SetShown(start?.Columns ?? System.Array.Empty<string>());
		// The handler is attached after the first SetShown, so the opening fill does not lay out
		// early; Loaded calls ShownLayout once the window is up.
		_shown.CollectionChanged += (_, _) => ShownLayout();
		_timer.Tick += (_, _) =>
		{
			_timer.Stop();
			_ = UpdateCount();
		};
		// FilterVm.Changed is static, so the window has to unsubscribe on Closed, or a closed
		// window would go on being called and kept alive.
		FilterVm.Changed += OnFilterChanged;
		Closed += (_, _) =>
		{
			FilterVm.Changed -= OnFilterChanged;
			_timer.Stop();
		};
		PreviewKeyDown += Window_PreviewKeyDown;
		// _share is kept so the bar can be resized without a recount; the fill is the bar width
		// times the last share.
		CountBar.SizeChanged += (_, _) => CountFill.Width = CountBar.ActualWidth * _share;
		Loaded += (_, _) =>
		{
			// A new search shows the columns of the list it was raised from; a change keeps its own.
			if (_shown.Count == 0 && (start == null || start.Id <= 0) && ListColumns is { Count: > 0 } listColumns)
				SetShown(listColumns);
			ShownLayout();
			NameBox.Focus();
			NameBox.SelectAll();
			Layout();
			Changed();
		};
	}

	sealed record FolderChoice(long? Id, string Text) { public override string ToString() => Text; }

	// The fields shown in a list, in order. DocID is left out of them.
	readonly ObservableCollection<FieldChip> _shown = new();

	FieldChip Chip(string name)
	{
		// A name is matched case-insensitively and takes the column's own spelling and type; a
		// name the case no longer has stays as it was, as Text.
		var info = _columns.FirstOrDefault(c => c.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase));
		return new FieldChip(info?.Name ?? name, info?.Type ?? FieldType.Text);
	}

	void SetShown(System.Collections.Generic.IEnumerable<string> names)
	{
		_shown.Clear();
		// DocID is never shown as a chip, and a repeated name is kept once, with its first
		// spelling and place.
		foreach (var name in names.Where(n => !n.Equals("DocID", System.StringComparison.OrdinalIgnoreCase))
			.Distinct(System.StringComparer.OrdinalIgnoreCase))
			_shown.Add(Chip(name));
	}
	void ShownLayout()
	{
		NoFieldsNote.Visibility = _shown.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		ClearFieldsButton.Visibility = _shown.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		UseListFieldsButton.Visibility = ListColumns is { Count: > 0 }
			? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
	}
	void MoveShown(object sender, int by)
	{
		if ((sender as System.Windows.FrameworkElement)?.DataContext is not FieldChip c) return;
		int from = _shown.IndexOf(c), to = from + by;
		// A move past either end does nothing; for example the first chip moved left gives a
		// target of -1.
		if (from < 0 || to < 0 || to >= _shown.Count) return;
		_shown.Move(from, to);
	}
	void FieldLeft_Click(object sender, System.Windows.RoutedEventArgs e) => MoveShown(sender, -1);
	void FieldRight_Click(object sender, System.Windows.RoutedEventArgs e) => MoveShown(sender, 1);
	void FieldRemove_Click(object sender, System.Windows.RoutedEventArgs e)
	{
		if ((sender as System.Windows.FrameworkElement)?.DataContext is FieldChip c) _shown.Remove(c);
	}
	void ClearFields_Click(object sender, System.Windows.RoutedEventArgs e) => _shown.Clear();
	void UseListFields_Click(object sender, System.Windows.RoutedEventArgs e)
	{
		if (ListColumns is { } listColumns) SetShown(listColumns);
	}

	// -- The conditions -------------------------------------------------------

	// The + in "Fields shown" opens the field picker in add mode.
	void AddField_Click(object sender, System.Windows.RoutedEventArgs e)
		=> OpenPicker(AddFieldButton, null, null, shown: true);

	/// <summary>A saved search's conditions as an editable tree. Row sets go to their own list; an
	/// and-joined group is edited as it stands; anything else is put under a new top group.</summary>
	FilterGroupVm Load(FilterNode? node)
	{
		FilterGroupVm top;
		switch (node)
		{
			case null:
				top = new FilterGroupVm(null);
				break;
			case RowSetFilter rowFilter:
				// A row set stood on its own: it keeps its place in the and-joined list of them below
				// the conditions, not among them.
				_rowSets.Add(rowFilter);
				top = new FilterGroupVm(null);
				break;
			// Only a plain all-of group that is not negated can be opened as the top group; any
			// other group, or a single condition, is wrapped so its own join and negation are
			// kept.
			case FilterGroup fg when fg.Any == false && !fg.Not:
				// The row sets are copied out here and also stay in the group; the editable tree
				// is expected not to show them, since BuildFilter joins _rowSets on again.
				foreach (var set in fg.Items.OfType<RowSetFilter>()) _rowSets.Add(set);
				top = (FilterGroupVm)FilterVm.FromNode(fg, null, _project, _columns);
				break;
			default:
				top = new FilterGroupVm(null);
				var loaded = FilterVm.FromNode(node, top, _project, _columns);
				top.Items.Add(loaded);
				break;
		}
		return top;
	}

	/// <summary>Words saved with a search become a text search at the top of the list, where the
	/// editor keeps them.</summary>
	static FilterGroupVm WithWords(FilterGroupVm top, string words)
	{
		// With one item or none, any-of and all-of mean the same thing, so the join can simply
		// become all-of before the words are put in front.
		if (top.Any && top.Items.Count > 1)
		{
			// An any-of list keeps its own grouping under a new and-joined top.
			var wrapper = new FilterGroupVm(null);
			top.Parent = wrapper;
			wrapper.Items.Add(top);
			top = wrapper;
		}
		else
		{
			top.Any = false;
		}
		top.Items.Insert(0, new FilterTextVm(top) { Words = words });
		return top;
	}

	/// <summary>The grid's filter for what is shown: the conditions tree plus the row sets, which
	/// are and-joined with it.</summary>
	FilterNode? BuildFilter(out string? problem)
	{
		var filter = _top.Build(out problem);
		var parts = new System.Collections.Generic.List<FilterNode>(_rowSets);
		if (filter != null) parts.Add(filter);
		// A single part is used as it is, with no group around it; no parts at all means no
		// filter, and so every document.
		FilterNode? combined = parts.Count switch
		{
			0 => null,
			1 => parts[0],
			_ => new FilterGroup(parts),
		};
		return combined;
	}

	SavedSearch Current(FilterNode? filter) => new()
	{
		Id = _start?.Id ?? 0,
		Name = NameBox.Text.Trim(),
		Conditions = filter,
		Words = null,
		IncludeFamilies = FamiliesCheck.IsChecked == true,
		Notes = NotesBox.Text,
		FolderId = (FolderBox.SelectedItem as FolderChoice)?.Id,
		Columns = _shown.Select(c => c.Name).ToList(),
	};

	void Layout()
	{
		bool any = _top.Items.Count > 0;
		EmptyState.Visibility = any || _rowSets.Count > 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
		JoinRow.Visibility = _top.Items.Count > 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		ClearButton.Visibility = any ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		RowSetList.Visibility = _rowSets.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
	}

	/// <summary>Any change - a condition's field, operator or value, or the structure itself - queues
	/// a recount and the new filter, after a beat; a change of the name only updates the Save buttons.</summary>
	void OnFilterChanged(object? sender, System.EventArgs e) => Changed();
	void Changed()
	{
		_timer.Stop();
		_timer.Start();
		Buttons();
	}

	void Buttons()
	{
		// The filter is built here only for its problem, so that Save stays disabled while a
		// condition is unfinished.
		BuildFilter(out var problem);
		bool named = NameBox.Text.Trim().Length > 0;
		SaveButton.IsEnabled = SaveShowButton.IsEnabled = named && problem == null;
		FooterNote.Text = !named ? "Give the search a name to save it."
			: problem != null ? "Finish or remove the condition marked in red."
			: "";
	}
	void Name_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => Buttons();
	void Families_Click(object sender, System.Windows.RoutedEventArgs e) => Changed();
	void TopJoin_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
	{
		// SelectionChanged fires while InitializeComponent is still running, before _top is
		// assigned, hence the null check.
		if (_top != null) _top.Any = TopJoin.SelectedIndex == 1;
	}

	/// <summary>The heading count and bar: the rows the conditions select, and the share of all of
	/// the documents they make. The count runs on a project opened for it on another thread, and a
	/// count overtaken by a newer one is dropped when it lands.</summary>
	async System.Threading.Tasks.Task UpdateCount()
	{
		// Each run takes a new number; a result that lands after a newer run has started fails the
		// check below and is dropped.
		int version = ++_countVersion;
		var filter = BuildFilter(out var problem);
		if (problem != null)
		{
			ShowCount(null, 0, "Finish the conditions to see a count.");
			return;
		}
		var search = Current(filter);
		string path = _project.FilePath;
		// "Counting…" is shown only when no good count is on screen, so a good count is not made
		// to flicker on every recount.
		if (!_countOk) CountOf.Text = "Counting…";
		try
		{
			// The counting opens the project file on its own, and closes it, rather than reaching
			// for the Project this window was given.
			var (count, total) = await System.Threading.Tasks.Task.Run(() =>
			{
				// The count opens and disposes its own Project on the worker thread, so the
				// Project used by the UI is never touched off its thread.
				using var work = Project.Open(path);
				return (work.Grid.Count(new InlineSearch(search)), work.Documents.Count);
			});
			if (version != _countVersion) return;
			ShowCount(count, total, filter == null ? "Every document: nothing narrows it yet"
				: "of " + FilterText.Count(total, "document") + (search.IncludeFamilies ? ", with families" : ""));
			_countOk = true;
		}
		catch (System.Exception ex) when (ex is System.ArgumentException or System.InvalidOperationException
			or System.Collections.Generic.KeyNotFoundException or System.IO.IOException or Microsoft.Data.Sqlite.SqliteException)
		{
			if (version != _countVersion) return;
			ShowCount(null, 0, ex.Message);
			_countOk = false;
		}
	}
	void ShowCount(long? n, long total, string text)
	{
		CountNumber.Text = n?.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) ?? "–";
		CountOf.Text = text;
		// A share is shown only for a known count over a total above zero, and is clamped to 0..1,
		// so a count above the total fills the bar and no more.
		_share = n is not null && total > 0 ? System.Math.Clamp((double)n.Value / total, 0, 1) : 0;
		CountFill.Width = CountBar.ActualWidth * _share;
	}

	// -- The tree -------------------------------------------------------------

	void AddCondition_Click(object sender, System.Windows.RoutedEventArgs e)
	{
		// A group's own + Condition button has the group as its DataContext; any other button adds
		// to the top group.
		var group = (sender as System.Windows.FrameworkElement)?.DataContext as FilterGroupVm ?? _top;
		OpenPicker(sender as System.Windows.FrameworkElement ?? AddConditionButton, into: group);
	}

	void AddTextSearch_Click(object sender, System.Windows.RoutedEventArgs e) => Add(_top, TextSearchChoice.Instance);

	void AddGroup_Click(object sender, System.Windows.RoutedEventArgs e)
	{
		// A new group takes the opposite join to the top group, since a group with the same join
		// would add nothing.
		var group = new FilterGroupVm(_top) { Any = !_top.Any };
		_top.Items.Add(group);
		FilterVm.RaiseChanged();
		OpenPicker(AddConditionButton, into: group);
	}

	void Remove_Click(object sender, System.Windows.RoutedEventArgs e)
	{
		if ((sender as System.Windows.FrameworkElement)?.DataContext is not FilterVm vm || vm.Parent == null) return;
		var group = vm.Parent;
		group.Items.Remove(vm);
		// A group left empty by a removal is removed too; the top group is never removed, because
		// it has no parent.
		if (group.Items.Count == 0 && group.Parent != null) group.Parent.Items.Remove(group);
		FilterVm.RaiseChanged();
	}
	void Clear_Click(object sender, System.Windows.RoutedEventArgs e)
	{
		_top.Items.Clear();
		FilterVm.RaiseChanged();
	}

	void RemoveRowSet_Click(object sender, System.Windows.RoutedEventArgs e)
	{
		if ((sender as System.Windows.FrameworkElement)?.DataContext is RowSetFilter rowFilter) _rowSets.Remove(rowFilter);
	}

	FilterVm NewCondition(FilterGroupVm group, object choice) => choice is ColumnInfo column
		? new FilterConditionVm(group, _project, column)
		: new FilterTextVm(group);

	void Add(FilterGroupVm group, object choice)
	{
		var added = NewCondition(group, choice);
		group.Items.Add(added);
		FilterVm.RaiseChanged();
		// Focus is queued at Loaded priority, so that it runs after the template for the new row
		// has been built.
		Dispatcher.BeginInvoke(() => FocusInput(added), System.Windows.Threading.DispatcherPriority.Loaded);
	}

	// -- The field picker -----------------------------------------------------

	void PickField_Click(object sender, System.Windows.RoutedEventArgs e)
	{
		if ((sender as System.Windows.FrameworkElement)?.DataContext is FilterConditionVm or FilterTextVm)
			OpenPicker((System.Windows.FrameworkElement)sender, (FilterVm)((System.Windows.FrameworkElement)sender).DataContext!);
	}

	/// <summary>The picker opens where clicked - over a condition's field, or by the button that adds
	/// to a group - and filters the case's fields as they are typed, with text search first.
	/// Escape closes it; Up and Down move a highlight through it, and Enter picks.</summary>
	void OpenPicker(System.Windows.FrameworkElement anchor, FilterVm? forCondition = null, FilterGroupVm? into = null, bool shown = false)
	{
		_pickShown = shown;
		_pickFor = forCondition;
		_pickInto = into;
		FieldSearch.Text = "";
		FillFields();
		FieldList.SelectedItem = forCondition is FilterConditionVm col ? col.Column
			: forCondition is FilterTextVm ? TextSearchChoice.Instance
			: FieldList.Items.Cast<object>().FirstOrDefault();
		if (FieldList.SelectedItem is { } selected) FieldList.ScrollIntoView(selected);
		FieldPopup.PlacementTarget = anchor;
		FieldPopup.IsOpen = true;
		// Focus is queued, because the popup's content may not be able to take focus until it has
		// opened.
		Dispatcher.BeginInvoke(() => FieldSearch.Focus(), System.Windows.Threading.DispatcherPriority.Input);
	}

	void FillFields()
	{
		string search = FieldSearch.Text.Trim();
		FieldSearchHint.Visibility = search.Length == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		var shown = new System.Collections.Generic.List<object>();
		// Text search is a condition, not a field that can be shown.
		if (!_pickShown && (search.Length == 0 || "text search words".Contains(search, System.StringComparison.OrdinalIgnoreCase)))
			shown.Add(TextSearchChoice.Instance);
		var pool = _pickShown
			? _columns.Where(c => !c.Name.Equals("DocID", System.StringComparison.OrdinalIgnoreCase)
				&& !_shown.Any(s => s.Name.Equals(c.Name, System.StringComparison.OrdinalIgnoreCase)))
			: (System.Collections.Generic.IEnumerable<ColumnInfo>)_columns;
		var columns = search.Length == 0 ? (System.Collections.Generic.IEnumerable<ColumnInfo>)pool
			: pool.Where(c => c.Name.Contains(search, System.StringComparison.OrdinalIgnoreCase))
				.OrderBy(c => c.Name.StartsWith(search, System.StringComparison.OrdinalIgnoreCase) ? 0 : 1);
		shown.AddRange(columns);
		FieldList.ItemsSource = shown;
		FieldNone.Visibility = shown.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		if (shown.Count > 0 && (FieldList.SelectedItem == null || !shown.Contains(FieldList.SelectedItem)))
			FieldList.SelectedIndex = 0;
	}
	void FieldSearch_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => FillFields();
	void FieldSearch_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
	{
		switch (e.Key)
		{
			case System.Windows.Input.Key.Down:
			case System.Windows.Input.Key.Up:
				var count = FieldList.Items.Count;
				if (count == 0) break;
				FieldList.SelectedIndex = System.Math.Clamp(FieldList.SelectedIndex + (e.Key == System.Windows.Input.Key.Down ? 1 : -1), 0, count - 1);
				FieldList.ScrollIntoView(FieldList.SelectedItem!);
				e.Handled = true;
				break;
			case System.Windows.Input.Key.Enter:
				Pick();
				e.Handled = true;
				break;
		}
	}
	void FieldList_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
	{
		if (e.Key != System.Windows.Input.Key.Enter) return;
		Pick();
		e.Handled = true;
	}

	void FieldList_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
		// Only a click on an item picks it, not one on the space around them.
		if (e.OriginalSource is System.Windows.DependencyObject source
			&& FieldList.ContainerFromElement(source) is System.Windows.Controls.ListBoxItem)
			Pick();
	}

	void Pick()
	{
		var choice = FieldList.SelectedItem;
		if (choice == null) return;
		if (_pickShown)
		{
			if (choice is ColumnInfo add) _shown.Add(new FieldChip(add.Name, add.Type));
			int at = FieldList.SelectedIndex;
			FillFields();
			if (FieldList.Items.Count > 0) FieldList.SelectedIndex = System.Math.Min(at, FieldList.Items.Count - 1);
			FieldSearch.Focus();
			return;
		}
		var target = _pickFor;
		var into = _pickInto;
		// _pickInto is cleared before the popup closes, so FieldPopup_Closed does not remove a
		// group that is getting this pick.
		_pickInto = null;
		FieldPopup.IsOpen = false;

		// A field picked for a condition only changes its field.
		if (target is FilterConditionVm cond && choice is ColumnInfo c)
		{
			cond.Column = c;
		}
		else if (target is FilterTextVm && choice is TextSearchChoice)
		{
			// Already a text search.
		}
		else if (target?.Parent is { } group)
		{
			// Turning a row into the other kind of thing keeps it where it is.
			int at = group.Items.IndexOf(target);
			var replacement = NewCondition(group, choice);
			// Assigning to the slot replaces the row in place, so it keeps its position and its
			// group.
			group.Items[at] = replacement;
			FilterVm.RaiseChanged();
			Dispatcher.BeginInvoke(() => FocusInput(replacement), System.Windows.Threading.DispatcherPriority.Loaded);
		}
		else if (into != null)
		{
			Add(into, choice);
		}
	}
	void FieldPopup_Closed(object sender, System.EventArgs e)
	{
		// A group opened but never given anything goes again.
		if (_pickInto is { IsTop: false, Items: { Count: 0 } } empty && empty.Parent is { } parent)
		{
			parent.Items.Remove(empty);
			FilterVm.RaiseChanged();
		}
		_pickFor = null;
		_pickInto = null;
		_pickShown = false;
	}

	/// <summary>After a row is added, the keyboard goes to what it wants first: its value box, or
	/// for a text search its words - so a search can be typed straight on.</summary>
	void FocusInput(FilterVm vm)
	{
		// A text search is focused on its words box and a field condition on its editable value
		// box, each found by its DataContext in the rendered tree.
		System.Windows.Controls.Control? input = vm is FilterTextVm
			? Descendants<System.Windows.Controls.TextBox>(TopItems).FirstOrDefault(b => b.DataContext == vm)
			: Descendants<System.Windows.Controls.ComboBox>(TopItems).FirstOrDefault(b => b.IsEditable && b.DataContext == vm);
		input?.BringIntoView();
		input?.Focus();
	}

	static System.Collections.Generic.IEnumerable<T> Descendants<T>(System.Windows.DependencyObject root) where T : System.Windows.DependencyObject
	{
		int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
		for (int i = 0; i < count; i++)
		{
			var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
			if (child is T hit) yield return hit;
			foreach (var nested in Descendants<T>(child)) yield return nested;
		}
	}

	void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
	{
		if (e.Key == System.Windows.Input.Key.Escape && FieldPopup.IsOpen)
		{
			FieldPopup.IsOpen = false;
			e.Handled = true;
		}
		else if (e.Key == System.Windows.Input.Key.F1)
		{
			Help_Click(this, e);
			e.Handled = true;
		}
	}
	void Save_Click(object sender, System.Windows.RoutedEventArgs e) => Save(show: false);
	void SaveShow_Click(object sender, System.Windows.RoutedEventArgs e) => Save(show: true);
	void Save(bool show)
	{
		// The filter is built again; a condition left unfinished keeps the window open with the
		// problem shown.
		var filter = BuildFilter(out var problem);
		// The problem found by the build is shown in the footer, and the window stays open.
		if (problem != null) { FooterNote.Text = problem; return; }
		try
		{
			var saved = Current(filter);
			_project.SavedSearches.Save(saved);
			Result = saved;
			ShowAfter = show;
			DialogResult = true;
		}
		catch (System.Exception ex) when (ex is System.ArgumentException or System.InvalidOperationException)
		{
			// A save the store refuses (no name, or a name already taken) leaves the window open, and
			// Result and DialogResult are not set.
			IdDialog.Show(this, IdDialogKind.Problem, "The search wasn't saved", ex.Message, "OK");
		}
	}
	void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) => DialogResult = false;

	void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
		if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
	}
	void Help_Click(object sender, System.Windows.RoutedEventArgs e) => HelpTopics.Show(this, HelpTopics.Filter);
}
