using Studio.Core.Storage;

namespace Studio.Cli;

/// <summary>
/// Keeps commands that change a workspace from running while it is open somewhere else.
/// </summary>
internal static class WorkspaceGuard
{
    /// <summary>
    /// Same value as WorkspaceCommands' problems code, so a caller can't tell a held workspace from
    /// failed checks by exit code alone.
    /// </summary>
    public const int InUse = 3;

    /// <summary>
    /// Commands that only read, and so may run while a workspace is open elsewhere. The background
    /// worker (job-run) is among them: a job runs on its own while the workspace stays open.
    /// </summary>
    private static readonly HashSet<string> ReadOnlyCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "info", "export", "search", "str", "search-benchmark", "jobs", "ws-info", "ws-verify",
        "ws-backup", "exhibit-styles", "models", "scripts", "rel-connections",
        "rel-test", "process-report", "qc", "package", "job-run"
    };

    /// <summary>Releases the locks in the order they were taken.</summary>
    private sealed class Releaser(List<WorkspaceLock> locks) : IDisposable
    {
        public void Dispose()
        {
            // Each lock is released even if another was released before it; the list holds only
            // locks this call took.
            foreach (var l in locks)
                l.Release();
        }
    }

    public static bool IsReadOnly(string command) => ReadOnlyCommands.Contains(command);

    /// <summary>
    /// Locks every workspace the arguments name. If one is held elsewhere, the locks
    /// taken so far are released and the message says who has it.
    /// </summary>
    public static (IDisposable? Lock, string? Message) Enter(string command, IEnumerable<string> args)
    {
        if (IsReadOnly(command))
            return (null, null);

        var locked = new List<WorkspaceLock>();
        foreach (var path in Workspaces(args))
        {
            // A workspace this session already holds needs no second lock.
            var holder = WorkspaceLock.ReadOwner(path);
            // A lock this session already owns is left alone and isn't added to the list, so the
            // Releaser never lets go of it.
            if (holder?.IsThisSession == true)
                continue;

            // On failure, owner says who holds the workspace; Message treats null as a lock that
            // isn't a workspace lock.
            var held = WorkspaceLock.TryAcquire(path, out var owner, exclusive: false);
            if (held is null)
            {
                // All or nothing: the locks taken so far are released so a refused command leaves
                // no workspace held.
                foreach (var l in locked)
                    l.Release();
                return (null, Message(path, owner));
            }
            locked.Add(held);
        }

        // The caller must dispose this to release the locks; with no workspace arguments the list
        // is empty.
        return (new Releaser(locked), null);
    }

    /// <summary>Every argument that names an existing workspace file, each once.</summary>
    private static IEnumerable<string> Workspaces(IEnumerable<string> args)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var arg in args)
        {
            // Options and blank arguments can't name a workspace.
            if (string.IsNullOrWhiteSpace(arg) || arg.StartsWith("--", StringComparison.Ordinal))
                continue;
            string path;
            try
            {
                // A workspace file is taken as it stands; a name with no extension
                // gets the workspace extension.
                path = Project.IsWorkspaceFile(arg) ? arg
                    : Path.HasExtension(arg) ? "" : arg + ".begwb";
                // Any other extension gives an empty path and is skipped, as are files that don't
                // exist; only existing files are locked.
                if (path.Length == 0 || !File.Exists(path)) continue;
                // Full paths make one workspace written two ways count once in the seen set.
                path = Path.GetFullPath(path);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
            {
                // An argument that isn't a usable path is just not a workspace, so it's skipped
                // rather than failing the command.
                continue;
            }
            if (seen.Add(path)) yield return path;
        }
    }

    /// <param name="owner">Null when it isn't a workspace lock at all.</param>
    public static string Message(string path, WorkspaceOwner? owner)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        if (owner == null)
            return $"“{name}” is open for editing somewhere else, so nothing was changed. Try again once it's closed.";

        // An empty display name falls back to the user name.
        var who = owner.Name.Length > 0 ? owner.Name : owner.User;
        var since = owner.OpenedUtc.ToLocalTime();
        // Today's opens show only the time; earlier ones add month and day.
        var when = since.Date == DateTime.Today
            ? since.ToString("t")
            : $"{since:MMM d}, {since:t}";
        return $"“{name}” is open by {who} on {owner.Machine} since {when}, so nothing was changed. " +
               "Try again once they close it.";
    }
}
