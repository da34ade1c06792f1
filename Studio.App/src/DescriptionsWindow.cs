/*
 * Lets the user keep description templates in the project's privilege log, edit one with a live
 * preview, and write filled-in descriptions onto a chosen set of log rows. The constructor builds
 * the layout, wires list selection to the editor and editor changes to Preview, then calls Fill to
 * load the template list. Targets resolves the chosen rows from fresh log entries each time it is
 * called, and SetTopic, Preview and Apply all go through it. Apply saves the editor's template
 * first, applies it, saves the changed rows, derives attachment descriptions and reports counts.
 * Changed is set so the owner can tell the log was written to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Studio.Core.PrivilegeLogs;
using Studio.Core.Storage;
using Studio.App.Pages;

namespace Studio.App;

/// <summary>
/// Writing privilege log descriptions from templates: the templates on the left,
/// an editor with a live preview, and which rows to write.
/// </summary>
internal sealed class DescriptionsWindow : Window
{
    readonly Project _project;
    /// <summary>
    /// Rows picked when the window opened; Targets matches them by Id against freshly read entries,
    /// so it works on their current values rather than these copies.
    /// </summary>
    readonly IReadOnlyList<LogEntry> _picked;
    readonly ListBox _list;
    readonly TextBox _name, _text;
    readonly TextBlock _preview, _warn;
    readonly ComboBox _which;
    readonly CheckBox _overwrite;
    /// <summary>
    /// Set to true by SetTopic and Apply once they reach their write step, for the caller to read
    /// after the window closes.
    /// </summary>
    public bool Changed { get; private set; }

    public DescriptionsWindow(Project project, IReadOnlyList<LogEntry> picked)
    {
        _project = project;
        _picked = picked;
        ToolUi.Setup(this, "Descriptions", 820);

        // Seeds starting templates only when the log has none, so a log that already has templates
        // is left as it is.
        if (project.PrivilegeLog.Templates().Count == 0) project.PrivilegeLog.AddStartingTemplates();

        // The "picked" choice is offered and preselected only when rows were picked; otherwise the
        // default is rows with no description.
        _which = LogUi.Pick(
            picked.Count > 0 ? new[] { "picked", "empty", "all" } : new[] { "empty", "all" },
            picked.Count > 0 ? "picked" : "empty",
            w => w switch
            {
                "picked" => $"The {picked.Count:N0} picked rows",
                "empty" => "Every row with no description yet",
                _ => "Every row"
            });

        _list = new ListBox { MinHeight = 220 };

        var left = new DockPanel { Width = 250, Margin = new Thickness(0, 0, 16, 0) };
        var lrow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        lrow.Children.Add(ToolUi.Button("New", (_, _) =>
        {
            // Clearing the selection makes SaveTemplate treat the wording as a new template,
            // unless its name matches an existing one. Setting _text below fires TextChanged,
            // which refreshes the preview.
            _list.SelectedItem = null;
            _name.Text = "New template";
            _text.Text = "Confidential [DocType] from [Author] to [Attorney] regarding [Topic].";
        }));
        lrow.Children.Add(ToolUi.Button("Delete", (_, _) => DeleteTemplate()));
        DockPanel.SetDock(lrow, Dock.Bottom);
        left.Children.Add(lrow);
        left.Children.Add(_list);

        _name = LogUi.Box();
        _text = LogUi.Box("", true, 90);
        var fields = string.Join("   ", DescriptionTemplates.Fields.Select(f => $"[{f.Name}]"));
        var right = new StackPanel();
        right.Children.Add(LogUi.Form(
            ("Template name", _name),
            ("Wording", _text)));
        right.Children.Add(ToolUi.Note($"Fields you can use: {fields}", 4));
        right.Children.Add(new TextBlock
        {
            Text = "On the first row it would read:",
            Foreground = Ui.Muted,
            Margin = new Thickness(0, 10, 0, 0)
        });
        _preview = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Ui.Brush("TextStrong"),
            Margin = new Thickness(0, 4, 0, 0)
        };
        _warn = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(180, 35, 24))
        };
        right.Children.Add(_preview);
        right.Children.Add(_warn);
        var save = ToolUi.Button("Save template", (_, _) => SaveTemplate());
        save.Margin = new Thickness(0, 10, 0, 0);
        save.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        right.Children.Add(save);

        right.Children.Add(LogUi.Form(
            ("Write descriptions for", _which),
            ("", _overwrite = new CheckBox { Content = "Also replace descriptions written or edited by hand" })));

        var topic = LogUi.Box();
        var setTopic = ToolUi.Button("Set topic", (_, _) => SetTopic(topic.Text));
        DockPanel.SetDock(setTopic, Dock.Right);
        setTopic.Margin = new Thickness(8, 0, 0, 0);
        var tp = new DockPanel();
        tp.Children.Add(setTopic);
        tp.Children.Add(topic);
        right.Children.Add(LogUi.Form(("Topic for those rows", tp)));
        right.Children.Add(ToolUi.Note(
            "The topic fills [Topic], for example \"the supply contract\". Rows keep their own topic once set; set it before writing descriptions.",
            2));

        var split = new DockPanel();
        DockPanel.SetDock(left, Dock.Left);
        split.Children.Add(left);
        split.Children.Add(right);

        var page = new StackPanel { Margin = new Thickness(18) };
        page.Children.Add(ToolUi.Note(
            "A template is wording with fields in brackets, filled from each row. Rows whose description was written by hand are left alone unless you say otherwise; each row can still be edited on its own.",
            0));
        split.Margin = new Thickness(0, 12, 0, 0);
        page.Children.Add(split);
        page.Children.Add(LogUi.Buttons(LogUi.Ok("Write descriptions", (_, _) => Apply()), LogUi.Cancel(this, "Close")));
        Content = page;

        // Loading a template writes _text, which fires Preview. A null selection, from New or from
        // Fill clearing the list, leaves the editor as it is.
        _list.SelectionChanged += (_, _) =>
        {
            if (_list.SelectedItem is ListBoxItem { Tag: DescriptionTemplate t })
            {
                _name.Text = t.Name;
                _text.Text = t.Text;
            }
        };
        _text.TextChanged += (_, _) => Preview();

        Fill();
        // Selecting the first template loads it into the editor, which also draws the first
        // preview.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
    }

    /// <summary>
    /// Rebuilds the list from the log. select is compared to each name exactly, so after a save the
    /// saved template is reselected and reloaded with its trimmed text.
    /// </summary>
    void Fill(string? select = null)
    {
        _list.Items.Clear();
        foreach (var t in _project.PrivilegeLog.Templates())
        {
            var item = new ListBoxItem { Content = t.Name, Tag = t, ToolTip = t.Text };
            _list.Items.Add(item);
            if (t.Name == select) _list.SelectedItem = item;
        }
    }

    /// <summary>
    /// "empty" counts whitespace-only descriptions as empty; any other choice returns every entry.
    /// </summary>
    IReadOnlyList<LogEntry> Targets()
    {
        var all = _project.PrivilegeLog.Entries();
        return LogUi.Picked<string>(_which) switch
        {
            "picked" => all.Where(e => _picked.Any(p => p.Id == e.Id)).ToList(),
            "empty" => all.Where(e => e.Description.Trim().Length == 0).ToList(),
            _ => all
        };
    }

    void Preview()
    {
        var unknown = DescriptionTemplates.UnknownFields(_text.Text);
        _warn.Text = unknown.Count > 0 ? $"Not a field: {string.Join(", ", unknown.Select(u => $"[{u}]"))}" : "";

        // Falls back to the log's first row when the target set is empty, for example when no row
        // lacks a description, so a preview still shows.
        var sample = Targets().FirstOrDefault() ?? _project.PrivilegeLog.Entries().FirstOrDefault();
        if (sample is null) { _preview.Text = "(The log has no rows yet.)"; return; }
        var byId = _project.PrivilegeLog.Entries(matchable: true).ToDictionary(e => e.Id);
        _preview.Text = DescriptionTemplates.Fill(_text.Text, sample, new PeopleList(_project.PrivilegeLog.People()), byId);
    }

    /// <summary>
    /// Returns null, and saves nothing, when the name or wording is blank or the wording has an
    /// unknown field; Apply stops on that null.
    /// </summary>
    DescriptionTemplate? SaveTemplate()
    {
        if (_name.Text.Trim().Length == 0 || _text.Text.Trim().Length == 0) return null;
        var unknown = DescriptionTemplates.UnknownFields(_text.Text);
        if (unknown is { Count: > 0 })
        {
            IdDialog.Show(this, IdDialogKind.Problem, "That wording has a field we don't know",
                $"{string.Join(", ", unknown.Select(u => $"[{u}]"))} isn't one of the fields. Check the spelling.");
            return null;
        }
        // The selected template keeps its Id only if its name is unchanged. Otherwise a
        // case-insensitive name match is used: with "Email" selected and "email" typed, the exact
        // check fails and the lookup finds "Email". If the typed name matches nothing, the Id
        // stays 0 and the selected template is not renamed.
        var id = _list.SelectedItem is ListBoxItem { Tag: DescriptionTemplate t } && t.Name == _name.Text.Trim()
            ? t.Id : 0;
        if (id == 0 && _project.PrivilegeLog.Templates().FirstOrDefault(x =>
                x.Name.Equals(_name.Text.Trim(), StringComparison.CurrentCultureIgnoreCase)) is { } same) id = same.Id;
        var saved = _project.PrivilegeLog.SaveTemplate(new DescriptionTemplate
        {
            Id = id,
            Name = _name.Text.Trim(),
            Text = _text.Text.Trim()
        });
        Fill(saved.Name);
        return saved;
    }

    void DeleteTemplate()
    {
        // Deletes without asking; with nothing selected it does nothing.
        if (_list.SelectedItem is not ListBoxItem { Tag: DescriptionTemplate t }) return;
        _project.PrivilegeLog.DeleteTemplate(t.Id);
        Fill();
    }

    void SetTopic(string topic)
    {
        var targets = Targets();
        // A blank topic or an empty target set writes nothing.
        if (targets.Count == 0 || topic.Trim().Length == 0) return;
        var log = _project.PrivilegeLog;
        var rows = new List<LogEntry>();
        // Each row is copied with the trimmed topic, so the list passed to Save holds new records,
        // not the targets themselves.
        rows.AddRange(targets.Select(e => e with { Topic = topic.Trim() }));
        log.Save(rows, "Here", $"Set the topic of {targets.Count:N0} privilege log rows");
        Changed = true;
        // Refreshes the preview so [Topic] shows the new value.
        Preview();
    }

    void Apply()
    {
        // Saving first means the wording in the editor, not the stored copy, is what gets applied.
        var template = SaveTemplate();
        if (template is null) return;
        var rows = Targets();
        var log = _project.PrivilegeLog;
        var people = new PeopleList(log.People());
        var byId = log.Entries(matchable: true).ToDictionary(e => e.Id);
        // An indeterminate checkbox counts as unchecked. Only rows the template actually altered
        // come back in changed.
        var changed = DescriptionTemplates.Apply(template, rows, people, byId, overwriteManual: _overwrite.IsChecked == true);
        if (changed.Count > 0)
            log.Save(changed, "Here", $"Wrote {changed.Count:N0} privilege log descriptions from \"{template.Name}\"");

        // Attachments take their parent's description rule; the derived ones
        // follow without being listed one by one.
        var derived = PrivilegeLogFill.DeriveAttachmentDescriptions(log);
        // Set even when no row changed, since attachment derivation may still have written to the
        // log.
        Changed = true;
        // Re-reads the log after the saves and counts only rows written in this run whose
        // description still has an unfilled field.
        var leftBlank = log.Entries().Count(e =>
                            changed.Any(c => c.Id == e.Id) && DescriptionTemplates.HasGaps(e.Description));
        // For example, 10 target rows with 7 changed gives 3 kept. If every count is zero, the
        // message body is empty.
        var kept = rows.Count - changed.Count;
        IdDialog.Show(this, IdDialogKind.Information, $"Wrote {changed.Count:N0} descriptions",
            (kept > 0 ? $"{kept:N0} rows were left as they were (written by hand, or already the same). " : "") +
            (derived > 0 ? $"{derived:N0} attachments took their parent's wording. " : "") +
            (leftBlank > 0 ? $"{leftBlank:N0} still have a [field] with nothing to fill it; the checks list them." : ""));
    }
}
