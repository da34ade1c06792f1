using System.Text.Json;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Core.Workspaces;

/// <summary>The fields (with their types and choices) a new workspace starts with.</summary>
public sealed class FieldTemplate
{
    public List<TemplateField> Fields { get; set; } = [];

    /// <summary>The fields of the project, with the choices of its choice fields.</summary>
    public static FieldTemplate From(Project project) => new()
    {
        Fields = project.Fields.All.Select(f => new TemplateField(f.Name, f.Type, f.Locked,
            f.Type.IsChoice() ? project.Fields.Choices(f.Name) : null)).ToList(),
    };

    /// <summary>Adds the fields the project doesn't have yet (the choices are the caller's to add); returns how many.</summary>
    public int ApplyTo(Project project)
    {
        var added = Fields.Where(f => !project.Fields.Contains(f.Name)).ToList();
        foreach (var field in added)
            project.Fields.Add(field.Name, field.Type, field.Locked);
        return added.Count;
    }

    /// <summary>The template new workspaces get their fields from, when one is saved.</summary>
    public static string DefaultFile => Path.Combine(AppFolders.Roaming, "Begdocs", "Templates", "default.begfields");

    public static bool HasDefault => File.Exists(DefaultFile);

    public static FieldTemplate Load(string path) =>
        JsonSerializer.Deserialize<FieldTemplate>(File.ReadAllText(path)) ?? throw new InvalidDataException("That file isn't a field template.");

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this));
}
