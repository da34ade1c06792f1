using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

using Studio.Core;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Core.Workspaces;

namespace Studio.Formats;

/// <summary>
/// A project template: the coding fields, the coding layouts, the saved
/// searches and the export profiles a new project should start with.
///
/// It is a single JSON document, so it can be saved, shared and reused.
/// </summary>
public sealed class ProjectTemplate
{
    /// <summary>
    /// Save and List use this extension. A different extension would hide saved templates from
    /// List.
    /// </summary>
    public const string Extension = ".begtemplate";
    public const string FileFilter = "Project templates (*.begtemplate)|*.begtemplate;*.idtemplate";

    /// <summary>Where the templates are kept.</summary>
    public static string Folder { get; set; }
        = Path.Combine(AppFolders.Roaming, "Begdocs", "Templates");

    internal const string FormatName = "ID.Workbench.ProjectTemplate";

    public string Format { get; set; } = FormatName;
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? Source { get; set; }

    public string Kind { get; set; } = "Project";
    public const string WorkspaceKind = "Workspace";
    public bool IsWorkspaceTemplate
        => String.Equals(Kind, WorkspaceKind, StringComparison.OrdinalIgnoreCase);

    public List<TemplateField> Fields { get; set; } = new();
    public List<TemplateLayout> Layouts { get; set; } = new();
    public List<TemplateSearch> Searches { get; set; } = new();
    /// <summary>Folders the saved searches are filed under.</summary>
    public List<List<string>> SearchFolders { get; set; } = new();
    public List<TemplateProfile> ExportProfiles { get; set; } = new();
    /// <summary>The views of the review table the review was arranged
    /// around — its column headings, order and widths — so a template
    /// built on a layout that follows the data rather than a custom
    /// one still carries the arrangement. Optional.</summary>
    public List<ColumnView>? ColumnViews { get; set; }
    /// <summary>The workspace's processing defaults — OCR and text
    /// extraction — as JSON; only in a workspace template.</summary>
    public const string ProcessingDefaultsKey = "processing_defaults";
    public string? ProcessingDefaults { get; set; }


    /// <summary>
    /// Enums are written by name, and null members are omitted, which keeps optional parts out of
    /// saved files.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    // ------------------------------------------------------------- capture

    public static ProjectTemplate From(Project project, string name,
        IEnumerable<string>? exportProfiles = null)
    {
        // The name is trimmed so that PathFor and the listing see the same name the user meant.
        var template = new ProjectTemplate
        {
            Name = name.Trim(),
            Fields = FieldTemplate.From(project).Fields,
            Layouts = project.CodingLayouts.All()
                .Select(l => new TemplateLayout(l.Name, l.Fields, l.Sections)).ToList(),
            Searches = project.SavedSearches.All()
                .Select(s => new TemplateSearch(s.Name,
                    s.Conditions is null ? null : FilterJson.Write(Portable(s.Conditions)), s.Words,
                    s.IncludeFamilies, s.Notes,
                    s.FolderId is null ? null : project.SavedSearches.FolderPath(s.FolderId),
                    s.Columns.Count == 0 ? null : s.Columns))
                .ToList(),
            // Every folder in order, not only the ones a search uses, so
            // applying the template recreates the tree and not just its
            // used branches.
            SearchFolders = project.SavedSearches.Folders()
                .Select(f => project.SavedSearches.FolderPath(f.Id).ToList()).ToList(),
        };

        // No profile names means the template carries no export profiles.
        foreach (string profile in exportProfiles ?? [])
        {
            try
            {
                // Each profile is stored as its own JSON text inside the template.
                template.ExportProfiles.Add(new(profile,
                    LoadFileProfiles.ToJson(LoadFileProfiles.LoadExport(profile))));
            }
            catch (Exception ex)
                when (ex is IOException or InvalidDataException
                                or UnauthorizedAccessException)
            {
                // Leave one unreadable profile out rather than failing.
            }
        }

        var views = Studio.Core.Workspaces.ColumnViews.All(project);
        // ColumnViews stays null when there are none, so the serializer's WhenWritingNull option
        // leaves it out of the file.
        if (views.Count > 0)
        {
            template.ColumnViews = views.ToList();
        }

        // Only a workspace gets the workspace kind and its processing defaults. A project template
        // never carries them.
        if (Workspace.IsWorkspace(project))
        {
            template.Kind = WorkspaceKind;
            template.ProcessingDefaults =
                project.GetMeta(ProcessingDefaultsKey);
        }

        return template;
    }

    // ------------------------------------------------------------ sharing

    /// <summary>Drops the links to records the template cannot carry:
    /// the row a row-set filter was cut from, and a folder reference
    /// whose target it does not take. What is left is the filter's shape.</summary>
    static FilterNode? Portable(FilterNode node) => node switch
    {
        RowSetFilter or FolderFilter => null,
        FilterGroup g => g with
        {
            Items = g.Items.Select(Portable).OfType<FilterNode>().ToList(),
        },
        SavedSearchFilter s => new SavedSearchFilter(0, s.Name),
        _ => node,
    };

    // ----------------------------------------------------------- files

    public static ProjectTemplate Load(string path)
    {
        ProjectTemplate? template;
        try
        {
            string text = File.ReadAllText(path);

            // Checked on the document itself before it is read as a
            // template.
            string? format = System.Text.Json.Nodes.JsonNode.Parse(text)?["Format"]?.GetValue<string>();
            // The raw document is checked first because Format defaults to FormatName. A file that
            // leaves Format out would deserialize with the right value and pass the later check.
            if (format != ProjectTemplate.FormatName)
            {
                throw new InvalidDataException("That file isn't a project template.");
            }

            template = JsonSerializer.Deserialize<ProjectTemplate>(text, Json);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("That file isn't a project template.", ex);
        }

        // Deserialize gives null for a document that is just the JSON literal null. The Format
        // comparison repeats the raw check on the typed result.
        if (template is null || template.Format != ProjectTemplate.FormatName)
        {
            throw new InvalidDataException("That file isn't a project template.");
        }

        // Named for the file, so a hand-made template that left the name
        // out still lists as something.
        if (String.IsNullOrWhiteSpace(template.Name))
        {
            // The file name is used without its extension.
            template.Name = Path.GetFileNameWithoutExtension(path);
        }

        return template;
    }

    /// <summary>Saves the template; the path it was written to is the
    /// result.</summary>
    public string Save(string? path = null)
    {
        path ??= PathFor(Name);
        // GetFullPath gives a relative file name a directory, so CreateDirectory always has one to
        // create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

        // WriteAllText replaces any file already at the path.
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
        return path;
    }

    /// <summary>Where the template <paramref name="name"/> is, whether or
    /// not it exists yet.</summary>
    public static string PathFor(string name)
        => LoadFileProfiles.PathFor(Folder, name, ProjectTemplate.Extension);

    /// <summary>
    /// A missing folder lists as empty rather than failing.
    /// </summary>
    public static IReadOnlyList<ProjectTemplate> List()
    {
        if (!Directory.Exists(Folder))
        {
            return Array.Empty<ProjectTemplate>();
        }

        var found = new List<ProjectTemplate>();
        // Only the current extension is listed, although FileFilter also accepts another one for
        // opening by hand.
        foreach (string path in Directory.GetFiles(Folder, "*" + ProjectTemplate.Extension))
        {
            // A hand-edited or stale file is left out of the list rather
            // than failing it.
            try { found.Add(Load(path)); }
            catch (Exception ex)
                when (ex is IOException or InvalidDataException
                                or UnauthorizedAccessException)
            {
            }
        }
        // Sorting is by name without regard to case. A name taken from the file name when it was
        // blank sorts under that file name.
        return found.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static void Delete(string name)
    {
        string path = PathFor(name);
        // Deleting a name with no file does nothing.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    // -------------------------------------------------------------- apply

    /// <summary>
    /// Brings a project up to date with the template: fields and choices
    /// that aren't there yet, layouts, saved searches and export
    /// profiles that don't already exist under the same name. Nothing is
    /// removed or changed — applying a template twice leaves the project
    /// as it was.
    /// </summary>
    public TemplateResult ApplyTo(Project project)
    {
        var skipped = new List<string>();

        // This counts choices across all choice fields, not fields. It is compared after the apply
        // to give choicesAdded.
        int fieldCount = project.Fields.All
            .Where(f => f.Type.IsChoice())
            .Sum(f => project.Fields.Choices(f.Name).Count);
        // This is the field count before the apply, so fieldsAdded is the difference. For example,
        // 12 before and 15 after gives 3.
        int taggedFields = project.Fields.Count;

        // Fields go in before their choices and before the layouts and searches that refer to
        // them.
        new FieldTemplate { Fields = Fields }.ApplyTo(project);

        // Choices go in after the fields, because AddChoice can only put
        // choices on a choice field and can only take the values it
        // doesn't already have.
        foreach (TemplateField template in Fields.Where(f => f.Choices is { Count: > 0 }))
        {
            Field? field = project.Fields.Find(template.Name);
            // A template field whose name exists in the project with a non-choice type gets no
            // choices.
            if (field is null || !field.Type.IsChoice())
            {
                continue;
            }

            // Choices are compared without regard to case, so "Yes" in the template adds nothing
            // to a field that has "yes".
            var have = project.Fields.Choices(field.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (string choice in template.Choices!.Where(c => !have.Contains(c)))
            {
                project.Fields.AddChoice(field.Name, choice);
            }
        }

        int fieldsAdded = project.Fields.Count - taggedFields;
        int choicesAdded = project.Fields.All.Where(f => f.Type.IsChoice())
            .Sum(f => project.Fields.Choices(f.Name).Count) - fieldCount;

        int layoutsAdded = 0;
        foreach (TemplateLayout template in Layouts)
        {
            if (project.CodingLayouts.Find(template.Name) is not null)
            {
                continue;
            }

            // Only the fields the project has; a layout of nothing is no
            // loss, but saying so is better than dropping fields silently.
            var fields = template.Fields.Where(f => project.Fields.Contains(f.FieldName)).ToList();
            // When a layout loses fields, it is still saved and the loss is reported. For example,
            // 5 template fields with 2 missing reports "3 field(s)..." as wrong; it reports 2.
            if (fields.Count < template.Fields.Count)
            {
                skipped.Add($"Coding layout “{template.Name}”: " +
                    $"{template.Fields.Count - fields.Count} field(s) not in the project were left off");
            }

            project.CodingLayouts.Save(new CodingLayout
            {
                Name = template.Name,
                Fields = fields,
                Sections = template.Sections ?? Array.Empty<CodingSection>(),
            });
            layoutsAdded++;
        }

        // The folders first, empty ones included, so the searches land in
        // the structure the template was built from.
        foreach (var path in SearchFolders)
        {
            // EnsureFolder is used so that folders already present are reused rather than
            // duplicated.
            project.SavedSearches.EnsureFolder(path);
        }

        // A search that references another one waits until that one is
        // there — the template may list them in any order.
        int searchesAdded = 0;
        var waiting = Searches.Where(s => project.SavedSearches.Find(s.Name) is null).ToList();
        // Each round either removes at least one search from the waiting list or ends the loop
        // through the progress check below, so the loop always finishes. Searches already in the
        // project by name are never put on the list.
        while (waiting.Count > 0)
        {
            bool progressed = false;
            foreach (var template in waiting.ToList())
            {
                FilterNode? conditions;
                try { conditions = FilterJson.Read(template.Conditions); }
                catch (InvalidDataException)
                {
                    skipped.Add($"Saved search “{template.Name}”: its conditions couldn't be read");
                    waiting.Remove(template);
                    continue;
                }

                var uses = Uses(conditions);
                // A dependency still waiting to be added holds the search
                // back for another round.
                if (uses.Any(u => project.SavedSearches.Find(u) is null
                    && waiting.Any(w => w.Name.Equals(u, StringComparison.OrdinalIgnoreCase))))
                {
                    continue;
                }

                // One that is neither in the project nor waiting won't
                // arrive.
                string? missing = uses.FirstOrDefault(u =>
                    project.SavedSearches.Find(u) is null);
                if (missing is not null)
                {
                    skipped.Add($"Saved search “{template.Name}”: it uses “{missing}”, which isn't there");
                    waiting.Remove(template);
                    continue;
                }

                // A filter that reads a field the project lacks is skipped whole rather than saved
                // with a broken condition.
                if (conditions is not null && !FieldsExist(project, conditions, out var gone))
                {
                    skipped.Add($"Saved search “{template.Name}”: the field “{gone}” isn't in the project");
                    waiting.Remove(template);
                    continue;
                }

                project.SavedSearches.Save(new SavedSearch
                {
                    Name = template.Name,
                    Conditions = conditions is null ? null : Resolve(project, conditions),
                    Words = template.Words,
                    IncludeFamilies = template.IncludeFamilies,
                    Notes = template.Notes,
                    FolderId = template.Folder is { Count: > 0 }
                        ? project.SavedSearches.EnsureFolder(template.Folder)
                        : null,
                    Columns = template.Columns ?? Array.Empty<string>(),
                });
                searchesAdded++;
                waiting.Remove(template);
                progressed = true;
            }

            // If a whole round adds nothing, every search still waiting depends on another waiting
            // one. For example, A uses B and B uses A. All of them are reported.
            if (!progressed)
            {
                skipped.AddRange(waiting.Select(w =>
                    $"Saved search “{w.Name}”: it uses itself through other saved searches"));
                break;
            }
        }

        int profilesAdded = 0;
        foreach (TemplateProfile template in ExportProfiles)
        {
            string path = LoadFileProfiles.PathFor(LoadFileProfiles.ExportFolder,
                template.Name, ".begexport");
            // An existing profile file of that name is left untouched and is not reported as
            // skipped.
            if (File.Exists(path))
            {
                continue;
            }

            try
            {
                LoadFileProfiles.Save(LoadFileProfiles.ExportFromJson(template.Json), path);
                profilesAdded++;
            }
            catch (Exception ex)
                when (ex is IOException or InvalidDataException
                    or UnauthorizedAccessException or JsonException)
            {
                skipped.Add($"Export profile “{template.Name}”: it couldn't be saved");
            }
        }

        // Column views — to a project that already has a view of the
        // same name, the template's is left alone, like anything else
        // that's already there.
        var existingViews = Studio.Core.Workspaces.ColumnViews.All(project)
            .Select(v => v.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var view in ColumnViews ?? new())
        {
            // HashSet.Add returns false for a name already present, which also keeps two
            // same-named views in the template from both being saved.
            if (existingViews.Add(view.Name))
            {
                Studio.Core.Workspaces.ColumnViews.Save(project, view);
            }
        }

        // Processing defaults: only into a workspace that has none of
        // its own yet — what the workspace already says about OCR and
        // extraction stands.
        if (!string.IsNullOrWhiteSpace(ProcessingDefaults)
            && Workspace.IsWorkspace(project)
            && project.GetMeta(ProcessingDefaultsKey) is null)
        {
            project.SetMeta(ProcessingDefaultsKey, ProcessingDefaults);
        }

        return new TemplateResult(fieldsAdded, choicesAdded, layoutsAdded,
            searchesAdded, profilesAdded, skipped);
    }

    /// <summary>The saved searches a filter references by name.</summary>
    static List<string> Uses(FilterNode node) => node switch
    {
        FilterGroup g => g.Items.SelectMany(Uses).ToList(),
        SavedSearchFilter s => [s.Name],
        _ => [],
    };

    /// <summary>True when the filter reads no field the project lacks.</summary>
    static bool FieldsExist(Project project, FilterNode node, out string? missing)
    {
        switch (node)
        {
            case FilterGroup g:
                // The first missing field found in a group is reported.
                missing = g.Items.Select(i => FieldsExist(project, i, out var m) ? null : m)
                    .FirstOrDefault(m => m is not null);
                return missing is null;

            // A condition with no column or no field name reads no field and passes.
            case FilterCondition c when c.Column?.FieldName is string name:
                if (!project.Fields.Contains(name))
                {
                    missing = name;
                    return false;
                }
                break;
        }

        missing = null;
        return true;
    }

    /// <summary>The filter with its references resolved to saved searches
    /// in this project, by name.</summary>
    static FilterNode Resolve(Project project, FilterNode node) => node switch
    {
        FilterGroup g => g with
        {
            Items = g.Items.Select(i => Resolve(project, i)).ToList(),
        },
        SavedSearchFilter s => project.SavedSearches.Filter(project.SavedSearches.Find(s.Name)!.Id),
        _ => node,
    };
}
