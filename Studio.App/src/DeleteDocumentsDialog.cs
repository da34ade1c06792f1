/*
 * Builds the WPF content of the delete dialog and the texts that describe a DeletePlan. Ask lays
 * out a warning, one radio button per entry in Choices, a summary, a force checkbox and an
 * expandable preview list. It gets plans from a caller-supplied function and caches one per mode.
 * A shared refresh closure rewrites every text when a radio is checked, using FamilyNote,
 * KeepsNote, Summary, ForceText and, while the list is open, Lines. Block gates the Delete button,
 * and Ask returns the cached plan for the final mode, or null when IdDialog.Form returns false.
 * Done turns the executed result into a message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Studio.App.Pages;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>
/// The review window's Delete: which files to remove from disk, how much that costs, and - once the
/// list has been loaded - exactly what gets deleted.
///
/// The dialog returns a plan and the caller executes it. The dialog never deletes anything, so it
/// is safe to reopen.
/// </summary>
internal static class DeleteDocumentsDialog
{
    /// <summary>
    /// Caps the preview list, and separately caps the kept-files footer that Lines writes under it.
    /// </summary>
    internal const int ListLimit = 500;

    /// <summary>
    /// Count pluralizes and adds group separators, so Title(1) gives "Delete 1 document" and
    /// Title(1200) gives "Delete 1,200 documents" under an English culture.
    /// </summary>
    internal static string Title(int count) => "Delete " + Count(count, "document");

    internal static string Summary(DeletePlan plan)
    {
        // The file total comes from the FilesToDelete list. The per-kind numbers come from the
        // plan's own counters.
        string files = Count(plan.FilesToDelete.Count, "file");

        string what;
        // Removing documents names all three file kinds. The other modes name only the kinds their
        // mode deletes, and say the documents stay.
        if (plan.RemovesDocuments)
        {
            string docs = Count(plan.Documents.Count, "document");
            // Added only when attachments came along, e.g. Attachments = 2 gives " (2 of them
            // attachments of the ones picked)".
            if (plan.Attachments > 0)
                docs += $" ({plan.Attachments:N0} of them {(plan.Attachments == 1 ? "an attachment" : "attachments")} of the ones picked)";

            what = $"Deletes {docs} from the workspace, and {files} from disk: "
                 + $"{Count(plan.Images, "page image")}, {Count(plan.Natives, "native")} and {Count(plan.Texts, "text file")}.";
        }
        else
        {
            // The default arm covers ImagesAndNatives, the one remaining value in Choices.
            string kinds = plan.Mode switch
            {
                DeleteMode.Images  => Count(plan.Images, "page image"),
                DeleteMode.Natives => Count(plan.Natives, "native"),
                _                  => Count(plan.Images, "page image") + " and " + Count(plan.Natives, "native"),
            };
            // Counts only documents that actually hold a file of the deleted kind. For example,
            // with 10 documents of which 3 have natives, Natives mode reads "of 3 documents".
            int affected = plan.Documents.Count(d => plan.Mode switch
            {
                DeleteMode.Images  => d.Images > 0,
                DeleteMode.Natives => d.Natives > 0,
                _                  => d.Images > 0 || d.Natives > 0,
            });
            what = $"Deletes {kinds} of {Count(affected, "document")}: {files} on disk. The documents stay in the workspace.";
        }

        // Appended in both branches, because shared files are kept whatever the mode.
        if (plan.SharedFiles.Count > 0)
            what += $" {Count(plan.SharedFiles.Count, "file")} {(plan.SharedFiles.Count == 1 ? "is" : "are")} kept because other documents still use {(plan.SharedFiles.Count == 1 ? "it" : "them")}.";

        return what;
    }

    /// <summary>What the family rule will do here, whichever way it goes.</summary>
    internal static string FamilyNote(DeletePlan plan)
    {
        // Modes that keep the documents never pull in parents or attachments.
        if (!plan.RemovesDocuments)
            return "Only the picked documents' files go. Their parents and attachments keep theirs.";

        // With no attachments below the picked documents, the note states the rule in general
        // terms.
        if (plan.Attachments <= 0)
            return "Deleting an attachment on its own leaves its parent. Documents with attachments take them with them.";

        return $"Attachments go with their parent: {Count(plan.Attachments, "attachment")} below the picked documents {(plan.Attachments == 1 ? "is" : "are")} deleted too. "
             + "Deleting an attachment on its own leaves its parent.";
    }

    /// <summary>
    /// Depends only on the mode, not the plan, so refresh can call it without a plan. The default
    /// arm is ImagesAndNatives.
    /// </summary>
    internal static string KeepsNote(DeleteMode mode) => mode switch
    {
        DeleteMode.Everything => "Their coding, folders, redactions and history entries go with them. Productions already made aren't changed.",
        DeleteMode.Images     => "The pages keep their numbers, so Bates ranges and page counts don't change. Redactions drawn on the images are deleted. Natives and text stay.",
        DeleteMode.Natives    => "HasNative, NativePath and FileExt go blank. Redactions on the natives are deleted. Images and text stay.",
        _                     => "The pages keep their numbers, so Bates ranges and page counts don't change. Redactions on the images and natives are deleted. Text stays.",
    };

    internal static string ForceText(DeletePlan plan)
    {
        // Null is the signal Ask uses to hide the force checkbox and untick it.
        if (!plan.NeedsForce)
            return null;

        // Each cause that has a nonzero count becomes a clause, and the clauses are joined with "
        // and ".
        var why = new List<string>();
        if (plan.Redacted > 0) why.Add(Count(plan.Redacted, "document") + " " + (plan.Redacted == 1 ? "has" : "have") + " redactions that will be lost");
        if (plan.Produced > 0) why.Add(Count(plan.Produced, "document") + " " + (plan.Produced == 1 ? "was" : "were") + " produced");

        return "Delete anyway: " + string.Join(" and ", why) + ".";
    }

    /// <summary>
    /// The plan as lines: one document per line with what it loses, plus a footer of the files kept
    /// because another document still uses them. Capped at <paramref name="limit"/>: it is a preview,
    /// and the counts above it hold the truth.
    /// </summary>
    internal static List<string> Lines(DeletePlan plan, int limit = ListLimit)
    {
        var lines = new List<string>();
        // Only the first limit documents get a line. The overflow line below accounts for the
        // rest.
        foreach (DeleteItem d in plan.Documents.Take(limit))
        {
            var parts = new List<string>();
            // A kind is listed only when this mode takes it and the document has some of it.
            if (plan.TakesImages && d.Images > 0) parts.Add(Count(d.Images, "image"));
            if (plan.TakesNatives && d.Natives > 0) parts.Add(Count(d.Natives, "native"));
            if (plan.TakesText && d.Texts > 0) parts.Add(Count(d.Texts, "text file"));
            // Ensures no line ends bare after the DocID. The wording differs by whether the
            // document itself is removed.
            if (parts.Count == 0) parts.Add(plan.RemovesDocuments ? "no files" : "nothing to delete");

            // Documents that were not picked are in the plan as attachments, so they are flagged
            // as such.
            if (!d.Picked) parts.Add("attachment");
            if (d.Redacted) parts.Add("has redactions");
            if (d.Produced) parts.Add("produced");

            lines.Add(d.DocId + "    " + string.Join(" · ", parts));
        }
        // For example, 620 documents with a limit of 500 add "and 500 more documents"? No: they
        // add "and 120 more documents".
        if (plan.Documents.Count > limit)
            lines.Add($"and {plan.Documents.Count - limit:N0} more documents");

        if (plan.SharedFiles.Count > 0)
        {
            // The blank entry separates the footer from the document lines in the ListBox.
            lines.Add("");
            lines.Add("Kept because other documents use them:");
            // Only file names are shown, not folders, and they are capped by the same limit.
            lines.AddRange(plan.SharedFiles.Take(limit).Select(Path.GetFileName));
            if (plan.SharedFiles.Count > limit)
                lines.Add($"and {plan.SharedFiles.Count - limit:N0} more files");
        }
        return lines;
    }

    /// <summary>The done message, built off the result with the dialog's own nouns.</summary>
    internal static string Done(DeletePlan plan, DeleteResult r)
    {
        // Images modes report pages, not files. The file total follows in the shared sentence.
        string what = plan.Mode switch
        {
            DeleteMode.Everything => "Deleted " + Count(r.Documents, "document"),
            DeleteMode.Images     => "Deleted the images of " + Count(r.Pages, "page"),
            DeleteMode.Natives    => "Deleted " + Count(r.Natives, "native"),
            _                     => "Deleted the images of " + Count(r.Pages, "page") + " and " + Count(r.Natives, "native"),
        };
        string msg = what + " and " + Count(r.FilesDeleted, "file") + " from disk.";
        // Kept, missing and failed counts are each added only when nonzero, so a clean run reads
        // as one sentence.
        if (r.FilesKept > 0)
            msg += " Kept " + Count(r.FilesKept, "file") + " other documents use.";
        if (r.FilesMissing > 0)
            msg += $" {Count(r.FilesMissing, "file")} {(r.FilesMissing == 1 ? "was" : "were")} already gone.";
        if (r.Failed.Count > 0)
            msg += " " + Count(r.Failed.Count, "file") + " couldn't be deleted.";
        return msg;
    }

    /// <summary>
    /// The count argument only feeds the title. The plan function is called at most once per mode,
    /// and only when that mode is first shown or expanded.
    /// </summary>
    internal static DeletePlan Ask(Window owner, int count, Func<DeleteMode, DeletePlan> plan)
    {
        // Plan cache keyed by mode. Switching radios back and forth reuses the first plan for each
        // mode.
        var plans = new Dictionary<DeleteMode, DeletePlan>();

        DeletePlan PlanFor(DeleteMode m)
        {
            if (!plans.TryGetValue(m, out DeletePlan p))
                plans[m] = p = plan(m);

            return p;
        }

        // FindResource throws when the key is missing, so the theme must define TextStrong, Line
        // and Brand.
        System.Windows.Media.Brush Brush(string key) => (System.Windows.Media.Brush)owner.FindResource(key);

        var panel = new StackPanel();

        // The warning, with the family rule and what each choice keeps, sits above the choices.
        var warn = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xFD, 0xF3, 0xD0)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE0, 0xA1, 0x00)),
            BorderThickness = new Thickness(4, 1, 1, 1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(12, 10, 12, 10),
        };
        var warnStack = new StackPanel();
        warnStack.Children.Add(new TextBlock
        {
            Text = "This deletes files from disk and can't be undone.",
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("TextStrong"),
        });
        var familyText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
            Foreground = Brush("TextStrong"),
        };
        var keepsText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = Brush("TextStrong"),
        };
        warnStack.Children.Add(familyText);
        warnStack.Children.Add(keepsText);
        warn.Child = warnStack;
        panel.Children.Add(warn);

        // Starts on Everything. The radio built for Everything is checked to match.
        var mode = DeleteMode.Everything;

        // A no-op placeholder, so the radio handlers can capture refresh before its real body is
        // assigned below. The initial IsChecked is set before any handler is attached, so it
        // raises no event.
        Action refresh = () => { };

        var radios = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        foreach (var (value, label) in Choices)
        {
            var radio = new RadioButton
            {
                Content = label,
                GroupName = "DeleteWhat",
                IsChecked = value == mode,
                Margin = new Thickness(0, 4, 0, 4),
                Foreground = Brush("TextStrong"),
            };
            AutomationProperties.SetName(radio, label);
            // The mode this radio stands for. Its handler writes it to the shared mode variable
            // and refreshes everything.
            DeleteMode picked = value;
            radio.Checked += (_, _) =>
            {
                mode = picked;
                refresh();
            };
            radios.Children.Add(radio);
        }
        panel.Children.Add(radios);

        var summary = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
            Foreground = Brush("TextStrong"),
            FontWeight = FontWeights.SemiBold,
        };
        panel.Children.Add(summary);

        // Shown only while the plan needs force; the dialog won't close with Delete until it is ticked.
        var force = new CheckBox
        {
            Margin = new Thickness(0, 10, 0, 0),
            Foreground = Brush("TextStrong"),
        };
        var forceText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        force.Content = forceText;
        AutomationProperties.SetName(force, "Delete anyway");
        panel.Children.Add(force);

        // The list is loaded the first time it is opened. The dialog keeps one plan per mode, so
        // switching between them afterwards is free.
        var list = new ListBox
        {
            MaxHeight = 220,
            MinHeight = 60,
            FontSize = 12,
            BorderBrush = Brush("Line"),
            Margin = new Thickness(0, 6, 0, 0),
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        AutomationProperties.SetName(list, "What's affected");

        var expander = new Expander
        {
            Header = "View what's affected",
            Margin = new Thickness(0, 12, 0, 0),
            Foreground = Brush("Brand"),
            Content = list,
        };
        // The list is filled only on expand. After that, refresh keeps it current while it stays
        // open.
        expander.Expanded += (_, _) => list.ItemsSource = Lines(PlanFor(mode), ListLimit);
        panel.Children.Add(expander);

        // Everything visible is recomputed from the cached plan for the current mode.
        refresh = () =>
        {
            DeletePlan p = PlanFor(mode);

            familyText.Text = FamilyNote(p);
            keepsText.Text = KeepsNote(mode);

            // An empty plan replaces the summary with a plain notice. Block also refuses it.
            summary.Text = p.IsEmpty
                ? "Nothing to delete: none of these documents has files of that kind."
                : Summary(p);

            string fText = ForceText(p);
            force.Visibility = fText == null ? Visibility.Collapsed : Visibility.Visible;
            forceText.Text = fText ?? "";
            // Unticking when the box hides means a tick made for another mode never carries over
            // to a later one that needs force.
            if (fText == null)
                force.IsChecked = false;

            if (expander.IsExpanded)
                list.ItemsSource = Lines(p, ListLimit);
        };
        // Fills the texts for the initial mode before the dialog is shown.
        refresh();

        // Returns the reason Delete can't proceed yet, or null to let it through. It is checked
        // against the current mode's plan at the moment Delete is pressed.
        string Block()
        {
            DeletePlan p = PlanFor(mode);

            if (p.IsEmpty)
                return "There's nothing to delete with that choice. Pick another or cancel.";

            if (p.NeedsForce && force.IsChecked != true)
                return "Some of these documents have redactions or were produced. Tick the box to delete them anyway.";

            return null;
        }

        // The loaded callback restyles the form's icon for a destructive action.
        if (!IdDialog.Form(owner, Title(count), "", panel, "Delete", Block, 580, loaded: d =>
        {
            d.IconGlyph.Text = "\uE74D"; // Delete
            d.IconGlyph.Foreground = new SolidColorBrush(Color.FromRgb(0xB4, 0x23, 0x18));
            d.IconBox.Background = new SolidColorBrush(Color.FromRgb(0xFB, 0xEA, 0xE8));
        }))
            return null;

        // Returns the cached plan the user last saw, not a freshly computed one.
        return PlanFor(mode);
    }

    /// <summary>
    /// Only exactly 1 is singular. Zero reads "0 files", and the plural is always formed by
    /// appending "s".
    /// </summary>
    static string Count(long n, string noun) => $"{n:N0} {noun}{(n == 1 ? "" : "s")}";

    /// <summary>
    /// The array order sets the radio order. The first entry matches the initial mode in Ask.
    /// </summary>
    internal static readonly IReadOnlyList<(DeleteMode mode, string label)> Choices = new[]
    {
        (DeleteMode.Everything, "Document and all associated files"),
        (DeleteMode.Images, "Only images"),
        (DeleteMode.Natives, "Only natives"),
        (DeleteMode.ImagesAndNatives, "Images and natives"),
    };
}
