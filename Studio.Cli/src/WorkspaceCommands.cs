/*
 * Runs the workspace commands of the command line, each taking parsed options and returning an
 * exit code. Create and Make build a new workspace, either empty, from a template, or from an
 * existing project. Info, Verify and Backup go through Open, which refuses a file that isn't a
 * workspace, and Restore rebuilds one from a backup. Each workspace is disposed before its command
 * returns.
 */
using Studio.Core.Storage;
using Studio.Core.Workspaces;
using Studio.Formats;

namespace Studio.Cli;

/// <summary>
/// The workspace commands. A workspace is a project whose files are stored with it.
/// </summary>
internal static class WorkspaceCommands
{
    private const int Ok = 0;
    /// <summary>
    /// Exit code when Verify finds files that don't match their hashes, or Restore's backup check
    /// fails.
    /// </summary>
    private const int Problems = 3;

    /// <summary>New workspace, empty.</summary>
    public static int Create(Options o)
    {
        // A name without the workspace extension gets ".begwb" appended and becomes a full path,
        // so "case1" becomes "case1.begwb" in the current folder, and the default name is "case1".
        var path = ProjectPath(o.Positional(0, "project file"));
        var info = InfoFrom(o, Path.GetFileNameWithoutExtension(path));

        // The template's name (or the path to any template file) goes after --template.
        var template = o.Value("template");
        Workspace workspace;
        if (template != null)
        {
            // An existing file is loaded as the template. Otherwise the name is matched against
            // the listed templates, ignoring case, and no match throws before anything is created.
            var landed = File.Exists(template)
                ? ProjectTemplate.Load(template)
                : ProjectTemplate.List().FirstOrDefault(
                      t => t.Name.Equals(template, StringComparison.OrdinalIgnoreCase))
                  ?? throw new UsageException($"There's no template called '{template}'.");
            var (made, result) = WorkspaceTemplates.Create(path, info, landed);
            Console.WriteLine(result.Describe());
            workspace = made;
        }
        else
        {
            workspace = Workspace.Create(path, info);
        }

        // The workspace is disposed after the message, so its Info and ProjectPath are read while
        // it is still open.
        using (workspace)
            Console.WriteLine($"Made the workspace {workspace.Info.Name} at {workspace.ProjectPath}");
        return Ok;
    }

    /// <summary>
    /// Turn an existing project into a workspace. Progress goes to stderr; the
    /// summary to stdout.
    /// </summary>
    public static int Make(Options o)
    {
        using var project = Project.Open(Program.WithExtension(o.Positional(0, "project file")));
        var info = InfoFrom(o, project.Name);

        // The tenths digit of the last printed percent, so progress prints only when it crosses a
        // ten.
        var last = -1;
        var (workspace, result) = WorkspaceMaker.Make(project, info, new Progress<MakeProgress>(p =>
        {
            // A zero total counts as done, which also avoids dividing by zero. Done 3 of 8 gives
            // 300 / 8 = 37.
            var percent = p.Total == 0 ? 100 : p.Done * 100 / p.Total;
            if (percent / 10 != last / 10)
            {
                last = percent;
                // The carriage return puts each percent over the last one on the same stderr line.
                Console.Error.Write($"\r{percent}%");
            }
        }));

        using (workspace)
        {
            // Ends the progress line before the summary goes to stdout.
            Console.Error.WriteLine();
            Console.WriteLine($"{workspace.Info.Name} is now a workspace: {result.Documents:N0} documents.");
            Console.WriteLine($"Files stored: {result.Stored:N0} in {workspace.Folder} ({result.AlreadyStored:N0} were the same bytes as another file)");
            if (result.Missing.Count > 0)
            {
                Console.WriteLine($"Not found:    {result.Missing.Count:N0} (they still point where they were)");
                // Only the first 20 missing paths are listed; the count above gives the total.
                foreach (var path in result.Missing.Take(20))
                    Console.WriteLine("  " + path);
            }
        }
        return Ok;
    }

    public static int Info(Options o)
    {
        using var workspace = Open(o);
        Console.WriteLine($"Workspace:   {workspace.Info.Name}");
        Console.WriteLine($"Client:      {workspace.Info.Client}");
        Console.WriteLine($"Matter:      {workspace.Info.Matter}");
        Console.WriteLine($"Project:     {workspace.ProjectPath}");
        Console.WriteLine($"Files:       {workspace.Folder}");
        Console.WriteLine($"Documents:   {workspace.Database.Documents.Count:N0}");
        Console.WriteLine($"Pages:       {workspace.Database.Documents.PageCount:N0}");
        var files = workspace.Store.All();
        Console.WriteLine($"Stored:      {files.Count:N0} files, {files.Sum(f => f.Size):N0} bytes");
        // Prints the template line only when the workspace records one.
        if (workspace.Info.Template is { } template)
            Console.WriteLine($"Template:    {template}");
        return Ok;
    }

    public static int Verify(Options o)
    {
        using var workspace = Open(o);
        var check = workspace.Files.VerifyAll();
        Console.WriteLine($"Checked {check.Checked:N0} files.");
        if (check.Ok)
        {
            Console.WriteLine("Every file matches its hashes.");
            return Ok;
        }
        Console.WriteLine($"{check.Problems.Count:N0} files have a problem:");
        foreach (var f in check.Problems)
            Console.WriteLine($"  {f.Sha1}  {f.Result}  {f.Detail}");
        return Problems;
    }

    public static int Backup(Options o)
    {
        using var workspace = Open(o);
        // The first positional argument is the workspace and the second is the backup file.
        var result = WorkspaceArchive.Backup(workspace, o.Positional(1, "backup file"));
        Console.WriteLine($"Backed up {result.Files:N0} files ({result.Bytes:N0} bytes) to {result.Path}");
        return Ok;
    }

    public static int Restore(Options o)
    {
        try
        {
            // The first argument is the backup file and the second is the target folder. A failed
            // check is caught below and turned into exit code 3 with one stderr line per problem.
            using var workspace = WorkspaceArchive.Restore(
                o.Positional(0, "backup file"), o.Positional(1, "folder"));
            Console.WriteLine($"Restored {workspace.Info.Name} to {workspace.ProjectPath}. Every file matched the backup.");
            return Ok;
        }
        catch (BackupCheckException ex)
        {
            Console.Error.WriteLine("Error: " + ex.Message);
            foreach (var problem in ex.Problems)
                Console.Error.WriteLine("  " + problem);
            return Problems;
        }
    }

    private static Workspace Open(Options o)
    {
        var path = Program.WithExtension(o.Positional(0, "workspace project file"));
        // A null peek means the file isn't a workspace, and the error names the command that makes
        // it one.
        if (Workspace.Peek(path) is null)
            throw new UsageException($"{path} isn't a workspace. Make it one with: valvarex-cli ws-make \"{path}\"");
        return Workspace.Open(path);
    }

    private static string ProjectPath(string path)
    {
        path = Path.GetFullPath(path);
        // Any other extension is kept and ".begwb" is added after it, so "a.txt" becomes
        // "a.txt.begwb".
        return Project.IsWorkspaceFile(path) ? path : path + ".begwb";
    }

    /// <summary>Name, client and matter as the command line gave them.</summary>
    private static WorkspaceInfo InfoFrom(Options o, string defaultName) => new()
    {
        Name = o.Value("name") ?? defaultName,
        Client = o.Value("client") ?? "",
        Matter = o.Value("matter") ?? ""
    };
}
