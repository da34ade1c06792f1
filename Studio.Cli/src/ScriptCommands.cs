/*
 * Implements the command-line verbs for quality control and scripts: running QC checks and
 * printing or saving their report, installing and listing scripts, running one script or a pack of
 * scripts, and the combined import, pack, QC and export job. Qc and RunAll both choose and run
 * checks through RunQc, and Pack and RunAll both go through RunPack and PrintPack. Progress is
 * drawn on a single console line with carriage returns and blanked afterwards, but only when
 * output isn't redirected. Failures of scripts are rethrown by Run as InvalidOperationException,
 * and the exit codes are 0, IssuesFound, or whatever the import or export command returned.
 */
using Studio.Core.Reporting;
using Studio.Core.Storage;
using Studio.Qc;
using Studio.Scripting;

namespace Studio.Cli;

internal static partial class ScriptCommands
{
    /// <summary>
    /// Exit code for a QC report that didn't pass; Qc and RunAll return it, and RunAll also returns
    /// it when --stop-on-issues halts before the export.
    /// </summary>
    public const int IssuesFound = 3;

    /// <summary>
    /// Adds .begwb to the project path when it has no extension, then prints one line per check:
    /// the status padded to 13 characters, then the error if the check failed or its summary
    /// otherwise.
    /// </summary>
    public static int Qc(Options o)
    {
        using var project = Project.Open(WithExtension(o.Positional(0, "project file")));

        var report = RunQc(project, o);

        Console.WriteLine(report.Describe());
        foreach (var check in report.Results)
            Console.WriteLine($"  {QcCheckResult.Describe(check.Status),-13} {check.CheckName}: {(check.Status == QcCheckStatus.Failed ? check.Error : check.Summary)}");

        foreach (var table in report.Results.SelectMany(r => r.Tables))
        {
            Console.WriteLine();
            Console.WriteLine(table.Title);
            // Each column's width is the longest of its title and every cell at that index, with
            // short rows counting 0; titles "Field" and "Count" over a row "Date", "1200" give
            // widths 5 and 5.
            var widths = table.Columns.Select((c, i) => table.Rows.Select(row => i < row.Count ? row[i].Length : 0).Append(c.Length).Max()).ToArray();
            // The first cell is left-aligned and the rest right-aligned so numbers line up; a row
            // with fewer cells gets blank padding, and trailing spaces are trimmed.
            string Line(IReadOnlyList<string> cells) => "  " + string.Join("  ", widths.Select((w, i) => i < cells.Count ? (i == 0 ? cells[i].PadRight(w) : cells[i].PadLeft(w)) : new string(' ', w))).TrimEnd();
            // The header row is printed only when some title is non-empty and there are more than
            // two columns, so two-column tables print as bare rows.
            if (table.Columns.Any(c => c.Length > 0) && table.Columns.Count > 2)
                Console.WriteLine(Line(table.Columns));
            foreach (var row in table.Rows)
                Console.WriteLine(Line(row));
        }

        // With --report the report is also written to that file, carrying the time the checks ran.
        var save = o.Value("report");
        if (save != null)
        {
            QcReportWriter.Write(report, save, WorkspaceBranding.Resolve(project), ReportContext.For("QC report", project) with { RunOn = report.RunAt });
            Console.WriteLine("Report saved to " + Path.GetFullPath(save));
        }

        return report.Passed ? 0 : IssuesFound;
    }

    /// <summary>
    /// Runs the chosen checks. The chooser is a profile (<c>--profile</c>), a list of check ids
    /// (<c>--checks</c>), or nothing — which means the default set — and within that, the volume
    /// check reads its own two files if it's in the run.
    /// </summary>
    internal static QcReport RunQc(Project project, Options o)
    {
        List<IQcCheck> checks;
        var profile = o.Value("profile");
        if (profile != null)
        {
            // A profile wins over --checks when both are given.
            checks = QcProfile.Load(profile).CreateChecks(false).ToList();
        }
        else
        {
            var ids = o.Value("checks");
            if (ids != null)
            {
                checks = new List<IQcCheck>();
                // Empty entries are dropped and whitespace trimmed, so "a, ,b" yields two ids; an
                // id listed twice adds two checks.
                foreach (var id in ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    // Matching is case-insensitive; an unknown id stops the command with the list
                    // of valid ids.
                    if (!QcChecks.Ids.Contains(id, StringComparer.OrdinalIgnoreCase))
                        throw new UsageException($"There's no check called '{id}'. Checks: {string.Join(", ", QcChecks.Ids)}.");
                    checks.Add(QcChecks.Create(id) ?? throw new UsageException($"There's no check called '{id}'."));
                }
            }
            else
                checks = QcChecks.CreateAll().Where(c => c.OnByDefault).ToList();
        }

        // --dat and --opt are made absolute and set on every volume check in the run; if no volume
        // check was chosen they have no effect.
        foreach (var volume in checks.OfType<VolumeCheck>())
        {
            var dat = o.Value("dat");
            if (dat != null) volume.Options.DataFile = Path.GetFullPath(dat);
            var opt = o.Value("opt");
            if (opt != null) volume.Options.ImageLoadFile = Path.GetFullPath(opt);
        }

        // No progress reporter when output is redirected, so logs and pipes don't fill up with
        // carriage returns.
        IProgress<string>? progress = Console.IsOutputRedirected ? null : new Progress<string>(s =>
        {
            // Padding to 70 makes a short message fully overwrite a longer one before it.
            if (s != null) Console.Write($"\r  {s,-70}");
        });

        var report = QcRunner.Run(project, checks, progress);
        // Blanks the progress line (2 indent characters plus 70 padded ones, with margin) and
        // returns the cursor to its start.
        if (!Console.IsOutputRedirected) Console.Write("\r" + new string(' ', 76) + "\r");
        return report;
    }

    public static int Install(Options o)
    {
        var file = o.Positional(0, "script file (.cs)");
        if (!File.Exists(file)) throw new UsageException("There's no file at " + file + ".");
        // Passes --everyone and --folder on to the library; the file must exist first.
        var installed = ScriptLibrary.Install(file, o.Flag("everyone"), o.Value("folder"));
        Console.WriteLine("Added " + installed + (o.Flag("everyone") ? " (for everyone on this computer)" : ""));
        return 0;
    }

    public static int Scripts(Options o)
    {
        var library = ScriptLibrary.Load(o.Value("folder"));
        // With --show the listing is skipped by iterating an empty collection; otherwise listed
        // scripts are grouped by category in the library's order.
        foreach (var group in o.Flag("show") ? [] : library.Listed.GroupBy(s => s.Category))
        {
            Console.WriteLine(group.Key);
            foreach (var script in group)
                Console.WriteLine($"  {script.Name,-42} {script.Description}");
        }
        // Tools are listed separately, sorted by name without regard to case, and are also
        // suppressed by --show.
        var tools = o.Flag("show")
            ? new List<ScriptEntry>()
            : library.Scripts.Where(s => s.IsTool).OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
        if (tools.Count > 0)
        {
            Console.WriteLine("Tools (on the app's ribbon; run them here with 'valvarex-cli script \"<name>\"')");
            foreach (var script in tools)
                Console.WriteLine($"  {script.Name,-42} {script.Description}");
        }

        // Scripts that couldn't be read are always reported to standard error, with at most five
        // errors each.
        foreach (var problem in library.Problems)
        {
            Console.Error.WriteLine("Couldn't read " + problem.FilePath + ":");
            foreach (var e in problem.Errors.Take(5))
                Console.Error.WriteLine("  " + e);
        }

        var show = o.Value("show");
        if (show != null)
        {
            // --show creates the named script to read its options, then prints a --set line for
            // each one, marking required options and listing the names of the choices.
            var entry = library.Find(show) ?? throw new UsageException("There's no script called '" + show + "'.");
            Console.WriteLine();
            Console.WriteLine(entry.Name + ": " + entry.Description);
            var options = entry.Create().GetOptions();
            if (options != null)
            {
                foreach (var option in OptionInfo.For(options.GetType()))
                    Console.WriteLine($"  --set \"{option.Name}=…\"   {option.Label}{(option.Required ? " (required)" : "")}{(option.Kind == OptionKind.Choice ? " [" + string.Join(", ", option.Choices.Select(c => c.Item1)) + "]" : "")}");
            }
        }

        return 0;
    }

    public static int Script(Options o)
    {
        var path = WithExtension(o.Positional(0, "project file"));
        // The script name comes from --name, or else from the second positional argument.
        var name = o.Value("name") ?? o.Positional(1, "script name (--name)");
        var library = ScriptLibrary.Load(o.Value("folder"));
        var entry = library.Find(name) ?? throw new UsageException("There's no script called '" + name + "'. Run 'valvarex-cli scripts' for the list.");
        var script = entry.Create();

        var options = script.GetOptions();
        if (options != null)
        {
            // The settings file is read first and each --set applied after it, in the order given.
            var settings = o.Value("settings");
            if (settings != null) OptionsJson.Read(File.ReadAllText(settings), options);
            foreach (var set in o.Values("set"))
                Apply(options, set);
        }

        // The project is opened only after the options are prepared, so an error in them stops the
        // command before the project is touched.
        using var project = Project.Open(path);
        // A backup is made unless --no-backup is given; the run can't be cancelled from here.
        var result = Run(() => ScriptRunner.Run(project, script, cancel: CancellationToken.None, progress: ConsoleProgress(entry.Name), name: entry.Name, backup: !o.Flag("no-backup")));

        Print(result);
        SaveReport(result, o.Value("report"));
        return 0; // it ran — a script always interprets its own results, so we don't guess at errors
    }

    public static int Pack(Options o)
    {
        var path = WithExtension(o.Positional(0, "project file"));
        // The pack file comes from --pack, or else from the second positional argument.
        var pack = ScriptPack.Load(o.Value("pack") ?? o.Positional(1, "pack file"));
        var library = ScriptLibrary.Load(o.Value("folder"));

        using var project = Project.Open(path);
        var results = RunPack(project, pack, library);
        // Step reports are written under this folder only when --reports is given.
        var reports = o.Value("reports");
        PrintPack(results, reports);
        return 0;
    }

    /// <summary>
    /// The whole job, for a CI runner or the taskbar: with the source files, <i>and</i> without
    /// them once there's a project. Bring the load files in, say what the stage did, run the
    /// pack, run the QC after it (so it's the final state on disk), print what it checked, and
    /// export — stopping before the export if the QC finds issues and <c>--stop-on-issues</c>
    /// is set. Returns 0 when there were no issues and 3 when there were (so `&&` works).
    /// </summary>
    public static int RunAll(Options o, Func<Options, int> import, Func<Options, int> export)
    {
        var data = o.Value("data");
        var images = o.Value("images");
        // At least one source is needed: load files to import or an existing project.
        if (data == null && images == null && o.Value("project") == null)
            throw new UsageException("Give --data and/or --images (or --project for an existing project).");

        var outFolder = o.Value("out");
        // Reports default to a Reports folder inside --out, and go unwritten when neither is
        // given.
        var reports = o.Value("reports") ?? (outFolder == null ? null : Path.Combine(outFolder, "Reports"));
        // Without --project the path is built from the data file's name, or the images file's:
        // --data vol1.dat and no --out gives "vol1 work.begwb" in the current directory.
        var path = WithExtension(o.Value("project")
            ?? Path.Combine(outFolder ?? Environment.CurrentDirectory, Path.GetFileNameWithoutExtension(data ?? images!) + " work.begwb"));

        // 1 ── the import
        if (data != null || images != null)
        {
            // Rebuilds an argument list for the import command from this command's options; a
            // non-zero import result ends the job at once.
            var argv = new List<string> { path };
            if (data != null) argv.AddRange(["--data", data]);
            if (images != null) argv.AddRange(["--images", images]);
            foreach (var flag in new[] { "day-first" })
                if (o.Flag(flag)) argv.Add("--" + flag);
            foreach (var remap in o.Values("remap"))
                argv.AddRange(["--remap", remap]);

            Console.WriteLine("1. Bringing in the load files");
            var code = import(Options.Parse(argv));
            if (code != 0) return code;
        }

        // 2 & 3 ── the pack and the QC
        var issues = false;
        // The project is opened after the import so it sees what was imported, and is closed at
        // the end of this block, before the export command is called.
        using (var project = Project.Open(path))
        {
            var packPath = o.Value("pack");
            if (packPath != null)
            {
                Console.WriteLine("2. Running " + Path.GetFileName(packPath));
                PrintPack(RunPack(project, ScriptPack.Load(packPath), ScriptLibrary.Load(o.Value("folder"))), reports);
            }

            // QC runs only when a profile, a check list or --qc is given, using the same choice
            // rules as the qc command.
            if (o.Value("profile") != null || o.Value("checks") != null || o.Flag("qc"))
            {
                Console.WriteLine("3. Quality control");
                var report = RunQc(project, o);
                Console.WriteLine("  " + report.Describe());
                if (reports != null)
                {
                    // Writes both a workbook and an HTML copy with the same base name.
                    Directory.CreateDirectory(reports);
                    var name = Path.Combine(reports, "QC report.xlsx");
                    var branding = WorkspaceBranding.Resolve(project);
                    var context = ReportContext.For("QC report", project) with { RunOn = report.RunAt };
                    QcReportWriter.Write(report, name, branding, context);
                    QcReportWriter.Write(report, Path.ChangeExtension(name, ".html"), branding, context);
                    Console.WriteLine("  Report saved to " + name);
                }
                issues = !report.Passed;
                if (issues && o.Flag("stop-on-issues"))
                {
                    Console.WriteLine("Stopped before exporting because QC found issues.");
                    return IssuesFound;
                }
            }
        }

        // 4 ── the export
        if (outFolder != null)
        {
            Console.WriteLine("4. Exporting");
            // Passes the project, output folder, named volume and layout, --export-images as
            // --images, and --copy on to the export command.
            var argv = new List<string> { path, "--out", outFolder };
            foreach (var key in new[] { "volume", "layout" })
            {
                var named = o.Value(key);
                if (named != null) argv.AddRange(["--" + key, named]);
            }
            var imagesOut = o.Value("export-images");
            if (imagesOut != null) argv.AddRange(["--images", imagesOut]);
            if (o.Flag("copy")) argv.Add("--copy");
            var code = export(Options.Parse(argv));
            if (code != 0) return code;
        }

        // QC issues still decide the exit code after a successful export.
        return issues ? IssuesFound : 0;
    }

    private static void PrintPack(IReadOnlyList<ScriptRunResult> results, string? reports)
    {
        for (var i = 0; i < results.Count; i++)
        {
            Print(results[i], showBackup: false);
            // Names each report after its script, with unsafe characters replaced, adding the step
            // number when that script runs more than once: "Dedupe" at steps 1 and 3 gives "Dedupe
            // (step 1).html" and "Dedupe (step 3).html".
            var name = Safe(results[i].ScriptName) + (results.Count(r => r.ScriptName == results[i].ScriptName) > 1 ? $" (step {i + 1})" : "");
            if (reports != null) SaveReport(results[i], Path.Combine(reports, name + ".html"));
        }

        // Only the first backup path in the pack is shown, once, after all steps.
        var backup = results.Select(r => r.BackupPath).FirstOrDefault(p => p != null);
        if (backup != null) Console.WriteLine("  Copy from before the pack: " + backup);
    }

    private static IReadOnlyList<ScriptRunResult> RunPack(Studio.Core.Storage.Project project, ScriptPack pack, ScriptLibrary library)
    {
        // Shows the step number, step count and script name, plus done and total when the total is
        // known.
        IProgress<(int Step, int Of, string Script, ScriptProgress Progress)>? progress = Console.IsOutputRedirected ? null : new Progress<(int Step, int Of, string Script, ScriptProgress Progress)>(p =>
            Console.Write($"\r  Step {p.Step} of {p.Of}: {p.Script} {(p.Progress.Total > 0 ? $"{p.Progress.Done:N0} of {p.Progress.Total:N0}" : ""),-30}"));

        var results = Run(() => ScriptRunner.RunPack(project, pack, library, progress: progress));
        if (!Console.IsOutputRedirected) Console.Write("\r" + new string(' ', 90) + "\r");
        return results;
    }

    /// <summary>A script that fails is reported as such, not as a program crash.</summary>
    private static T Run<T>(Func<T> action)
    {
        // Only script failures are wrapped, keeping their message and the original as the inner
        // exception; other exceptions pass through unchanged.
        try { return action(); }
        catch (ScriptFailedException e) { throw new InvalidOperationException(e.Message, e); }
    }

    /// <summary>
    /// Shows counts when the script reports a total, and its status text otherwise.
    /// </summary>
    private static IProgress<ScriptProgress>? ConsoleProgress(string name) => Console.IsOutputRedirected
        ? null
        : new Progress<ScriptProgress>(p => Console.Write($"\r  {name}: {(p.Total > 0 ? $"{p.Done:N0} of {p.Total:N0}" : p.Status),-40}"));

    /// <summary>
    /// Clears any progress line, then prints the outcome, up to 20 report lines, and a count of
    /// notes with the right plural.
    /// </summary>
    private static void Print(ScriptRunResult r, bool showBackup = true)
    {
        if (!Console.IsOutputRedirected) Console.Write("\r" + new string(' ', 80) + "\r");
        Console.WriteLine("  " + r.ScriptName + ": " + r.Describe());
        foreach (var line in r.Report.Lines.Take(20)) Console.WriteLine("    " + line);
        if (r.Messages.Count > 0) Console.WriteLine($"    {r.Messages.Count:N0} note{(r.Messages.Count == 1 ? "" : "s")} (save the report to see them)");
        if (showBackup && r.BackupPath != null)
            Console.WriteLine("    Copy from before: " + r.BackupPath);
    }

    private static void SaveReport(ScriptRunResult r, string? path)
    {
        // A null path means no report was asked for; the parent folder is created when it doesn't
        // exist.
        if (path == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

        // The notes are the script's words: fold them into the report
        foreach (var m in r.Messages)
            r.Report.Table("Notes", "Document", "Note").Add(m.DocId ?? "", m.Text);

        // A .txt ending, in any case, saves plain text; any other path is saved as HTML.
        if (path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) r.Report.SaveText(path);
        else r.Report.SaveHtml(path);
    }

    private static object? ToList(Type type, string[] items)
    {
        // Arrays get the string array as it is; other types must implement IList and be creatable
        // without arguments, and receive the items in order.
        if (type.IsArray) return items;
        var list = (System.Collections.IList)Activator.CreateInstance(type)!;
        foreach (var item in items) list.Add(item);
        return list;
    }

    /// <summary>
    /// Replaces each character that isn't allowed in a file name with an underscore.
    /// </summary>
    private static string Safe(string name) => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    /// <summary>
    /// Adds .begwb only when the path has no extension, so "case.old" stays as it is.
    /// </summary>
    private static string WithExtension(string path) => Path.HasExtension(path) ? path : path + ".begwb";
}
