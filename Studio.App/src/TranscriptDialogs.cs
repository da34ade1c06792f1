/*
 * Builds the modal dialogs used while working on deposition transcripts: loading and describing a
 * transcript, showing what a corrected version moved, and adding notes, designations, objections,
 * counters and rulings. It also covers managing designation types, linking exhibits one at a time
 * or in bulk, and choosing report options. Each public method follows the same sequence: create a
 * TranscriptForm, add rows and extra controls, register a Check callback, call ShowForm, then read
 * the controls back into a tuple or record. A cancelled form gives null, or false from Details.
 * Combo and Picked work as a pair: each item's value rides in its Tag and is read back from the
 * selected item. Details and Types, and the new-issue and default-type paths in Note and Response,
 * write to project.Transcripts directly; the other methods only return choices for the caller to
 * apply.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Studio.App.Pages;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Core.Transcripts;
using Studio.Core.Workspaces;
using Studio.Formats.Transcripts;

namespace Studio.App;

/// <summary>
/// Stateless holder of dialog builders; the only shared data is the read-only HighlightColors
/// table.
/// </summary>
internal static class TranscriptDialogs
{
    /// <summary>Colors a note can be highlighted in.</summary>
    public static readonly (string Name, string Color)[] HighlightColors =
    [
        ("Yellow", "#FFE08A"), ("Green", "#BFE6C3"), ("Blue", "#BDDCF5"),
        ("Pink", "#F6C6D9"), ("Orange", "#FFD0A6"),
    ];

    /// <summary>A combo box listing <paramref name="items"/> by name, with <paramref name="selected"/>
    /// chosen (by value); reads back with <see cref="Picked{T}"/>.</summary>
    private static ComboBox Combo<T>(IEnumerable<(string Name, T Value)> items, T? selected = default)
    {
        // Both the name and the value of each item come from the caller; the value is kept in the
        // item's Tag so Picked can recover it without a separate lookup.
        var box = new ComboBox { Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
        foreach (var (name, value) in items)
        {
            var item = new ComboBoxItem { Content = name, Tag = value };
            box.Items.Add(item);
            // Equals(object, object) lets a null value match a null selection. If several values
            // are equal, each match overwrites SelectedItem, so the last one wins.
            if (Equals(value, selected))
                box.SelectedItem = item;
        }
        // When nothing matched, the first item is selected, so the box never starts blank unless
        // it has no items. With no items Picked later returns default(T).
        if (box.SelectedIndex < 0 && box.Items.Count > 0)
            box.SelectedIndex = 0;
        return box;
    }

    /// <summary>The value chosen in a <see cref="Combo{T}"/> box.</summary>
    private static T? Picked<T>(ComboBox box)
        => (box.SelectedItem as ComboBoxItem)?.Tag is T value ? value : default;

    /// <summary>A small color chip to show beside a designation type's name.</summary>
    private static UIElement Swatch(string color) => new Border
    {
        Width = 12, Height = 12, CornerRadius = new CornerRadius(2),
        Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)),
    };

    /// <summary>A combo box of designation types, each with its color, grouped by side, with
    /// <paramref name="selected"/> chosen.</summary>
    private static ComboBox TypeCombo(IEnumerable<DesignationType> types, long? selected)
    {
        // Same layout as Combo, but each item shows a swatch beside the type name and its Tag
        // holds the type's Id as a long.
        var box = new ComboBox { Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
        foreach (var type in types)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(Swatch(type.Color));
            row.Children.Add(new TextBlock { Text = type.Name });
            var item = new ComboBoxItem { Content = row, Tag = type.Id };
            box.Items.Add(item);
            // A null selected never equals a long Id, so a new item falls through to the
            // first-item fallback below.
            if (type.Id == selected)
                box.SelectedItem = item;
        }
        if (box.SelectedIndex < 0 && box.Items.Count > 0)
            box.SelectedIndex = 0;
        return box;
    }

    /// <summary>What is wrong with the lines as typed; <see langword="null"/> when they parse.</summary>
    private static string? RangeProblem(string text, out LineRange range)
    {
        // TryParse always assigns range, so the out value is set even when a message is returned.
        if (!LineRange.TryParse(text, out range))
            return "Type the lines as page:line, like 12:4-13:2, or 12:4-9 on one page.";
        return null;
    }

    /// <summary>Asks how to bring a transcript in; <see langword="null"/> when cancelled.</summary>
    public static TranscriptImportOptions? ImportOptions(Window owner, string file,
        ImportedTranscript? preview)
    {
        // The last argument, used the same way by every form here, looks like the dialog width;
        // the text before it names the file only, not its folder.
        var form = new TranscriptForm(owner, "Load a transcript",
            $"{Path.GetFileName(file)}. Check who, when and which volume this is; anything left blank "
            + "is taken from the transcript's first pages.", "Load", 520);
        // Each field is prefilled from the preview's details when a preview exists, and left empty
        // otherwise.
        var deponent = form.Row("Deponent", TranscriptForm.Box(preview?.Details.Deponent ?? ""));
        var takenOn = form.Row("Date taken", TranscriptForm.Box(preview?.Details.TakenOn ?? ""));
        var volume = form.Row("Volume", TranscriptForm.Box(preview?.Details.Volume ?? ""));
        // The video-times box is enabled only when at least one previewed line has a margin time (Clock);
        // with no preview it stays disabled and unticked.
        bool hasSync = preview?.Lines.Any(l => l.Clock is not null) is true;
        // The box starts ticked when the preview's details say the file is synced, but the user
        // can change it only when hasSync is true.
        var videoTimes = form.Below(new CheckBox
        {
            Content = "The times in the left margin are video times (a synced export from the "
                      + "videographer)",
            Margin = new Thickness(0, 10, 0, 0),
            IsChecked = preview?.Details.HasSync ?? false,
            IsEnabled = hasSync,
        });
        // The text of the note depends on hasSync: it explains what ordinary margin times mean, or
        // says there are none.
        form.Below(ToolUi.Note(hasSync
            ? "Leave this off for an ordinary transcript: its margin times are the time of day the "
              + "reporter wrote down, and they're kept as written."
            : "This file has no times in the margin.", 4));
        // The page, line and lines-a-page counts are formatted with N0, so 1234 shows as 1,234.
        if (preview is not null)
            form.Below(ToolUi.Note(
                $"Found {preview.Pages:N0} pages, {preview.Lines.Count:N0} lines, " +
                $"{preview.Details.LinesPerPage} lines a page ({preview.Details.SourceFormat}).", 8));
        if (!form.ShowForm())
            return null;
        // Only the date is normalized; deponent and volume are passed as typed, untrimmed, and an
        // empty string when left blank.
        return new TranscriptImportOptions
        {
            Deponent = deponent.Text,
            TakenOn = TranscriptReader.NormalizeDate(takenOn.Text),
            Volume = volume.Text,
            TimesAreVideo = videoTimes.IsChecked == true,
        };
    }

    /// <summary>The transcript's details: who it's of, when taken, which volume. Returns
    /// <see langword="true"/> when changed.</summary>
    public static bool Details(Window owner, Project project, Transcript t)
    {
        // The form's subtitle shows where the transcript came from and its Revision, so the user
        // knows which version is being edited.
        var form = new TranscriptForm(owner, "Transcript details",
            $"Loaded from {t.SourceFile} ({t.SourceFormat}). Version {t.Revision}.", "Save", 520);
        var deponent = form.Row("Deponent", TranscriptForm.Box(t.Deponent));
        var takenOn = form.Row("Date taken", TranscriptForm.Box(t.TakenOn));
        var volume = form.Row("Volume", TranscriptForm.Box(t.Volume));
        var caseName = form.Row("Case", TranscriptForm.Box(t.CaseName));
        // The only rule is a non-blank deponent; whitespace alone counts as blank because of the
        // Trim.
        form.Check(() => deponent.Text.Trim().Length == 0 ? "Type the deponent's name." : null);
        if (!form.ShowForm())
            return false;
        // The store is updated whenever Save is pressed, even if no field changed, and the method
        // then reports true.
        project.Transcripts.UpdateDetails(t.Id, deponent.Text,
            TranscriptReader.NormalizeDate(takenOn.Text), volume.Text, caseName.Text);
        return true;
    }

    /// <summary>Shows what moved, from the left in the new version and from the right, and which
    /// lines went.</summary>
    public static void RemapReport(Window owner, RemapReport report)
    {
        // The report's Summary becomes the form text; the form's one button is Close, and its
        // result is ignored.
        var form = new TranscriptForm(owner, "Corrected transcript loaded", report.Summary, "Close", 720);
        // The table is added only when there are entries; otherwise the form shows just the
        // summary.
        if (report.Entries.Count > 0)
        {
            var list = new ListView { Height = 260, Margin = new Thickness(0, 10, 0, 0) };
            var grid = new GridView();
            // Each tuple is a column header, the name of the property it binds to, and a width.
            // The property names must match the anonymous type built below, for example "About"
            // binds to Detail and the unlabeled last column binds to Fate.
            foreach (var (header, prop, width) in new[]
            {
                ("What", "What", 110), ("About", "Detail", 230),
                ("Was", "From", 90), ("Now", "To", 90), ("", "Fate", 150),
            })
                grid.Columns.Add(new GridViewColumn
                    { Header = header, DisplayMemberBinding = new System.Windows.Data.Binding(prop), Width = width });
            list.View = grid;
            // Entries are projected into anonymous objects so the binding can read plain
            // properties. Fate is turned into words, and any fate other than the three named shows
            // blank. ToList fixes the rows once.
            list.ItemsSource = report.Entries.Select(e => new
            {
                e.What, e.Detail, e.From, e.To,
                Fate = e.Fate switch
                {
                    LineFate.Moved => "Moved",
                    LineFate.ChangedText => "Words corrected: check it",
                    LineFate.Removed => "Line removed: check it",
                    _ => "",
                },
            }).ToList();
            form.Below(list);
        }
        form.ShowForm();
    }

    /// <summary>Note the selection; <see langword="null"/> when cancelled.</summary>
    public static (string Text, string Color, List<long> Issues)? Note(Window owner, Project project,
        LineRange range, TranscriptNote? existing)
    {
        // The title depends on whether an existing note is being changed; the range's own ToString
        // is shown as the place.
        var form = new TranscriptForm(owner, existing is null ? "Add a note" : "Change the note",
            $"On {range}.", "Save", 520);
        var text = form.Row("Note", TranscriptForm.Box(existing?.Text ?? "", multi: true));
        // The existing color is preselected by value. A color not in HighlightColors matches
        // nothing, so the box falls back to the first entry, Yellow.
        var highlight = form.Row("Highlight", Combo(HighlightColors.Select(c => (c.Name, c.Color)),
            existing?.Color ?? HighlightColors[0].Color));

        // The panel holds the issue checkboxes followed by the "+ New issue" link. Each box is
        // paired with its tag Id so the ticked Ids can be collected at the end.
        var issues = new WrapPanel();
        var boxes = new List<(CheckBox Box, long Id)>();
        void AddIssue(IssueTag tag, bool on)
        {
            var box = new CheckBox { Content = tag.Name, IsChecked = on, Margin = new Thickness(0, 2, 12, 2) };
            boxes.Add((box, tag.Id));
            // Each box is inserted just before the last child, which keeps the link at the end.
            // Example: with two boxes and the link, Count is 3, so the new box goes at index 2.
            // The Max(0, ...) guard gives index 0 for an empty panel.
            issues.Children.Insert(Math.Max(0, issues.Children.Count - 1), box);
        }
        issues.Children.Add(Studio.App.Pages.Ui.Link("+ New issue", () =>
        {
            // The new tag is created in the store as soon as a name is given, with a fixed color,
            // and appears ticked. It stays in the store even if this note dialog is then
            // cancelled.
            var name = IdDialog.Ask(form, "New issue tag",
                "A short name for an issue in the case, like Notice or Damages.", "", "Add");
            if (name is not null)
                AddIssue(project.Transcripts.AddIssue(name, "#7FB3B6"), true);
        }, "Add an issue tag to sort notes by."));
        // This runs after the link has been added, so every box lands before it. A box is
        // pre-ticked when the existing note already carries that tag.
        foreach (var tag in project.Transcripts.Issues())
            AddIssue(tag, existing?.IssueIds.Contains(tag.Id) == true);
        form.Row("Issues", issues);
        // A note must have words; the message points to Highlight for marks without text.
        form.Check(() => text.Text.Trim().Length == 0
            ? "Type the note. For a highlight without words, use Highlight instead." : null);
        if (!form.ShowForm())
            return null;
        // The text is trimmed. A color that cannot be read back falls back to the first highlight
        // color, and only ticked boxes contribute their Ids.
        return (text.Text.Trim(), Picked<string>(highlight) ?? HighlightColors[0].Color,
            boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Id).ToList());
    }

    /// <summary>A designation for a page:line range; the fields returned are the type and the note
    /// (the lines come back from the text). <see langword="null"/> when cancelled.</summary>
    public static (long TypeId, LineRange Range, string Note)? Designation(Window owner, Project project,
        LineRange range, long? typeId, string note, bool editing)
    {
        // Only designation-kind types are offered; counters and objections have their own types in
        // Response.
        var types = project.Transcripts.Types().Where(t => t.Kind == DesignationKind.Designation).ToList();
        var form = new TranscriptForm(owner, editing ? "Change the designation" : "Designate lines",
            "The page:line range is what's designated; answers and rulings are kept with it but apart "
            + "from it.", "Save", 520);
        // If there are no designation types, the combo is empty, Picked gives 0, and the dialog
        // returns null as if cancelled.
        var type = form.Row("Designated by", TypeCombo(types, typeId));
        var lines = form.Row("Lines", TranscriptForm.Box(range.ToString()));
        var noteBox = form.Row("Note", TranscriptForm.Box(note, multi: true));
        // parsed starts as the passed range so it holds a value even before the check has run.
        // Each run of the check then overwrites it with whatever RangeProblem parsed.
        var parsed = range;
        form.Check(() => RangeProblem(lines.Text, out parsed));
        // The type Id must be positive. A failed read gives 0, which is treated like a cancel
        // rather than saved with no type.
        if (!form.ShowForm() || Picked<long>(type) is not (var id and > 0))
            return null;
        return (id, parsed, noteBox.Text.Trim());
    }

    /// <summary>An objection or counter for a range; <see langword="null"/> lines mean the whole
    /// designation (an objection to it). Returns the type, the lines, and the note.</summary>
    public static (long TypeId, LineRange? Range, string Basis, string Note)? Response(Window owner,
        Project project, Designation answering, DesignationKind kind, LineRange? range,
        DesignationResponse? existing)
    {
        // Only types of the requested kind are listed.
        var types = project.Transcripts.Types().Where(t => t.Kind == kind).ToList();
        // With none of that kind, a default "Counter" or "Objection" type is added to the store
        // with a fixed color, so the combo always has something to pick. The addition is kept even
        // if the dialog is cancelled.
        if (types.Count == 0)
            types.Add(project.Transcripts.AddType(kind == DesignationKind.Counter ? "Counter" : "Objection",
                kind == DesignationKind.Counter ? "#2E9E6A" : "#B42346", kind));
        bool counter = kind == DesignationKind.Counter;
        var form = new TranscriptForm(owner, counter ? "Counter-designate" : "Object to a designation",
            $"Answers the designation at {answering.Range}."
            + (counter ? " A counter has its own lines; they play after the designation."
                : " Leave the lines blank to object to the whole designation."), "Save", 520);
        var type = form.Row(counter ? "Counter by" : "Objection by", TypeCombo(types, existing?.TypeId));
        var lines = form.Row("Lines", TranscriptForm.Box(range?.ToString() ?? ""));
        // The grounds box exists only for objections. It is editable, so the listed grounds are
        // suggestions and any typed text is kept. For a counter, basis stays null and an empty
        // string is returned for it.
        var basis = counter ? null : form.Row("Grounds", new ComboBox
        {
            IsEditable = true, Height = 28, Text = existing?.Basis ?? "",
            ItemsSource = new[] { "Hearsay", "Foundation", "Relevance", "Form", "Speculation", "Leading",
                "Asked and answered", "Privilege", "FRE 403", "Improper opinion", "Nonresponsive" },
        });
        var noteBox = form.Row("Note", TranscriptForm.Box(existing?.Note ?? "", multi: true));
        LineRange? parsed = range;
        // Blank lines mean the whole designation for an objection, which is allowed and sets
        // parsed to null. A counter must name its own lines, so blank is an error for it.
        form.Check(() =>
        {
            if (lines.Text.Trim().Length == 0)
            {
                parsed = null;
                return counter ? "A counter-designation needs its own lines." : null;
            }
            // Otherwise the typed text must parse. parsed takes the out value either way, and the
            // returned message blocks only when parsing failed.
            var problem = RangeProblem(lines.Text, out var value);
            parsed = value;
            return problem;
        });
        if (!form.ShowForm() || Picked<long>(type) is not (var id and > 0))
            return null;
        // Grounds and note are trimmed; a counter always returns an empty basis.
        return (id, parsed, basis?.Text.Trim() ?? "", noteBox.Text.Trim());
    }


    /// <summary>The ruling on an objection; <see langword="null"/> when cancelled.</summary>
    public static (RulingOutcome Outcome, LineRange? Excluded, string Note, string RuledOn)? Ruling(
        Window owner, DesignationResponse objection, DesignationRuling? existing)
    {
        // The basis appears in parentheses only when one was given; a null Range reads as an
        // objection to "the whole designation".
        var form = new TranscriptForm(owner, "Record the ruling",
            $"On the objection{(objection.Basis.Length > 0 ? $" ({objection.Basis})" : "")} to " +
            $"{objection.Range?.ToString() ?? "the whole designation"}.", "Save", 520);
        // Every RulingOutcome value is offered, in enum order, under its Describe text. The
        // existing outcome is preselected, or Sustained for a new ruling.
        var outcome = form.Row("Ruling", Combo(Enum.GetValues<RulingOutcome>()
            .Select(o => (DesignationRuling.Describe(o), o)), existing?.Outcome ?? RulingOutcome.Sustained));
        var part = form.Row("Lines kept out", TranscriptForm.Box(existing?.Excluded?.ToString() ?? ""));
        var ruledOn = form.Row("Ruled on", TranscriptForm.Box(existing?.RuledOn ?? ""));
        var note = form.Row("Note", TranscriptForm.Box(existing?.Note ?? "", multi: true));
        form.Below(ToolUi.Note("For a ruling in part, type the lines the court kept out (they're struck "
            + "through and left out of the totals).", 4));
        // Unlike the range dialogs, this starts null, so the excluded lines come only from a check
        // run that saw "sustained in part".
        LineRange? excluded = null;
        form.Check(() =>
        {
            // Picked's result is cast to nullable so it can be compared with the enum member
            // directly.
            if ((RulingOutcome?)Picked<RulingOutcome>(outcome) != RulingOutcome.SustainedInPart)
            {
                excluded = null;   // changing the ruling away from part clears the lines too
                return null;
            }
            // For a ruling in part the kept-out lines must parse; a blank box fails RangeProblem,
            // so part rulings always carry lines.
            var problem = RangeProblem(part.Text, out var lines);
            excluded = lines;
            return problem;
        });
        if (!form.ShowForm())
            return null;
        // The outcome is read again from the combo; the excluded lines are whatever the last check
        // run left.
        return (Picked<RulingOutcome>(outcome), excluded, note.Text.Trim(), ruledOn.Text.Trim());
    }

    /// <summary>Renaming, recoloring and adding designation types.</summary>
    public static void Types(Window owner, Project project)
    {
        // Every action in this dialog saves to the store at once; the form's button only closes
        // it.
        var form = new TranscriptForm(owner, "Designation types",
            "Each side's designations, counters and objections, with the color they show in. Rename or "
            + "recolor any; add more for other parties.", "Close", 560);
        var list = new StackPanel();
        // Rebuilds every row from the store. It is called after any delete, rename or add, so
        // names, kinds and the list itself always reflect stored data.
        void Reload()
        {
            list.Children.Clear();
            foreach (var type in project.Transcripts.Types())
            {
                var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
                // Starts as the stored color and is updated on each recolor, so a later Rename in
                // the same row saves the new color instead of the one read when the rows were
                // built.
                var current = type.Color;
                var swatch = new ColourPicker { Value = type.Color, Width = 130,
                    Margin = new Thickness(0, 0, 8, 0), ToolTip = "Pick the color" };
                // Each change of the picker is saved right away, keeping the type's name and
                // party.
                swatch.ValueChanged += (_, _) =>
                {
                    Color c;
                    // A value ColorConverter cannot parse is ignored, so the previous stored color
                    // stays.
                    try { c = (Color)ColorConverter.ConvertFromString(swatch.Value); }
                    catch (FormatException) { return; }
                    // The color is rewritten as #RRGGBB from its red, green and blue bytes, which
                    // drops any alpha. Example: "#80FF0000" is saved as "#FF0000".
                    current = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                    project.Transcripts.UpdateType(type.Id, type.Name, current, type.Party);
                };
                // DockPanel places docked children in order: the swatch goes left, then Remove
                // takes the far right and Rename sits to its left. The name text, added last,
                // fills what remains.
                DockPanel.SetDock(swatch, Dock.Left);
                row.Children.Add(swatch);
                var remove = Studio.App.Pages.Ui.Link("Remove", () =>
                {
                    // DeleteType reports false when the type is still used, and the user is told
                    // so. The list is reloaded either way.
                    if (!project.Transcripts.DeleteType(type.Id))
                        IdDialog.Show(form, IdDialogKind.Information, "Still in use",
                            $"Some designations are {type.Name}. Change or remove them first.", "OK");
                    Reload();
                }, "Remove this type (only when nothing uses it).");
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                var rename = Studio.App.Pages.Ui.Link("Rename", () =>
                {
                    // A cancelled prompt gives null and changes nothing; a given name is saved
                    // with the row's current color.
                    var name = IdDialog.Ask(form, "Rename", "The type's new name.", type.Name, "Save");
                    if (name is not null)
                    {
                        project.Transcripts.UpdateType(type.Id, name, current, type.Party);
                        Reload();
                    }
                }, "Rename this type.");
                DockPanel.SetDock(rename, Dock.Right);
                row.Children.Add(rename);
                // Any kind other than counter or objection is shown as "designation".
                string kind = type.Kind switch
                { DesignationKind.Counter => "counter", DesignationKind.Objection => "objection",
                  _ => "designation" };
                row.Children.Add(new TextBlock
                {
                    Text = type.Name + "  (" + kind + ")",
                    VerticalAlignment = VerticalAlignment.Center,
                });
                list.Children.Add(row);
            }
        }
        Reload();
        form.Below(list);
        var adds = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        // One add link per kind, each with its own fixed starting color; a new type can be
        // recolored afterwards in its row.
        foreach (var (label, kind, color) in new[]
        {
            ("+ Designation type", DesignationKind.Designation, "#7C3AED"),
            ("+ Counter type", DesignationKind.Counter, "#0E7490"),
            ("+ Objection type", DesignationKind.Objection, "#BE185D"),
        })
            adds.Children.Add(Studio.App.Pages.Ui.Link(label, () =>
            {
                var name = IdDialog.Ask(form, "New type",
                    "A name, like \"Third-party defendant\" or \"Defense counter\".", "", "Add");
                if (name is not null)
                {
                    project.Transcripts.AddType(name, color, kind);
                    Reload();
                }
            }, "Add a type."));
        // Sets spacing between the three links, applied after they are created.
        foreach (var child in adds.Children)
            ((FrameworkElement)child).Margin = new Thickness(0, 0, 16, 0);
        form.Below(adds);
        form.ShowForm();
    }

    /// <summary>
    /// One entry in the exhibit list. RowId is null and DocId empty for a file chosen from disk;
    /// Why is empty for a plain ID search hit.
    /// </summary>
    private sealed record Candidate(long? RowId, string DocId, string FilePath, string Why);

    /// <summary>
    /// A candidate with a reason shows its file name, or its DocId when it has no file, followed by
    /// the reason. A candidate without a reason shows only its DocId.
    /// </summary>
    private static ListBoxItem Row(Candidate c) => new()
    {
        Content = c.Why.Length > 0
            ? (c.FilePath.Length > 0 ? Path.GetFileName(c.FilePath) : c.DocId) + "      " + c.Why
            : c.DocId,
        Tag = c,
    };

    /// <summary>The document or file picked for one exhibit, and whether the link holds in every
    /// transcript of the workspace.</summary>
    public sealed record ExhibitLinkChoice(long? RowId, string DocId, string FilePath, bool WholeWorkspace);

    /// <summary>
    /// Gathers suggested documents from the exhibit's Bates number, its exhibit stamps and each
    /// exhibit field, then lets the user pick one, search for another, or choose a file. It returns
    /// the pick with its scope, or null.
    /// </summary>
    public static ExhibitLinkChoice? LinkExhibit(Window owner, Project project, ExhibitEntry exhibit,
        bool otherTranscripts)
    {
        // The exhibit's description, when it has one, leads the form text, followed by how many
        // mentions the link will serve in this transcript.
        var description = (exhibit.Description.Length > 0 ? exhibit.Description + ". " : "")
            + $"Link it once and every mention of it ({exhibit.Mentions.Count:N0} here) opens what you "
            + "pick, beside the transcript.";
        var form = new TranscriptForm(owner, $"Link {exhibit.Name}", description, "Link", 600);
        var store = project.Transcripts;

        var suggestions = new List<Candidate>();
        if (exhibit.Bates.Length > 0)
        {
            // Only the first token of the Bates text is looked up, cut at a space, hyphen or en
            // dash. Example: "ABC000123-ABC000130" is searched as "ABC000123".
            var bates = store.FindBates(exhibit.Bates.Split(' ', '-', '–')[0]);
            if (bates is not null)
                suggestions.Add(new Candidate(bates.RowId, bates.DocId, "",
                    $"Bates {exhibit.Bates} in the reporter's index"));
        }
        // Stamp and field matching take a list of wanted exhibits; here it has just this one.
        foreach (var m in store.MatchByStamps([(exhibit.Key, exhibit.Label)]))
            suggestions.Add(new Candidate(m.RowId, m.DocId, "", $"stamped {exhibit.Name}"));
        foreach (var field in store.ExhibitFields())
            foreach (var m in store.MatchByField(field, [(exhibit.Key, exhibit.Label)]))
                suggestions.Add(new Candidate(m.RowId, m.DocId, "", $"{field} says {exhibit.Badge}"));
        // Duplicates by RowId are dropped, keeping the first. So a document found by Bates keeps
        // its Bates reason over a stamp or field reason.
        suggestions = suggestions.GroupBy(s => s.RowId).Select(g => g.First()).ToList();

        // The current link goes to the top when it is not already among the suggestions with the
        // same row and file. This lets a file link, or a document no rule finds, still show and be
        // kept.
        var now = exhibit.Link;
        if (now is not null && now.IsLinked
            && !suggestions.Any(s => s.RowId == now.DocumentId && s.FilePath == now.FilePath))
            suggestions.Insert(0, new Candidate(now.DocumentId, now.DocId, now.FilePath, "linked now"));

        var search = form.Row("Find", TranscriptForm.Box(""));
        search.ToolTip = "Type part of a document ID or a Bates number";
        var list = form.Below(new ListBox { Height = 170, Margin = new Thickness(0, 8, 0, 0) });
        // A file chosen from disk is held here, so it stays at the top of the list across every
        // refill as the search text changes.
        Candidate? file = null;
        // Refills the list in a set order: the chosen file, then the suggestions, then search
        // results. Search results are a Bates hit for the term plus up to 50 documents whose ID
        // contains it, in load order, skipping any already suggested.
        void FillList()
        {
            list.Items.Clear();
            if (file is not null)
                list.Items.Add(Row(file));
            foreach (var s in suggestions)
                list.Items.Add(Row(s));
            string term = search.Text.Trim();
            if (term.Length > 0)
            {
                var hit = store.FindBates(term);
                if (hit is not null && !suggestions.Any(s => s.RowId == hit.RowId))
                    list.Items.Add(Row(new Candidate(hit.RowId, hit.DocId, "", $"has Bates {term}")));
                var rowIds = project.Grid.RowIds(GridSort.LoadOrder,
                    new FilterCondition(GridColumn.Of(BuiltInColumn.DocId), FilterOp.Contains, term),
                    families: false);
                foreach (var row in project.Grid.Rows([.. rowIds.Take(50)]))
                {
                    if (!suggestions.Any(s => s.RowId == row.RowId))
                        list.Items.Add(Row(new Candidate(row.RowId, row.DocId, "", "")));
                }
            }
            // The first item is selected after every refill. Typing in the search box therefore
            // resets the selection to the top entry.
            if (list.Items.Count > 0)
                list.SelectedIndex = 0;
        }
        // The list is refilled on each keystroke, and once now so it shows before any typing.
        search.TextChanged += (_, _) => FillList();
        FillList();
        var chooseFile = ToolUi.Button("Choose a file…", (_, _) =>
        {
            var open = new OpenFileDialog
            {
                Title = "The file for " + exhibit.Name,
                Filter = "Exhibit files|*.pdf;*.tif;*.tiff;*.jpg;*.jpeg;*.png;*.docx;*.doc;*.xlsx;*.xls;*.msg;*.eml;*.txt|All files|*.*",
            };
            if (open.ShowDialog(owner) != true)
                return;
            // A file candidate has no row or DocId; its reason marks it as outside the workspace.
            file = new Candidate(null, "", open.FileName, "a file, not in the workspace");
            FillList();
        }, width: 0);
        chooseFile.HorizontalAlignment = HorizontalAlignment.Left;
        chooseFile.Margin = new Thickness(0, 8, 0, 0);
        form.Below(chooseFile);

        // The scope choice is offered only when other transcripts exist. A new link defaults to
        // the whole workspace; an existing link keeps its stored scope.
        RadioButton? everywhere = null;
        if (otherTranscripts)
        {
            everywhere = form.Below(new RadioButton
            {
                Content = "Link it in every transcript in this workspace",
                IsChecked = exhibit.Link?.ForWholeWorkspace ?? true,
                Margin = new Thickness(0, 12, 0, 0), GroupName = "scope",
            });
            form.Below(new RadioButton
            {
                Content = "Only in this transcript (another deposition numbers its exhibits differently)",
                IsChecked = exhibit.Link?.ForWholeWorkspace == false,
                Margin = new Thickness(0, 4, 0, 0), GroupName = "scope",
            });
        }

        // The hint appears only when no rule found anything; the current link counts as a
        // suggestion here.
        if (suggestions.Count == 0)
            form.Below(ToolUi.Note("Nothing in the workspace points at this exhibit yet. "
                + "Type part of a document ID or a Bates number, or choose a file.", 6));
        // Saving needs a selected entry.
        form.Check(() => list.SelectedItem is null
            ? "Pick a document from the list, or choose a file." : null);
        // A closed form or a selection that is not a candidate row both give null.
        if (!form.ShowForm() || list.SelectedItem is not ListBoxItem { Tag: Candidate chosen })
            return null;
        // The scope is whole-workspace unless the "only here" radio is chosen. With no radios,
        // everywhere is null and null != false is true. A file link is always whole-workspace,
        // whatever radio is chosen.
        return new ExhibitLinkChoice(chosen.RowId, chosen.DocId, chosen.FilePath,
            everywhere?.IsChecked != false || chosen.FilePath.Length > 0);
    }

    /// <summary>Finds documents for several exhibits at once and confirms before linking. Returns the
    /// chosen matches, or <see langword="null"/> when cancelled.</summary>
    public static IReadOnlyList<ExhibitMatch>? BulkLinkExhibits(Window owner, Project project,
        IReadOnlyList<ExhibitEntry> exhibits, string source)
    {
        var store = project.Transcripts;
        // Each exhibit is reduced to its key and label for the store's matchers.
        var wanted = exhibits.Select(e => (e.Key, e.Label)).ToList();
        IReadOnlyList<ExhibitMatch> matches;
        string title, description;

        // The source is "field:" with a field name after it, "stamps", "bates", or anything else,
        // which means a folder of files.
        if (source.StartsWith("field:", StringComparison.Ordinal))
        {
            // The six characters of "field:" are cut off; an empty remainder means the user has
            // not yet picked a field.
            string field = source[6..];
            if (field.Length == 0)
            {
                // Ask which field first.
                var ask = new TranscriptForm(owner, "Link exhibits from a field",
                    "Pick the field that holds each document's exhibit number (12, Exhibit 12 or PX-12 all count).",
                    "Next", 480);
                var pick = ask.Row("Field", new ComboBox { Height = 26 });
                // Only text, long text, number and memo fields are offered, sorted by name.
                foreach (var f in project.Fields.All
                    .Where(f => f.Type is FieldType.Text or FieldType.LongText or FieldType.Number or FieldType.Memo)
                    .OrderBy(f => f.Name))
                    pick.Items.Add(f.Name);
                // With no usable field the user is told so, and the method returns null, as if
                // cancelled.
                if (pick.Items.Count == 0)
                {
                    IdDialog.Show(owner, IdDialogKind.Information, "No fields to use",
                        "This workspace has no text or number fields.", "OK");
                    return null;
                }
                pick.SelectedIndex = 0;
                if (!ask.ShowForm())
                    return null;
                // Items are plain field names, so the selection is the name itself.
                field = (string)pick.SelectedItem;
            }
            matches = store.MatchByField(field, wanted);
            title = "Link exhibits from the " + field + " field";
            description = "A document whose " + field + " names an exhibit opens that exhibit.";
        }
        else if (source == "stamps")
        {
            matches = store.MatchByStamps(wanted);
            title = "Link exhibits from exhibit stamps";
            description = "A document stamped with an exhibit number opens that exhibit.";
        }
        else if (source == "bates")
        {
            // The Bates path uses the same first-token lookup as LinkExhibit. Exhibits without a
            // Bates number, or whose number finds nothing, are left out, and each match gets an
            // empty file path.
            var done = new List<ExhibitMatch>();
            foreach (var (exhibit, bates) in exhibits
                .Where(e => e.Bates.Length > 0)
                .Select(e => (Exhibit: e, Target: store.FindBates(e.Bates.Split(' ', '-', '–')[0])))
                .Where(x => x.Target is not null))
                done.Add(new ExhibitMatch(exhibit.Key, exhibit.Label, bates!.RowId, bates.DocId, ""));
            matches = done;
            title = "Link exhibits by their Bates numbers";
            description = "The reporter's index gives a Bates number for these exhibits; each opens the document with that number.";
        }
        else
        {
            // The folder path is both searched for matching files and shown in the description.
            var pick = new OpenFolderDialog { Title = "The folder with the exhibit files" };
            if (pick.ShowDialog(owner) != true)
                return null;
            matches = store.MatchFolder(pick.FolderName, wanted);
            title = "Link exhibits from a folder";
            description = "Files in " + pick.FolderName + " named for an exhibit "
                + "(Exhibit 12.pdf, Ex 12 - letter.pdf, PX012.pdf, 12.pdf).";
        }

        // With no matches the user sees a message instead of an empty list, and null is returned.
        if (matches.Count == 0)
        {
            IdDialog.Show(owner, IdDialogKind.Information, "Nothing matched",
                $"None of the {exhibits.Count:N0} exhibits in this transcript matched. {description}", "OK");
            return null;
        }

        var form = new TranscriptForm(owner, title,
            $"{description} {matches.Count:N0} of {exhibits.Count:N0} exhibits matched. Untick any to leave alone.",
            "Link", 620);
        var list = form.Below(new ListBox { Height = 280, Margin = new Thickness(0, 8, 0, 0) });
        var boxes = new List<(CheckBox Box, ExhibitMatch Match)>();
        foreach (var m in matches)
        {
            // The exhibit's current link is shown by its DocId when it points at a document, or by
            // its file name otherwise.
            var existing = exhibits.FirstOrDefault(e => e.Key == m.Key)?.Link;
            string? already = existing is { IsLinked: true }
                ? (existing.DocumentId is not null ? existing.DocId : Path.GetFileName(existing.FilePath))
                : null;
            // A match that already points at the same target, compared ignoring case, starts
            // unticked and shows no "opens ... now" note. Example: linked to "doc-7" and matched
            // to "DOC-7" counts as the same. Any other existing target is named so the user can
            // see what would be replaced.
            bool same = already is not null && already.Equals(m.Target, StringComparison.OrdinalIgnoreCase);
            var box = new CheckBox
            {
                Content = ExhibitFinder.Name(m.Label) + "   →   " + m.Target
                    + (already is not null && !same ? "   (opens " + already + " now)" : ""),
                IsChecked = !same,
                Margin = new Thickness(2),
            };
            boxes.Add((box, m));
            list.Items.Add(box);
        }
        // Exhibits with no match are listed by badge, at most 30, with an ellipsis when more were
        // missed.
        var missed = exhibits.Where(e => !matches.Any(m => m.Key == e.Key)).Select(e => e.Badge).ToList();
        if (missed.Count > 0)
            form.Below(ToolUi.Note("No match for: " + string.Join(", ", missed.Take(30))
                + (missed.Count > 30 ? "…" : "") + ".", 6));
        if (!form.ShowForm())
            return null;
        // Only ticked matches are returned; unticked ones are left as they were.
        return boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Match).ToList();
    }

    /// <summary>Asks what goes into a report and how to save it; <see langword="null"/> when cancelled.</summary>
    public static ReportChoice? Report(Window owner, string kind)
    {
        // kind must be one of these three keys; any other string makes the indexer below throw
        // before a form is shown.
        var titles = new Dictionary<string, string>
        {
            ["designations"] = "Designation report",
            ["annotated"] = "Annotated transcript",
            ["exhibits"] = "Exhibit index",
        };
        var form = new TranscriptForm(owner, titles[kind],
            "Saved with your firm's name and logo (File > Options > Your firm), or this "
            + "workspace's own report branding.", "Save as…", 600);

        // The preset, column and checkbox controls exist only for the designation report and stay
        // null for the other kinds. The code after ShowForm tolerates that.
        ComboBox? preset = null;
        var boxes = new List<(CheckBox Box, DesignationColumn Column)>();
        CheckBox? answers = null, totals = null, landscape = null;
        if (kind == "designations")
        {
            // Preset names serve as both the label and the value; "Designation chart" is
            // preselected when it is in the list.
            preset = form.Row("Chart", Combo(DesignationReportOptions.Presets
                .Select(p => (p.Name, p.Name)), "Designation chart"));
            var columns = new WrapPanel();
            foreach (var column in Enum.GetValues<DesignationColumn>())
            {
                var box = new CheckBox { Content = DesignationReportOptions.Header(column),
                    Margin = new Thickness(0, 2, 14, 2) };
                boxes.Add((box, column));
                columns.Children.Add(box);
            }
            form.Row("Columns", columns);
            answers = form.Below(new CheckBox
            {
                Content = "List counters and objections under the designation they answer",
                Margin = new Thickness(0, 8, 0, 0),
            });
            totals = form.Below(new CheckBox
            { Content = "Put the running totals at the top", Margin = new Thickness(0, 4, 0, 0) });
            landscape = form.Below(new CheckBox
            { Content = "Landscape pages", Margin = new Thickness(0, 4, 0, 0) });
            // Looks the preset up by name, or uses default options when none matches. It
            // overwrites every column box and the three checkboxes, so switching presets discards
            // any ticks made by hand.
            void ApplyPreset()
            {
                var p = DesignationReportOptions.Preset(Picked<string>(preset) ?? "")
                        ?? new DesignationReportOptions();
                foreach (var (box, column) in boxes)
                    box.IsChecked = p.Columns.Contains(column);
                answers.IsChecked = p.IncludeAnswers;
                totals.IsChecked = p.IncludeTotals;
                landscape.IsChecked = p.Landscape;
            }
            // It runs on each preset change, and once now so the boxes start from the preselected
            // preset.
            preset.SelectionChanged += (_, _) => ApplyPreset();
            ApplyPreset();
        }

        CheckBox? marksBox = null, notesBox = null, onlyMarked = null;
        ComboBox format;
        // The designation report and the exhibit index choose between PDF and Excel; the annotated
        // transcript gets a hidden combo holding only ".pdf", so it is always saved as PDF.
        if (kind == "designations" || kind == "exhibits")
            format = form.Row("Save as", Combo([("PDF", ".pdf"), ("Excel workbook", ".xlsx")], ".pdf"));
        else if (kind == "annotated")
        {
            marksBox = form.Below(new CheckBox { Content = "Designation bars, objections and rulings",
                IsChecked = true, Margin = new Thickness(0, 6, 0, 0) });
            notesBox = form.Below(new CheckBox { Content = "Notes and highlights", IsChecked = true,
                Margin = new Thickness(0, 4, 0, 0) });
            onlyMarked = form.Below(new CheckBox
                { Content = "Only pages with something marked on them", Margin = new Thickness(0, 4, 0, 0) });
            format = new ComboBox { Items = { new ComboBoxItem { Tag = ".pdf" } }, SelectedIndex = 0 };
        }
        else
            format = form.Row("Save as", Combo([("PDF", ".pdf"), ("Excel workbook", ".xlsx")], ".pdf"));

        // The designation report needs at least one ticked column; the other kinds have no boxes
        // and always pass.
        form.Check(() => kind == "designations"
                   && boxes.All(b => b.Box.IsChecked != true)
            ? "Pick at least one column." : null);
        if (!form.ShowForm())
            return null;

        // Options are built for every kind. For the non-designation kinds, a fresh empty ComboBox
        // makes Picked return null, so the name becomes "Designation chart" and the column list is
        // empty.
        var options = new DesignationReportOptions
        {
            Name = Picked<string>(preset ?? new ComboBox()) ?? "Designation chart",
            Columns = boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Column).ToList(),
            IncludeAnswers = answers?.IsChecked == true,
            IncludeTotals = totals?.IsChecked == true,
            Landscape = landscape?.IsChecked == true,
        };
        // These use != false, so for kinds without these boxes (null) designations, notes and
        // highlights all default to on, while MarkedPagesOnly needs an explicit tick. Highlights
        // follow the notes box.
        var annotated = new AnnotatedTranscriptOptions
        {
            Designations = marksBox?.IsChecked != false,
            Notes = notesBox?.IsChecked != false,
            Highlights = notesBox?.IsChecked != false,
            MarkedPagesOnly = onlyMarked?.IsChecked == true,
        };
        // Picked gives the chosen extension, with ".pdf" when nothing can be read back.
        return new ReportChoice(kind, options, annotated, Picked<string>(format) ?? ".pdf");
    }

    /// <summary>What the Report options choice produced.</summary>
    public sealed record ReportChoice(
        string Kind, DesignationReportOptions Options, AnnotatedTranscriptOptions Annotated,
        string Extension);
}
