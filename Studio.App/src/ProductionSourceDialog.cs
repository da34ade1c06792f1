/*
 * Builds a modal WPF dialog in code for one production data source, and returns a copy of the
 * starting ProductionSource with the edited fields, or null when cancelled. Ask lays out a
 * two-column grid of label and control rows. It then wires event handlers that share local state
 * (the chosen document kind, whether the name or placeholder was touched, a suggestion guard), so
 * picking a kind, a combo item or an output checkbox refreshes the document count, the suggested
 * name and the help lines. The refresh functions then run once so the starting values show before
 * ShowDialog. OnOk validates the inputs and closes the dialog only when every check passes, and
 * Combo builds the drop-downs used throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using Studio.Core.Sets;

namespace Studio.App;

/// <summary>Adding or editing one data source of a production: what it draws from, what it makes, and its placeholder.</summary>
public static class ProductionSourceDialog
{
	/// <summary>The combo box's "no placeholder" entry.</summary>
	public const string NoPlaceholder = "None";

	/// <summary>
	/// Which kind of documents the source draws from, set by the "from" radio group; DocumentsText
	/// turns it into the stored Documents string.
	/// </summary>
	private enum From { All, Search, Folder, Tag }

	/// <summary>
	/// Placeholder mode from the "placeholder" radio group; Never saves an empty Placeholder and an
	/// empty PlaceholderWhen.
	/// </summary>
	private enum Use { Never, WhenNoImage, Always }

	/// <summary>
	/// Asks for the set. Null when cancelled.
	/// </summary>
	/// <param name="owner">The window to centre on.</param>
	/// <param name="start"><see cref="ProductionSource.Default"/> for a new one, or the set being edited.</param>
	/// <param name="isNew">Names it "Add a data source". Otherwise it's saving changes to one.</param>
	/// <param name="choices">What exists to draw from: saved searches, folders and tags, so nothing is typed by hand.</param>
	/// <param name="placeholders">The workspace's placeholders, by name.</param>
	/// <param name="count">How many documents a data source draws, or null when that is only known once the production runs.</param>
	/// <param name="taken">The other data sources' names, so one can't be called the same as another.</param>
	public static ProductionSource Ask(Window owner, ProductionSource start, bool isNew,
		(IReadOnlyList<string> SavedSearches, IReadOnlyList<string> Folders, IReadOnlyList<(string Field, string Choice)> Tags) choices,
		IReadOnlyList<string> placeholders, Func<ProductionSource, long?> count, IReadOnlyCollection<string> taken)
	{
		var window = new Window
		{
			Title = isNew ? "Add a data source" : "Change the data source", Owner = owner, Width = 660,
			SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
			ShowInTaskbar = false, FontFamily = App.UiFont, FontSize = 13, Background = System.Windows.Media.Brushes.White,
		};

		// Paired label-and-control rows.
		var form = new Grid { Margin = new Thickness(24, 18, 28, 14) };
		// A fixed 150-pixel caption column; the controls take the rest of the width.
		form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
		form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		// Looks brushes up in the owner's resources, so each key used here must exist there, or
		// FindResource throws.
		System.Windows.Media.Brush B(string key) => (System.Windows.Media.Brush)owner.FindResource(key);

		void Row(string label, UIElement content, bool required = true)
		{
			// The index is read before the definition is added, so each call appends the next row
			// and the order of Row calls is the on-screen order.
			var row = form.RowDefinitions.Count;
			form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			var caption = new TextBlock
			{
				Foreground = B("TextStrong"), FontWeight = FontWeights.SemiBold,
				HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Top,
				Margin = new Thickness(0, 6, 16, 0), TextAlignment = TextAlignment.Right, TextWrapping = TextWrapping.Wrap,
			};
			caption.Inlines.Add(label);
			// Only the Text row passes required false; every other caption gets the amber
			// asterisk.
			if (required) caption.Inlines.Add(new Run(" *") { Foreground = B("Amber") });
			Grid.SetRow(caption, row);
			form.Children.Add(caption);

			// Replaces any margin the content already had, giving each row the same bottom gap.
			if (content is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 0, 16);
			Grid.SetRow(content, row);
			Grid.SetColumn(content, 1);
			form.Children.Add(content);
		}

		// Called with no text for lines that handlers fill in later: the output help, the document
		// count and the placeholder help.
		TextBlock Help(string text = "") => new()
		{
			Text = text, Foreground = B("TextMuted"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 5, 0, 0),
		};

		// Radios sharing a group name are mutually exclusive, which is how the kind and
		// placeholder choices each hold one value.
		RadioButton Kind(string group, string label, bool on, string? tip = null)
			=> new() { Content = label, GroupName = group, IsChecked = on, Margin = new Thickness(0, 6, 0, 2), ToolTip = tip, Foreground = B("TextStrong") };

		UIElement Note(string text) => new TextBlock { Text = text, Foreground = B("AmberText"), TextWrapping = TextWrapping.Wrap };

		// What it calls itself: it ends up in the load file's Production Source column.
		var name = new TextBox { Text = start.Name, Height = 30, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Padding = new Thickness(4, 0, 4, 0), MaxWidth = 360, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MinWidth = 260 };
		AutomationProperties.SetName(name, "Name");
		var nameCell = new StackPanel();
		nameCell.Children.Add(name);
		nameCell.Children.Add(Help("Goes in the load file's Production Source column, so you can tell the groups apart."));
		Row("Name", nameCell);

		var images = new CheckBox { Content = "Images", IsChecked = start.WantsImages, Margin = new Thickness(0, 6, 0, 4), Foreground = B("TextStrong") };
		var natives = new CheckBox { Content = "Natives", IsChecked = start.WantsNatives, Margin = new Thickness(0, 4, 0, 0), Foreground = B("TextStrong") };
		var outCell = new StackPanel();
		outCell.Children.Add(images);
		outCell.Children.Add(natives);
		var outHelp = Help();
		outCell.Children.Add(outHelp);
		Row("Goes out as", outCell);

		// Which documents.
		var start_from = start.SavedSearch != null ? From.Search
			: start.Folder != null ? From.Folder
			: start.Tag != null ? From.Tag
			: start.Documents == "All documents" ? From.All
			: (choices.SavedSearches.Count > 0 ? From.Search : From.All);

		// The starting kind is chosen by precedence: saved search, then folder, then tag, then the
		// exact string "All documents". Anything else, such as a new source, gets Search if any
		// saved searches exist and All otherwise. For example, a new source with two saved
		// searches opens on Search.
		var fromCell = new StackPanel();
		var kindRow = new WrapPanel();
		fromCell.Children.Add(kindRow);
		var detail = new ContentControl { Margin = new Thickness(0, 8, 0, 0) };
		fromCell.Children.Add(detail);
		var countText = Help();
		fromCell.Children.Add(countText);
		Row("Documents", fromCell);

		// Each combo preselects the source's value or else its first item, so a kind with items
		// already has a selection and yields a non-empty DocumentsText.
		var search = Combo("Saved search", choices.SavedSearches, start.SavedSearch);
		var folder = Combo("Folder", choices.Folders, start.Folder);
		// The labels keep the order of choices.Tags, so the combo's SelectedIndex indexes straight
		// back into choices.Tags; DocumentsText and SuggestName depend on this.
		var tagChoices = choices.Tags.Select(t => $"{t.Field}: {t.Choice}").ToList();
		// The existing tag is formatted the same "Field: Choice" way so it matches a list entry.
		var tag = Combo("Tag", tagChoices, start.Tag is { } st ? $"{st.Item1}: {st.Item2}" : null);
		var from = start_from;

		// An empty string means nothing is picked, which happens when the kind's list is empty;
		// ShowCount and OnOk both test for it.
		string DocumentsText() => from switch
		{
			From.Search => search.SelectedItem is string s ? "Saved search: " + s : "",
			From.Folder => folder.SelectedItem is string f ? "Folder: " + f : "",
			From.Tag => tag.SelectedIndex >= 0 ? ProductionSource.TagDocuments(choices.Tags[tag.SelectedIndex].Field, choices.Tags[tag.SelectedIndex].Choice) : "",
			_ => "All documents",
		};

		void ShowCount()
		{
			var documents = DocumentsText();
			// Counts against a copy of start with only Documents replaced. A result of 1 reads "1
			// document", 1234 reads "1,234 documents" with the current culture's separators, and
			// null means the count waits for the run.
			countText.Text = documents.Length == 0 ? ""
				: count(start with { Documents = documents }) is { } n ? $"{n:N0} document{(n == 1 ? "" : "s")} right now."
				: "Counted when the production runs (the search has words in it).";
		}

		void SetFrom(From kind)
		{
			// Set before the content changes so the ShowCount at the end reads the new kind.
			from = kind;
			// An empty list shows an explanatory note in place of its combo; Every document needs
			// no detail at all.
			detail.Content = kind switch
			{
				From.Search => choices.SavedSearches.Count > 0 ? search : Note("There are no saved searches yet. Save a search on the Documents page first, or pick another kind."),
				From.Folder => choices.Folders.Count > 0 ? folder : Note("There are no folders yet. Make one in the left pane on the Documents page, or pick another kind."),
				From.Tag => choices.Tags.Count > 0 ? tag : Note("There are no tag fields yet (choice or yes/no fields), or pick another kind."),
				_ => null,
			};
			detail.Visibility = detail.Content == null ? Visibility.Collapsed : Visibility.Visible;
			ShowCount();
		}

		// The radios' IsChecked is set at construction, before any Checked handler is attached, so
		// the starting kind is applied by the SetFrom call near the end.
		foreach (var (kind, label, tip) in new[]
		{
			(From.Search, "A saved search", "The documents a saved search finds when the production runs."),
			(From.Folder, "A folder", "The documents in a workspace folder and its subfolders."),
			(From.Tag, "A tag", "The documents with a value in a choice or yes/no field, such as Responsive: Yes."),
			(From.All, "Every document", "Every document in the workspace."),
		})
		{
			var radio = Kind("from", label, kind == start_from, tip);
			radio.Margin = new Thickness(0, 6, 22, 0);
			radio.Checked += (_, _) => SetFrom(kind);
			kindRow.Children.Add(radio);
		}

		// Changing the pick within a kind re-runs the count.
		search.SelectionChanged += (_, _) => ShowCount();
		folder.SelectionChanged += (_, _) => ShowCount();
		tag.SelectionChanged += (_, _) => ShowCount();

		// A name nobody typed tracks what is being drawn from: laying out a production without having to think up five names.
		// It stops the moment they type their own, and never suggests one that's taken already.
		var nameTouched = !isNew;
		// Lets SuggestName's own write to the box be told apart from typing. nameTouched starts
		// true when editing, so an existing name is never replaced.
		var suggesting = false;
		name.TextChanged += (_, _) => { if (!suggesting) nameTouched = true; };

		void SuggestName()
		{
			if (nameTouched) return;
			// Example suggestions: a folder "Case\Emails" gives "Emails" (the last backslash
			// segment), a tag "Responsive: Yes" gives "Responsive", and a tag "Privilege: Partial"
			// gives "Partial".
			var suggestion = from switch
			{
				From.Search when search.SelectedItem is string s => s,
				From.Folder when folder.SelectedItem is string f => f.Split('\\').Last(),
				From.Tag when tag.SelectedIndex >= 0 => choices.Tags[tag.SelectedIndex].Choice is "Yes" or "No" ? choices.Tags[tag.SelectedIndex].Field : choices.Tags[tag.SelectedIndex].Choice,
				_ => null,
			};
			// Uses the same case-insensitive comparison as OnOk, so a suggestion can never trip
			// the duplicate-name check; a taken suggestion leaves the box as it is.
			if (suggestion == null || taken.Contains(suggestion, StringComparer.OrdinalIgnoreCase)) return;
			suggesting = true;
			name.Text = suggestion;
			suggesting = false;
		}
		// These handlers are added after the ShowCount ones on the same combos.
		search.SelectionChanged += (_, _) => SuggestName();
		folder.SelectionChanged += (_, _) => SuggestName();
		tag.SelectionChanged += (_, _) => SuggestName();
		RoutedEventHandler? setName = null;
		// One handler, created on the first pass, is attached to every kind radio. It is added
		// after the SetFrom handlers, which update from before SuggestName reads it.
		foreach (var childRadio in kindRow.Children.OfType<RadioButton>()) childRadio.Checked += setName ??= (_, _) => SuggestName();

		// The placeholder: the page that goes out when a document has no images, or always.
		var soFar = start.Placeholder.Length == 0 ? Use.Never : start.PlaceholderWhen == "Always" ? Use.Always : Use.WhenNoImage;
		// An empty Placeholder means Never, PlaceholderWhen "Always" means Always, and any other
		// non-empty placeholder means WhenNoImage.
		var usage = new StackPanel();
		var whenNoImage = Kind("placeholder", "When a document has no images", soFar == Use.WhenNoImage, "Documents with page images go out as their images. The rest get the placeholder page instead of nothing.");
		var always = Kind("placeholder", "Always, in place of the images", soFar == Use.Always, "Every document in this data source gets the placeholder page, for example spreadsheets going out as natives.");
		var never = Kind("placeholder", "Never", soFar == Use.Never);
		usage.Children.Add(whenNoImage);
		usage.Children.Add(always);
		usage.Children.Add(never);

		// With no saved placeholder the first one is preselected, so moving off Never already has
		// a pick when any exist.
		var placeholder = Combo("Placeholder", placeholders, start.Placeholder.Length == 0 ? null : start.Placeholder);
		placeholder.MinWidth = 200;
		var pickRow = new DockPanel { Margin = new Thickness(24, 8, 0, 0) };
		var pageLabel = new TextBlock { Text = "Which placeholder", VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = B("TextStrong"), Margin = new Thickness(0, 0, 10, 0) };
		DockPanel.SetDock(pageLabel, Dock.Left);
		pickRow.Children.Add(pageLabel);
		pickRow.Children.Add(placeholder);
		usage.Children.Add(pickRow);
		var phHelp = Help();
		usage.Children.Add(phHelp);
		Row("Use a placeholder", usage);

		// Never is the fallback when neither of the other two radios is checked.
		Use UsageMode() => always.IsChecked == true ? Use.Always : whenNoImage.IsChecked == true ? Use.WhenNoImage : Use.Never;

		void ShowPlaceholder()
		{
			var named = UsageMode() != Use.Never;
			// The picker is hidden when the mode is Never or no placeholders exist; in the latter
			// case the help turns into an amber warning.
			pickRow.Visibility = named && placeholders.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
			phHelp.Foreground = named && placeholders.Count == 0 ? B("AmberText") : B("TextMuted");
			phHelp.Text = named && placeholders.Count == 0 ? "There are no placeholders yet. Make one under Workspace settings, Placeholders, first: it's the page that goes out, with its own wording."
				: UsageMode() switch
				{
					Use.WhenNoImage => "Documents with no page images get a placeholder page, so nothing goes out as a bare number.",
					Use.Always => "A placeholder page stamped with the production number goes out for every document here, instead of its images.",
					_ => "Documents with no page images go out with nothing but their number.",
				};
		}

		// Only Checked is handled, since checking one radio in the group unchecks the others.
		foreach (var radio in new[] { whenNoImage, always, never })
			radio.Checked += (_, _) => ShowPlaceholder();

		// Spells the outcome out as words.
		void OutcomeChanged()
		{
			var wantsImages = images.IsChecked == true;
			var wantsNatives = natives.IsChecked == true;
			// When both boxes are off the text is empty; OnOk refuses that state.
			outHelp.Text = wantsImages && wantsNatives ? "The page images and the original files both go out."
				: wantsNatives ? "The original files go out, renamed to their production numbers. Use a placeholder Always so each one still has a numbered page."
				: wantsImages ? "The page images go out, numbered and stamped." : "";
		}

		images.Checked += (_, _) => OutcomeChanged();
		images.Unchecked += (_, _) => OutcomeChanged();
		natives.Checked += (_, _) => OutcomeChanged();
		natives.Unchecked += (_, _) => OutcomeChanged();

		// Until a placeholder option is clicked, natives on their own get the placeholder "Always".
		var phTouched = !isNew;
		// Click fires only for user clicks, not when the lines below set IsChecked in code, so
		// only the user's own choice marks the placeholder as decided. When editing it counts as
		// decided from the start.
		foreach (var radio in new[] { whenNoImage, always, never })
			radio.Click += (_, _) => phTouched = true;
		// Both handlers catch the change to natives-only: ticking natives with images off, or
		// unticking images with natives on. Checking Always also runs ShowPlaceholder through its
		// Checked handler.
		natives.Checked += (_, _) => { if (!phTouched && images.IsChecked != true && placeholders.Count > 0) always.IsChecked = true; };
		images.Unchecked += (_, _) => { if (!phTouched && natives.IsChecked == true && placeholders.Count > 0) always.IsChecked = true; };

		// Ticked when the source has any redaction layer; saving turns it into "Every layer" or an
		// empty string.
		var useRedactions = new CheckBox { Content = "Burn the redactions into the images", IsChecked = start.RedactionLayer.Length > 0, Margin = new Thickness(0, 6, 0, 0), Foreground = B("TextStrong") };
		var redactionCell = new StackPanel();
		redactionCell.Children.Add(useRedactions);
		redactionCell.Children.Add(Help("Every black box and text box drawn in the viewer is painted onto these documents' images."));
		Row("Redactions", redactionCell);

		var includeText = new CheckBox { Content = "Include text files", IsChecked = start.Text, Margin = new Thickness(0, 6, 0, 0), Foreground = B("TextStrong") };
		var textCell = new StackPanel();
		textCell.Children.Add(includeText);
		textCell.Children.Add(Help("Text of redacted documents is always left out, since it still has the words under the boxes."));
		Row("Text", textCell, required: false);

		var problem = new TextBlock { Foreground = B("Danger"), VerticalAlignment = System.Windows.VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
		var ok = new Button { Content = isNew ? "Add data source" : "Save", Style = (Style)owner.FindResource("PrimaryButton"), IsDefault = true, Padding = new Thickness(14, 0, 14, 0), Height = 30 };
		// IsCancel closes the dialog without a true result, so Ask returns null.
		var cancel = new Button { Content = "Cancel", Style = (Style)owner.FindResource("SecondaryButton"), IsCancel = true, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(14, 0, 14, 0), Height = 30 };

		void OnOk(object sender, RoutedEventArgs e)
		{
			// Checks run in order and stop at the first failure, leaving its message in the
			// footer. DialogResult stays unset, so the window stays open.
			var given = name.Text.Trim();
			if (given.Length == 0) { problem.Text = "Give the data source a name."; return; }
			if (taken.Contains(given, StringComparer.OrdinalIgnoreCase)) { problem.Text = "Another data source has that name."; return; }
			if (images.IsChecked != true && natives.IsChecked != true) { problem.Text = "Pick images, natives or both."; return; }
			// Fails when the chosen kind has nothing to pick from.
			if (DocumentsText().Length == 0) { problem.Text = "Pick which documents."; return; }
			if (UsageMode() != Use.Never && placeholder.SelectedItem is not string) { problem.Text = "Pick a placeholder, or choose Never."; return; }
			// Setting DialogResult closes the window and makes ShowDialog return true.
			window.DialogResult = true;
		}
		ok.Click += OnOk;

		var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
		buttons.Children.Add(ok);
		buttons.Children.Add(cancel);
		var footer = new DockPanel { Margin = new Thickness(16, 12, 16, 12) };
		DockPanel.SetDock(buttons, Dock.Right);
		footer.Children.Add(buttons);
		// Added last, the problem text fills the footer space left of the buttons.
		footer.Children.Add(problem);
		var intro = new TextBlock { Text = "A data source is one group of documents in this production, with its own settings. Add as many as you need: for example one for redacted images and one for spreadsheets going out as natives.", Foreground = B("TextMuted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24, 16, 28, 0) };
		var panel = new DockPanel();
		var footerBorder = new Border { Background = B("Canvas"), BorderBrush = B("Line"), BorderThickness = new Thickness(0, 1, 0, 0), Child = footer };
		DockPanel.SetDock(footerBorder, Dock.Bottom);
		panel.Children.Add(footerBorder);
		DockPanel.SetDock(intro, Dock.Top);
		panel.Children.Add(intro);
		// Added last to the panel, the form fills the space between the intro and the footer.
		panel.Children.Add(form);
		window.Content = panel;

		// These calls bring the count, name, output help and placeholder help in line with the
		// starting values, since no handler fired for them.
		SetFrom(start_from);
		SuggestName();
		OutcomeChanged();
		ShowPlaceholder();
		// Focus goes to the name with its text selected, so typing replaces a suggested name at
		// once.
		window.Loaded += (_, _) => { name.Focus(); name.SelectAll(); };

		if (window.ShowDialog() != true) return null;

		// Produce falls back to "Images" when natives is off, and OnOk has already ruled out both
		// being off. Placeholder is read from the combo only when the mode is not Never.
		var use = UsageMode();
		return start with
		{
			Name = name.Text.Trim(), Documents = DocumentsText(),
			Produce = images.IsChecked == true && natives.IsChecked == true ? "Images and natives" : natives.IsChecked == true ? "Natives" : "Images",
			Placeholder = use == Use.Never ? "" : placeholder.SelectedItem as string ?? "",
			PlaceholderWhen = use == Use.WhenNoImage ? "When there's no image" : use == Use.Always ? "Always" : "",
			RedactionLayer = useRedactions.IsChecked == true ? "Every layer" : "",
			Text = includeText.IsChecked == true,
		};
	}

	/// <summary>A combo box of the items, with the given one picked, or else the first.</summary>
	internal static ComboBox Combo(string name, IEnumerable<string> items, string? selected)
	{
		// The materialised list serves as both the ItemsSource and the membership check.
		var list = items.ToList();
		var combo = new ComboBox { Height = 30, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, ItemsSource = list, IsEditable = false, MaxWidth = 360, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MinWidth = 260 };
		AutomationProperties.SetName(combo, name);
		// An empty list gives FirstOrDefault null, so nothing is selected; callers treat that as
		// nothing picked.
		combo.SelectedItem = selected != null && list.Contains(selected) ? selected : list.FirstOrDefault();
		return combo;
	}
}
