/*
 * Builds two WPF pages for the main window: an editor for a processing profile, and the page for
 * one production set. The profile editor fills labelled controls from a copy of the given profile,
 * groups them into cards, and hands them to a ProfileEditor, which reads them back, refreshes the
 * numbering example as they change, and saves, copies or makes the profile the default. The
 * production page turns the item's staged and produced flags and any running job into a set of
 * actions, each null when it can't be taken now. It shows those actions twice, as side-panel steps
 * and as ribbon actions. ReopenProduction clears both flags after asking, which sends the item
 * back to the stage-then-produce path.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Fluent;
using Studio.App.Pages;
using Studio.Core.Storage;
using Studio.Natives;
using Studio.Processing;
using Studio.Qc;

namespace Studio.App;

public partial class MainWindow
{
    /// <summary>
    /// Returns the editor page for one profile. Every control starts from p, which comes from
    /// start.Copy(). A null savedName marks a new profile: it gives the first card the title "New
    /// processing profile" and is later stored as the editor's currentName.
    /// </summary>
    internal FrameworkElement ProcessingProfileEditor(Studio.Processing.ProcessingProfile start, string? savedName)
    {
        // Builds a combo box of the integers from..to inclusive. The selection is the value
        // clamped into that range, so Numbers(1, 12, 15, …) selects 12 and a stored 0 selects 1.
        ComboBox Numbers(int from, int to, int value, string label)
        {
            var box = new ComboBox { Width = 80, Height = 28,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
            for (var i = from; i <= to; i++) box.Items.Add(i);
            box.SelectedItem = Math.Clamp(value, from, to);
            AutomationProperties.SetName(box, label);
            return box;
        }

        // Shows stored extensions as comma-separated text with their leading dots removed, so
        // [".exe", "dll"] becomes "exe, dll". TrimStart strips every leading dot, not just one.
        string Types(List<string> list) =>
            string.Join(", ", list.Select(x => x.TrimStart('.')));

        var p = start.Copy();
        // A null name is checked as "", so a new profile is never treated as the standard one.
        var standard = Studio.Processing.ProcessingProfiles.IsStandard(savedName ?? "");

        // Suffix for the radio group names: the first 8 of the 32 hex digits of a new Guid. Each
        // editor then gets its own groups, so two editors in one window can't switch off each
        // other's radio buttons.
        var who = "Profile" + Guid.NewGuid().ToString("N")[..8];

        // The controls, handed to a ProfileEditor below, which reads them back into a profile and saves it.
        TextBox nameBox, descriptionBox, prefix, separator, only, exclude;
        ComboBox digits, suffixDigits, zone, language, depth;
        RadioButton suffix, whole, dCustodian, dNone;
        CheckBox deNist, ocr, inline, archives, embedded, pictures, bcc, earlier, fill, perCustodian, keepFolders;
        TextBlock example, problems;
        StackPanel suffixRow;

        // Basics.
        nameBox = LabeledBox(p.Name, "Profile name", width: 320);
        // The standard profile's name can't be edited here. The tooltip points to Copy as the way
        // to get one with a different name.
        nameBox.IsEnabled = !standard;
        if (standard) nameBox.ToolTip = "The Standard profile keeps its name. Copy it to make one with another name.";
        descriptionBox = LabeledBox(p.Description, "Description");
        // NaN height lets the box grow with wrapped, multi-line text, and MinHeight keeps it at
        // least two lines tall when empty.
        descriptionBox.Height = double.NaN;
        descriptionBox.MinHeight = 48;
        descriptionBox.TextWrapping = TextWrapping.Wrap;
        descriptionBox.AcceptsReturn = true;

        var basics = Ui.Pairs(new[] { ("Name", (UIElement)nameBox), ("What it's for", descriptionBox) });

        // Numbering.
        prefix = LabeledBox(p.DocIdPrefix, "DocID prefix", width: 140);
        digits = Numbers(1, 12, p.DocIdDigits, "DocID digits");

        // numberNext is not handed to the editor. It shares a group with suffix, so the suffix
        // button's state alone tells which numbering was picked.
        var numberNext = Radio("The next number, straight after their parent", who + "Num", p.AttachmentNumbers == AttachmentNumbering.NextNumber);
        suffix = Radio("Their family's number with a suffix", who + "Num", p.AttachmentNumbers == AttachmentNumbering.ParentSuffix,
            tip: "Only the top document of each family takes a number; its attachments add a suffix to it.");
        separator = LabeledBox(p.SuffixSeparator, "Suffix separator", width: 60);

        // Suffix digits run from 1 to 6, and DocID digits from 1 to 12. Stored values outside
        // these ranges are clamped by Numbers.
        suffixDigits = Numbers(1, 6, p.SuffixDigits, "Suffix digits");

        // The separator and suffix digits sit on a row indented 24 so they line up under the
        // suffix choice they belong to. The row is also handed to the editor.
        suffixRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(24, 2, 0, 0) };
        suffixRow.Children.Add(new TextBlock { Text = "Separator ", Foreground = Ui.Muted,
            VerticalAlignment = System.Windows.VerticalAlignment.Center });
        suffixRow.Children.Add(separator);
        suffixRow.Children.Add(new TextBlock { Text = "   Digits ", Foreground = Ui.Muted,
            VerticalAlignment = System.Windows.VerticalAlignment.Center });
        suffixRow.Children.Add(suffixDigits);

        // A monospaced font for the sample DocIDs, so their digits line up.
        example = new TextBlock { Foreground = Ui.Brush("TextStrong"),
            FontFamily = new FontFamily("Consolas"), TextWrapping = TextWrapping.Wrap };

        var numbering = Ui.Pairs(new[] {
            ("Prefix", (UIElement)prefix), ("Digits", digits),
            ("Attachments get", (UIElement)Stack(numberNext, suffix, suffixRow)),
            ("Looks like", example) });

        // What to leave out.
        deNist = Check("Leave out known system files (the NIST list)", p.DeNist,
            tip: "Files whose hash is in the NIST list of known program and system files.");
        // As with numbering, only whole goes to the editor. checkEach is its partner in the same
        // group, so KeepFamiliesWhole is read from whole alone.
        whole = Radio("Keep or leave out each family as a whole, by its top document", who + "Fam", p.KeepFamiliesWhole,
            tip: "An email and its attachments always stay together.");
        var checkEach = Radio("Check every file on its own, attachments included", who + "Fam", !p.KeepFamiliesWhole,
            tip: "An attachment can be left out while its email is kept.");
        only = LabeledBox(Types(p.OnlyTypes), "Only these file types");
        only.ToolTip = "File extensions, separated by commas. Leave it empty to keep every type.";
        exclude = LabeledBox(Types(p.ExcludeTypes), "Leave out these file types");
        exclude.ToolTip = "File extensions, separated by commas, such as exe, dll, tmp.";

        var filtering = Ui.Pairs(new[] {
            ("System files", (UIElement)deNist),
            ("Families", Stack(whole, checkEach)),
            ("Only these types", only),
            ("Leave out these types", exclude) });

        // What gets taken out of each file.
        var zones = System.TimeZoneInfo.GetSystemTimeZones().ToList();
        zone = new ComboBox { ItemsSource = zones, DisplayMemberPath = "DisplayName",
            Height = 28, VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            MaxWidth = 460, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // An empty stored zone means the computer's local zone. If the stored id is not among the
        // system zones, UTC is selected instead, and the box is left with no selection if UTC is
        // missing too.
        zone.SelectedItem = zones.FirstOrDefault(z => z.Id == (p.TimeZone.Length == 0
                ? System.TimeZoneInfo.Local.Id : p.TimeZone)) ?? zones.FirstOrDefault(z => z.Id == "UTC");
        AutomationProperties.SetName(zone, "Time zone");

        ocr = Check("Read the words in pictures and in PDFs that have no text", p.Ocr);

        // The first entry has an empty tag, and that empty tag stands for the Windows user's
        // languages.
        var languages = new List<(string, string)> { ("", "The Windows user's languages") };
        // Loading the installed OCR languages can fail. These three exception types are swallowed,
        // which leaves only the first entry plus any saved language added below.
        try { languages.AddRange(Studio.Imaging.Searchable.OcrLanguages.All.Select(l => (l.WindowsTag, l.Name))); }
        catch (Exception ex) when (ex is InvalidOperationException or TypeInitializationException
                                     or System.Runtime.InteropServices.COMException) { }
        // A saved language that isn't installed is still listed, so the choice isn't silently
        // lost. For example, a stored "fr-FR" appears as "fr-FR (not on this computer)".
        if (p.OcrLanguage.Length > 0 && !languages.Any(l => l.Item1 == p.OcrLanguage))
            languages.Add((p.OcrLanguage, p.OcrLanguage + " (not on this computer)"));
        language = new ComboBox { Height = 28, VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            Width = 280, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // Each item keeps its language tag in Tag and its readable name as Content.
        foreach (var (tag, label) in languages)
            language.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
        // When the saved tag isn't found, FindIndex gives -1 and the first entry is selected.
        language.SelectedIndex = Math.Max(0, languages.FindIndex(l => l.Item1 == p.OcrLanguage));
        AutomationProperties.SetName(language, "OCR language");

        // The check is the inverse of SkipInlineImages: ticked means inline pictures become
        // attachments.
        inline = Check("Make pictures shown inside an email's body into attachments", !p.SkipInlineImages,
            tip: "Off: logos and signature pictures stay part of the email. On: each one becomes its own document.");
        // Extraction depth is offered from 1 to 50 levels.
        depth = Numbers(1, 50, p.MaxDepth, "How many levels of children are taken out");
        archives = Check("Open zip, 7z, rar and other archives and take out what is inside", p.OpenArchives,
            tip: "Off: each archive is kept whole as one document.");
        pictures = Check("Take out the pictures in Word, Excel and PowerPoint files", p.ExtractEmbeddedPictures,
            tip: "Logos and pasted screenshots become documents too, so this is off unless the matter needs it.");
        embedded = Check("Take out files inserted in Word, Excel and PowerPoint files, and files attached to PDFs",
            p.ExtractEmbeddedFiles, tip: "Each one becomes a child document of the file it was in.");

        var reading = Ui.Pairs(new[] {
            ("Time zone", (UIElement)zone),
            ("OCR", ocr), ("OCR language", language), ("Email pictures", inline),
            ("Children taken out", Stack(archives, embedded, pictures)),
            ("How many levels deep", depth) });

        // Duplicates.
        var dups = Radio("Keep one copy across everyone", who + "Dup", p.Dedupe == DedupeScope.Global);
        dCustodian = Radio("Keep one copy for each custodian", who + "Dup", p.Dedupe == DedupeScope.Custodian);
        dNone = Radio("Keep every copy", who + "Dup", p.Dedupe == DedupeScope.None);
        fill = Check("Fill in who else had each kept document, and where", p.FillDuplicateFields,
            tip: "Fills All Custodians, Duplicate Custodians and Duplicate File Paths on the copy that is kept.");
        bcc = Check("Count BCC recipients when comparing emails", p.DedupeIncludeBcc,
            tip: "Off: a sender's copy (which shows the BCC list) and a recipient's copy (which does not) count as the same email.");
        earlier = Check("Also leave out copies of documents already in the workspace from earlier jobs", p.DedupeAgainstWorkspace,
            tip: "Only documents compared the same way are matched, and only within the duplicates choice above.");

        var duplicates = Ui.Pairs(new[] {
            ("Duplicates", (UIElement)Stack(dups, dCustodian, dNone)),
            ("Emails", bcc),
            ("Earlier jobs", earlier),
            ("Duplicate fields", fill) });

        // Output location.
        perCustodian = Check("A folder for each custodian", p.FolderPerCustodian);
        keepFolders = Check("The same folders the files were found in", p.KeepSourceFolders,
            tip: "Each family goes in workspace folders that match the folders (and containers) it was found in.");

        var layout = Ui.Pairs(new (string, UIElement)[] {
            ("Put documents in", Stack(perCustodian, keepFolders)) });

        problems = new TextBlock { Foreground = Ui.Brush("Danger"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };

        // The editor keeps references to every control it needs and works from their state when it
        // updates the example or saves.
        var editor = new ProfileEditor
        {
            p = p, owner = this, nameBox = nameBox, descriptionBox = descriptionBox, prefix = prefix, digits = digits, suffix = suffix,
            separator = separator, suffixDigits = suffixDigits, deNist = deNist, whole = whole, only = only, exclude = exclude, zone = zone,
            ocr = ocr, language = language, inline = inline, depth = depth, archives = archives, embedded = embedded, pictures = pictures,
            bcc = bcc, earlier = earlier, dCustodian = dCustodian, dNone = dNone, fill = fill, perCustodian = perCustodian,
            keepFolders = keepFolders, example = example, suffixRow = suffixRow, problems = problems,
        };

        // Any change to the prefix, separator or either digit count redraws the example.
        foreach (var box in new[] { prefix, separator })
            box.TextChanged += (_, _) => editor.UpdateExample();
        foreach (var box in new[] { digits, suffixDigits })
            box.SelectionChanged += (_, _) => editor.UpdateExample();
        // The two numbering radios and the OCR check are wrapped in ToggleLike, which exposes a
        // Changed event that also redraws the example.
        foreach (ToggleLike toggle in new ToggleLike[] {
            new ToggleLike(numberNext), new ToggleLike(suffix), new ToggleLike(ocr) })
            toggle.Changed += editor.UpdateExample;

        // The example is filled once before the page is first shown. currentName is set after this
        // first call.
        editor.UpdateExample();
        editor.currentName = savedName;

        // The Save and Back buttons at the foot of the page call the same editor methods as the
        // ribbon.
        var buttons = ButtonRow(
            Ui.Primary("Save", editor.Save, "Keep these choices. Jobs that already ran aren't changed."),
            Ui.Secondary("Back to profiles", editor.Close,
                "Go back to the list of profiles."));
        buttons.Margin = new Thickness(0, 0, 0, 12);

        // Ribbon actions for the Profile group. Save, Copy and Make default call the editor's own
        // methods, so both entry points behave the same.
        var actions = new RibbonAction[]
        {
            new("Profile", "Save", "\uE74E", "Keep these choices.", editor.Save, Large: true),
            new("Profile", "Copy", "\uE8C8", "Make a new profile with these choices.", editor.Duplicate),
            new("Profile", "Make default", "\uE734", "New jobs start from this profile.", editor.MakeDefault)
        };
        // The problems text sits above the basics in the first card. It starts collapsed.
        var page = CardsPageWithActions(actions,
            Ui.Card(savedName == null ? "New processing profile" : p.Name, Stack(problems, basics),
                "Profiles are kept on this computer, so every workspace can use them."),
            Ui.Card("Numbering", numbering, "The first number is picked on each job, so jobs in one workspace don't overlap."),
            Ui.Card("What to leave out", filtering, "Left-out files are listed in the job's report, with the reason."),
            Ui.Card("Reading", reading),
            Ui.Card("Duplicates", duplicates, "Duplicates are found by their hash: the file's for loose files, the message's for emails."),
            Ui.Card("Where documents go", layout, "Inside the workspace folder picked on each job."),
            buttons);
        AutomationProperties.SetName(page, "Processing profile");
        return page;
    }

    #region Production items

    /// <summary>
    /// The item id, written with the invariant culture, is the key passed to ShowItem, so it stays
    /// the same whatever the user's culture.
    /// </summary>
    void OpenProductionPage(Studio.Core.Sets.SetItem item) =>
        ShowItem(item.Name, ProductionItemPage(item.Id), item.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));

    FrameworkElement ProductionItemPage(long id)
    {
        // The panel reads the actions through FillProductionPanel's callback, which always gives
        // those of the page it built last, while it keeps the page current as the set runs.
        Func<IReadOnlyList<RibbonAction>>? ribbon = null;
        // The panel asks for its actions through ribbon each time. Until FillProductionPanel
        // returns, ribbon is null and the panel gets an empty list.
        var panel = new RibbonActionsPanel(() => ribbon?.Invoke() ?? [])
        {
            Background = Ui.Brush("Canvas")
        };
        AutomationProperties.SetName(panel, "Production");
        ribbon = FillProductionPanel(id, panel);
        return panel;
    }

    (FrameworkElement View, IReadOnlyList<RibbonAction> Actions) BuildProductionPage(
        Studio.Core.Sets.SetItem item, bool isRunning)
    {
        // Builds the production page's view and its ribbon actions from the item's current state.
        // A new store is opened on the project for each build, and this item's position in the
        // production list is passed to the status card, or -1 if it is missing.
        var store = new Studio.Core.Sets.ItemStore(_project);
        var kind = SetKinds.ProductionSet;
        var all = store.All(kind.Key);
        var index = all.ToList().FindIndex(i => i.Id == item.Id);
        var staged = item.Flag("staged");
        var produced = item.Flag("produced");
        var running = RunningFor(item);
        // Only these two status texts count as problems having been logged.
        var problemsLogged = item["status"] is "Produced with problems" or "Didn't finish";
        var sources = Studio.Core.Sets.ProductionSources.Read(item);
        var locked = SourcesLockedBecause(item);
        // Two folder lookups are kept. outputFolder feeds the viewer and must exist on disk, while
        // folder only needs to be non-null for the explorer link.
        var outputFolder = OutputFolderFor(item);
        var folder = OutputFolder(item);

        void CheckOnly() => CheckProduction(item, false);
        // Unstaging sets staged to "No", clears the status in one save, and then reopens the item
        // so the page is rebuilt.
        void Unstage() { store.Save(item.With("staged", "No").With("status", ""), "Unstaged"); ReopenKindItem(kind, item.Id); }
        // stop is only built while running is non-null, which is why this can cancel without a
        // null check. The Step text shows "Stopping" until the job ends.
        void Stop() { running!.Cancel.Cancel(); running.Step = "Stopping"; }
        void ReRun() => ReopenProduction(item);
        void PreviewSelected() => PreviewProductionPage(item);
        void AddSource() => AddProductionSource(item);
        // The viewer opens as a modal dialog owned by this window.
        void Open() => new ProductionViewerWindow(item.Name, outputFolder!) { Owner = this }.ShowDialog();
        // The log path is checked again when clicked, since the file may have moved after the page
        // was built.
        void Log() { var log = item["log_file"]; if (log != null && log.Length > 0 && File.Exists(log)) OpenProductionLog(item); }
        void Package() => FromPage(Package_Click);
        // The path is quoted so folders with spaces reach explorer as a single argument.
        void Folder() => Process.Start("explorer.exe", "\"" + folder + "\"");
        void Settings() => OpenKindItem(kind, item, true);
        void Copy()
        {
            // After copying, the list page is shown before the copy is opened.
            var copy = store.Copy(item);
            ShowPage(kind.Page, true);
            OpenKindItem(kind, copy, false);
        }
        void Delete()
        {
            // Nothing is deleted unless the user confirms.
            if (!ConfirmDelete($"“{item.Name}”", 1)) return;
            store.Delete(item.Id);
            ShowPage(kind.Page, true);
        }
        void History() => ShowHistory(item.Name, store.History(item.Id));
        void Stage() => StageProduction(item);
        void Produce() => StartProduction(item);
        void Preview() => ShowProductionDocuments(item);

        // Each step is there only while it can be taken.
        Action? stage = !staged && !produced && running is null ? Stage : null;
        Action? produce = staged && !produced && running is null ? Produce : null;
        Action? unstage = staged && !produced && running is null ? Unstage : null;
        Action? stop = running is not null ? Stop : null;
        Action? reRun = produced && running is null ? ReRun : null;
        Action? readyCheck = running is null ? CheckOnly : null;
        Action? previewPage = running is null ? PreviewSelected : null;
        Action? showDocuments = running is null ? Preview : null;
        // View also needs the output folder to exist.
        Action? view = produced && running is null && outputFolder != null && Directory.Exists(outputFolder) ? Open : null;
        Action? openFolder = folder != null ? Folder : null;
        var logFile = produced ? item["log_file"] : null;
        Action? openLog = logFile != null && logFile.Length > 0 && File.Exists(logFile) ? Log : null;
        Action? package = produced ? Package : null;
        // Adding a data source is possible only when SourcesLockedBecause gives no reason.
        Action? addSource = locked is null ? AddSource : null;
        Action? edit = running is null ? Settings : null;
        // Copy and history are available in every state.
        Action copy = Copy;
        Action? delete = running is null ? Delete : null;
        Action history = History;

        // What can be done with it (right).
        var side = new StackPanel { Margin = new Thickness(16) };
        // The first group heading gets no top margin, and each later heading gets 18.
        void SideGroup(string title) => side.Children.Add(new TextBlock { Text = title,
            FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong"), FontSize = 13.5,
            Margin = new Thickness(0, side.Children.Count == 0 ? 0 : 18, 0, 8) });
        // A step that can't be taken now stays on the side, switched off, and says why.
        void SideStep(string label, Action? run, string tip, bool primary, string? why) =>
            side.Children.Add(SideButton(label, run, tip, primary, why));
        // Unlike SideStep, a link with no action is left out entirely rather than shown switched
        // off.
        void SideLink(string label, Action? run, string tip)
        {
            if (run == null) return;
            var b = Ui.Link(label, run, tip);
            b.Margin = new Thickness(0, 2, 0, 6);
            side.Children.Add(b);
        }
        SideGroup("Get it ready");
        SideStep("Ready check", readyCheck, "Count what would go out and list anything to fix first, in plain words. Nothing is written.", false, "It's producing now.");
        SideStep("Preview a page", previewPage, "See a page as it will go out: its number, stamps and redactions. Uses the selected document when it's in this production.", false, "It's producing now.");
        SideStep("Show the documents", showDocuments, "Show every document this production sends out in the document list.", false, "It's producing now.");
        SideGroup("Run");
        // Exactly one main step is shown for the state. The final else covers every produced item
        // that isn't running.
        if (running is not null)
            SideStep("Stop", stop, "Stop producing. What's done so far stays in the folder.", true, null);
        else if (!staged && !produced)
            SideStep("Stage", stage, "Run the ready check, then lock in the documents and the numbers they'll get.", true, null);
        else if (staged && !produced)
            SideStep("Produce", produce, "Number, image, stamp and export the documents of every data source.", true, null);
        else
            SideStep("Change and run again", reRun, "Open it up again to change the settings or data sources, then stage and produce it again.", true, null);
        // Unstage is offered only between staging and producing, beside Produce.
        if (staged && !produced) SideStep("Unstage", unstage, "Change the data sources or settings before it's produced.", false, null);
        // A short hint says what the next step does, shown only before production and while idle.
        if (!produced && running is null)
        {
            var line = staged ? "Staged. Produce numbers and exports every document." : "Stage first: it checks everything and locks in the numbers.";
            side.Children.Add(new TextBlock { Text = line, Foreground = Ui.Muted, FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 2) });
        }

        SideGroup("Once it's produced");
        SideStep("View production", view, "Look through what went out: the images (with redactions and stamps), natives and text, by production number.", false, "Produce it first.");
        SideStep("Open the production log", openLog, "The summary and the log of every document that went out, with its numbers.", false, "Produce it first.");
        SideStep("Package for delivery", package, "Gather the produced files for delivery.", false, "Produce it first.");
        SideLink("Open the output folder", openFolder, "Open the folder the production was written to.");

        SideGroup("More");
        SideLink("Change the settings", edit, "Name, folder, numbering, stamps and sorting.");
        SideLink("Make a copy", copy, "A new production with the same settings and data sources.");
        SideLink("History", history, "Everything done to this production, newest first.");
        SideLink("Delete", delete, "Delete this production. The files it wrote stay where they are.");

        var sideScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = side
        };
        // A fixed 250-wide column with a left border holds the actions.
        var outer = new Border
        {
            Width = 250,
            Background = Brushes.White,
            BorderBrush = Ui.Brush("Line"),
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = sideScroll
        };
        AutomationProperties.SetName(outer, "Production actions");

        // The main area: its status, its data sources and its settings.
        var main = new StackPanel { Margin = new Thickness(20, 16, 20, 20), MaxWidth = 1300 };
        // The status and settings cards get edit, which is null while running. The sources card
        // gets the lock reason and addSource.
        main.Children.Add(StatusCard(item, sources, running, staged, produced, problemsLogged, index, all, edit));
        main.Children.Add(SourcesCard(item, sources, locked, addSource));
        main.Children.Add(SettingsCard(item, all, edit));

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = main,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
        };

        // The side column is docked right and added first, so the scroll view added last fills the
        // rest.
        var layout = new DockPanel();
        DockPanel.SetDock(outer, Dock.Right);
        layout.Children.Add(outer);
        layout.Children.Add(scroll);

        // The large Run button's label matches the side panel's main step. While idle it runs the
        // first non-null of stage, produce and reRun, and only one of those can be non-null at a
        // time.
        RibbonAction[] actions =
        [
            new("Run", running is not null ? "Stop"
                : !staged && !produced ? "Stage"
                : staged && !produced ? "Produce"
                : "Change and run again", "",
                running is not null ? "Stop producing." : "The next step for this production.",
                running is null ? stage ?? produce ?? reRun : stop,
                Large: true),
            new("Run", "Ready check", "", "Count what would go out and list anything to fix first.", readyCheck),
            new("Run", "Preview a page", "", "See a page as it will go out.", previewPage),
            new("Data sources", "Add a data source", "", locked ?? "Add another group of documents: a saved search, folder or tag, with its own settings.", addSource, Large: true),
            new("Output", "View production", "", "Look through what went out.", view, Large: true),
            new("Output", "Production log", "", "The summary and the log of every document that went out.", openLog),
            new("Output", "Package", "", "Gather the produced files for delivery.", package),
            new("Settings", "Change settings", "", "Name, folder, numbering, stamps and sorting.", edit, Large: true)
        ];
        // The view and the actions are built from the same state, so the page and the ribbon
        // agree.
        return (layout, actions);
    }

    /// <summary>
    /// Only a default dialog result goes on. Any other choice returns before anything is saved.
    /// </summary>
    void ReopenProduction(Studio.Core.Sets.SetItem item)
    {
        // Already run: its settings and data sources open up again, then it is
        // staged and produced again. The files it wrote stay until then, so
        // checking it does not lose what is already out.
        if (IdDialog.Show(this, IdDialogKind.Question, "Change and run " + item.Name + " again?",
                "Its settings and data sources open up again. The files it already wrote stay until it's produced again, and its numbers are used again.",
                "Open it up", null, "Cancel") != default) return;
        // Staged and produced are both set to "No", and the status becomes "Changing", in a single
        // save with its history note.
        new Studio.Core.Sets.ItemStore(_project).Save(item
            .With("staged", "No").With("produced", "No")
            .With("status", "Changing"), "Opened up to change and run again");
        // Reopening rebuilds the page, so the Stage step and the editing links come back.
        ReopenKindItem(SetKinds.ProductionSet, item.Id);
    }
}
#endregion
