using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats;
using Studio.Formats.Natives.Sheets;
using Studio.Search;

namespace Studio.App;

partial class ViewerPanel
{
	/// <summary>Light up the search's hits in the shown text. The count runs on a background thread; what comes back is
	/// dropped if a newer count has started, or if the find box has text of its own by then. Empty text clears the lights.
	/// <para/>Returns whether there was a search to count.</summary>
	bool CountSearchHits(string text)
	{
		EnsureMarks();
		if (_search is null || text.Length == 0)
		{
			_marks?.Show([]);
			return false;
		}
		var search = _search;
		// Each count takes a new version. Only the continuation whose version is still current may
		// write _hits and the lights.
		var version = ++_searchVersion;
		TextHits.Text = "Finding hits…";
		TextHits.ToolTip = null;
		Task.Run(() =>
		{
			// The search can fail on bad syntax or bad arguments. That counts as no hits, so the
			// continuation still runs and t.Result never throws for those cases.
			try { return HitFinder.Find(search, text); }
			catch (Exception e) when (e is SearchSyntaxException or InvalidOperationException or ArgumentException) { return Array.Empty<TextHit>(); }
		}).ContinueWith(t =>
		{
			// Runs on the UI thread through the captured synchronization context, so it may read
			// _searchVersion and the find box. A bump of _searchVersion by a later count or by
			// ClearSearchMarks makes this result stale, and stale results are thrown away.
			if (version != _searchVersion || TextFind.Text.Trim().Length > 0) return;   // a later count, or the find box's own hits, have taken over
			var found = t.Result;
			_hits = found.Select(h => (h.Start, h.Length)).ToList();
			_marks?.Show(found);
			TextHits.Text = found.Count == 1 ? "1 search hit" : $"{found.Count:N0} search hits";
			TextHits.ToolTip = $"Hits for: {_searchText}\nPress Enter in the find box to go to the next one (Shift+Enter for the one before).";
		}, TaskScheduler.FromCurrentSynchronizationContext());
		return true;
	}

	/// <summary>Clear the lights, and any count still being worked out behind them.</summary>
	void ClearSearchMarks()
	{
		// Bumping the version orphans any count still running, so its result can't repaint the
		// lights after they were cleared.
		++_searchVersion;
		_marks?.Show([]);
	}

	/// <summary>The layer for the find's lights, over the text body — made once, only when there's text to light.</summary>
	void EnsureMarks()
	{
		if (_marks is not null) return;
		var layer = AdornerLayer.GetAdornerLayer(TextBody);
		// There is no adorner layer until TextBody is in the visual tree. _marks stays null, and
		// every caller uses _marks?. so it tolerates that until a later call succeeds.
		if (layer is null) return;   // not on the screen yet; the next pass has another go
		_marks = new HitMarks(TextBody);
		layer.Add(_marks);
		// The marks are drawn at screen positions, so they must be redrawn whenever the text
		// scrolls.
		TextBody.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => _marks.InvalidateVisual()));
		TextBody.SizeChanged += (_, _) => _marks.InvalidateVisual();   // rewrapping moves the lines with no scroll at all
	}

	/// <summary>The store of redaction marks on native spreadsheets, set by the shell; null where a document can't be
	/// redacted.</summary>
	public NativeRedactionStore? NativeRedactions { get; set; }

	/// <summary>The marks on the spreadsheet the native tab is showing were sent to it.</summary>
	public event EventHandler? NativeRedactionsChanged;

	/// <summary>Which single file the native tab is showing as a spreadsheet — null otherwise.</summary>
	public string? SpreadsheetShown => _sheetPath;

	static bool IsSpreadsheet(string path) => SpreadsheetReader.IsSpreadsheet(path);

	/// <summary>Write a redacted copy of the sheet into the preview folder under a fresh name, after sweeping out the
	/// copies written there more than an hour ago. Returns the copy's path.</summary>
	static string RedactedCopy(string path, IReadOnlyList<NativeRedaction> marks)
	{
		Directory.CreateDirectory(PreviewFolder);
		foreach (var old in Directory.EnumerateFiles(PreviewFolder))
			try { if (File.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddHours(-1)) File.Delete(old); }
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
		// A fresh GUID name per copy keeps a new copy from overwriting one that may still be open.
		var out_ = Path.Combine(PreviewFolder, $"{Guid.NewGuid():N}{SpreadsheetRedactor.RedactedExtension(path)}");
		return SpreadsheetRedactor.Redact(path, out_, marks, "REDACTED").OutputPath;
	}

	/// <summary>Paint the native copy's sheet with this document's marks from the store, and say so.</summary>
	void SendMarks(NativeRedactionStore store, long rowId)
	{
		NativeWeb.Post(SheetPage.MarksMessage(store.For(rowId)));
		NativeRedactionsChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Shows a workbook on the native tab as the sheet page, with this document's marks, or (preview) the redacted
	/// copy the export would write. False when it can't be shown here, so the other routes are tried.</summary>
	async Task<bool> ShowSpreadsheet(string path, int version, bool preview)
	{
		var doc = _doc;
		var store = NativeRedactions;
		IReadOnlyList<NativeRedaction> marks = doc is not null && store is not null ? store.For(doc.RowId) : [];
		if (!_sheetHooked)
		{
			NativeWeb.Message += SheetMessage;
			_sheetHooked = true;
		}
		string page;
		try
		{
			page = await Task.Run(() =>
			{
				var content = SheetPage.Build(SpreadsheetReader.Read(preview ? RedactedCopy(path, marks) : path), new SheetPageOptions
				{
					Title = Path.GetFileName(path),
					Banner = preview ? "The redacted copy, as the export writes it." : null,
					CanRedact = store is not null && doc is not null,
					Preview = preview,
					Marks = marks,
				});
				// The page fetches big sheets beside it, so each page gets a folder of its own.
				var folder = Path.Combine(PreviewFolder, Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(folder);
				foreach (var (name, json) in content.Files)
					File.WriteAllText(Path.Combine(folder, name), json);
				var file = Path.Combine(folder, "sheet.html");
				File.WriteAllText(file, content.Html);
				return file;
			});
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
		{
			return false;
		}
		if (version != _nativeVersion) return false;
		NativeWeb.Visibility = Visibility.Visible;
		if (!await NativeWeb.ShowFile(page)) return false;
		_sheetPath = path;
		return true;
	}

	/// <summary>What the sheet page asks: mark an area, take marks back, find and mark, or show the redacted copy or the
	/// original again (on the sheet it was on).</summary>
	async void SheetMessage(string json)
	{
		var doc = _doc;
		var store = NativeRedactions;
		var path = _sheetPath;
		if (doc is null || store is null || path is null) return;
		using var message = System.Text.Json.JsonDocument.Parse(json);
		var m = message.RootElement;
		string Text(string name) => m.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString()! : "";
		switch (Text("type"))
		{
			case "redact":
				store.AddArea(doc.RowId, Text("sheet"), Text("area"), Text("label"), "drawn");
				SendMarks(store, doc.RowId);
				break;
			case "unredact":
				store.RemoveMany([.. m.GetProperty("ids").EnumerateArray().Select(i => i.GetInt64())]);
				SendMarks(store, doc.RowId);
				break;
			case "findRedact":
				int found;
				string? problem;
				try
				{
					var book = SpreadsheetReader.Read(path);
					found = Studio.Natives.Scripts.FindAndRedactSpreadsheets.MarkMatches(store, doc.RowId, book, Text("kind"), Text("text"),
						m.TryGetProperty("whole", out var whole) && whole.ValueKind == System.Text.Json.JsonValueKind.True, Text("label"), out problem);
				}
				catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
				{
					(found, problem) = (0, e.Message);
				}
				SendMarks(store, doc.RowId);
				NativeWeb.Post(System.Text.Json.JsonSerializer.Serialize(new
				{
					type = "found",
					message = problem ?? (found == 0 ? "Nothing new found." : found == 1 ? "1 place marked." : $"{found:N0} places marked."),
				}));
				break;
			case "preview":
			case "original":
				int sheet = m.TryGetProperty("sheet", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.Number ? s.GetInt32() : 0;
				int version = ++_nativeVersion;
				if (await ShowSpreadsheet(path, version, Text("type") == "preview") && version == _nativeVersion)
					// The new page opens on its own first sheet; it is sent back to the one the reader was on once loaded.
					await Dispatcher.InvokeAsync(() => NativeWeb.Post($"{{\"type\":\"sheet\",\"index\":{sheet}}}"), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
				break;
		}
	}

	/// <summary>Put the Native tab front and centre.</summary>
	public void ShowNativeTab() => NativeTab.IsChecked = true;

	/// <summary>The tab's sheet, repainted from the store. Nothing to do when no spreadsheet is shown.</summary>
	public void RefreshSpreadsheetMarks()
	{
		var doc = _doc;
		var store = NativeRedactions;
		// With no sheet shown, no document, or no store, there is nothing to paint.
		if (_sheetPath is null || doc is null || store is null) return;
		NativeWeb.Post(SheetPage.MarksMessage(store.For(doc.RowId)));
	}

	/// <summary>Gives a document's produced copies; null where this viewer has none to show.</summary>
	public Func<Document, IReadOnlyList<ProducedCopy>>? ProducedFor { get; set; }

	/// <summary>The "Make images" button was clicked: the shell makes this document's pages and reloads it. Null (no
	/// button) where nothing handles it.</summary>
	public event EventHandler? MakeImagesRequested;

	/// <summary>Turned off where the surrounding screen already names the document, so the same words aren't there twice
	/// one above the other. Every other screen leaves it on: the viewer says what it's showing.</summary>
	public bool ShowHeader { set => HeaderBar.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }

	/// <summary>The extra tab — built once, right after the images tab, and shown only when there is something
	/// (a document that was produced, and the shell gave it that ability).</summary>
	void EnsureProducedTab()
	{
		// Building needs the real parents of ImagesTab and ChatHost. If the template isn't built
		// yet the method returns, and a later UpdateTabs tries again.
		if (_producedTab is not null || ImagesTab.Parent is not Panel bar || ChatHost.Parent is not Panel body) return;
		_producedTab = new RadioButton { Content = "Production images", Style = (Style)FindResource("ViewTab"), Visibility = Visibility.Collapsed,
			ToolTip = "The pages as they went out in a production: numbers, stamps and redactions burned in" };
		_producedTab.Checked += Tab_Checked;
		bar.Children.Insert(bar.Children.IndexOf(ImagesTab) + 1, _producedTab);
		_producedHost = new System.Windows.Controls.Border { Background = Brushes.White, Visibility = Visibility.Collapsed };
		body.Children.Add(_producedHost);
	}

	/// <summary>The tab buttons in the order they appear on the screen.</summary>
	IEnumerable<RadioButton> OrderedTabs()
	{
		yield return NativeTab;
		yield return ImagesTab;
		if (_producedTab is not null) yield return _producedTab;
		yield return TextTab;
		yield return TranslationTab;
		if (_dupesTab is not null) yield return _dupesTab;
	}

	/// <summary>A text body shows when there's a text file to read, or a long-text field with something in it.</summary>
	bool HasText(Document doc) => doc.TextFiles.Any()
		|| LongTextFields.Any(f => doc[f] is string text && text.Length > 0);

	/// <summary>Show the tabs there is something of. With nothing at all, the native tab shows on its own.</summary>
	void UpdateTabs(Document? doc)
	{
		void Show(UIElement tab, bool on) => tab.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
		EnsureProducedTab();
		// With no ProducedFor set, a document has no produced copies and their tab stays hidden.
		_produced = doc is null ? [] : ProducedFor?.Invoke(doc) ?? [];
		if (doc is null)
		{
			foreach (var t in OrderedTabs()) Show(t, t == NativeTab);
			MakeImagesButton.Visibility = Visibility.Collapsed;
			return;
		}
		Show(NativeTab, doc.Native is not null);
		Show(ImagesTab, doc.Pages.Count > 0);
		// Show is given a null tab only if EnsureProducedTab couldn't build it.
		Show(_producedTab, _produced.Count > 0);
		Show(TextTab, HasText(doc));
		UpdateTranslationTab();

		// Nothing to show at all: the native tab still shows, so the reader has somewhere to land.
		if (!OrderedTabs().Any(t => t.Visibility == Visibility.Visible)) Show(NativeTab, true);

		// A document with a native file and no page images yet: the one way to get them (see `MakeImagesRequested`).
		MakeImagesButton.Visibility = doc.Native is not null && doc.Pages.Count == 0 && !ReadOnlyView && MakeImagesRequested is not null
			? Visibility.Visible : Visibility.Collapsed;
		PickTab();
	}

	/// <summary>Check the tab to show: the one the reader last picked if its button shows, else the checked one, the
	/// first shown, or native. An open chat is left alone.</summary>
	void PickTab()
	{
		// The chat tab is never in OrderedTabs, so picking a tab here would close a chat the
		// reader opened.
		if (ChatTab.IsChecked == true) return;

		var shown = OrderedTabs().Where(t => t.Visibility == Visibility.Visible).ToList();
		// The reader's last choice wins only while its button is visible. If nothing is visible
		// the fallback is NativeTab.
		var pick = _wantedTab?.Visibility == Visibility.Visible ? _wantedTab
			: shown.FirstOrDefault(t => t.IsChecked == true) ?? shown.FirstOrDefault() ?? NativeTab;
		if (pick.IsChecked == true) return;
		// Marks this check as the code's own doing, so RememberTab won't record it as the reader's
		// choice.
		_pickingTab = true;
		try { pick.IsChecked = true; }
		finally { _pickingTab = false; }
	}

	/// <summary>Whether the checked tab was put up by the reader (vs. forced by what's behind it) — what the next load remembers.</summary>
	void RememberTab(object sender)
	{
		// ChatTab is never remembered, so after a chat the next load goes back to a document tab.
		if (!_pickingTab && sender is RadioButton t && t != ChatTab) _wantedTab = t;
	}

	/// <summary>Show the production tab's host when its tab is checked and there are copies, through a nested viewer and
	/// a production picker built once.</summary>
	bool RefreshProduced()
	{
		if (_producedHost is null) return false;
		if (_doc is null || !(_producedTab?.IsChecked ?? false)) { _producedHost.Visibility = Visibility.Collapsed; return false; }
		var on = _produced.Count > 0;
		_producedHost.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
		if (!on) { _producedViewer?.ShowDocument(null); return false; }
		if (_producedViewer is null)
		{
			_producedViewer = new ViewerPanel { ReadOnlyView = true, ShowHeader = false };
			// Setting _wantedTab directly bypasses RememberTab, so the nested viewer prefers its
			// images tab from the start.
			_producedViewer._wantedTab = _producedViewer.ImagesTab;   // the viewer inside shows its pictures, not its text
			_producedPick = new ComboBox { Width = 280, Height = 26, HorizontalAlignment = HorizontalAlignment.Left,
				Margin = new Thickness(0, 0, 8, 0), ToolTip = "Which production's copy to show" };
			_producedPick.SelectionChanged += (_, _) => ShowProducedCopy();
			var top = new DockPanel { Margin = new Thickness(8, 6, 8, 6) };
			top.Children.Add(new TextBlock { Text = "Production", Foreground = (Brush)FindResource("TextMuted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
			top.Children.Add(_producedPick);
			var body = new DockPanel();
			DockPanel.SetDock(top, Dock.Top);
			body.Children.Add(top);
			body.Children.Add(_producedViewer);
			_producedHost.Child = body;
		}
		// Keep the pick where it was (by production) across a reload — e.g. after redacting a page.
		var keep = (_producedPick.SelectedItem as ComboBoxItem)?.Content as string;
		_producedPick.Items.Clear();
		foreach (var copy in _produced)
		{
			_producedPick.Items.Add(new ComboBoxItem
			{
				Content = copy.Production,
				Tag = copy,
				ToolTip = $"{copy.Document.DocId}, {copy.Document.Pages.Count:N0} page{(copy.Document.Pages.Count == 1 ? "" : "s")}",
			});
		}
		var items = _producedPick.Items.Cast<ComboBoxItem>().ToList();
		// items[0] exists here because _produced.Count > 0 was checked above.
		_producedPick.SelectedItem = items.FirstOrDefault(i => (string?)i.Content == keep) ?? items[0];
		((FrameworkElement)_producedPick.Parent).Visibility = Visibility.Visible;
		_producedPick.IsEnabled = items.Count > 1;                                  // one copy: the picker is shown but locked
		ShowProducedCopy();
		return true;
	}

	/// <summary>Load the copy the picker shows into the nested viewer.</summary>
	void ShowProducedCopy()
	{
		if (_producedViewer is null || _producedPick?.SelectedItem is not ComboBoxItem { Tag: ProducedCopy copy }) return;
		_producedViewer.ShowDocument(copy.Document);
	}

	/// <summary>A redaction was burned and the copies regenerated: pick up the new copy for the produced tab.</summary>
	public void ProducedChanged()
	{
		if (_doc is null) return;
		UpdateTabs(_doc);
		RefreshViews();
	}

	/// <summary>"Make images": ask the shell to make this document's images (`MakeImagesRequested`).</summary>
	void MakeImages_Click(object sender, RoutedEventArgs e) => MakeImagesRequested?.Invoke(this, EventArgs.Empty);

	/// <summary>The document's texts as source entries: a "\u0002{file index}" per text file, AllPages (every file
	/// together), else one of the long-text fields.</summary>
	void FillTextSources()
	{
		var doc = _doc;
		var keep = (TextSource.SelectedItem as ComboBoxItem)?.Tag as string;
		// Clearing and refilling the items raises SelectionChanged. This flag stops
		// TextSource_SelectionChanged from reloading in the middle of a fill.
		_fillingSources = true;
		TextSource.Items.Clear();
		if (doc is not null)
		{
			var files = doc.TextFiles.ToList();
			for (var i = 0; i < files.Count; i++)
				TextSource.Items.Add(new ComboBoxItem { Content = files.Count == 1 ? "Text file" : $"Text file {i + 1}",
					Tag = "\u0002" + i, ToolTip = files[i].Path });
			if (files.Count > 1) TextSource.Items.Add(new ComboBoxItem { Content = "Every text file together", Tag = AllPages });
			foreach (var field in LongTextFields)
				if (doc[field] is string text && text.Length > 0)
					TextSource.Items.Add(new ComboBoxItem { Content = field, Tag = field });
		}
		var first = TextSource.Items.Cast<ComboBoxItem>().ToList();
		// The source chosen before is kept by its tag if this document has it too; otherwise the
		// first source is used. With no items the selection is null, and LoadText then shows the
		// no-text message.
		TextSource.SelectedItem = first.FirstOrDefault(i => (string?)i.Tag == keep) ?? first.FirstOrDefault();
		TextSource.Visibility = first.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
		_fillingSources = false;
	}

	void TextSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (!_fillingSources && IsLoaded) LoadText(true);
	}

	async void LoadText(bool keepSources = false)
	{
		if (_doc is not { } doc) return;
		if (!keepSources) FillTextSources();
		// Shares _version with nothing else shown here. Every load bumps it, so only the latest
		// load can show its text or its error.
		var version = ++_version;
		var tag = (TextSource.SelectedItem as ComboBoxItem)?.Tag as string;
		if (tag is null) { ShowTextMessage("This document has no text file linked to it, and no long-text field with anything in it."); return; }
		if (!tag.StartsWith('\u0002') && tag != AllPages)
		{
			var field = (doc[tag] as string) ?? "";
			ShowText(field, $"{tag}  ·  {field.Length:N0} characters");
			return;
		}
		var paths = tag == AllPages ? doc.TextFiles.Select(f => f.Path).ToList() : [doc.TextFiles.ElementAt(int.Parse(tag[1..])).Path];
		// The encoding is captured before the background read, so a menu change made mid-read only
		// affects the next load.
		var forced = _forcedEncoding;
		try
		{
			var (text, size, clipped, encoding) = await Task.Run(() =>
			{
				var builder = new StringBuilder();
				long total = 0;
				var more = false;
				Encoding? used = null;
				foreach (var path in paths)
				{
					var info = new FileInfo(path);
					total += info.Length;
					var encoding = forced ?? TextEncodings.Detect(path);
					// The status line reports only the first file's encoding, even when several
					// files are joined.
					used ??= encoding;
					// BOM sniffing is turned off when the reader has chosen an encoding, so that
					// choice wins over any byte-order mark.
					using var stream = new StreamReader(path, encoding, detectEncodingFromByteOrderMarks: forced is null);
					// ReadBlock, so a short read is not taken for the end of the file.
					var room = (int)Math.Max(0, MaxTextBytes - builder.Length);
					// The file's length in bytes caps the buffer. A multi-byte encoding decodes to
					// fewer chars than that, so the buffer can end up only partly filled.
					var buffer = new char[(int)Math.Min(info.Length, room)];
					var read = stream.ReadBlock(buffer, 0, buffer.Length);
					if (paths.Count > 1) builder.Append("──── ").Append(Path.GetFileName(path)).Append(" ────\n");
					builder.Append(buffer, 0, read);
					if (paths.Count > 1) builder.Append("\n\n");
					// The file is called clipped when its byte length is larger than the room
					// left. No file after it is read.
					if (info.Length > room) { more = true; break; }
				}
				return (builder.ToString(), total, more, used);
			});
			// A newer LoadText has started while this one read. Its result owns the text body now.
			if (version != _version) return;
			var name = paths.Count == 1 ? Path.GetFileName(paths[0]) : $"{paths.Count} text files";
			ShowText(clipped ? text + "\n\n[The rest is too long to show here.]" : text,
				$"{name}  ·  {size / 1024.0:N0} KB  ·  {TextEncodings.DisplayName(encoding!)}{(forced is null ? "" : " (chosen)")}");
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			if (version != _version) return;
			var missing = e is FileNotFoundException or DirectoryNotFoundException;
			// Only the first path is named, even when AllPages joined several files.
			ShowTextMessage(missing ? "The text file isn't there:\n" + paths[0] : "The text file can't be read.\n\n" + e.Message);
		}
	}

	/// <param name="text">the text as read — `_rawText` keeps it, while the body may show ® as line breaks</param>
	void ShowText(string text, string info)
	{
		_rawText = text;
		// Only the view changes ® into a line break. _rawText keeps the characters as read, so the
		// hit offsets follow whatever CountHits counts against.
		TextBody.Text = _registerAsBreak ? text.Replace('®', '\n') : text;
		TextInfo.Text = info;
		TextMessage.Visibility = Visibility.Collapsed;
		TextBody.Visibility = Visibility.Visible;
		TextBody.ScrollToHome();
		// A new text resets the position used for going to the next hit.
		_hitAt = -1;
		CountHits();
	}

	/// <summary>The menu behind the ellipsis over the text body: line wrapping, ® as a line break, and how the file is
	/// decoded.</summary>
	void TextMore_Click(object sender, RoutedEventArgs e)
	{
		var menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
		var wrap = new MenuItem { Header = "Wrap long lines", IsCheckable = true, IsChecked = TextBody.TextWrapping == TextWrapping.Wrap };
		wrap.Click += (_, _) => TextBody.TextWrapping = wrap.IsChecked ? TextWrapping.Wrap : TextWrapping.NoWrap;
		menu.Items.Add(wrap);
		var breaks = new MenuItem { Header = "Show ® as a line break", IsCheckable = true, IsChecked = _registerAsBreak,
			ToolTip = "Load files often use ® for a line break inside a value." };
		// Reloading applies the change through ShowText. It also refills the sources, keeping the
		// current one by its tag.
		breaks.Click += (_, _) => { _registerAsBreak = breaks.IsChecked; LoadText(); };
		menu.Items.Add(breaks);
		menu.Items.Add(new Separator());
		var encodings = new MenuItem { Header = "Read the file as" };
		void Choose(string name, Encoding? encoding) => encodings.Items.Add(
			new MenuItem { Header = name, IsCheckable = true, IsChecked = ReferenceEquals(_forcedEncoding, encoding) }
				.With(i => i.Click += (_, _) => { _forcedEncoding = encoding; LoadText(); }));
		Choose("Worked out from the file", null);
		Choose("UTF-8", TextEncodings.Utf8);
		Choose("Western (Windows-1252)", TextEncodings.Windows1252);
		Choose("Unicode (UTF-16)", TextEncodings.Utf16);
		Choose("Unicode big-endian (UTF-16 BE)", TextEncodings.Utf16BigEndian);
		Choose("ASCII", TextEncodings.Ascii);
		menu.Items.Add(encodings);
		menu.IsOpen = true;
	}

	/// <summary>The find box changed: the hits are counted again, from the top.</summary>
	void TextFind_TextChanged(object sender, TextChangedEventArgs e) { _hitAt = -1; CountHits(); }
}
