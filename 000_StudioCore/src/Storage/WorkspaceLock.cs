using System.Diagnostics;
using System.Text.Json;

namespace Studio.Core.Storage;

/// <summary>Who holds a workspace open for editing, as its lock file says.</summary>
public sealed record WorkspaceOwner(string Name, string User, string Machine, string Session, int ProcessId, DateTime OpenedUtc)
{
    /// <summary>The holder is this very process.</summary>
    public bool IsThisSession => Session == WorkspaceLock.ProcessSession;
}

/// <summary>
/// The hold one session has on a workspace, kept as a small file beside it ("case.begwb.lock") that
/// names the holder. A lock whose holder process is gone (on this machine) is stale and may be taken.
/// </summary>
public sealed class WorkspaceLock
{
    /// <summary>This process's session id, the same for every lock it takes.</summary>
    public static string ProcessSession { get; } = Guid.NewGuid().ToString("N");

    public string Path { get; }
    public WorkspaceOwner Owner { get; }

    private WorkspaceLock(string path, WorkspaceOwner owner)
    {
        Path = path;
        Owner = owner;
    }

    private static string LockFile(string path) => System.IO.Path.GetFullPath(path) + ".lock";

    /// <summary>The workspace's holder as its lock file names it, or null when nobody holds it.</summary>
    public static WorkspaceOwner? ReadOwner(string path)
    {
        try
        {
            var file = LockFile(path);
            if (!File.Exists(file)) return null;
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<WorkspaceOwner>(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Whether the holder is gone: a process on this machine that no longer runs.</summary>
    public static bool IsStale(WorkspaceOwner owner)
    {
        if (!string.Equals(owner.Machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            using var process = Process.GetProcessById(owner.ProcessId);
            return process.HasExited;
        }
        catch (ArgumentException) { return true; }
        catch (InvalidOperationException) { return true; }
    }

    /// <summary>
    /// Takes the workspace for this session. Refused (null, with <paramref name="owner"/> naming the
    /// holder) while another live session holds it, unless <paramref name="exclusive"/> takes it over.
    /// </summary>
    public static WorkspaceLock? TryAcquire(string path, out WorkspaceOwner? owner, bool exclusive = false)
    {
        var file = LockFile(path);
        var me = new WorkspaceOwner("", Environment.UserName, Environment.MachineName, ProcessSession, Environment.ProcessId, DateTime.UtcNow);
        for (int attempt = 0; attempt < 2; attempt++)
        {
            owner = ReadOwner(path);
            if (owner is not null && !owner.IsThisSession && !exclusive && !IsStale(owner)) return null;
            try
            {
                if (owner is not null || exclusive) File.Delete(file);
                using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                    JsonSerializer.Serialize(stream, me);
                owner = me;
                return new WorkspaceLock(System.IO.Path.GetFullPath(path), me);
            }
            catch (IOException)
            {
                // Another session made the file between the look and the write: look again.
            }
        }
        owner = ReadOwner(path);
        return null;
    }

    /// <summary>Lets go of the workspace, if this session still holds it.</summary>
    public void Release()
    {
        try
        {
            if (ReadOwner(Path) is { } holder && holder.Session == Owner.Session) File.Delete(LockFile(Path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
