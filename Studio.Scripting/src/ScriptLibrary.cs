using System.Collections.Immutable;
using System.Reflection;

namespace Studio.Scripting;

/// The scripts that are ready to run, and where they came from.
public sealed class ScriptLibrary
{
    /// <summary>Where the user's scripts are kept by default: beside the program.</summary>
    public static string DefaultFolder { get; } =
        Path.Combine(AppContext.BaseDirectory, "Scripts");

    /// <summary>One folder for every user on this computer.</summary>
    public static string? ComputerFolder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Piecework", "Scripts");

    /// <summary>
    /// A shared folder of scripts - loaded after the computer's folder and before the user's,
    /// unless it is the user's folder itself.
    /// </summary>
    public static string? SharedFolder { get; set; }

    private ScriptLibrary(IReadOnlyList<ScriptEntry> scripts, IReadOnlyList<ScriptLoadProblem> problems, string folder)
    {
        Scripts = scripts;
        Problems = problems;
        Folder = folder;
    }

    /// <summary>The built-in scripts plus the user's, already in name order.</summary>
    public IReadOnlyList<ScriptEntry> Scripts { get; }

    /// <summary>
    /// The scripts to show in the menu - everything but the ones marked as tools.
    /// </summary>
    public IEnumerable<ScriptEntry> Listed => Scripts.Where(s => !s.IsTool);

    /// <summary>The user's scripts that wouldn't compile (the syntax error, most likely) - showing them beats the file just not being there.</summary>
    public IReadOnlyList<ScriptLoadProblem> Problems { get; }

    /// <summary>Where the user's scripts are - shown beside the built-ins so there's a way to find out.</summary>
    public string Folder { get; }

    /// <summary>The listed scripts' categories, each once, in alphabetical order.</summary>
    public IEnumerable<string> Categories =>
        Listed.Select(s => s.Category).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase);

    /// <summary>Looks the script with this Id up, falling back to its Name and then to the other names it is known by.</summary>
    public ScriptEntry? Find(string idOrName) =>
        Scripts.FirstOrDefault(s => string.Equals(s.Id, idOrName, StringComparison.OrdinalIgnoreCase))
        ?? Scripts.FirstOrDefault(s => string.Equals(s.Name, idOrName, StringComparison.OrdinalIgnoreCase))
        ?? Scripts.FirstOrDefault(s => s.Aliases.Contains(idOrName, StringComparer.OrdinalIgnoreCase));

    private static readonly List<Assembly> BuiltInAssemblies = [typeof(ScriptLibrary).Assembly];

    private static IReadOnlyList<ScriptEntry>? _builtIn;

    /// Scripts added later - a bridge an app ships beside itself, say - are found every time the list is read.
    public static void AddBuiltIn(Assembly assembly)
    {
        lock (BuiltInAssemblies)
        {
            // Adding the same assembly twice would list each of its scripts twice, so a repeat
            // call does nothing.
            if (BuiltInAssemblies.Contains(assembly)) return;
            BuiltInAssemblies.Add(assembly);
            _builtIn = null;
        }
    }

    /// <summary>Every script type compiled into this program. They're the same for everyone, and the same on every computer.</summary>
    public static IReadOnlyList<ScriptEntry> BuiltIn
    {
        get
        {
            lock (BuiltInAssemblies)
            {
                // Built once under the lock and kept until AddBuiltIn clears it; a type from an
                // added assembly shows up on the next read, not in a list already handed out.
                return _builtIn ??= BuiltInAssemblies
                    .SelectMany(a => a.GetTypes())
                    .Where(IsScriptType)
                    .Select(t => new ScriptEntry(t, ScriptSource.BuiltIn))
                    .OrderBy(e => e.Category, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }
    }

    /// <summary>The built-ins plus the <c>.cs</c> files in the scripts folders. A file that won't build is left out and recorded, not thrown.</summary>
    /// <param name="folder">Where the user's scripts are. Left as <c>null</c> it is <see cref="DefaultFolder"/>.</param>
    public static ScriptLibrary Load(string? folder = null, CancellationToken cancel = default)
    {
        // Null means the default folder beside the program; the user's folder is always loaded
        // last.
        folder ??= DefaultFolder;

        // Starts from a copy, so the cached built-in list is never added to.
        var scripts = new List<ScriptEntry>(BuiltIn);
        var problems = new List<ScriptLoadProblem>();

        // the computer's folder first, the shared one next, the user's last so their own copy
        // of an id wins over either of those. A folder that is the user's own is skipped, so
        // a script is listed once, not once per copy.
        if (!SameFolder(ComputerFolder, folder))
            LoadFolder(ComputerFolder, ScriptSource.Computer);
        // The same comparison as for the computer's folder: a shared folder that is the user's
        // folder is skipped, so its scripts come in once as the user's.
        if (SharedFolder is { } shared && !SameFolder(shared, folder))
            LoadFolder(shared, ScriptSource.Shared);
        LoadFolder(folder, ScriptSource.User);

        // GroupBy keeps the first-seen order within each group, so Last() is the entry added
        // latest: user over shared over computer over built-in, for the same Id in any letter
        // case.
        return new ScriptLibrary(scripts
            .GroupBy(s => s.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.Last())
            .OrderBy(e => e.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList(), problems, folder);

        void LoadFolder(string? dir, ScriptSource source)
        {
            // A missing, blank or unset folder is simply no scripts, not an error.
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return;
            IEnumerable<string> files;
            // The list is made in full and sorted inside the try, so an unreadable subfolder met
            // partway ends the whole folder quietly instead of leaving it half loaded.
            try { files = Directory.EnumerateFiles(dir, "*.cs", SearchOption.AllDirectories).Order(StringComparer.OrdinalIgnoreCase).ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
            foreach (string file in files)
            {
                // Checked per file, since each compile can take a while; cancelling throws out of
                // Load, with no partial library returned.
                cancel.ThrowIfCancellationRequested();
                var compiled = ScriptCompiler.CompileFile(file);
                // A broken file costs only itself; the rest of the folder still loads.
                if (!compiled.Succeeded) { problems.Add(new ScriptLoadProblem(file, compiled.Errors)); continue; }
                scripts.AddRange(compiled.Scripts.Select(t => new ScriptEntry(t, source, file)));
            }
        }
    }

    /// <summary>Whether two paths name the same folder.</summary>
    private static bool SameFolder(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) && string.Equals(
        Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Puts a script file into the library - the user's own scripts folder by default, every
    /// user on this computer if asked - and returns the path it ended up at. Refuses a file
    /// that won't compile, so a double-clicked .cs from elsewhere doesn't silently vanish.
    /// </summary>
    public static string Install(string file, bool forEveryone, string? userFolder = null)
    {
        var compiled = ScriptCompiler.CompileFile(file);
        if (!compiled.Succeeded)
            throw new InvalidDataException(Path.GetFileName(file) + " has problems, so it wasn't added: " +
                string.Join("; ", compiled.Errors.Take(3).Select(e => e.ToString())));
        // A file that compiles but declares no script type is refused too, since it would add
        // nothing to the list.
        if (compiled.Scripts.Count == 0)
            throw new InvalidDataException(Path.GetFileName(file) + " has no scripts in it.");

        // For everyone, ComputerFolder is assumed set; if it has been set to null, CreateDirectory
        // throws.
        string folder = forEveryone ? ComputerFolder! : userFolder ?? DefaultFolder;
        Directory.CreateDirectory(folder);
        string target = Path.Combine(folder, Path.GetFileName(file));
        // A file already in the target folder is left where it is; copying it onto itself would
        // fail.
        if (!SameFolder(Path.GetDirectoryName(Path.GetFullPath(file)), folder))
            File.Copy(file, target, overwrite: true);
        return target;
    }

    /// <summary>
    /// Only concrete, non-generic Script types with a parameterless constructor and a
    /// ScriptAttribute count; ScriptEntry needs to create one with no arguments.
    /// </summary>
    internal static bool IsScriptType(Type t) =>
        t is not null &&
        t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition &&
        typeof(Script).IsAssignableFrom(t) &&
        t.GetConstructor(Type.EmptyTypes) is not null &&
        t.GetCustomAttribute<ScriptAttribute>() is not null;
}
