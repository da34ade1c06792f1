/*
 * Builds the workspace pages of the main window: reports, saved searches, fields and one field's
 * detail with its choices, coding layouts, column views, scripts and templates. Each page method
 * returns a new element of one of three kinds. One is a ListPage driven by a ListPageSpec of
 * columns and row actions, one is a SetPage built from a spec factory, and one is a card page with
 * ribbon actions. Most actions that change something write through _project and then redraw by
 * calling ShowPage with the page's name, or ReloadProject, so the page is rebuilt from current
 * state. The field page keeps its field name in a captured variable that Save updates after a
 * rename, so later rebuilds look up the renamed field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Fluent;
using Microsoft.Win32;
using Studio.App.Pages;
using Studio.Core.Workspaces;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats;
using Studio.Search;

namespace Studio.App;

/// <summary>
/// The main window: a ribbon to run anything, document pages to look at and the operation's result.
/// </summary>
public partial class MainWindow : RibbonWindow
{
    /// <summary>
    /// The stored files and their verification, the backup, and the change history.
    /// </summary>
    private FrameworkElement ReportsPage()
    {
        // Cards are collected in the order they appear and handed to CardsPageWithActions as one
        // array at the end.
        var queued = new List<UIElement>();
        // Both checks must pass. When either fails, the two workspace-file actions below get a
        // null handler instead of a callback, and a save-first card replaces the file and backup
        // cards.
        var ready = WorkspaceReady() && _workspace != null;
        if (ready)
        {
            // The count and the summed size describe every stored file. For example, files of 10,
            // 20 and 30 bytes give a Sum of 60, which is formatted by DeliveryPackager.Size.
            var files = _workspace.Store.All();
            queued.Add(Ui.Card("Files copied into the workspace", Lines(
                $"{files.Count:N0} files, {Studio.Formats.Delivery.DeliveryPackager.Size(files.Sum(f => f.Size))}.",
                "Verify every copy hashes each file again and compares it with the hash it was stored with."),
                null, false));
            queued.Add(Ui.Card("Backup", Ui.Text(
                "The whole workspace, every file included, in one file. Every file is checked when it's restored.", true, 13),
                null, false));
        }
        else queued.Add(SaveFirstCard("Verifying copies and backing up"));
        // The change history card is added whether or not the workspace is ready, since its action
        // doesn't depend on it.
        queued.Add(Ui.Card("Change history", Ui.Text(
            "Everything done to the documents, newest first.", true, 13), null, false));
        // The history action always has a handler. The verify and backup actions pass a null
        // handler when ready is false.
        return CardsPageWithActions(new[]
        {
            new RibbonAction("Files", "Verify every copy", "\uE9D5",
                "Hash every stored file again and compare it with the hash it was stored with.",
                ready ? () => CheckStoredFiles_Click(this, new RoutedEventArgs()) : null),
            new RibbonAction("Backup", "Back up now", "\uE8F1",
                "The whole workspace, every file included, in one file.",
                ready ? () => BackUpWorkspace_Click(this, new RoutedEventArgs()) : null),
            ChangeHistoryAction("See and undo past changes.")
        }, queued.ToArray());
    }

    /// <summary>Open the change history.</summary>
    private RibbonAction ChangeHistoryAction(string tip) => new("History", "Open change history",
        "\uE81C", tip, () => ChangeHistory_Click(this, new RoutedEventArgs()));

    /// <summary>Saved searches, opened for each one.</summary>
    private FrameworkElement SavedSearchesPage()
    {
        // The searches are read once when the page is built. Changes made elsewhere show only
        // after the page is rebuilt.
        var searches = _project.SavedSearches.All();
        return new ListPage(new ListPageSpec
        {
            Noun = "saved searches", NewLabel = "New search", New = () => NewSavedSearch_Click(this, new RoutedEventArgs()),
            Views = [ "All saved searches" ],
            Columns =
            [
                new ListColumn { Header = "Name", Value = o => ((SavedSearch)o).Name, Link = true, Width = 240 },
                new ListColumn { Header = "Folder", Value = o => SearchFolderPath((SavedSearch)o), PickFilter = true, Width = 170 },
                new ListColumn { Header = "Search", Value = o => ((SavedSearch)o).Describe(), Width = 380 },
                new ListColumn { Header = "Families", Value = o => ((SavedSearch)o).IncludeFamilies ? "Yes" : "No", PickFilter = true, Width = 90 },
                new ListColumn { Header = "Notes", Value = o => ((SavedSearch)o).Notes ?? "", Width = 200 }
            ],
            Items = [.. searches.Cast<object>()], Open = o => OpenSavedSearch((SavedSearch)o),
            DefaultAction = new ListAction("Manage", "Edit, rename, move and delete saved searches.",
                _ => SavedSearches_Click(this, new RoutedEventArgs()), false),
            MoreActions =
            [
                new ListAction("Delete", "Delete the selected saved searches.", rows =>
                {
                    // When the user declines, the method returns before anything is deleted. The
                    // row count goes into the confirmation text.
                    if (!ConfirmDelete("saved searches", rows.Count)) return;
                    // Each selected search is deleted by its Id, and SavedSearchesChanged is
                    // called once after the loop, not after each delete.
                    foreach (var r in rows.Cast<SavedSearch>()) _project.SavedSearches.Delete(r.Id);
                    SavedSearchesChanged();
                })
            ],
            EmptyGlyph = "\uE721", EmptyText = "No saved searches yet. A saved search keeps conditions, words, or both, to use again."
        });
    }

    /// <summary>Indexes, opened from the nav.</summary>
    private FrameworkElement SearchIndexesPage() => CardsPageWithActions(new[]
    {
        new RibbonAction("Search", "Search words", "\uE721", "Open the word search.", () => FromPage(Search_Click))
    }, Ui.Card("Word index", Lines("Every document's text and fields, for word searches.",
        $"{_project.Documents.Count:N0} documents in this workspace."), null, false));

    /// <summary>Undo and the history, opened from the nav.</summary>
    private FrameworkElement ChangeHistoryPage() => CardsPageWithActions(
        new[] { ChangeHistoryAction("See and undo past changes.") },
        Ui.Card("Change history", Ui.Text("Everything done to the documents, newest first. Any change can be undone.", true, 13), null, false));

    /// <summary>Reviewer stats, from the nav.</summary>
    private FrameworkElement ReviewerStatsPage() => CardsPageWithActions(
        new[] { ChangeHistoryAction("See who changed what.") },
        Ui.Card("Reviewer stats", Ui.Text("Who coded what, and how many documents, from the change history.", true, 13), null, false));

    /// <summary>The fields.</summary>
    private FrameworkElement FieldsPage()
    {
        // Fields.All is read once here, and both the rows and the choice counts come from this
        // build.
        var fields = _project.Fields.All;
        return new ListPage(new ListPageSpec
        {
            Noun = "fields", NewLabel = "New field", New = () =>
            {
                // New field opens no dialog. It switches to the document page and opens the side
                // panels there.
                ShowPage(Docs, false);
                // IsChecked is a nullable bool, so comparing with true treats an unset toggle as
                // off.
                SetPanels(true, FamilyToggle.IsChecked == true);
            },
            Views = [ "All Fields" ],
            Columns =
            [
                new ListColumn { Header = "Name", Value = o => ((Field)o).Name, Link = true, Width = 240 },
                new ListColumn { Header = "Type", Value = o => ((Field)o).Type.DisplayName(), PickFilter = true, Width = 150 },
                new ListColumn { Header = "Choices", Value = o => ((Field)o).Type.IsChoice()
                    ? _project.Fields.Choices(((Field)o).Name).Count.ToString("N0", CultureInfo.CurrentCulture) : "", Width = 90 },
                new ListColumn { Header = "Locked", Value = o => ((Field)o).Locked ? "Yes" : "No", PickFilter = true, Width = 90 },
                new ListColumn { Header = "Order", Value = o => (((Field)o).Position + 1).ToString("N0", CultureInfo.CurrentCulture), Width = 80 }
            ],
            Items = [.. fields.Cast<object>()],
            Open = o => ShowItem(((Field)o).Name, FieldPage(((Field)o).Name), ((Field)o).Name),
            Edit = o => ShowItem(((Field)o).Name, FieldPage(((Field)o).Name, true), ((Field)o).Name),
            DefaultAction = new ListAction("Edit", "Open the first selected field to change it.",
                rows => ShowItem(((Field)rows[0]).Name, FieldPage(((Field)rows[0]).Name, true), ((Field)rows[0]).Name)),
            MoreActions =
            [
                new ListAction("Lock", "Stop the selected fields being changed by tagging or scripts.", rows =>
                {
                    // Each selected field is locked by name, then the list is rebuilt so the
                    // Locked column shows the new state.
                    foreach (var f in rows.Cast<Field>()) _project.Fields.SetLocked(f.Name, true);
                    ShowPage("Fields", true);
                }),
                new ListAction("Unlock", "Let the selected fields be changed again.", rows =>
                {
                    // Same as Lock with false. A field that is already unlocked is passed to
                    // SetLocked again.
                    foreach (var f in rows.Cast<Field>()) _project.Fields.SetLocked(f.Name, false);
                    ShowPage("Fields", true);
                })
            ],
            EmptyGlyph = "\uE8EC"
        });
    }

    /// <summary>Field information, and a field's choices for the choice types.</summary>
    private FrameworkElement FieldPage(string startName, bool edit = false)
    {
        // This variable is captured by the factory below and changed by Save after a rename. Each
        // rebuild looks the field up under its current name, not the name the page opened with.
        var name = startName;
        return new SetPage(() =>
        {
            // When no field has that name, because it was deleted or renamed outside this page,
            // the page shows only an info bar and a way back.
            var field = _project.Fields.Find(name);
            if (field is null)
                return new SetPageSpec
                {
                    Kind = "Field", Title = name,
                    InfoBar = "That field isn't here any more.",
                    Back = () => ShowPage("Fields", true)
                };
            var all = _project.Fields.All;
            // The position of this field in the full list is found by Id. FindIndex gives -1 when
            // it is missing, and the Index below clamps that to 0 with Math.Max.
            var at = all.ToList().FindIndex(f => f.Id == field.Id);
            var cards = new List<SetCard>
            {
                new()
                {
                    // The field keys are what Save receives in values. Only name and locked are
                    // read back, because type and order are read-only here.
                    Title = "Field information",
                    Fields =
                    [
                        new SetField { Key = "name", Label = "Name", Value = field.Name, Required = true },
                        new SetField { Key = "type", Label = "Type", Value = field.Type.DisplayName(),
                            Kind = SetFieldKind.ReadOnly, Help = "Change the type from the Fields panel beside the documents." },
                        new SetField { Key = "locked", Label = "Locked", Value = field.Locked ? "Yes" : "No",
                            Kind = SetFieldKind.YesNo, Help = "A locked field can't be changed by tagging or scripts." },
                        new SetField { Key = "order", Label = "Order", Value = (field.Position + 1).ToString(CultureInfo.InvariantCulture),
                            Kind = SetFieldKind.ReadOnly }
                    ]
                }
            };
            // Child tabs are added only for choice types, and their content is built by a
            // delegate, not created here.
            var childTabs = new List<(string Label, Func<UIElement> Content)>();
            if (field.Type.IsChoice())
            {
                // The name is copied into a local so the Choices tab keeps the name this spec was
                // built with.
                var fieldName = field.Name;
                childTabs.Add(("Choices", () => ChoicesEditor(fieldName)));
            }
            return new SetPageSpec
            {
                Kind = "Field", Title = field.Name,
                Cards = cards, ChildTabs = childTabs,
                Back = () => ShowPage("Fields", true),
                Delete = () =>
                {
                    // The confirmation says every value in the field goes with it. If it is
                    // declined, nothing is removed.
                    if (!ConfirmDelete($"the field “{field.Name}” and every value in it", 1)) return;
                    try
                    {
                        // The field is removed first, then the project is reloaded with a status
                        // message, and then the list is shown. Only invalid-operation and argument
                        // errors are caught and shown.
                        _project.Fields.Remove(field.Name);
                        ReloadProject($"Deleted the field “{field.Name}”.");
                        ShowPage("Fields", true);
                    }
                    catch (Exception e) when (e is InvalidOperationException or ArgumentException)
                    {
                        // On failure the page stays open and the error is shown. The list is not
                        // reloaded.
                        ShowError("The field couldn't be deleted.", e);
                    }
                },
                Index = Math.Max(0, at), Count = all.Count, Move = i => ShowItem(all[i].Name, FieldPage(all[i].Name), all[i].Name),
                Save = values =>
                {
                    try
                    {
                        // The new name is trimmed, and a rename happens only when the result is
                        // non-empty and differs from the current name. For example, " Status " on
                        // the field Status trims to Status, so no rename happens.
                        if (values.TryGetValue("name", out var n) && n.Trim() is { Length: > 0 } fixedName && fixedName != field.Name)
                        {
                            // Rename runs before SetLocked because the lock below is set under the
                            // new name.
                            _project.Fields.Rename(field.Name, fixedName);
                            // The captured name changes only after Rename returns. If Rename
                            // throws, the page keeps looking up the old name.
                            name = fixedName;
                        }
                        // Any value other than exactly "Yes" unlocks the field.
                        if (values.TryGetValue("locked", out var locked))
                            _project.Fields.SetLocked(name, locked == "Yes");
                        // The reload message, the item title and the breadcrumb all use the name
                        // after any rename.
                        ReloadProject($"Saved the field “{name}”.");
                        _itemTitle = name;
                        UpdateBreadcrumb();
                        // Returning null means the save succeeded.
                        return null;
                    }
                    catch (Exception e) when (e is ArgumentException or InvalidOperationException or KeyNotFoundException)
                    {
                        // A failed save returns the exception's message as Save's result instead
                        // of throwing. A rename that already succeeded before the failure is not
                        // undone.
                        return e.Message;
                    }
                }
            };
        }, edit);
    }

    /// <summary>A choice field's choices, with add and remove.</summary>
    private UIElement ChoicesEditor(string fieldName)
    {
        // One panel is returned for the life of the tab. Build clears it and fills it again, so
        // adds and removes redraw in place.
        var panel = new StackPanel();
        void Build()
        {
            panel.Children.Clear();
            // The ordered choices are read again on every Build, so the list and the positions
            // follow the latest state.
            var choices = _project.Fields.OrderedChoices(fieldName).ToList();
            panel.Children.Add(Ui.Card("Choices", Ui.Text(
                choices.Count == 0 ? "This field has no choices yet." : choices.Count + " choices, in the order they're used.",
                true, 13), null, false));
            // The add row is made again on each Build, so a successful add leaves a new, empty
            // text box.
            var add = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 8) };
            var newChoice = new System.Windows.Controls.TextBox { Width = 320, Margin = new Thickness(0, 0, 8, 0), VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
            var addButton = new System.Windows.Controls.Button
            {
                Style = (Style)FindResource("AppButton"), Content = "Add choice", MinWidth = 120, Height = 32
            };
            // The text goes to AddChoice as typed, with no trimming here. Checking the value is
            // left to AddChoice and the exceptions caught below.
            addButton.Click += (_, _) =>
            {
                try
                {
                    _project.Fields.AddChoice(fieldName, newChoice.Text);
                    ReloadProject();
                    // Build runs only after ReloadProject. On failure, Build is skipped, so the
                    // typed text stays in the box.
                    Build();
                }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException)
                {
                    ShowError("The choice couldn't be added.", e);
                }
            };
            add.Children.Add(newChoice);
            add.Children.Add(addButton);
            panel.Children.Add(add);
            // Each choice is paired with its zero-based index, and the index is shown plus one.
            // The third choice shows Position 3.
            foreach (var (choice, at) in choices.Select((c, i) => (c, i)))
            {
                // Replace is null, so the row offers no replace action, only Remove.
                var row = new SetRow
                {
                    Title = choice, Kind = "Choice",
                    Detail = $"Position {at + 1:N0}",
                    Editable = true, Replace = null
                };
                // Each row's Remove captures that row's choice text, not the loop index.
                row.Remove = () =>
                {
                    if (!ConfirmDelete($"the choice “{choice}”", 1)) return;
                    try
                    {
                        // Removal goes through ChoiceEdits.Replace with this one choice, a null
                        // replacement and true.
                        ChoiceEdits.Replace(_project, fieldName, [choice], null, true);
                        ReloadProject();
                        Build();
                    }
                    catch (Exception e) when (e is ArgumentException or InvalidOperationException)
                    {
                        ShowError("The choice couldn't be removed.", e);
                    }
                };
                panel.Children.Add(row);
            }
        }
        // The first Build happens before the panel is returned. Every later Build comes from an
        // add or a remove.
        Build();
        return panel;
    }

    /// <summary>The layouts from the coding tab's menu, opened for one to edit.</summary>
    private FrameworkElement LayoutsPage()
    {
        // Layouts are read once, and the in-use Id below is fixed for this build of the page.
        var layouts = _project.CodingLayouts.All();
        // With no layout set as in use, the first layout counts as in use. With no layouts at all
        // the value is null, and no row shows the marker.
        var inUse = _project.CodingLayouts.InUse ?? layouts.FirstOrDefault()?.Id;
        return new ListPage(new ListPageSpec
        {
            Noun = "coding layouts", NewLabel = "New coding layout", New = () => OpenLayoutBuilder(null),
            Views = [ "All coding layouts" ],
            Columns =
            [
                new ListColumn { Header = "Name", Value = o => ((CodingLayout)o).Name, Link = true, Width = 240 },
                new ListColumn { Header = "Review page", Value = o => ((CodingLayout)o).Id == inUse
                    ? "Opens with this one" : "", Width = 140 },
                new ListColumn { Header = "Fields", Value = o => ((CodingLayout)o).Fields.Count.ToString("N0", CultureInfo.CurrentCulture), Width = 80 },
                new ListColumn { Header = "Categories", Value = o => string.Join(", ", ((CodingLayout)o).Categories()
                    .Select(c => c.Item1.Name).Where(n => n.Length > 0)), Width = 260 },
                new ListColumn { Header = "Required", Value = o => string.Join(", ", ((CodingLayout)o).Fields
                    .Where(f => f.Required).Select(f => f.Shown)), Width = 260 }
            ],
            Items = [.. layouts.Cast<object>()], Open = o => OpenLayoutBuilder((CodingLayout)o),
            DefaultAction = new ListAction("Edit", "Open the first selected coding layout in the editor.",
                rows => OpenLayoutBuilder((CodingLayout)rows[0])),
            MoreActions =
            [
                new ListAction("Duplicate", "Make a copy of the first selected coding layout and open it to change.",
                    rows => DuplicateLayout((CodingLayout)rows[0])),
                new ListAction("Use on the review page", "The review page opens with the first selected coding layout. Each reviewer can still pick another there.", rows =>
                {
                    // The choice is saved on the project, then passed to the coding view if one
                    // exists, and then the list is rebuilt to move the marker.
                    _project.CodingLayouts.InUse = ((CodingLayout)rows[0]).Id;
                    _coding?.UseLayout(((CodingLayout)rows[0]).Id);
                    ShowPage("Layouts", true);
                }),
                new ListAction("Delete", "Delete the selected coding layouts.", rows =>
                {
                    if (!ConfirmDelete("coding layouts", rows.Count)) return;
                    // Layouts are deleted by Id after one confirmation that covers every selected
                    // row.
                    foreach (var r in rows.Cast<CodingLayout>()) _project.CodingLayouts.Delete(r.Id);
                    ShowPage("Layouts", true);
                })
            ],
            EmptyGlyph = "\uE8A1", EmptyText = "No coding layouts yet. A coding layout picks the fields reviewers tag, in sections, and which are required."
        });
    }

    /// <summary>The saved column views, to switch the document list to.</summary>
    private FrameworkElement ViewsPage()
    {
        // Views are read once, when this page is built.
        var views = ColumnViews.All(_project);
        return new ListPage(new ListPageSpec
        {
            Noun = "views", NewLabel = "Save the grid's columns", New = SaveGridColumnsAsView,
            Views = [ "All Views" ],
            Columns =
            [
                new ListColumn { Header = "Name", Value = o => ((Studio.Core.Workspaces.ColumnView)o).Name, Link = true, Width = 240 },
                new ListColumn { Header = "Columns", Value = o => ((Studio.Core.Workspaces.ColumnView)o).Columns.Count.ToString("N0", CultureInfo.CurrentCulture), Width = 90 },
                new ListColumn { Header = "Fields", Value = o => string.Join(", ",
                    ((Studio.Core.Workspaces.ColumnView)o).Columns.Select(c => c.Name)), Width = 520 }
            ],
            Items = [.. views.Cast<object>()],
            Open = o =>
            {
                // Open and the Use action do the same two steps. Showing the document page comes
                // before ApplyView, which gets each saved column's name and width converted to a
                // ViewColumn.
                var view = (Studio.Core.Workspaces.ColumnView)o;
                ShowPage(Docs, false);
                ApplyView(view.Columns.Select(c => new ViewColumn(c.Name, c.Width)).ToList());
            },
            DefaultAction = new ListAction("Use", "Show the first selected view's columns in the document list.", rows =>
            {
                var view = (Studio.Core.Workspaces.ColumnView)rows[0];
                ShowPage(Docs, false);
                ApplyView(view.Columns.Select(c => new ViewColumn(c.Name, c.Width)).ToList());
            }),
            MoreActions =
            [
                new ListAction("Delete", "Delete the selected views.", rows =>
                {
                    if (!ConfirmDelete("views", rows.Count)) return;
                    // Views are deleted by Name, so the name is what identifies a view here.
                    foreach (var r in rows.Cast<Studio.Core.Workspaces.ColumnView>()) ColumnViews.Delete(_project, r.Name);
                    ShowPage("Views", true);
                })
            ],
            EmptyGlyph = "\uE8FD", EmptyText = "No views yet. A view keeps the document list's columns, in order, to switch to later."
        });
    }

    /// <summary>Name and save the document list as it is now, as a column view.</summary>
    private void SaveGridColumnsAsView()
    {
        // The dialog starts with an empty name. A cancelled, empty or whitespace-only answer
        // returns without saving.
        var name = IdDialog.Ask(this, "Save a view", "A name for the document list's columns as they are now.", "", "Save");
        if (string.IsNullOrWhiteSpace(name)) return;
        // The name is trimmed, and the grid's current columns are copied by name and width in
        // their current order.
        ColumnViews.Save(_project, new Studio.Core.Workspaces.ColumnView(name.Trim(),
            GridViewColumns().Select(c => new ColumnViewColumn(c.Name, c.Width)).ToList()));
        ShowPage("Views", true);
    }

    /// <summary>The project's settings.</summary>
    private FrameworkElement ProjectDetailsPage() => new SetPage(WorkspacePageSpec, false);

    /// <summary>
    /// A card page whose one ribbon action opens the script library through FromPage.
    /// </summary>
    private FrameworkElement ScriptsPage() => CardsPageWithActions(new[]
    {
        new RibbonAction("Scripts", "Open the script library", "\uE943", "Run, make and share scripts.",
            () => FromPage(ScriptLibrary_Click))
    }, Ui.Card("Scripts", Ui.Text(
        "Scripts change many documents at once: fill fields, rename, clean up text, and more.", true, 13), null, false));

    /// <summary>
    /// Two ribbon actions. One saves this workspace as a template through its click handler, and
    /// the other runs UseTemplateHere.
    /// </summary>
    private FrameworkElement TemplatesPage() => CardsPageWithActions(new[]
    {
        new RibbonAction("Templates", "Save as a template", "\uE74E", "Keep how this workspace is set up, to start others from.", () => SaveAsTemplate_Click(this, new RoutedEventArgs())),
        new RibbonAction("Templates", "Use a template", "\uE8A5", "Add a template's fields, coding layouts, saved searches and column sets. Nothing already here changes.", UseTemplateHere)
    }, Ui.Card("Templates", Ui.Text(
        "Start other workspaces set up like this one: fields, choices, coding layouts, saved searches and column sets.",
        true, 13), null, false));

    /// <summary>Pick a saved template and add its parts to this project.</summary>
    private void UseTemplateHere()
    {
        // Without an open project there is nowhere to apply a template, so this returns.
        if (_project is null) return;
        var window = new TemplatesWindow(TemplatesWindow.Mode.Pick) { Owner = this };
        // The dialog is owned by this window. A cancel, or a close with nothing chosen, returns
        // before anything changes.
        if (window.ShowDialog() != true || window.Chosen is not { } chosen) return;
        try
        {
            // ApplyTo returns a result whose description goes into the reload message.
            var result = chosen.ApplyTo(_project);
            ReloadProject($"Used the template “{chosen.Name}”. {result.Describe()}.");
            ShowPage("Templates", true);
            // Skipped parts are listed one per line in an information dialog. It opens after the
            // page is reloaded and shown, so the added parts are already visible.
            if (result.Skipped.Count > 0)
                IdDialog.Show(this, IdDialogKind.Information, "Some parts weren't added", "The rest of the template was used.",
                    "OK", null, null, string.Join(Environment.NewLine, result.Skipped));
        }
        catch (Exception e) when (e is ArgumentException or InvalidDataException or IOException)
        {
            // Argument, invalid-data and IO errors show this message. Other exceptions are not
            // caught here.
            ShowError("The template couldn't be used.", e);
        }
    }
}
