using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

namespace Studio.Core.Storage;

/// <summary>Who holds a workspace open for editing, as its lock file says.</summary>
public sealed record WorkspaceOwner(string Name, string User, string Machine, string Session, int ProcessId, DateTime OpenedUtc)
{
    /// <summary>The holder is this very process.</summary>
    public bool IsThisSession => Session == WorkspaceLock.ProcessSession;

    /// <summary>When the holder last said it was still there (its lock refreshes this every poll).</summary>
    public DateTime HeartbeatUtc { get; init; } = OpenedUtc;
}

/// <summary>A read-only session's request that the holder hand the workspace over, kept as a file beside it.</summary>
public sealed record ControlRequest(string Id, WorkspaceOwner From, DateTime AskedUtc);

/// <summary>The holder's answer to a <see cref="ControlRequest"/>.</summary>
public sealed record ControlReply(string Id, bool HandedOver, DateTime AnsweredUtc);

/// <summary>
/// The hold one session has on a workspace, kept as a small file beside it ("case.begwb.lock") that
/// names the holder. A lock whose holder process is gone (on this machine) is stale and may be taken.
/// </summary>
public sealed class WorkspaceLock
{
    /// <summary>This process's session id, the same for every lock it takes.</summary>
    public static string ProcessSession { get; } = Guid.NewGuid().ToString("N");

    /// <summary>How often a holder refreshes its heartbeat and looks for requests, and a reader polls.</summary>
    public static TimeSpan PollEvery { get; } = TimeSpan.FromSeconds(2);

    /// <summary>How long a request waits for an answer before a takeover is offered.</summary>
    public static TimeSpan AnswerWithin { get; } = TimeSpan.FromSeconds(30);

    /// <summary>A holder whose heartbeat is older than this has stopped answering.</summary>
    public static TimeSpan StaleAfter { get; } = TimeSpan.FromMinutes(1);

    private static readonly ConcurrentDictionary<string, WorkspaceLock> Held = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, byte> ReadOnlyMarks = new(StringComparer.OrdinalIgnoreCase);

    public string Path { get; }
    public WorkspaceOwner Owner { get; }

    /// <summary>Raised (off the UI thread) when a reader asks this holder to hand over.</summary>
    public event Action<WorkspaceLock, ControlRequest>? ControlRequested;

    /// <summary>Raised (off the UI thread) when another session has taken the workspace from this holder.</summary>
    public event Action<WorkspaceLock, WorkspaceOwner>? Lost;

    private readonly Timer _beat;
    private readonly HashSet<string> _raised = [];
    private bool _released;

    private WorkspaceLock(string path, WorkspaceOwner owner)
    {
        Path = path;
        Owner = owner;
        Held[path] = this;
        _beat = new Timer(_ => Beat(), null, PollEvery, PollEvery);
    }

    private static string LockFile(string path) => System.IO.Path.GetFullPath(path) + ".lock";
    private static string AskFile(string path, string id) => LockFile(path) + ".ask-" + id;
    private static string ReplyFile(string path, string id) => LockFile(path) + ".reply-" + id;

    private static void Write<T>(string file, T value)
    {
        var temp = file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value));
        File.Move(temp, file, true);
    }

    private static T? Read<T>(string file) where T : class
    {
        try
        {
            if (!File.Exists(file)) return null;
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<T>(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The lock this process holds on the workspace, if any.</summary>
    public static WorkspaceLock? HeldFor(string path) =>
        Held.TryGetValue(System.IO.Path.GetFullPath(path), out var held) && !held._released ? held : null;

    /// <summary>Marks the workspace to be opened read-only by this process (Project.Open reads the mark).</summary>
    public static void MarkReadOnly(string path) => ReadOnlyMarks[System.IO.Path.GetFullPath(path)] = 0;

    public static void ClearReadOnly(string path) => ReadOnlyMarks.TryRemove(System.IO.Path.GetFullPath(path), out _);

    public static bool IsMarkedReadOnly(string path) => ReadOnlyMarks.ContainsKey(System.IO.Path.GetFullPath(path));

    /// <summary>Whether an error came from writing to a workspace that was opened read-only.</summary>
    public static bool IsReadOnlyError(Exception ex) => ex is Microsoft.Data.Sqlite.SqliteException { SqliteErrorCode: 8 };

    /// <summary>Whether the holder has stopped answering: gone from this machine, or no heartbeat for <see cref="StaleAfter"/>.</summary>
    public static bool IsStale(string path, WorkspaceOwner owner) =>
        IsStale(owner) || DateTime.UtcNow - owner.HeartbeatUtc > StaleAfter;

    /// <summary>Asks the holder to hand over: writes a request beside the workspace for its next poll.</summary>
    public static ControlRequest Ask(string path)
    {
        var me = new WorkspaceOwner("", Environment.UserName, Environment.MachineName, ProcessSession, Environment.ProcessId, DateTime.UtcNow);
        var request = new ControlRequest(Guid.NewGuid().ToString("N"), me, DateTime.UtcNow);
        Write(AskFile(path, request.Id), request);
        return request;
    }

    /// <summary>The holder's answer to <paramref name="request"/>, or null while none has come.</summary>
    public static ControlReply? ReadReply(string path, ControlRequest request) => Read<ControlReply>(ReplyFile(path, request.Id));

    /// <summary>Takes back a request (and any answer to it).</summary>
    public static void Withdraw(string path, ControlRequest request)
    {
        try
        {
            File.Delete(AskFile(path, request.Id));
            File.Delete(ReplyFile(path, request.Id));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Takes the lock once the holder has let go, waiting up to <paramref name="wait"/> for its release.</summary>
    public static WorkspaceLock? AcquireAfterHandOver(string path, TimeSpan wait)
    {
        var until = DateTime.UtcNow + wait;
        while (true)
        {
            if (TryAcquire(path, out _, false) is { } taken) return taken;
            if (DateTime.UtcNow >= until) return null;
            Thread.Sleep(200);
        }
    }

    /// <summary>The holder's answer: writes the reply, and on a hand-over lets go of the workspace first.
    /// A request taken back meanwhile gets no reply and no hand-over: false.</summary>
    public bool Answer(ControlRequest request, bool handOver)
    {
        if (!File.Exists(AskFile(Path, request.Id))) return false;
        if (handOver) Release();
        Write(ReplyFile(Path, request.Id), new ControlReply(request.Id, handOver, DateTime.UtcNow));
        return true;
    }

    /// <summary>One poll of the holder: refresh the heartbeat, notice a takeover, raise new requests.</summary>
    private void Beat()
    {
        if (_released) return;
        try
        {
            var now = ReadOwner(Path);
            if (now is not null && now.Session != Owner.Session)
            {
                _released = true;
                _beat.Dispose();
                Held.TryRemove(new KeyValuePair<string, WorkspaceLock>(Path, this));
                Lost?.Invoke(this, now);
                return;
            }
            Write(LockFile(Path), Owner with { HeartbeatUtc = DateTime.UtcNow });
            var folder = System.IO.Path.GetDirectoryName(Path)!;
            foreach (var file in Directory.GetFiles(folder, System.IO.Path.GetFileName(LockFile(Path)) + ".ask-*"))
            {
                if (Read<ControlRequest>(file) is not { } request || !_raised.Add(request.Id)) continue;
                ControlRequested?.Invoke(this, request);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The workspace's holder as its lock file names it, or null when nobody holds it.</summary>
    public static WorkspaceOwner? ReadOwner(string path) => Read<WorkspaceOwner>(LockFile(path));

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
        _released = true;
        _beat.Dispose();
        Held.TryRemove(new KeyValuePair<string, WorkspaceLock>(Path, this));
        try
        {
            if (ReadOwner(Path) is { } holder && holder.Session == Owner.Session) File.Delete(LockFile(Path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
