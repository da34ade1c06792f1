using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Studio.Processing.Helpers;

// ####################################################################### SHARING

/// <summary>One numbered piece of work and the files it covers.</summary>
internal sealed record WorkUnit(int Index, List<UnitFile> Files);

internal sealed record PoolJob(int Version, string Settings, string Coordinator, int Units, string UnitsKey, List<string>? Filters = null);

/// <summary>
/// <para>A job shared between a Coordinator and its helpers through one folder:</para>
/// <code>
///     coordinator/jobs/{key}/
///         job.json               version, the Settings, the Coordinator's name, the unit count,
///                                the units key and the filters installed on the Coordinator
///         units/uNNNNNN.json     one unit
///         claims/uNNNNNN.N.claim    held by a helper, a beat counter in its first line,
///                                   rewritten every few seconds - the file is the whole protocol
///         done/uNNNNNN.json      DoneMark
///         results/uNNNNNN.TTTT/  that claim's results
///         stop                   helpers on this job are to go
/// </code>
/// <para>The folder's own name is the key, so a job left outside the jobs folder is invisible to everyone else.</para>
/// </summary>
internal sealed class HelperPool
{
    public const int Version = 1;
    public const int MaxAttempts = 3;

    /// <summary>The folder the Coordinator publishes into: jobs/{key}.</summary>
    public HelperPool(string folder, string jobKey)
    {
        Folder = folder;
        JobFolder = Path.Combine(folder, "jobs", jobKey);
    }

    public string Folder { get; }
    public string JobFolder { get; }

    private string JobFile => Path.Combine(JobFolder, "job.json");
    private string StopFile => Path.Combine(JobFolder, "stop");
    private string UnitFile(int i) => Path.Combine(JobFolder, "units", Name(i) + ".json");
    private string DoneFile(int i) => Path.Combine(JobFolder, "done", Name(i) + ".json");
    private string ClaimFile(int i, int attempt) => Path.Combine(JobFolder, "claims", Name(i) + "." + attempt.ToString(CultureInfo.InvariantCulture) + ".claim");
    public string ResultFolder(int i, string token) => Path.Combine(JobFolder, "results", Name(i) + "." + token);
    private static string Name(int i) => "u" + i.ToString("000000", CultureInfo.InvariantCulture);

    /// <summary>Folder name and full path of every job under a pool root, newest first. The key is the folder name and nothing else.</summary>
    public static IEnumerable<(string Key, string Folder)> Jobs(string folder)
    {
        var parent = Path.Combine(folder, "jobs");
        // Newest first goes by folder creation time. The list is built at once, so the caller
        // holds a snapshot.
        return !Directory.Exists(parent)
            ? []
            : new DirectoryInfo(parent).EnumerateDirectories()
                .OrderByDescending(d => d.CreationTimeUtc)
                .Select(d => (d.Name, d.FullName)).ToList();
    }

    /// <summary>Writes the job and its units. A job already here with the same units is left alone and its stop lifted, so a second machine beside an existing one simply helps.</summary>
    public void Publish(ProcessingSettings settings, IReadOnlyList<WorkUnit> units)
    {
        var key = UnitsKey(units);
        var published = ReadJob();
        // Both the key and the count must match. Only then does a second coordinator on the same
        // units help with the job in place instead of wiping it.
        if (published is not null && published.UnitsKey == key && published.Units == units.Count)
        {
            // Lifting the stop lets helpers that were told to go take work here again.
            if (File.Exists(StopFile)) File.Delete(StopFile);
            return;
        }
        // A mismatched or unreadable job is deleted whole, claims, done marks and results with it,
        // before anything new is written.
        if (Directory.Exists(JobFolder)) Directory.Delete(JobFolder, true);      // a stale result from another cut would satisfy the wrong work
        foreach (var part in new[] { "units", "claims", "done", "results" }) Directory.CreateDirectory(Path.Combine(JobFolder, part));
        // Units are written before job.json, so a helper that finds the job file also finds every
        // unit it names.
        foreach (var unit in units) WriteAtomically(UnitFile(unit.Index), JsonSerializer.Serialize(unit, Json));
        // job.json goes in last; until it exists ReadJob returns null and the job reads as not yet
        // published.
        WriteAtomically(JobFile, JsonSerializer.Serialize(new PoolJob(Version, settings.ToJson(), Environment.MachineName, units.Count, key, ReaderCheck.Installed()), Json));
    }

    /// <summary>Which cut of the work this is: a hash of every unit's index and each of its files' source path, custodian and modified time. A job on disk whose key no longer matches is republished rather than helped with.</summary>
    private static string UnitsKey(IReadOnlyList<WorkUnit> units)
    {
        var parts = string.Join("\n", units.SelectMany(u => u.Files.Select(f => u.Index + "|" + f.SourcePath + "|" + f.Custodian + "|" + f.ModifiedUtc?.Ticks)));
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(parts)));
    }

    /// <summary>Asks every helper on this job to go by writing the stop file. The job folder itself stays; Remove deletes it.</summary>
    public void Stop()
    {
        try { if (Directory.Exists(JobFolder)) File.WriteAllText(StopFile, Environment.MachineName); }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException) { }   // another machine may have removed it first
    }

    /// <summary>Stops the job and removes it entirely, so nothing more is taken on it.</summary>
    public void Remove()
    {
        Stop();
        try { Directory.Delete(JobFolder, true); }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException) { }   // held open by a helper that has not yet gone; its stop is there
    }

    /// <summary>The Coordinator's job file, or null before it is written.</summary>
    public PoolJob? ReadJob()
    {
        try { return File.Exists(JobFile) ? JsonSerializer.Deserialize<PoolJob>(File.ReadAllText(JobFile), Json) : null; }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public bool Stopped => File.Exists(StopFile);

    public WorkUnit? ReadUnit(int i)
    {
        try { return JsonSerializer.Deserialize<WorkUnit>(File.ReadAllText(UnitFile(i)), Json); }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public DoneMark? Done(int i)
    {
        var path = DoneFile(i);
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<DoneMark>(File.ReadAllText(path), Json); }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>Highest attempt number ever made for a unit, from the claim files still here.</summary>
    public int Attempts(int i)
    {
        var folder = Path.Combine(JobFolder, "claims");
        if (!Directory.Exists(folder)) return 0;
        var number = 0;
        foreach (var file in Directory.EnumerateFiles(folder, Name(i) + ".*.claim"))
        {
            var segments = Path.GetFileName(file).Split('.');
            // Only names of the form uNNNNNN.N.claim count. NumberStyles.None rejects signs and
            // spaces, so a stray file cannot raise the count.
            if (segments.Length == 3 && int.TryParse(segments[1], NumberStyles.None, CultureInfo.InvariantCulture, out var value)) number = Math.Max(number, value);
        }
        return number;
    }


    // ############################################################# CLAIMS

    /// <summary>
    /// A claim is the next attempt's file, created new. That keeps at most one live claim per unit - every attempt writes its own name, and a new attempt is only made over an abandoned one - and no unit is tried more than three times.
    /// </summary>
    public Claim? TryClaim(int i, string who)
    {
        if (Stopped || File.Exists(DoneFile(i))) return null;
        var attempted = Attempts(i);
        // Only the highest attempt is checked. Earlier attempts needed no look, since a new
        // attempt is made only once the one before it is abandoned.
        if (attempted > 0 && !IsAbandoned(ClaimFile(i, attempted))) return null;
        // The next attempt's file is created with CreateNew, so when two machines race for the
        // same attempt number only one wins and the other gets null.
        return attempted >= MaxAttempts ? null : Claim.TryCreate(this, i, attempted + 1, ClaimFile(i, attempted + 1), who);
    }

    /// <summary>True once every attempt has been tried and abandoned and no done mark has come back - there is no fourth attempt.</summary>
    public bool OutOfAttempts(int i)
    {
        var attempted = Attempts(i);
        // Stays false while the third attempt is still beating, and becomes true only after this
        // instance has watched that beat stand still for StaleAfter, or seen it marked x or gone.
        return attempted >= MaxAttempts && !File.Exists(DoneFile(i)) && IsAbandoned(ClaimFile(i, attempted));
    }

    /// <summary>A helper rewrites its claim every HeartbeatEvery; a claim whose beat has not moved for StaleAfter is abandoned.</summary>
    public static TimeSpan StaleAfter { get; set; } = TimeSpan.FromSeconds(90);
    public static TimeSpan HeartbeatEvery { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>The last beat seen in each claim file and when this instance first saw it, by its own clock, so the clocks of different machines never need to agree.</summary>
    private readonly Dictionary<string, (long Beat, DateTime Since)> _seen = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A claim is abandoned when its helper gave up and said so with an x, when the file is gone, or when its beat has stood still for StaleAfter since this instance first saw it.</summary>
    private bool IsAbandoned(string claimFile)
    {
        long beat;
        DateTime now;
        try
        {
            // ReadWrite and Delete sharing are needed because the helper keeps the file open for
            // writing between beats and may delete it; a stricter share would fail with
            // IOException and the claim would read as busy forever.
            using var file = new FileStream(claimFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var head = new byte[64];
            var read = file.Read(head, 0, head.Length);
            if (read > 0 && head[0] == 'x') return true;      // quit, and said so
            // An unreadable or empty first line counts as beat -1. It is still timed like any
            // other beat, so a claim that never writes a number goes stale after StaleAfter.
            if (!long.TryParse(Encoding.ASCII.GetString(head, 0, read).Split('\n')[0], NumberStyles.None, CultureInfo.InvariantCulture, out beat)) beat = -1;
        }
        catch (FileNotFoundException) { return true; }
        catch (IOException) { return false; }                 // busy for a moment; looked at again on the next pass
        catch (UnauthorizedAccessException) { return false; }
        now = DateTime.UtcNow;
        lock (_seen)
        {
            // A beat not seen before, or one that has moved, restarts the wait from now, so
            // staleness is measured only by this instance's clock and never by comparing times
            // written by another machine. A first look at a claim therefore never calls it
            // abandoned, even one long dead.
            if (!_seen.TryGetValue(claimFile, out var seen) || seen.Beat != beat) { _seen[claimFile] = (beat, now); return false; }
            return now - seen.Since >= StaleAfter;
        }
    }

    public bool Finish(Claim claim)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DoneFile(claim.Index))!);
            // CreateNew, so of two that somehow both finish, the first stands
            using var file = new FileStream(DoneFile(claim.Index), FileMode.CreateNew, FileAccess.Write, FileShare.None);
            JsonSerializer.Serialize(file, new DoneMark(claim.Token, claim.Who, claim.Attempt), Json);
            return true;
        }
        catch (IOException) when (File.Exists(DoneFile(i: claim.Index))) { return false; }
    }

    /// <summary>The Coordinator marking a unit done itself, without a claim, under the Here token. False when a done mark is already there.</summary>
    public bool FinishHere(int i, string who)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DoneFile(i))!);
            using var file = new FileStream(DoneFile(i), FileMode.CreateNew, FileAccess.Write, FileShare.None);
            // Attempt 0 and the Here token set a coordinator-made mark apart from one made under a
            // claim, whose attempts start at 1.
            JsonSerializer.Serialize(file, new DoneMark(Claim.Here, who, 0), Json);
            return true;
        }
        catch (IOException) when (File.Exists(DoneFile(i))) { return false; }
    }

    private static void WriteAtomically(string path, string text)
    {
        // The random suffix keeps two writers of the same path from sharing a temp file. The
        // overwriting move means readers see the old file or the new one, never a half-written
        // one.
        var temp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, path, true);
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
}

internal sealed record DoneMark(string Token, string Who, int Attempt);

/// <summary>
/// <para>Held for as long as a helper works a unit. The file's first line is a beat counter, rewritten on a timer through the handle kept open; the Coordinator times the beat by its own clock.</para>
///
/// <para><see cref="GiveUp"/> takes the file down to its x sentinel and keeps it, so the Coordinator stops waiting at once.</para>
/// </summary>
internal sealed class Claim : IDisposable
{
    public const string Here = "here";

    private Claim(HelperPool pool, int index, int attempt, string who, FileStream file)
    {
        (Index, Attempt, Who) = (index, attempt, who);
        // The token names this claim's results folder, so each attempt at the same unit writes to
        // its own folder.
        Token = Guid.NewGuid().ToString("N")[..12];
        ResultFolder = pool.ResultFolder(index, Token);
        _file = file;
        // The first beat is written before the timer starts, so the file has a counter from the
        // moment the claim is returned.
        Beat();
        _timer = new Timer(_ => Beat(), null, HelperPool.HeartbeatEvery, HelperPool.HeartbeatEvery);
    }

    public int Index { get; }
    public int Attempt { get; }
    public string Who { get; }
    public string Token { get; }
    public string ResultFolder { get; }

    /// <summary>Null when the claim file exists already or cannot be created.</summary>
    internal static Claim? TryCreate(HelperPool pool, int index, int attempt, string path, string who)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Read sharing lets the Coordinator read beats. Delete sharing lets the job folder be
            // removed while the claim is held.
            return new Claim(pool, index, attempt, who, new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read | FileShare.Delete));
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private readonly FileStream _file;
    private readonly Timer _timer;
    private long _beat;
    private bool _disposed;

    private void Beat()
    {
        lock (_file)
        {
            // Checked under the lock, so a timer tick that races Dispose never writes to a closed
            // stream.
            if (_disposed) return;
            try
            {
                // A second line after the counter names the helper. IsAbandoned parses only the
                // first line.
                var line = Encoding.ASCII.GetBytes(Interlocked.Increment(ref _beat).ToString(CultureInfo.InvariantCulture) + "\n" + Who + "\n");
                _file.Position = 0;
                _file.Write(line);
                _file.SetLength(line.Length);                         // cuts what a longer earlier line left behind
                _file.Flush(flushToDisk: true);                       // we keep the handle between beats; without this the beat would not reach the share
            }
            catch (IOException) { }       // a missed beat is made up by the next
        }
    }

    /// <summary>The helper giving up on this unit, so the Coordinator stops waiting. Keeps the file with the x sentinel in it.</summary>
    public void GiveUp()
    {
        lock (_file)
        {
            if (_disposed) return;
            // SetLength(2) leaves just the x line, so IsAbandoned sees x as the first byte at once
            // rather than waiting out StaleAfter.
            try { _file.Position = 0; _file.Write("x\n"u8); _file.SetLength(2); _file.Flush(flushToDisk: true); }       // if it cannot be written, the claim goes stale instead
            catch (IOException) { }
        }
        Dispose();
    }

    public void Dispose()
    {
        lock (_file)
        {
            // Only the first call releases the timer and the file; later calls do nothing.
            if (_disposed) return;
            _disposed = true;
        }
        // Released outside the lock. A tick already waiting on the lock then sees _disposed and
        // returns.
        _timer.Dispose();
        _file.Dispose();
    }
}

/// <summary>Which text filters (persistent handlers) this machine has installed, so a helper can tell which of the Coordinator's it lacks.</summary>
internal static class ReaderCheck
{
    public static List<string> Installed() => Kinds.Where(Has).ToList();

    /// <summary>Filter extensions named in the settings and not installed.</summary>
    public static List<string> Missing(IEnumerable<string>? theirs) => (theirs ?? []).Except(Installed(), StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>The extensions checked for a persistent handler in the registry.</summary>
    private static readonly string[] Kinds = [".htm", ".html", ".mht", ".xml", ".msg", ".one", ".vsd", ".pdf", ".odt", ".wpd", ".wri"];

    private static bool Has(string extension)
    {
        // Off Windows nothing counts as installed, so every filter the Coordinator lists shows as
        // missing.
        if (!OperatingSystem.IsWindows()) return false;
        using var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(extension + @"\PersistentHandler");
        // A handler counts only when its default value is a non-empty string.
        return key?.GetValue(null) is string value && value.Length > 0;
    }
}

/// <summary>
/// <para>One processed file as a row, with the rows of the files inside it when it is a container.</para>
/// </summary>
internal sealed class SavedItem
{
    public string FileName { get; set; } = "";
    public string VirtualPath { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public string Custodian { get; set; } = "";

    /// <summary>True when the staged copy is the source file itself.</summary>
    public bool StagedIsSource { get; set; }
    public string File { get; set; } = "";
    public string Md5 { get; set; } = "";
    public string Sha1 { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public FileRole TypeRole { get; set; }
    /// <summary>The file's e-mail form, when it is one.</summary>
    public SavedEmail? Email { get; set; }
    public string TypeName { get; set; } = "";
    public string TypeExtension { get; set; } = "";
    public System.DateTime? CreatedUtc { get; set; }
    public System.DateTime? ModifiedUtc { get; set; }
    public System.DateTime? AccessedUtc { get; set; }
    public System.DateTime? ArchiveDate { get; set; }
    public System.IO.FileAttributes? Attributes { get; set; }

    public Outcome Outcome { get; set; }
    public int PasswordNumber { get; set; }
    public string Text { get; set; }
    public List<SavedValue> Properties { get; set; } = [];
    public List<string> Issues { get; set; } = [];
    public string Reason { get; set; } = "";
    public string ContainerName { get; set; } = "";
    /// <summary>Whether the file was read.</summary>
    public bool Read { get; set; }
    public string DedupeHash { get; set; } = "";
    public string TextMethod { get; set; } = "";                       // which route produced Text, for the "why blank" answer on a row with no text

    /// <summary>How getting the text failed, recorded where the failure happened; null when it did not fail.</summary>
    public Studio.Processing.Unpack.FailureKind? TextFailureKind { get; set; }
    /// <summary>The failure's own message.</summary>
    public string TextFailureDetail { get; set; } = "";

    public int DocParentUp { get; set; }

    public List<SavedItem> Children { get; set; } = new();
}
