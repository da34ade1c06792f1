/*
 * A dialog built in code with two modes. Pick lists stored templates, plus any opened from files,
 * and returns the selected one through Chosen. Save builds a template from the given project, a
 * typed name and the checked export profiles, writes it to the store or to a chosen file, and
 * reports the name through SavedName. Each mode sets DialogResult to true only on success, so
 * callers should read Chosen or SavedName only after ShowDialog returns true.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Studio.Core.Storage;
using Studio.Formats;

namespace Studio.App;

/// <summary>
/// Start a workspace from a template, or save this workspace as a template.
/// </summary>
internal sealed class TemplatesWindow : Window
{
    /// <summary>
    /// Fixed at construction; it decides which controls the constructor builds and so which actions
    /// can be reached.
    /// </summary>
    public enum Mode { Pick, Save }

    private readonly Mode mode;
    /// <summary>
    /// The source for a Save-mode template; when it is null, Save returns without doing anything.
    /// </summary>
    private readonly Project? project;
    private readonly ListBox list = new() { Height = 220 };
    private readonly TextBlock about = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), MinHeight = 36 };
    private readonly TextBox name = new() { Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Holds one CheckBox per export profile name in Save mode; Save reads the checked boxes'
    /// content back as the profile list.
    /// </summary>
    private readonly StackPanel profiles = new();

    public ProjectTemplate? Chosen { get; private set; }

    public string? SavedName { get; private set; }

    public TemplatesWindow(Mode mode, Project? project = null)
    {
        this.mode = mode;
        this.project = project;

        ToolUi.Setup(this, mode == Mode.Pick ? "New from Template" : "Save as Template", 560);
        Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/begdocs.ico"));
        about.Foreground = ToolUi.Muted;

        var body = new StackPanel { Margin = new Thickness(18) };
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };

        if (mode == Mode.Pick)
        {
            body.Children.Add(new TextBlock { Text = "Templates", FontWeight = System.Windows.FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            body.Children.Add(list);
            body.Children.Add(about);

            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            row.Children.Add(ToolUi.Button("Open a file…", (_, _) => OpenFile()));
            row.Children.Add(ToolUi.Button("Delete", (_, _) => Delete()));
            body.Children.Add(row);

            // Double-click works like the default button; Start ignores it when nothing is
            // selected.
            list.SelectionChanged += (_, _) => Describe();
            list.MouseDoubleClick += (_, _) => Start();

            var start = ToolUi.Button("Start workspace", (_, _) => Start(), true);
            start.IsDefault = true;
            buttons.Children.Add(start);

            // Runs after the handlers are attached, so setting the selection also refreshes the
            // summary.
            Fill(null);
        }
        else
        {
            body.Children.Add(new TextBlock { Text = "Template name", FontWeight = System.Windows.FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            // Prefills the field with the project's name, or an empty string when there is no
            // project.
            name.Text = project?.Name ?? "";
            body.Children.Add(name);

            if (project is not null)
            {
                body.Children.Add(ToolUi.Note(
                    $"Keeps {FilterText.Count(project.Fields.Count, "field")} with their choices, {FilterText.Count(project.CodingLayouts.All().Count, "coding layout")} and {FilterText.Count(project.SavedSearches.All().Count, "saved search")}. No documents.",
                    top: 6));
            }

            // Case-insensitive Distinct collapses names that differ only in case, so "Sales" and
            // "sales" give one checkbox.
            var exportPaths = LoadFileProfiles.ListExport().Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (exportPaths.Count > 0)
            {
                body.Children.Add(new TextBlock { Text = "Export profiles to include", FontWeight = System.Windows.FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) });
                foreach (var export in exportPaths)
                {
                    profiles.Children.Add(new CheckBox { Content = export, Margin = new Thickness(0, 2, 0, 2) });
                }
                // The scroller caps the checkbox list at 140 units high, and a long profile list
                // scrolls within it.
                body.Children.Add(new ScrollViewer { Content = profiles, MaxHeight = 140, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            }

            buttons.Children.Add(ToolUi.Button("Save to a file…", (_, _) => Save(toFile: true)));
            var save = ToolUi.Button("Save", (_, _) => Save(toFile: false), true);
            save.IsDefault = true;
            buttons.Children.Add(save);
        }

        var cancel = ToolUi.Button("Cancel", (_, _) => Close());
        cancel.IsCancel = true;
        buttons.Children.Add(cancel);
        body.Children.Add(buttons);
        Content = body;
    }

    private void Fill(string? select)
    {
        // Pairs each stored template with its path in the store.
        var items = ProjectTemplate.List().Select(t => new Item(t, ProjectTemplate.PathFor(t.Name))).ToList();
        list.ItemsSource = items;
        // Reselects the requested template by exact name, otherwise the first item, otherwise
        // nothing when the list is empty.
        list.SelectedItem = items.FirstOrDefault(i => i.Template.Name == select) ?? items.FirstOrDefault();
        // Called directly as well, because an empty list raises no selection change and the
        // empty-list hint would not appear.
        Describe();
    }

    private void Describe()
    {
        // Matches both no selection and an Item whose Template is null.
        if (list.SelectedItem is not Item { Template: { } t })
        {
            about.Text = list.Items.Count == 0 ? "No templates yet. Use Save as Template on a workspace, or Template from Workspace." : "";
            return;
        }

        // The field count is always listed; the other counts appear only when they are nonzero.
        // For example, 3 fields, 0 layouts and 2 searches give the field text and the search text
        // joined by ", ".
        var kept = new List<string> { FilterText.Count(t.Fields.Count, "field") };
        if (t.Layouts.Count > 0) kept.Add(FilterText.Count(t.Layouts.Count, "coding layout"));
        if (t.Searches.Count > 0) kept.Add(FilterText.Count(t.Searches.Count, "saved search"));
        if (t.ExportProfiles.Count > 0) kept.Add(FilterText.Count(t.ExportProfiles.Count, "export profile"));
        about.Text = string.Join(", ", kept) + (t.Source == null ? "" : "\nFrom " + t.Source);
    }

    private void OpenFile()
    {
        var dialog = new OpenFileDialog { Title = "Open a workspace template", Filter = "Project templates (*.begtemplate)|*.begtemplate;*.idtemplate" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var imported = ProjectTemplate.Load(dialog.FileName);
            // Copies the current items so the imported template is prepended only in this window's
            // list; a later Fill drops it.
            var items = list.ItemsSource is IEnumerable<Item> existing ? existing.ToList() : new List<Item>();
            items.Insert(0, new Item(imported, dialog.FileName));
            list.ItemsSource = items;
            list.SelectedIndex = 0;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            IdDialog.Show(this, IdDialogKind.Problem, "The template couldn't be opened", "That file isn't a workspace template, or it couldn't be read.", "OK", details: ex.Message);
        }
    }

    private void Delete()
    {
        // Delete works on the stored file for that name, so a template known only from an opened
        // file has no stored file and is skipped.
        if (list.SelectedItem is not Item { Template: { } t } || !File.Exists(ProjectTemplate.PathFor(t.Name)))
        {
            return;
        }

        if (IdDialog.Show(this, IdDialogKind.Question, $"Delete the template “{t.Name}”?", "Workspaces made from it aren't changed.", "Delete", secondary: "Cancel") != IdDialogChoice.Primary)
        {
            return;
        }

        ProjectTemplate.Delete(t.Name);
        // Refilling reloads from the store and selects the first item, which also discards
        // imported entries.
        Fill(null);
    }

    private void Start()
    {
        if (list.SelectedItem is not Item { Template: { } t })
        {
            return;
        }

        Chosen = t;
        // Setting DialogResult closes the modal window and returns true to the caller.
        DialogResult = true;
    }

    private void Save(bool toFile)
    {
        if (project == null)
        {
            return;
        }
        // The name is trimmed, so a name made only of spaces counts as empty.
        var templateName = name.Text.Trim();
        if (templateName.Length == 0)
        {
            IdDialog.Show(this, IdDialogKind.Information, "Name the template", "Type a name for the template.", "OK");
            return;
        }

        // Each checkbox's Content is the profile name string set in the constructor.
        var exportPaths = this.profiles.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Content!).ToList();
        // The template is built before any dialog, so cancelling simply discards it.
        var template = ProjectTemplate.From(project, templateName, exportPaths);

        string? path = null;
        if (toFile)
        {
            // The suggested file name is the template name passed through SafeName, with the
            // template extension added.
            var dialog = new SaveFileDialog { Title = "Save the template", Filter = "Project templates (*.begtemplate)|*.begtemplate;*.idtemplate", FileName = LoadFileProfiles.SafeName(templateName) + ".begtemplate" };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            path = dialog.FileName;
        }
        else if (File.Exists(ProjectTemplate.PathFor(templateName)) && IdDialog.Show(this, IdDialogKind.Question, $"Replace the template “{templateName}”?", "There's already a template with that name.", "Replace", secondary: "Cancel") != IdDialogChoice.Primary)
        {
            return;
        }

        try
        {
            // path stays null unless a file was chosen in the save dialog.
            template.Save(path);
            SavedName = templateName;
            DialogResult = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The window stays open after a failure, so the user can change the name or folder and
            // try again.
            IdDialog.Show(this, IdDialogKind.Problem, "The template wasn't saved", "The file couldn't be written. Check the folder and try again.", "OK", details: ex.Message);
        }
    }

    /// <summary>
    /// ToString supplies the list's display text from the template name.
    /// </summary>
    private sealed record Item(ProjectTemplate Template, string? Path) { public override string ToString() => Template.Name; }
}
