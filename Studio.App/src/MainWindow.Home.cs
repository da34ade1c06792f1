/*
 * Runs the home screen and the header's undo from change History. The undo helpers share the
 * _historyUndo pair: after an undo or a grid undo, it holds the newest journal step and the step
 * just undone. While that newest step is still the head, the next undo goes back past it instead
 * of undoing the undo again. ShowHome drives the home view: it builds the layout once, reloads the
 * workspace list, refills the sidebar and then picks the body, status text and details for the
 * chosen tab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using Studio.App.Pages;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>The home view: a sidebar of filters (Recent / Starred / All workspaces / templates / clients), the matching list, and the settings on this computer.</summary>
public partial class MainWindow
{
	/// <summary>The change History's next undo when an in-grid undo is possible — the step before the newest one when the newest is itself an undo still held (Word-style alternating undo/redo), the newest one otherwise — or null.</summary>
	private (ChangeStep Step, bool ViaUndo)? HistoryUndoTarget()
	{
		// With no project open, or an empty journal, there is nothing to preview.
		if (_project == null) return null;
		var newest = _project.Journal.Steps(limit: 1);
		if (newest.Count == 0) return null;
		var head = newest[0];
		// Item1 is the head recorded right after the last undo and Item2 is the step that undo
		// targeted. A matching head means nothing new was journaled since, so the chain goes on
		// backwards.
		if (_historyUndo is { } pending && head.Id == pending.Item1)
		{
			// Looks for the first step with an Id below the one just undone, among up to 200
			// steps. For example, if step 17 was undone and recorded as step 20, step 16 or lower
			// is taken next. It comes back with ViaUndo false, so the caller goes back to it
			// rather than undoing it alone.
			var next = _project.Journal.Steps(limit: 200).FirstOrDefault(s => s.Id < pending.Item2);
			return next != null && next.CanGoBack ? (next, false) : null;
		}
		// The head changed or nothing was pending, so the chain is dropped and the newest step
		// itself becomes the target.
		_historyUndo = null;
		return head.CanGoBack ? (head, true) : null;
	}

	/// <summary>The same preview, or null when the history can't be read.</summary>
	private (ChangeStep Step, bool ViaUndo)? SafeHistoryUndoTarget()
	{
		// Only these two exception types are caught and turned into null; any other exception
		// still reaches the caller.
		try { return HistoryUndoTarget(); }
		catch (Exception ex) when (ex is InvalidOperationException or SqliteException) { return null; }
	}

	/// <summary>Undo without opening History first: the step alone where that's allowed, otherwise by going back to it.</summary>
	private void UndoFromHistory()
	{
		if (_project == null) return;
		// The wait cursor is cleared in the finally block, so it is also reset on the early
		// "Nothing to undo" return and on handled failures.
		Mouse.OverrideCursor = Cursors.Wait;
		(ChangeStep Step, bool ViaUndo) target;
		ChangeStep done;
		try
		{
			// This reads the same target that SafeHistoryUndoTarget previews, but without its
			// catch, so journal errors reach the ShowError handler below.
			if (HistoryUndoTarget() is not { } picked) { StatusText.Text = "Nothing to undo."; return; }
			target = picked;
			// Work through History's own alone-or-back rule, from the App: no journal row exists to call those with from here.
			done = target.ViaUndo && _project.Journal.WhyNotAlone(target.Step.Id) == null
				? _project.Journal.UndoAlone(target.Step.Id)
				: _project.Journal.GoBackTo(target.Step.Id);
		}
		catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException or System.Text.Json.JsonException or SqliteException) { ShowError("That couldn't be undone.", ex); return; }
		finally { Mouse.OverrideCursor = null; }
		// The project is reloaded after the journal changed, so any held _scriptBackup is dropped
		// first.
		_scriptBackup = null;
		ReloadProject("Undone: " + target.Step.Action + ". Change History lists everything that can be undone.");
		// done is the step the undo or go-back just recorded, so it becomes the head the next
		// HistoryUndoTarget call compares against. The target's Id is kept as the point to
		// continue from.
		_historyUndo = (done.Id, target.Step.Id);
		UpdateUndo();
	}

	/// <summary>After the grid's own undo: remembers the newest step and the earlier step matching the undone edit, so the header's undo can go on from there.</summary>
	private void RememberEditUndo(UndoInfo undone)
	{
		try
		{
			// Skips the newest step, taken here as the one the grid undo just wrote, and takes the
			// first older step whose Action matches the undone edit's description. With fewer than
			// two steps, or no match, the chain is cleared.
			var steps = _project?.Journal.Steps(limit: 50, newestFirst: true);
			if (steps == null || steps.Count <= 1) { _historyUndo = null; return; }
			var mirror = steps.Skip(1).FirstOrDefault(s => s.Action == undone.Description);
			_historyUndo = mirror != null ? (steps[0].Id, mirror.Id) : null;
		}
		catch (Exception ex) when (ex is InvalidOperationException or SqliteException) { _historyUndo = null; }
	}

	/// <summary>
	/// Each time the home host becomes visible again, the current tab is re-shown, so counts and
	/// lists are reloaded.
	/// </summary>
	private void HookHome() =>
		HomeHost.IsVisibleChanged += (_, _) => { if (HomeHost.IsVisible) ShowHome(_homeTab); };

	private void BuildHome()
	{
		// Builds the layout only once; later calls only change the content of the fields set here.
		if (_homeBuilt) return;
		_homeBuilt = true;
		Grid root = new() { Background = Ui.Brush("Canvas") };

		// In a DockPanel the last child fills the space left over, so the header (top), status bar
		// (bottom) and 300-wide rail (right) are added first and _homeBody last.
		DockPanel grid = new();
		root.Children.Add(grid);

		Border header = new()
		{
			Background = Ui.Brush("Surface"),
			BorderBrush = Ui.Brush("Line"),
			BorderThickness = new Thickness(0, 0, 0, 1),
		};
		DockPanel.SetDock(header, Dock.Top);
		DockPanel head = new() { Margin = new Thickness(14, 8, 12, 8) };
		var tools = BuildHomeTools();
		DockPanel.SetDock(tools, Dock.Right);
		head.Children.Add(tools);
		StackPanel titleBox = new() { Orientation = Orientation.Horizontal };
		var wordmark = new System.Windows.Controls.Image { Source = (ImageSource)FindResource("AppWordmark"), Height = 30, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Valvarex" };
		RenderOptions.SetBitmapScalingMode(wordmark, BitmapScalingMode.HighQuality);
		titleBox.Children.Add(wordmark);
		_homeTitle = new TextBlock { Foreground = Ui.Muted, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 2, 0, 0) };
		titleBox.Children.Add(_homeTitle);
		head.Children.Add(titleBox);
		header.Child = head;
		grid.Children.Add(header);

		Border bar = new()
		{
			Background = Ui.Brush("StatusBack"),
			BorderBrush = Ui.Brush("Line"),
			BorderThickness = new Thickness(0, 1, 0, 0),
			Height = 26,
		};
		DockPanel.SetDock(bar, Dock.Bottom);
		DockPanel statusbar = new() { Margin = new Thickness(12, 0, 12, 0) };
		TextBlock version = new() { Text = AppVersionText(), Foreground = Ui.Muted, VerticalAlignment = VerticalAlignment.Center };
		DockPanel.SetDock(version, Dock.Right);
		statusbar.Children.Add(version);
		_homeStatus = new TextBlock { Foreground = Ui.Brush("TextStrong"), VerticalAlignment = VerticalAlignment.Center };
		statusbar.Children.Add(_homeStatus);
		bar.Child = statusbar;
		grid.Children.Add(bar);

		_homeNav = new StackPanel();
		Border rail = new()
		{
			Background = Ui.Brush("Pane"),
			BorderBrush = Ui.Brush("Line"),
			BorderThickness = new Thickness(1, 0, 0, 0),
			Width = 300,
		};
		DockPanel.SetDock(rail, Dock.Right);
		_homeSide = new ContentControl { Focusable = false };
		rail.Child = _homeSide;
		grid.Children.Add(rail);

		_homeBody = new ContentControl { Focusable = false };
		grid.Children.Add(_homeBody);

		HomeHost.Child = root;
		_homeGrid = root;
	}

	/// <summary>The informational version without its '+' build trailer, plus the first seven characters of that trailer when there is one.</summary>
	private static string AppVersionText()
	{
		string full = typeof(MainWindow).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
		// With no informational version attribute, or an empty one, nothing is shown.
		if (full.Length == 0) return "";
		int plus = full.IndexOf('+');
		if (plus < 0) return "Version " + full;
		// For example, "2.1.0+0123456789" gives "Version 2.1.0  ·  build 0123456"; a trailer of
		// seven characters or fewer is shown whole.
		string build = full[(plus + 1)..];
		return "Version " + full[..plus] + "  ·  build " + (build.Length > 7 ? build[..7] : build);
	}

	/// <summary>Fills the sidebar from the current workspaces — the sections, the counts and the tab selection — on a rebuild.</summary>
	private void FillHomeNav(IReadOnlyList<ProjectListItem> all)
	{
		void Section(string title) => _homeNav.Children.Add(new TextBlock
		{
			Text = title,
			Foreground = Ui.Muted,
			FontSize = 11.5,
			FontWeight = FontWeights.SemiBold,
			Margin = new Thickness(16, 12, 0, 4),
		});
		void Item(string key, string glyph, string text, int? count, string tip)
		{
			DockPanel box = new() { Margin = new Thickness(14, 0, 12, 0) };
			// The count is docked right before the glyph and text are added, so the text fills
			// what is left and trims with an ellipsis.
			if (count is { } n)
			{
				TextBlock number = new() { Text = n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture), Foreground = Ui.Muted, VerticalAlignment = VerticalAlignment.Center };
				DockPanel.SetDock(number, Dock.Right);
				box.Children.Add(number);
			}
			box.Children.Add(new TextBlock { Text = glyph, FontFamily = Ui.Res<FontFamily>("IconFont"), FontSize = 13, Foreground = Ui.Brush("Brand"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 9, 0) });
			box.Children.Add(new TextBlock { Text = text, Foreground = Ui.Brush("TextStrong"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
			bool selected = key == _homeTab;
			Grid inner = new();
			inner.Children.Add(box);
			// The 3-wide brand stripe sits over the row's left edge in the same Grid cell. It is
			// Hidden rather than Collapsed, so rows keep the same layout whether selected or not.
			inner.Children.Add(new Border
			{
				Width = 3,
				Background = Ui.Brush("Brand"),
				HorizontalAlignment = HorizontalAlignment.Left,
				Visibility = selected ? Visibility.Visible : Visibility.Hidden,
			});
			Border hover = new() { Height = 30, Background = selected ? Ui.Brush("PaneHover") : Brushes.Transparent, Child = inner };
			Button item = Ui.Plain(hover, () => ShowHome(key), tip);
			item.HorizontalContentAlignment = HorizontalAlignment.Stretch;
			// The hover handlers leave the selected row alone, so its highlight doesn't vanish
			// when the mouse leaves it.
			hover.MouseEnter += (_, _) => { if (_homeTab != key) hover.Background = Ui.Brush("PaneHover"); };
			hover.MouseLeave += (_, _) => { if (_homeTab != key) hover.Background = Brushes.Transparent; };
			System.Windows.Automation.AutomationProperties.SetName(item, text);
			_homeNav.Children.Add(item);
			_homeItems[key] = hover;
		}

		// The sidebar is rebuilt on every ShowHome, so old rows and the key-to-row map are cleared
		// first.
		_homeNav.Children.Clear();
		_homeItems.Clear();
		Section("WORKSPACES");
		Item("Recent", "\uE81C", "Recent", all.Count(p => p.Recent.LastOpened != default), "Workspaces opened lately, newest first.");
		Item("Starred", "\uE735", "Starred", all.Count(p => p.Pinned), "Workspaces you starred.");
		Item("All", "\uE8B7", "All workspaces", all.Count, "Every workspace on this computer.");
		Item("Templates", "\uE8A5", "Templates", null, "Templates to start new workspaces set up the same way.");
		// Clients that differ only in case form one group, and the tab key uses the group key's
		// spelling. Workspaces with an empty client get no entry.
		var clients = all.Where(p => p.Client.Length > 0)
			.GroupBy(p => p.Client, StringComparer.CurrentCultureIgnoreCase)
			.OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
			.ToList();
		if (clients.Count > 0)
		{
			Section("CLIENTS");
			foreach (var grp in clients) Item(ClientTab + grp.Key, "\uE716", grp.Key, grp.Count(), "Workspaces for " + grp.Key + ".");
		}
		Section("APP");
		Item(Set, "\uE713", "Settings", null, "Settings for the app on this computer.");
		Item("More", "\uE897", "Help and about", null, "Help and about.");
	}

	private string HomeTabTitle => _homeTab switch
	{
		"Recent" => "Recent workspaces",
		"Starred" => "Starred workspaces",
		"All" => "Workspaces",
		"Templates" => "Templates",
		Set => "Settings",
		"More" => "Help and about",
		_ when _homeTab.StartsWith(ClientTab, StringComparison.Ordinal) => _homeTab[ClientTab.Length..],
		_ => "Workspaces",
	};

	/// <summary>A page opened from a sidebar section — Templates, Settings, or Help and about — with a way back to your workspaces.</summary>
	private FrameworkElement WithBackToWorkspaces(FrameworkElement page)
	{
		DockPanel panel = new();
		var back = Ui.Link("‹  Back to workspaces", () => ShowHome("All"), "Show your workspaces.");
		back.HorizontalAlignment = HorizontalAlignment.Left;
		back.Margin = new Thickness(20, 12, 0, 0);
		DockPanel.SetDock(back, Dock.Top);
		panel.Children.Add(back);
		panel.Children.Add(page);
		return panel;
	}

	private List<ProjectListItem> HomeShownProjects(IReadOnlyList<ProjectListItem> all)
	{
		IOrderedEnumerable<ProjectListItem> ordered = _homeTab switch
		{
			"Recent" => all.Where(p => p.Recent.LastOpened != default).OrderByDescending(p => p.Recent.LastOpened),
			"Starred" => all.Where(p => p.Pinned).OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase),
			_ when _homeTab.StartsWith(ClientTab, StringComparison.Ordinal) => all
				.Where(p => string.Equals(p.Client, _homeTab[ClientTab.Length..], StringComparison.CurrentCultureIgnoreCase))
				.OrderByDescending(p => p.Pinned)
				.ThenByDescending(p => p.Recent.LastOpened),
			_ => all.OrderByDescending(p => p.Pinned).ThenByDescending(p => p.Recent.LastOpened)
				.ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase),
		};
		return ordered.ToList();
	}

	private void ShowHome(string tab)
	{
		BuildHome();
		CloseProjectDetails();
		// "Projects" means back to the list: it keeps the current tab unless that tab is a page
		// (Templates, Settings or Help), in which case it goes to All.
		if (tab == "Projects") tab = _homeTab is "Templates" or Set or "More" ? "All" : _homeTab;
		_homeTab = tab;
		// The workspace list is read again on each call, so counts and lists reflect the current
		// state.
		var all = StartView.LoadItems();
		FillHomeNav(all);
		_homeTitle.Text = HomeTabTitle;
		var shown = tab is "Templates" or Set or "More" ? new List<ProjectListItem>() : HomeShownProjects(all);
		// The picked workspace is kept only if it is still in the shown list, matched by path
		// ignoring case. Otherwise it is cleared, and the details below get null.
		if (_homePicked != null && !shown.Any(p => string.Equals(p.Path, _homePicked, StringComparison.OrdinalIgnoreCase))) _homePicked = null;

		_homeBody.Content = tab switch
		{
			"Templates" => WithBackToWorkspaces(HomeTemplatesPage()),
			Set => WithBackToWorkspaces(HomeSetupPage(false)),
			"More" => WithBackToWorkspaces(HomeSetupPage(true)),
			_ => HomeProjectsArea(shown),
		};
		// Page tabs show no list, so their status line gives only the total.
		_homeStatus.Text = tab is "Templates" or Set or "More"
			? $"{all.Count:N0} workspaces on this computer"
			: $"{shown.Count:N0} shown  ·  {all.Count:N0} workspaces on this computer";
		ShowHomeDetails(shown.FirstOrDefault(p => string.Equals(p.Path, _homePicked, StringComparison.OrdinalIgnoreCase)));
	}
}
