/*
 * Runs the privlog subcommands of the command-line tool against a matter's privilege log. Run
 * reads the verb from the first positional argument and hands it to a handler. Most handlers go
 * through WithProject, which opens the project named by the second positional argument and
 * disposes it once the handler returns. Handlers read their options, call the core privilege-log
 * and offline-package types, print a summary and return exit code 0 or 3. Package commands take
 * the passphrase from --passphrase or the VALVAREX_PACKAGE_PASSPHRASE environment variable.
 */
namespace Studio.Cli;

using Studio.Core.PrivilegeLogs;
using Studio.Core.Storage;

/// <summary>
/// <c>valvarex-cli privlog …</c> — the privilege log, the offline reviewer package, and the
/// email-domain report. Settings here are the matter's.
/// </summary>
static class PrivLogCommands
{
    /// <summary>
    /// Exit code for a command that finished with nothing needing attention.
    /// </summary>
    private const int Ok = 0;
    /// <summary>
    /// Exit code returned by check when any issue is serious, and by merge when conflicts are left
    /// undecided.
    /// </summary>
    private const int Problems = 3;

    /// <summary>
    /// Printed for the help verbs; in a raw string literal, the indentation up to the closing
    /// quotes is stripped from every line.
    /// </summary>
    public const string Help =
        """
        valvarex-cli privlog protocol <project.begwb> [--type document|metadata|metadata-description|categorical] [--thread each|one]
                [--family separate|parent] [--marking asterisk|esq|none] [--columns "ControlNumber,Date,..."] [--caption "<text>"]
                [--party "<producing party>"] [--prefix PRIV] [--digits 5] [--date-format MM/dd/yyyy]
                [--client-domain <domain>]... [--counsel-domain <domain>]...
            Show or change the matter's log protocol.
        valvarex-cli privlog fill <project.begwb> [--privileged-field <field>] [--values "Privileged,Withhold"] [--redacted-field <field>]
                [--type-field <field>] [--description-field <field>] [--category-field <field>] [--thread-field <field>]
            Fill (or refresh) the log from documents tagged privileged or redacted. Rows edited by hand keep their wording.
        valvarex-cli privlog people <project.begwb> [--gather] [--attorney <email or name>]... [--suggest-domains]
            List the people named on the log and the email domain report. --gather adds everyone not on the list yet;
            --attorney marks people as attorneys; --suggest-domains fills in the client's and counsel's domains.
        valvarex-cli privlog describe <project.begwb> --template "<name>" [--topic "<subject area>"] [--overwrite] [--templates]
            Apply a description template to every row (rows written by hand are left alone unless --overwrite).
            --templates lists the templates (the starting set is added the first time).
        valvarex-cli privlog check <project.begwb>
            Check the log for boilerplate or copied descriptions, attorney-client claims with no attorney, outside domains,
            different calls in a family or thread, and redacted rows with no redactions. Exit code 3 if anything serious.
        valvarex-cli privlog export <project.begwb> --out <log.xlsx|log.pdf|log.csv> [--edition full|supplemental|amended|cumulative]
                [--mark-served] [--note "<text>"]
            Save the log, branded with your firm's report branding (CSV stays plain). --mark-served records it as served,
            so later supplemental and amended logs say what changed.
        valvarex-cli privlog package <project.begwb> --out <file.begpriv> [--passphrase <text>] [--days 14] [--text] [--images] [--note "<text>"]
            Make an encrypted, expiring offline package of the log for a reviewer without a network.
            The passphrase can also come from the VALVAREX_PACKAGE_PASSPHRASE environment variable.
        valvarex-cli privlog open <file.begpriv> --folder <folder> [--passphrase <text>]
            Unlock a package and lay it out as an offline workspace in the folder.
        valvarex-cli privlog save-back <offline.begwb> [--passphrase <text>]
            Save an offline workspace's changes back into its package.
        valvarex-cli privlog merge <project.begwb> <file.begpriv> [--passphrase <text>] [--conflicts mine|theirs]
            Merge a returned package field by field. Fields only the reviewer changed are taken; conflicts are listed and
            nothing is merged until --conflicts says how to decide them. Every change is recorded with the reviewer's user and computer.
        """;

    public static int Run(Options o)
    {
        // The verb is lowercased, so "Fill" and "fill" pick the same handler.
        var what = o.Positional(0, "what to do (protocol, fill, people, describe, check, export, package, open, save-back, merge)").ToLowerInvariant();
        // Help is handled before dispatch, so it needs no project file.
        if (what is "help" or "-h" or "--help") { Console.WriteLine(Help); return Ok; }

        // Every verb except open goes through WithProject, because open starts from a package file
        // rather than a project.
        return what switch
        {
            "protocol" => WithProject(o, Protocol),
            "fill" => WithProject(o, Fill),
            "people" => WithProject(o, People),
            "describe" => WithProject(o, Describe),
            "check" => WithProject(o, Check),
            "export" => WithProject(o, Export),
            "package" => WithProject(o, Package),
            "open" => Open(o),
            "save-back" => WithProject(o, SaveBack),
            "merge" => WithProject(o, Merge),
            _ => throw new UsageException($"privlog doesn't know '{what}'. Try: valvarex-cli privlog help"),
        };
    }

    /// <summary>
    /// Opens the project named by positional argument 1, runs the handler on it, and returns the
    /// handler's exit code.
    /// </summary>
    private static int WithProject(Options o, Func<Project, Options, int> run)
    {
        var path = o.Positional(1, "project file");
        // The extension is added only when there is none: "matter" becomes "matter.begwb", while
        // "matter.v2" is left as given.
        if (!Path.HasExtension(path)) path += ".begwb";
        // The using declaration disposes the project after the handler returns or throws.
        using var project = Project.Open(path);
        return run(project, o);
    }

    /// <summary>
    /// An explicit --passphrase wins over the environment variable; when neither is set, the
    /// command stops with a usage error.
    /// </summary>
    private static string Passphrase(Options o) =>
        o.Value("passphrase") ?? Environment.GetEnvironmentVariable("VALVAREX_PACKAGE_PASSPHRASE")
        ?? throw new UsageException("Give the package passphrase with --passphrase or the VALVAREX_PACKAGE_PASSPHRASE environment variable.");

    /// <summary>
    /// Splits a comma list, trimming each entry and dropping empty ones, so "a, ,b" gives ["a",
    /// "b"] and null gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> List(string? value)
        => value is null ? [] : value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    // ----- protocol -----

    private static int Protocol(Project project, Options o)
    {
        var log = project.PrivilegeLog;
        var p = log.Protocol;
        // p starts as the stored protocol, and each option below replaces it with a modified copy,
        // so later options build on earlier ones.
        var changed = false;

        // Records the new protocol and marks it changed, so the protocol is saved only when at
        // least one option was given; with no options the command just prints the current
        // settings.
        void Desire(LogProtocol value) { p = value; changed = true; }

        if (o.Value("type") is { } type)
        {
            var kind = type.ToLowerInvariant() switch
            {
                "document" or "document-by-document" or "traditional" => LogType.DocumentByDocument,
                "metadata" or "metadata-only" => LogType.Metadata,
                "metadata-description" or "metadata-plus-description" or "metadata-topic" => LogType.MetadataPlusDescription,
                "category" or "categorical" => LogType.Categorical,
                _ => throw new UsageException($"--type '{type}' isn't one of: document, metadata, metadata-description, categorical."),
            };
            // Changing the type resets the columns to that type's defaults unless --columns was
            // also given; in that case the current columns are kept here and the --columns block
            // below replaces them.
            Desire(p with { LogType = kind, Columns = o.Value("columns") is null ? LogProtocol.ColumnsFor(kind) : p.Columns });
        }
        if (o.Value("thread") is { } thread)
        {
            Desire(p with { ThreadRule = thread.ToLowerInvariant() switch
            {
                "each" or "email" => ThreadRule.EachEmail,
                "one" or "thread" => ThreadRule.OneEntryPerThread,
                _ => throw new UsageException("--thread is each or one."),
            } });
        }
        if (o.Value("family") is { } family)
        {
            Desire(p with { FamilyRule = family.ToLowerInvariant() switch
            {
                "separate" or "separately" => FamilyRule.Separately,
                "parent" or "with-parent" => FamilyRule.WithParent,
                _ => throw new UsageException("--family is separate or parent."),
            } });
        }
        if (o.Value("marking") is { } marking)
        {
            Desire(p with { AttorneyMarking = marking.ToLowerInvariant() switch
            {
                "asterisk" or "*" => AttorneyMarking.Asterisk,
                "esq" => AttorneyMarking.Esq,
                "none" => AttorneyMarking.None,
                _ => throw new UsageException("--marking is asterisk, esq or none."),
            } });
        }
        // Each column name is parsed case-insensitively, and an unknown name throws with the list
        // of valid names. Because saving waits until every option is parsed, a bad name leaves the
        // stored protocol untouched.
        if (o.Value("columns") is { } columns)
            Desire(p with
            {
                Columns = [.. List(columns).Select(c => Enum.TryParse<LogColumn>(c, true, out var one) ? one
                    : throw new UsageException($"'{c}' isn't a log column. Columns: {string.Join(", ", Enum.GetNames<LogColumn>())}."))]
            });
        if (o.Value("caption") is { } caption) Desire(p with { Caption = caption });
        if (o.Value("party") is { } party) Desire(p with { ProducingParty = party });
        if (o.Value("prefix") is { } prefix) Desire(p with { ControlPrefix = prefix });
        // A non-numeric value is rejected; the number itself is not range-checked here.
        if (o.Value("digits") is { } digits) Desire(p with { ControlDigits = int.TryParse(digits, out var d) ? d : throw new UsageException("--digits needs a number.") });
        if (o.Value("date-format") is { } dates) Desire(p with { DateFormat = dates });
        // The repeated options are collected into a list, and giving any of them replaces the
        // whole stored list rather than adding to it.
        if (o.Values("client-domain").ToList() is { Count: > 0 } clients) Desire(p with { ClientDomains = clients });
        if (o.Values("counsel-domain").ToList() is { Count: > 0 } counsel) Desire(p with { CounselDomains = counsel });

        if (changed) log.SaveProtocol(p);

        Console.WriteLine($"Log type:        {PrivilegeText.Name(p.LogType)}");
        Console.WriteLine($"Threads:         {PrivilegeText.Name(p.ThreadRule)}");
        Console.WriteLine($"Attachments:     {PrivilegeText.Name(p.FamilyRule)}");
        Console.WriteLine($"Attorneys:       {PrivilegeText.Name(p.AttorneyMarking)}");
        Console.WriteLine($"Columns:         {string.Join(", ", p.Columns.Select(PrivilegeText.Header))}");
        // Shows what log number 1 looks like under the current prefix and digit count.
        Console.WriteLine($"Log numbers:     {PrivilegeLogStore.Control(p.ControlPrefix, p.ControlDigits, 1)} …");
        Console.WriteLine($"Dates:           {p.DateFormat}");
        if (p.Caption.Length > 0) Console.WriteLine($"Caption:         {p.Caption}");
        if (p.ProducingParty.Length > 0) Console.WriteLine($"Producing party: {p.ProducingParty}");
        Console.WriteLine($"Client domains:  {(p.ClientDomains.Count == 0 ? "(not set)" : string.Join(", ", p.ClientDomains))}");
        Console.WriteLine($"Counsel domains: {(p.CounselDomains.Count == 0 ? "(not set)" : string.Join(", ", p.CounselDomains))}");
        return Ok;
    }

    // ----- fill -----

    private static int Fill(Project project, Options o)
    {
        var log = project.PrivilegeLog;
        var settings = log.FillSettings;
        // Each option overrides one stored fill setting. The merged settings are assigned back to
        // the log before the fill runs, so they become the log's fill settings.
        if (o.Value("privileged-field") is { } pf) settings = settings with { PrivilegedField = pf };
        // --values replaces the whole list of privileged values.
        if (o.Value("values") is { } pv) settings = settings with { PrivilegedValues = List(pv) };
        if (o.Value("redacted-field") is { } rf) settings = settings with { RedactedField = rf };
        if (o.Value("type-field") is { } tf) settings = settings with { PrivilegeTypeField = tf };
        if (o.Value("description-field") is { } df) settings = settings with { DescriptionField = df };
        if (o.Value("category-field") is { } cf) settings = settings with { CategoryField = cf };
        if (o.Value("thread-field") is { } hf) settings = settings with { ThreadField = hf };
        log.FillSettings = settings;

        var fill = new PrivilegeLogFill(project, settings);
        var result = fill.Run();
        // The report below uses the options the fill object exposes after running, not the
        // settings passed in.
        var used = fill.Options;

        // Empty field names print as "(none)", and the redacted part is omitted when no redacted
        // field is set.
        Console.WriteLine($"Read privileged from: {(used.PrivilegedField.Length > 0 ? used.PrivilegedField : "(none)")}"
            + (used.RedactedField.Length > 0 ? $", redacted from: {used.RedactedField}" : ""));
        // The row count is read after the fill, so it includes rows just added.
        Console.WriteLine($"Privilege log: {result.Describe()}; {log.Count:N0} rows now.");
        if (result.Numbered > 0) Console.WriteLine($"Numbered {result.Numbered:N0} new rows.");
        foreach (var note in result.Notes) Console.WriteLine($"Note: {note}");
        return Ok;
    }

    // ----- people -----

    private static int People(Project project, Options o)
    {
        var log = project.PrivilegeLog;
        // Gather, attorney marking and domain suggestion run in that order, so attorneys can be
        // marked on people gathered in the same run.
        if (o.Flag("gather"))
        {
            var added = PeopleList.Gather(log.Entries(true), log.People());
            // The people list is saved only when gathering found someone new.
            if (added.Count > 0) log.SavePeople(added, "Gathered people for the privilege log");
            Console.WriteLine($"Added {added.Count:N0} people.");
        }

        var attorneys = o.Values("attorney").ToList();
        if (attorneys.Count > 0)
        {
            // The lookup is built after any gather, so it sees people added just above.
            var lookup = new PeopleList(log.People());
            var updated = new List<LogPerson>();
            foreach (var name in attorneys)
            {
                // Each argument is parsed as an email address; when nothing parses, it is treated
                // as a bare name with an empty address.
                var address = PrivilegeText.ParseAddresses(name).FirstOrDefault()
                              ?? new PrivilegeText.Address(name, "");
                // One unknown name throws before SavePeople runs, so no attorney is marked at all.
                var existing = lookup.Find(address)
                               ?? throw new ArgumentException($"Nobody called {name} is on the people list. Run with --gather first.");
                updated.Add(existing with { IsAttorney = true });
            }
            log.SavePeople(updated, "Marked attorneys on the privilege log");
        }

        if (o.Flag("suggest-domains"))
        {
            var (client, counsel) = PeopleList.SuggestDomains(log.Entries(true), log.People());
            // Both suggested domain lists replace what the protocol held, including lists set
            // earlier with --client-domain or --counsel-domain.
            log.SaveProtocol(log.Protocol with { ClientDomains = client, CounselDomains = counsel });
        }

        // The people list is read again so the listing shows every change made above.
        foreach (var p in log.People())
            Console.WriteLine($"{p.Name}{(p.IsAttorney ? " (attorney)" : "")}{(p.Organization.Length > 0 ? $", {p.Organization}" : "")}  {string.Join("; ", p.Emails)}");

        Console.WriteLine();
        Console.WriteLine("Email domains on the log:");
        foreach (var line in PeopleList.Domains(log.Entries(true), log.Protocol))
            Console.WriteLine($"  {line.Domain,-30} {line.Side,-8} {line.Entries,5:N0} rows  {line.People,4:N0} people");
        return Ok;
    }

    // ----- describe -----

    private static int Describe(Project project, Options o)
    {
        var log = project.PrivilegeLog;
        // Runs before both listing and lookup, so the starting templates are available to either
        // path.
        log.AddStartingTemplates();

        // Without --template the command lists the templates instead of failing.
        if (o.Flag("templates") || o.Value("template") is null)
        {
            foreach (var listed in log.Templates()) Console.WriteLine($"{listed.Name}: {listed.Text}");
            return Ok;
        }

        var name = o.Value("template")!;
        // Matches the template name without regard to case and takes the first match.
        var template = log.Templates().FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                       ?? throw new ArgumentException($"There's no template called {name}. Use --templates to list them.");

        var entries = log.Entries(false);
        // A topic is filled in only on rows whose topic is empty; rows with a topic keep it.
        if (o.Value("topic") is { } topic)
        {
            var rows = new List<LogEntry>();
            rows.AddRange(entries.Select(e => e.Topic.Length == 0 ? e with { Topic = topic } : e));
            entries = rows;
        }
        var people = new PeopleList(log.People());
        // ToDictionary throws if two entries share an Id. Only the rows Apply returns as changed
        // are saved, so a topic added to a row Apply leaves alone is not stored.
        var changed = DescriptionTemplates.Apply(template, entries, people, entries.ToDictionary(e => e.Id), o.Flag("overwrite"));
        // Nothing is written when no row changed.
        if (changed.Count > 0) log.Save(changed, "Template", "Applied the template " + template.Name);

        Console.WriteLine($"Described {changed.Count:N0} rows with “{template.Name}”.");
        // Counts changed rows whose description still holds a placeholder that no value filled.
        var gaps = changed.Count(e => DescriptionTemplates.HasGaps(e.Description));
        if (gaps > 0) Console.WriteLine($"{gaps:N0} of them still have a [field] nothing filled; give those rows a topic.");
        return Ok;
    }

    // ----- check -----

    private static int Check(Project project, Options o)
    {
        var issues = PrivilegeLogChecks.Run(project);
        // Groups by issue kind in order of first appearance and prints at most 25 issues per kind.
        foreach (var group in issues.GroupBy(i => i.Kind))
        {
            Console.WriteLine($"{PrivilegeLogChecks.Name(group.Key)} ({group.Count():N0})");
            foreach (var issue in group.Take(25))
                Console.WriteLine("  " + (issue.ControlNumber.Length > 0 ? issue.ControlNumber : "#" + issue.EntryId) + ": " + issue.Message);
            // With 30 issues of one kind, 25 are printed, followed by "… and 5 more".
            if (group.Count() > 25) Console.WriteLine($"  … and {group.Count() - 25:N0} more");
        }
        var serious = issues.Count(i => i.Serious);
        Console.WriteLine(issues.Count == 0 ? "No problems found." : $"{issues.Count:N0} things to look at, {serious:N0} serious.");
        // Only serious issues change the exit code; a log with non-serious issues alone still
        // returns 0.
        return serious > 0 ? Problems : Ok;
    }

    // ----- export -----

    private static int Export(Project project, Options o)
    {
        // The output path is required and made absolute before saving.
        var output = Path.GetFullPath(o.Value("out") ?? throw new UsageException("Give the file to save with --out (.xlsx, .pdf or .csv)."));
        // The edition defaults to full; an unknown name is a usage error.
        var edition = (o.Value("edition") ?? "full").ToLowerInvariant() switch
        {
            "full" => LogEdition.Full,
            "supplemental" => LogEdition.Supplemental,
            "amended" => LogEdition.Amended,
            "cumulative" => LogEdition.Cumulative,
            var other => throw new UsageException($"--edition '{other}' isn't one of: full, supplemental, amended, cumulative."),
        };

        var table = Studio.Formats.PrivilegeLogs.PrivilegeLogExport.Save(project, edition, output);
        Console.WriteLine($"Saved {table.Title}: {table.Rows.Count:N0} rows, {table.DocumentCount:N0} documents, to {output}");

        // The log is marked served only after the save returned, so a failed save records nothing.
        if (o.Flag("mark-served"))
        {
            var served = PrivilegeLogTable.MarkServed(project, edition, o.Value("note") ?? "");
            Console.WriteLine($"Recorded as served log {served.Number}.");
        }
        return Ok;
    }

    // ----- package / open / save-back / merge -----

    private static int Package(Project project, Options o)
    {
        var output = Path.GetFullPath(o.Value("out") ?? throw new UsageException("Give the package file with --out."));
        // The check ignores case, and the extension is appended rather than swapped, so "log.zip"
        // becomes "log.zip.begpriv".
        if (!output.EndsWith(".begpriv", StringComparison.OrdinalIgnoreCase)) output += ".begpriv";
        // Defaults to 14 days; zero, a negative number or non-numeric text is rejected.
        var days = o.Value("days") is not { } d ? 14
            : int.TryParse(d, out var n) && n > 0 ? n : throw new UsageException("--days needs a whole number above 0.");

        // The passphrase is resolved before the package is created, so a missing one stops the
        // command with nothing written.
        var info = OfflinePackages.Create(project, output, Passphrase(o), new PackageOptions
        {
            Expires = DateTime.Now.AddDays(days),
            IncludeText = o.Flag("text"),
            IncludeImages = o.Flag("images"),
            Note = o.Value("note") ?? "",
        });
        // The expiry is reported from the package's UTC time converted back to local time.
        Console.WriteLine($"Made package {OfflinePackages.Short(info.PackageId)} with {info.Entries:N0} rows at {output}. It expires {info.ExpiresUtc.ToLocalTime():MMMM d, yyyy}.");
        return Ok;
    }

    private static int Open(Options o)
    {
        // Here positional argument 1 is the package file, since open works without a project.
        var package = Path.GetFullPath(o.Positional(1, "package file"));
        var folder = Path.GetFullPath(o.Value("folder") ?? throw new UsageException("Give the folder to open it in with --folder."));
        // The workspace is disposed once the message is printed.
        using var workspace = OfflinePackages.OpenAsWorkspace(package, Passphrase(o), folder);
        Console.WriteLine($"Opened {workspace.PrivilegeLog.Count:N0} rows as an offline workspace: {workspace.FilePath}");
        return Ok;
    }

    private static int SaveBack(Project project, Options o)
    {
        // Unlike the other package commands, a missing passphrase falls back to an empty string
        // instead of stopping with a usage error.
        OfflinePackages.SaveBack(project, o.Value("passphrase") ?? Environment.GetEnvironmentVariable("VALVAREX_PACKAGE_PASSPHRASE") ?? "");
        Console.WriteLine($"Saved the changes back into {OfflinePackages.OfflineInfo(project)!.PackagePath}");
        return Ok;
    }

    private static int Merge(Project project, Options o)
    {
        // Positional argument 2 is the package, because argument 1 is the project already opened
        // by WithProject.
        var path = Path.GetFullPath(o.Positional(2, "package file"));
        var package = OfflinePackages.Read(path, Passphrase(o), allowShrink: true);

        // The plan is built and printed first, so every conflict is listed before anything is
        // decided or applied.
        var plan = PrivilegeLogMerge.Plan(project, package);
        if (plan.AlreadyMerged) Console.WriteLine("Note: this returned package was merged before.");
        Console.WriteLine($"Package {OfflinePackages.Short(package.PackageId)}, returned by {(package.ReturnedBy.Length > 0 ? package.ReturnedBy : "nobody yet")}: {plan.Items.Count:N0} changes, {plan.Conflicts:N0} conflicts.");
        foreach (var item in plan.Items.Where(i => i.Action == MergeAction.Conflict))
            Console.WriteLine($"  Conflict {item.Label} {item.Field}: here “{item.Mine}”, offline “{item.Theirs}” ({item.ChangedBy} on {item.Machine})");

        // When there are conflicts and no --conflicts option, the command returns 3 without
        // applying anything. With no conflicts, --conflicts is ignored.
        if (plan.Conflicts > 0)
        {
            var take = o.Value("conflicts")?.ToLowerInvariant();
            if (take is null)
            {
                Console.WriteLine("Nothing merged. Decide the conflicts with --conflicts mine or --conflicts theirs, or merge in the app.");
                return Problems;
            }
            // DecideAll gets true to take the offline value for every conflict and false to keep
            // the value here.
            plan = PrivilegeLogMerge.DecideAll(plan, take switch
            {
                "theirs" or "offline" => true,
                "mine" or "here" => false,
                _ => throw new UsageException("--conflicts is mine or theirs."),
            });
        }

        var result = PrivilegeLogMerge.Apply(project, plan);
        // Changes taken counts fields only the reviewer changed plus conflicts decided for the
        // offline side.
        Console.WriteLine($"Merged: {result.FieldsTaken + result.ConflictsTheirs:N0} changes taken, {result.ConflictsMine:N0} kept as they were here, {result.RowsAdded:N0} rows and {result.PeopleAdded:N0} people added.");
        return Ok;
    }
}
