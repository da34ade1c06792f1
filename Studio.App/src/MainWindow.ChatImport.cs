/*
 * Builds the saved-search browser tree and runs the flow that brings chat exports into a new or
 * the open workspace, then reports the import and exports chat back out. Both import paths follow
 * the same order. They pick a source, check it can be read, and send phone extractions to
 * BringInPhones. Otherwise they ask for numbering, split and folder placement, each answer able to
 * cancel. Then they import on a worker thread against a Project opened there, and refresh the
 * window from the file afterwards. While an import runs, the window is disabled with a wait
 * cursor, and the finally block restores both.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Fluent;
using Studio.Core.Storage;
using Microsoft.Win32;

namespace Studio.App;

/// <summary>
/// Project window: the saved-search browser, the document grid, the viewer and the Ribbon.
/// </summary>
public partial class MainWindow : RibbonWindow
{
    /// <summary>
    /// Null while no workspace is open; BringInChat_Click then falls back to creating one.
    /// </summary>
    private Project? _project;

    /// <summary>
    /// New chat workspaces are created here as untitled projects before the window reopens them by
    /// path.
    /// </summary>
    private static string ScratchFolder => UntitledFolder;
    /// <summary>
    /// Requires an open project. Folders nest by ParentId, and at each level subfolders come first,
    /// sorted by name ignoring case, then that level's searches in the order All() returns them.
    /// </summary>
    private void BuildSearchesBrowser()
    {
        var savedSearches = _project!.SavedSearches;
        // Fetched once so every recursion level filters the same in-memory list.
        var allSearches = savedSearches.All();
        // Called with a null parentId for the root, so only folders and searches with no parent
        // appear at the top.
        void AddFolder(ItemsControl parent, long? parentId)
        {
            foreach (var f in savedSearches.Folders().Where(f => f.ParentId == parentId)
                .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // Folder nodes carry no Tag, so selecting one hands null to ApplyBrowserPick.
                var folderNode = new TreeViewItem { Header = TreeHeader("", f.Name), IsExpanded = true };
                // Subfolders are filled in before the node is attached to its parent.
                AddFolder(folderNode, f.Id);
                parent.Items.Add(folderNode);
            }
            // The SavedSearch in Tag is what the selection handler tests to tell searches from
            // folders.
            foreach (var s in allSearches.Where(s => s.FolderId == parentId))
                parent.Items.Add(new TreeViewItem { Header = TreeHeader("", s.Name), Tag = s, ToolTip = s.Describe() });
        }
        AddFolder(BrowserTree, null);
        // Only top-level items are counted, so an empty folder still suppresses the placeholder.
        if (BrowserTree.Items.Count == 0)
            BrowserTree.Items.Add(Empty("No saved searches yet", "Save a search from the search bar or the Review tab."));
    }

    /// <summary>
    /// A greyed, unselectable placeholder row for a folder's tree that turned out to be empty.
    /// </summary>
    private static TreeViewItem Empty(string text, string tip) =>
        new() { Header = new TextBlock { Text = text, Foreground = ToolUi.Muted },
            IsEnabled = false, ToolTip = tip };

    /// <summary>
    /// An icon-and-label row with an optional trailing count. Automation names come from this text.
    /// </summary>
    private StackPanel TreeHeader(string glyph, string text, long? count = null)
    {
        // Children are glyph then label then optional count; NameTreeItems relies on the label
        // being the second TextBlock.
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 2, 0, 2) };
        row.Children.Add(new TextBlock
        {
            FontFamily = (FontFamily)FindResource("IconFont"),
            Text = glyph,
            Foreground = (Brush)FindResource("Brand"),
            Margin = new Thickness(0, 1, 7, 0),
            FontSize = 12,
        });
        row.Children.Add(new TextBlock { Text = text, Foreground = (Brush)FindResource("TextStrong") });
        // The count row is added only when a value is given; "N0" groups digits by the current
        // culture, so 12345 shows as "12,345" in English.
        if (count is { } n)
            row.Children.Add(new TextBlock { Text = n.ToString("N0"), Foreground = ToolUi.Muted,
                Margin = new Thickness(8, 0, 0, 0) });
        return row;
    }

    /// <summary>
    /// Names each tree item after the text its header shows, recursing through the tree, so
    /// automation clients see the folder or search by name rather than silence.
    /// </summary>
    private static void NameTreeItems(ItemsControl parent)
    {
        foreach (var item in parent.Items.OfType<TreeViewItem>())
        {
            // TreeHeader rows use the second TextBlock, skipping the glyph; placeholder rows from
            // Empty use their TextBlock directly; any other header gets an empty name.
            var text = item.Header switch
            {
                TextBlock t => t.Text,
                StackPanel p => p.Children.OfType<TextBlock>().Skip(1).FirstOrDefault()?.Text ?? "",
                _ => "",
            };
            AutomationProperties.SetName(item, text);
            // Recurses so nested folders and their searches are named as well.
            NameTreeItems(item);
        }
    }

    /// <summary>
    /// The _browserChanging flag lets code change the selection without this firing; saved searches
    /// are shown directly, and every other item, including folders with a null Tag, goes to
    /// ApplyBrowserPick.
    /// </summary>
    private async void BrowserTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (_browserChanging || _project == null || e.NewValue is not TreeViewItem item) return;
        if (item.Tag is SavedSearch saved) { await UseSavedSearch(saved, SavedSearchAction.Show); return; }
        await ApplyBrowserPick(item.Tag);
    }

    private void BrowserAll_Click(object sender, RoutedEventArgs e)
    {
        // Empty the tree's selection without the handler firing, then clear the filter.
        if (BrowserTree.SelectedItem is TreeViewItem selected) { _browserChanging = true; selected.IsSelected = false; _browserChanging = false; }
        // The click's sender and arguments are passed through unchanged.
        ClearFilter_Click(sender, e);
    }

    /// <summary>
    /// Builds a fresh folder under local application data for one import, from the cleaned source
    /// name plus an underscore and the local time to the second. Trimming a trailing backslash
    /// keeps a folder path such as "C:\Exports\Slack\" naming "Slack" rather than an empty name.
    /// </summary>
    private static string ChatFilesFolder(string source) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Valvarex", "Chat files",
            Studio.Formats.Chat.ChatText.SafeName(Path.GetFileNameWithoutExtension(source.TrimEnd('\\'))) + "_"
            + DateTime.Now.ToString("yyyyMMdd-HHmmss"));

    /// <summary>
    /// Returns the chosen path, or null when the question or the picker is cancelled.
    /// </summary>
    private string? PickChatSource()
    {
        var choice = IdDialog.Show(this, IdDialogKind.Question, "Bring in chat",
            "Pick an RSMF, CSV or .zip export, or a phone extraction (.zip or .ufdr), or a folder (an unzipped Slack, Teams or Google Takeout export, a phone extraction, or a folder of RSMF files).",
            "A file…", "A folder…", "Cancel");
        if (choice == IdDialogChoice.Primary)
        {
            var d = new OpenFileDialog
            {
                Title = "Choose the chat to bring in",
                Filter = "Chat exports and phone extractions (*.rsmf;*.eml;*.zip;*.ufdr;*.csv;*.pst;*.xlsx;*.db)|*.rsmf;*.eml;*.zip;*.ufdr;*.csv;*.pst;*.xlsx;*.xls;*.db;*.sqlite|All files (*.*)|*.*",
            };
            // ShowDialog returns a nullable bool, so only an explicit true counts as a choice.
            return d.ShowDialog(this) == true ? d.FileName : null;
        }
        if (choice == IdDialogChoice.Secondary)
        {
            var d = new OpenFolderDialog { Title = "Choose the chat export folder" };
            return d.ShowDialog(this) == true ? d.FolderName : null;
        }
        return null;
    }

    /// <summary>
    /// Returns true when Detect recognises the source; otherwise it explains the accepted kinds and
    /// returns false.
    /// </summary>
    private bool CheckChatSource(string source)
    {
        if (Studio.Formats.Chat.ChatReaders.Detect(source) != Studio.Formats.Chat.ChatSourceKind.Unknown) return true;
        IdDialog.Show(this, IdDialogKind.Problem, "That isn't a chat export the app can read",
            "It reads RSMF files, Slack and Google Takeout exports, Teams messages saved as JSON or in a Purview PST, phone messages saved to Excel by iMazing, phone extractions (an XML phone report or an iPhone's own Messages and WhatsApp databases), and CSVs with one message per line (with columns such as Conversation, Sender, Time and Message).",
            "OK");
        return false;
    }

    /// <param name="project">The open project, so "continue from the next number" can be offered;
    /// null before one exists.</param>
    private Studio.Formats.Chat.ChatNumberPlan? AskChatNumbers(string source, Project? project)
    {
        // Decides whether "Keep the file names" is offered at all.
        var keepable = Studio.Formats.Chat.ChatProject.HasFileNames(source);
        string? example = null;
        if (keepable)
        {
            try
            {
                // For a single file the example is that file's name; for a folder it is the first
                // .rsmf anywhere beneath it in case-insensitive ordinal order.
                var first = File.Exists(source)
                    ? source
                    : Directory.EnumerateFiles(source, "*.rsmf", SearchOption.AllDirectories)
                        .Order(StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                if (first != null) example = Path.GetFileNameWithoutExtension(first);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Only computed when a project is passed, so a new workspace never offers continuing.
        var next = project is null ? null : Studio.Formats.Chat.ChatProject.NextInWorkspace(project);
        // The default selection is keeping names when possible, otherwise making new numbers.
        var choice = IdDialog.Choose(this, "Control numbers", "How should the conversations brought in be numbered?",
            new List<(string Title, string Detail, bool Enabled)>
            {
                ("Keep the file names",
                    keepable
                        ? "Each file's name becomes its control number" + (example == null ? "." : ", for example " + example + ".")
                        : "Only RSMF files have names to keep. This chat comes in one file.",
                    keepable),
                ("Make new ones", "Numbered CHAT000001, CHAT000002 and so on, after any already used.", true),
                ("Continue from the next number in this workspace",
                    next == null
                        ? "No document in this workspace ends in a number yet."
                        : $"The last is {next.Last}, so the first one brought in is {next.First}.",
                    next != null),
            }, keepable ? 0 : 1, "Bring in");
        // Indices follow the option list's order; any other result, such as cancelling, gives
        // null, which the callers treat as abandoning the import. All plans use the CHAT prefix
        // with six digits, as in CHAT000001.
        return choice switch
        {
            0 => new Studio.Formats.Chat.ChatNumberPlan(Studio.Formats.Chat.ChatNumbering.FileNames, "CHAT", 6),
            1 => new Studio.Formats.Chat.ChatNumberPlan(Studio.Formats.Chat.ChatNumbering.New, "CHAT", 6),
            2 => new Studio.Formats.Chat.ChatNumberPlan(Studio.Formats.Chat.ChatNumbering.Continue, "CHAT", 6),
            _ => null,
        };
    }

    /// <summary>
    /// Writes the text of any conversation in the workspace that doesn't have it yet, from its own
    /// stored lines, so an earlier version's import reads and searches the same as a new one.
    /// </summary>
    private void FillChatText(Project project)
    {
        try
        {
            // Nothing is done for a workspace with no conversations.
            if (!project.Chat.Any) return;
            // The text goes to a "Text" subfolder of a chat files folder named from the project,
            // which carries a new time stamp on each call.
            var done = Studio.Formats.Chat.ChatProject.FillMissingText(project,
                Path.Combine(ChatFilesFolder(project.Name), "Text"));
            // Logged only when something was added, worded in the singular for one, for example
            // "Added the text of 3 conversations."
            if (done > 0) AppEventLog.Report("Chat: text",
                [(EventSeverity.Note, null, $"Added the text of {done:N0} conversation{(done == 1 ? "" : "s")}.")]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or Microsoft.Data.Sqlite.SqliteException or System.Text.Json.JsonException)
        {
            // These failures are logged as a warning and not rethrown, so opening the workspace
            // carries on.
            AppEventLog.Report("Chat: text", [(EventSeverity.Warning, null, "The chat text couldn't be added: " + ex.Message)]);
        }
    }

    /// <summary>
    /// Each question is asked before anything is written, and a cancel at any step returns with
    /// nothing created.
    /// </summary>
    private async void CreateChatProject()
    {
        // A new workspace is a change like any other: without a seat nothing is made.
        if (!Seats.CanEdit) { ShowReadOnlyNotice(); return; }
        // Asked before picking a source, so declining leaves the current workspace untouched.
        if (!ConfirmStartNew()) return;
        var source = PickChatSource();
        if (source == null) return;
        if (!CheckChatSource(source)) return;
        // Phone extractions take their own path, which creates the workspace itself and skips the
        // numbering questions here.
        if (Studio.Formats.Chat.ChatReaders.Detect(source) == Studio.Formats.Chat.ChatSourceKind.Phone)
        {
            await BringInPhones(source, createsWorkspace: true);
            return;
        }
        var numbers = AskChatNumbers(source, null);
        if (numbers == null) return;
        var split = AskChatSplit(null);
        if (split == null) return;
        var place = AskChatFolder(null, null);
        if (place == null) return;
        // The window stays disabled for the whole await so no second command can start mid-import.
        IsEnabled = false;
        Cursor = Cursors.Wait;
        StatusText.Text = "Reading the chat…";
        try
        {
            var name = Path.GetFileNameWithoutExtension(source.TrimEnd('\\'));
            // The project is created, imported into, placed and disposed entirely on the worker
            // thread; only its path and the result come back to the UI thread.
            var (path, result) = await Task.Run(() =>
            {
                using var p = Project.CreateUntitled(ScratchFolder, name);
                ProjectKinds.Set(p, ProjectKind.Chat);
                var r = Studio.Formats.Chat.ChatProject.Import(p, new Studio.Formats.Chat.ChatImportSettings
                {
                    Source = source, AttachmentFolder = ChatFilesFolder(source),
                    Numbers = numbers, Split = split.Value.Split, TimeZone = split.Value.Zone,
                });
                Studio.Formats.Chat.ChatFolders.Place(p, r.DocIds, place);
                return (p.FilePath, r);
            });
            // Closing happens only after the import succeeds, so a failed import leaves the
            // current workspace open.
            CloseProject(false);
            Show(Project.Open(path));
            AfterChatImport(result);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                  or System.Text.Json.JsonException
                                  or Microsoft.Data.Sqlite.SqliteException)
        {
            StatusText.Text = "";
            ShowError("The chat couldn't be brought in.", ex);
        }
        finally { IsEnabled = true; Cursor = null; }
    }

    private async void BringInChat_Click(object sender, RoutedEventArgs e)
    {
        // With no workspace open, the same button starts a new chat workspace instead.
        if (_project == null) { CreateChatProject(); return; }
        var source = PickChatSource();
        if (source == null) return;
        if (!CheckChatSource(source)) return;
        if (Studio.Formats.Chat.ChatReaders.Detect(source) == Studio.Formats.Chat.ChatSourceKind.Phone)
        {
            await BringInPhones(source, createsWorkspace: false);
            return;
        }
        var numbers = AskChatNumbers(source, _project);
        if (numbers == null) return;
        var split = AskChatSplit(null);
        if (split == null) return;
        var place = AskChatFolder(_project, null);
        if (place == null) return;
        // Read on the UI thread; the worker opens its own Project from this path rather than
        // sharing _project.
        var path = _project.FilePath;
        IsEnabled = false;
        Cursor = Cursors.Wait;
        StatusText.Text = "Reading the chat…";
        try
        {
            var result = await Task.Run(() =>
            {
                using var p = Project.Open(path);
                var r = Studio.Formats.Chat.ChatProject.Import(p, new Studio.Formats.Chat.ChatImportSettings
                {
                    Source = source, AttachmentFolder = ChatFilesFolder(source),
                    Numbers = numbers, Split = split.Value.Split, TimeZone = split.Value.Zone,
                });
                Studio.Formats.Chat.ChatFolders.Place(p, r.DocIds, place);
                return r;
            });
            // Reloads so the window sees what the worker wrote to the file.
            ReloadProject(result.Summary);
            AfterChatImport(result);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                  or System.Text.Json.JsonException
                                  or Microsoft.Data.Sqlite.SqliteException)
        {
            StatusText.Text = "";
            ShowError("The chat couldn't be brought in.", ex);
        }
        finally { IsEnabled = true; Cursor = null; }
    }

    /// <summary>
    /// Reports a chat import the way the others are reported: a line of status and an entry in
    /// the event log, with the points worth knowing behind it.
    /// </summary>
    private void AfterChatImport(Studio.Formats.Chat.ChatImportResult result)
    {
        // The hint about the viewer is added only when at least one conversation came in.
        StatusText.Text = result.Summary + (result.Conversations > 0 ? " Select one to read it in the viewer." : "");
        // Each note is logged as a warning, with the summary appended last as a note.
        AppEventLog.Report("Chat: bring in", result.Notes.Select(n => (EventSeverity.Warning, (string?)null, n))
            .Append((EventSeverity.Note, null, result.Summary)));
        // A dialog appears only when there are notes; otherwise the status line and log are the
        // whole report.
        if (result.Notes.Count > 0)
            IdDialog.Show(this, IdDialogKind.Information, "Chat brought in",
                result.Summary + "\n\nWorth knowing:\n• " + string.Join("\n• ", result.Notes), "OK");
    }

    /// <summary>
    /// Opens the metadata window for one conversation and, after a saved change, re-sorts the grid
    /// and refills the viewer.
    /// </summary>
    private bool EditChatDetails(string conversationId)
    {
        // With no project open the lookup yields null, and the method returns false.
        var conversation = _project?.Chat.Conversations()
            .FirstOrDefault(c => c.Id == conversationId);
        if (conversation == null) return false;
        var window = new ChatEditWindow(_project!, conversation) { Owner = this };
        window.ShowDialog();
        if (!window.Saved) return false;
        // Re-sorts by the current sort so edited details take their place; the true return tells
        // the caller a change was saved.
        Resort(_sort, "Updating the grid…", true);
        return true;
    }

    private void ShowConversationInViewer()
    {
        // Switches the viewer on only when it isn't already.
        if (ViewerToggle.IsChecked != true) ViewerToggle.IsChecked = true;
        Viewer.ShowConversationTab();
    }

    private void ExportChat_Click(object sender, RoutedEventArgs e) => ExportChat();

    /// <param name="scopes">What to export, each with its rows (null rows for all); null takes the
    /// grid's own scopes, worded for conversations.</param>
    private void ExportChat(IReadOnlyList<(string Name, IReadOnlyCollection<long>? Rows)>? scopes = null)
    {
        if (_project is null) return;
        if (!_project.Chat.Any)
        {
            IdDialog.Show(this, IdDialogKind.Information, "No chat in this workspace", "Use Bring In Chat to add conversations first.", "OK");
            return;
        }
        // Defaults come from the grid's scopes, relabelled so "documents" reads "conversations";
        // the All scope gets null rows, meaning every conversation.
        scopes ??= ScopeRows()
            .Select(s => (s.Label.Replace("documents", "conversations")
                .Replace(Docs, "Conversations"),
                s.Kind == DocScope.All ? null : (IReadOnlyCollection<long>?)s.RowIds)).ToList();
        var project = _project;
        // The default destination sits beside the workspace file, so a file at "D:\Cases\Alpha.x"
        // suggests "D:\Cases\Alpha chat".
        var path = Path.Combine(Path.GetDirectoryName(project.FilePath)!,
            Path.GetFileNameWithoutExtension(project.FilePath) + " chat");
        // An untitled workspace is suggested a folder in My Documents named after the project.
        if (project.IsUntitled) path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), project.Name + " chat");
        // The callback turns grid row ids into document ids and passes a null selection through as
        // null.
        var window = new ChatExportWindow(project.FilePath, scopes, rows =>
            rows == null ? null : project.Grid.Rows(rows.ToList()).Select(r => r.DocId).ToList(), path) { Owner = this };
        // Requires both a confirmed dialog and a result; anything else returns without reporting.
        if (window.ShowDialog() != true || window.Result is not { } result) return;
        StatusText.Text = result.Summary;
        AppEventLog.Report("Chat: export", [(EventSeverity.Note, null, result.Summary)]);
        if (IdDialog.Show(this, IdDialogKind.Information, "Chat exported", result.Summary, "Open the folder", null, "Close")
            == IdDialogChoice.Primary)
        {
            // If the shell can't open the folder, the error is ignored, since the export itself
            // already succeeded.
            try { Process.Start(new ProcessStartInfo(window.Folder) { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception) { }
        }
    }
}
