using Studio.Core.Storage;
using Studio.Core.Workspaces;

namespace Studio.Formats;

/// <summary>
/// Creates workspaces from project templates, and templates from existing workspaces.
/// </summary>
public static class WorkspaceTemplates
{
    /// <summary>Creates the workspace and runs the description's setup in it.</summary>
    public static (Workspace Workspace, TemplateResult Result) Create(
        string projectPath, WorkspaceInfo info, ProjectTemplate template)
    {
        // The template's name is stamped into the workspace info before the workspace is created.
        var ws = Workspace.Create(projectPath, info with { Template = template.Name });
        try
        {
            var result = template.ApplyTo(ws.Database);
            return (ws, result);
        }
        catch
        {
            // If setup fails the half-built workspace is disposed before the error goes on, so the
            // caller never gets a workspace it would have to close.
            ws.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A description saved from an existing workspace file, without processing defaults or
    /// export profiles.
    /// </summary>
    public static ProjectTemplate FromWorkspaceFile(string projectPath)
    {
        using var project = Project.Open(projectPath);
        // A workspace file takes its name from its workspace info, any other project from the
        // project itself.
        var name = Workspace.IsWorkspace(project) ? Workspace.ReadInfo(project).Name : project.Name;
        var template = ProjectTemplate.From(project, name);
        template.Kind = "Workspace";
        // Processing defaults and export profiles belong to the source workspace and are not
        // carried into the new template.
        template.ProcessingDefaults = null;
        template.ExportProfiles.Clear();
        template.Source = $"Workspace “{name}”";
        return template;
    }

    public static ProjectTemplate From(Workspace ws, string name)
    {
        // Unlike FromWorkspaceFile, this keeps the processing defaults and export profiles.
        var template = ProjectTemplate.From(ws.Database, name);
        template.Kind = "Workspace";
        template.Source = $"Workspace “{ws.Info.Name}”";
        return template;
    }
}
