/*
 * Turns command-line options into processing settings and hands them to the processing library for
 * several jobs: full runs, password retries, report export, and importing, downloading or building
 * NIST hash lists. Process and Retry ask Workspace.Peek whether the path is a workspace. A
 * workspace is opened as a store; any other path is handled as a Project file. Settings builds
 * ProcessingSettings through Sources, Number and Date, and each of these throws UsageException on
 * bad input. ConsoleProgress and Print write to the console, and Process and Retry return 0 only
 * when the summary counts balance, otherwise 1.
 */
using System.Globalization;
using Studio.Core.Storage;
using Studio.Core.Workspaces;
using Studio.Processing;

namespace Studio.Cli;

/// <summary>The commands that turn a collection into a load file: process, retry and report.</summary>
internal static class ProcessCommands
{
    /// <summary>
    /// ToString(3) gives major.minor.build, and "1.0.0" is used when the assembly carries no
    /// version.
    /// </summary>
    private static string Version => typeof(ProcessCommands).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>Collects, DNA cleans, deduplicates, numbers and writes a collection, from the command line.</summary>
    public static int Process(Options o)
    {
        var path = ProjectPath(o);
        // Peek returning anything non-null marks a workspace, and this one flag decides both how
        // Settings fills OutputFolder and which branch opens the path.
        var workspace = Workspace.Peek(path) is not null;
        var settings = Settings(o, workspace);
        ProcessingResult result;

        // Only project runs are validated here, since workspace settings carry the placeholder
        // "(workspace)" instead of a real output folder.
        if (!workspace)
        {
            var errors = settings.Validate();
            if (errors.Count > 0) throw new UsageException(string.Join(Environment.NewLine, errors));
        }

        if (workspace)
        {
            using var store = Workspace.Open(path);
            try
            {
                result = ProcessingJob.Run(store, settings, ConsoleProgress());
            }
            catch (InvalidOperationException ex)
            {
                // A run over a store can fail with InvalidOperationException, and this turns it
                // into the command's usage error with the same message.
                throw new UsageException(ex.Message);
            }
        }
        else
        {
            // A missing project file is created rather than rejected, so the first Process call on
            // a new name sets up the project.
            using var project = File.Exists(path) ? Project.Open(path) : Project.Create(path);
            result = ProcessingJob.Run(project, settings, ConsoleProgress());
        }
        Print(result);
        // The exit code is 1 whenever the counts do not balance, even though the run finished and
        // printed its results.
        return result.Summary.Balanced ? 0 : 1;
    }

    internal static string ProjectPath(Options o)
    {
        var path = o.Positional(0, "project file");
        // "case" becomes "case.begwb", while "case.db" is kept as given because it already has an
        // extension.
        return Path.HasExtension(path) ? path : path + ".begwb";
    }

    /// <summary>The settings a processing run asks for: its switches and its sources.</summary>
    internal static ProcessingSettings Settings(Options o, bool workspace)
    {
        // --out is required and made absolute only outside a workspace. Dedupe defaults to global,
        // and any other word throws. Folder is trimmed of spaces first and then of quotes and
        // slashes, so "\"Mail/\"" ends as Mail. --exclude "pdf, ,exe" yields pdf and exe, because
        // empty entries are dropped after trimming. OCR stays on unless --no-ocr is given.
        var settings = new ProcessingSettings
        {
            JobName = o.Value("job") ?? "Processing",
            OutputFolder = workspace ? "(workspace)" : Path.GetFullPath(o.Value("out") ?? throw new UsageException("Give --out <folder> for the natives, text and report.")),
            DocIdPrefix = o.Value("prefix") ?? "DOC",
            DocIdStart = Number(o.Value("start"), 1, "--start"),
            DocIdDigits = (int)Number(o.Value("digits"), 7, "--digits"),
            Folder = (o.Value("folder") ?? "").Trim().Trim('"', '\\', '/'),
            FolderPerCustodian = o.Flag("custodian-folders"),
            TimeZone = o.Value("timezone") ?? "UTC",
            Dedupe = (o.Value("dedupe") ?? "global").ToLowerInvariant() switch
            {
                "global" => DedupeScope.Global,
                "custodian" => DedupeScope.Custodian,
                "none" or "off" => DedupeScope.None,
                var other => throw new UsageException($"--dedupe is global, custodian or none, not '{other}'.")
            },
            DeNist = o.Flag("denist"),
            NistListPath = o.Value("nist-list") ?? "",
            DateFrom = Date(o.Value("from"), "--from"),
            DateTo = Date(o.Value("to"), "--to"),
            ExcludeTypes = (o.Value("exclude") ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            Ocr = !o.Flag("no-ocr"),
            AppVersion = Version
        };
        Sources(o, settings);
        // This sets a process-wide static rather than a field of settings, so it affects every
        // later run in the same process; Number lets 0 through.
        if (o.Value("threads") is { } threads) Studio.Core.Performance.MaxThreads = (int)Number(threads, 0, "--threads");
        if (o.Value("passwords") is { } passwordFile)
        {
            settings.Passwords = Passwords(passwordFile);
            // Only the file name is recorded as the source, not the full path.
            settings.PasswordSource = Path.GetFileName(passwordFile);
        }
        if (o.Value("helpers") is { } helpers) settings.HelperFolder = helpers;
        return settings;
    }

    /// <summary>Retries the errors of an earlier run with a list of passwords.</summary>
    public static int Retry(Options o)
    {
        var path = o.Positional(0, "project file");
        // This repeats the extension rule of ProjectPath.
        if (!Path.HasExtension(path)) path += ".begwb";
        var workspace = Workspace.Peek(path) is not null;
        var file = o.Value("passwords") ?? throw new UsageException("Give --passwords <file.txt> to try.");
        ProcessingResult result;
        if (workspace)
        {
            using var store = Workspace.Open(path);
            // The store's Database is passed as the project that Run reads its run list from, so
            // --run picks the run id in the same way for both branches.
            result = ProcessingJob.RetryErrors(store, Run(store.Database, o).Id, Passwords(file), Path.GetFileName(file), ConsoleProgress());
        }
        else
        {
            using var project = Project.Open(path);
            result = ProcessingJob.RetryErrors(project, Run(project, o).Id, Passwords(file), Path.GetFileName(file), ConsoleProgress());
        }
        Print(result);
        return result.Summary.Balanced ? 0 : 1;
    }

    /// <summary>Writes the report of a run, the one the project kept.</summary>
    public static int Report(Options o)
    {
        var path = o.Positional(0, "project file");
        if (!Path.HasExtension(path)) path += ".begwb";
        var output = o.Value("out") ?? throw new UsageException("Give --out <report.pdf>.");
        using var project = Project.Open(path);
        var run = Run(project, o);
        // A run whose report the project returns as null ends in a usage error and writes no file.
        File.WriteAllBytes(output, project.Processing.Report(run.Id) ?? throw new UsageException("That run has no report kept."));
        Console.WriteLine($"  Saved {output}");
        return 0;
    }

    /// <summary>Imports a file of SHA-1 hashes into the NIST list the filter watches.</summary>
    public static int NistImport(Options o)
    {
        var file = o.Positional(0, "NIST file");
        if (!File.Exists(file)) throw new UsageException($"There's no file {file}.");
        // Each progress report starts with a carriage return so the count overwrites itself on one
        // line; Item1 is the hash count and Item2 the label.
        var added = NistList.Import(file, o.Value("to"),
            new Progress<(long, string)>(p => Console.Write($"\r  {p.Item2}: {p.Item1:N0} hashes   ")), CancellationToken.None);
        Console.WriteLine();
        Console.WriteLine($"  Added {added.Source}: {added.Count:N0} SHA-1 hashes, kept in {NistList.PathOrDefault(o.Value("to"))}");
        return 0;
    }

    /// <summary>Downloads the current NIST list, checks it against the published SHA-256, and keeps it.</summary>
    public static int NistGet(Options o)
    {
        var latest = NistDownload.LatestAsync(default, o.Value("url")).GetAwaiter().GetResult();
        var to = o.Value("to");
        var have = NistList.ReadInfo(to);
        // A download is skipped when the installed version matches the latest, ignoring case,
        // unless --force is given; a null from ReadInfo always leads to a download.
        if (have is not null && have.Version.Equals(latest.Version, StringComparison.OrdinalIgnoreCase) && !o.Flag("force"))
        {
            Console.WriteLine($"  You have the latest NIST list ({latest.Version}, {latest.Count:N0} hashes).");
            return 0;
        }
        Console.WriteLine($"  Downloading NIST list {latest.Version} ({latest.Sets}): {latest.Count:N0} hashes, {NistDownload.Size(latest.Bytes)}");
        var installed = NistDownload.InstallAsync(latest, to,
            new Progress<(long, long, string)>(p => Console.Write(p.Item2 > 0
                ? $"\r  {p.Item3}: {100.0 * p.Item1 / p.Item2:0}%   "
                : $"\r  {p.Item3}…                    "))).GetAwaiter().GetResult();
        Console.WriteLine();
        Console.WriteLine($"  Ready: {installed.Count:N0} SHA-1 hashes, checked against the published SHA-256, kept in {NistList.PathOrDefault(to)}");
        return 0;
    }

    /// <summary>Builds a NIST list from NSRL files on your own disk, and writes the list and its manifest for publishing.</summary>
    public static int NistBuild(Options o)
    {
        var sources = new List<string>();
        // The loop reads positionals until Positional throws. The filter i > 0 lets the first
        // failure through, so at least one NIST file is required, and a later failure simply ends
        // the list.
        for (var i = 0; ; i++)
        {
            try { sources.Add(o.Positional(i, "NIST file")); }
            catch (UsageException) when (i > 0) { break; }
        }
        foreach (var source in sources) if (!File.Exists(source)) throw new UsageException($"There's no file {source}.");
        var folder = Path.GetFullPath(o.Value("out") ?? throw new UsageException("Give --out <folder> for the list and its manifest."));
        var version = o.Value("version") ?? throw new UsageException("Give --version, the NIST RDS release, such as 2026.09.1.");
        // Without --sets, one source is labelled Modern and two or more are labelled Modern +
        // Legacy.
        var sets = o.Value("sets") ?? (sources.Count > 1 ? "Modern + Legacy" : "Modern");
        var built = NistDownload.Build(sources, folder, version, sets,
            new Progress<(long, string)>(p => Console.Write($"\r  {p.Item2}: {p.Item1:N0} hashes   ")), CancellationToken.None);
        Console.WriteLine();
        Console.WriteLine($"  Built {built.File}: {built.Count:N0} hashes, {NistDownload.Size(built.Bytes)}, SHA-256 {built.Sha256}");
        Console.WriteLine($"  Publish both files from {folder} at https://downloads.valvarex.example/nist/latest.json");
        return 0;
    }

    /// <summary>
    /// Without --run the last run in the list is used. Otherwise the number must match a run id,
    /// and the error lists the ids that exist.
    /// </summary>
    private static ProcessingRunRecord Run(Project project, Options o)
    {
        IReadOnlyList<ProcessingRunRecord> runs = project.Processing.Runs();
        if (runs.Count == 0) throw new UsageException("This project has no processing runs.");
        var number = o.Value("run");
        if (number is null) return runs[^1];
        var id = Number(number, 0, "--run");
        return runs.FirstOrDefault(r => r.Id == id) ?? throw new UsageException($"There's no processing run {id}. Runs: {string.Join(", ", runs.Select(r => r.Id))}.");
    }

    /// <summary>Pairs each --source with its --custodian, or falls back to the folder's name.</summary>
    private static void Sources(Options o, ProcessingSettings settings)
    {
        var sources = o.Values("source").ToList();
        var custodians = o.Values("custodian").ToList();
        if (sources.Count == 0) throw new UsageException("Give at least one --source <folder or file>.");
        for (var i = 0; i < sources.Count; i++)
        {
            var full = Path.GetFullPath(sources[i]);
            // Sources and custodians pair by position, and extra custodians are ignored. Without a
            // custodian, "/data/Smith/" on a system whose separator is '/' gives Smith, and
            // "mail.pst" gives mail, because the extension is dropped too.
            var custodian = i < custodians.Count ? custodians[i] : Path.GetFileNameWithoutExtension(full.TrimEnd(Path.DirectorySeparatorChar));
            settings.Sources.Add(new ProcessingSource(full, custodian));
        }
    }

    /// <summary>A password list, one per line, empty lines ignored.</summary>
    private static List<string> Passwords(string file)
    {
        if (!File.Exists(file)) throw new UsageException($"There's no password file {file}.");
        // Lines are kept exactly as written, including any spaces around them; only zero-length
        // lines are dropped.
        return File.ReadAllLines(file).Where(l => l.Length > 0).ToList();
    }

    private static long Number(string? text, long fallback, string option)
    {
        if (text is null) return fallback;
        // Signs, negatives and non-numbers all give the same error, while 0 is accepted.
        if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value < 0)
            throw new UsageException($"{option} needs a whole number.");
        return value;
    }

    private static DateTime? Date(string? text, string option)
    {
        if (text is null) return null;
        // Only the exact yyyy-MM-dd form parses, and the resulting DateTime has an unspecified
        // Kind.
        if (!DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            throw new UsageException($"{option} needs a date like 2026-03-31.");
        return date;
    }

    /// <summary>Prints progress on one line, once per step, rather than once per file.</summary>
    internal static Progress<ProcessingProgress> ConsoleProgress()
    {
        // Each progress object keeps its own last line, so an update that would print the same
        // text again is skipped.
        var last = "";
        return new Progress<ProcessingProgress>(p =>
        {
            var line = p.Total > 0 ? $"  {p.Step}: {p.Done:N0} of {p.Total:N0}" : $"  {p.Step}: {p.Done:N0}";
            if (line == last) return;
            last = line;
            // Padding to 60 characters overwrites what is left of a longer earlier line.
            Console.Write("\r" + line.PadRight(60));
        });
    }

    private static void Print(ProcessingResult r)
    {
        var s = r.Summary;
        // This blanks the progress line with 70 spaces before the summary starts on a fresh line.
        Console.WriteLine("\r" + new string(' ', 70));
        Console.WriteLine($"  Items found         {s.ItemsFound,8:N0}");
        // The document id range is printed only when a first id exists, so a run with no documents
        // shows just the count.
        Console.WriteLine($"  Documents           {s.Documents,8:N0}  {(s.FirstDocId.Length > 0 ? s.FirstDocId + " to " + s.LastDocId : "")}");
        Console.WriteLine($"  Containers opened   {s.Containers,8:N0}");
        Console.WriteLine($"  Duplicates          {s.Duplicates,8:N0}");
        Console.WriteLine($"  NIST system files   {s.Nist,8:N0}");
        Console.WriteLine($"  Filtered out        {s.Filtered,8:N0}");
        Console.WriteLine($"  Errors              {s.Errors,8:N0}");
        Console.WriteLine(s.Balanced ? "  The counts balance." : "  The counts DO NOT balance. See the report.");
        if (!s.SourcesUnchanged) Console.WriteLine("  A source file changed during the run. See the report.");
        Console.WriteLine("  Fingerprint " + s.Fingerprint);
        Console.WriteLine("  Report: " + r.ReportPath);
    }
}
