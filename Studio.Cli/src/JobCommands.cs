using Studio.Core.Storage;
using Studio.Processing;

namespace Studio.Cli;

/// <summary>
/// Processing jobs from the command line: start one in the background, work on one here, see how
/// jobs are going, and pause, resume or stop one. A background job runs in its own process, so it
/// keeps going when this window is closed. With no project, jobs lists the jobs everywhere.
/// </summary>
internal static class JobCommands
{
    public static int Start(Options o)
    {
        string path = Path.GetFullPath(ProcessCommands.ProjectPath(o));
        // A missing project is created empty first, so the job has a file to attach to.
        if (!File.Exists(path)) Project.Create(path).Dispose();

        // openProject is true when the project is already open in a workspace.
        ProcessingSettings settings = ProcessCommands.Settings(o, workspace: Studio.Core.Workspaces.Workspace.Peek(path) is not null);

        long id;
        try { id = BackgroundJobs.Create(path, settings); }
        catch (InvalidOperationException e) { throw new UsageException(e.Message); }

        // The worker is this same executable when its path is known; otherwise the existing worker
        // path is kept.
        BackgroundJobs.WorkerPath = Environment.ProcessPath ?? BackgroundJobs.WorkerPath;
        BackgroundJobs.Start(path, id);

        Console.WriteLine($"  Started job {id} ({settings.JobName}) in the background. "
            + "It keeps going if this window is closed.");
        Console.WriteLine("  See how it's going: valvarex-cli jobs \"" + path + "\"");
        return 0;
    }

    /// <summary>
    /// Works on a job here, in this window, and doesn't return until it's done.
    /// </summary>
    public static int Run(Options o)
    {
        string path = Path.GetFullPath(ProcessCommands.ProjectPath(o));
        long id = JobId(o);
        BackgroundJobs.ShareComputer();

        // IDWB_TEST_NO_NOTIFY=1 turns Windows notifications off for this run; off Windows there are none.
        var notifier = Environment.GetEnvironmentVariable("IDWB_TEST_NO_NOTIFY") == "1" || !OperatingSystem.IsWindows() ? null : new WindowsNotifier();
        JobState state = ProcessingJob.RunWorker(path, id, notifier, ProcessCommands.ConsoleProgress());
        Console.WriteLine();
        Console.WriteLine($"  Job {id}: {state}");
        // Paused and cancelled count as success here; only other end states return 1.
        return state is JobState.Succeeded or JobState.Paused or JobState.Cancelled or JobState.CompletedWithErrors ? 0 : 1;
    }

    /// <summary>
    /// Lends this computer to processing jobs through a shared helper folder until Ctrl+C (or, with
    /// --once, until it's done); --threads caps how many processors it uses.
    /// </summary>
    public static int Helper(Options o)
    {
        string folder = o.Positional(0, "shared helper folder");
        if (!Directory.Exists(folder)) throw new UsageException("Can't reach the helper folder " + folder + ".");

        // Invalid, negative or zero --threads values are ignored, not rejected. The cap is passed
        // through the environment before ShareComputer and the thread count below read it.
        if (o.Value("threads") is { } count && int.TryParse(count, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int threads) && threads > 0)
            Environment.SetEnvironmentVariable("VALVAREX_MAX_THREADS", threads.ToString(System.Globalization.CultureInfo.InvariantCulture));

        BackgroundJobs.ShareComputer();

        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        Console.WriteLine($"  Helping with processing jobs in {folder}, using {Studio.Core.Performance.WorkThreads} of {Environment.ProcessorCount} processors. "
            + "Press Ctrl+C to stop.");

        var log = new Progress<string>(line => Console.WriteLine($"  {DateTime.Now:HH:mm}  {line}"));
        int done;
        try
        {
            done = ProcessingHelper.Run(folder, log, stop.Token, untilIdle: o.Flag("once"));
        }
        catch (OperationCanceledException) { done = 0; }

        Console.WriteLine($"  Stopped. {done:N0} unit{(done == 1 ? "" : "s")} done here.");
        return 0;
    }

    public static int List(Options o)
    {
        string? path = null;
        // With no project given, jobs across all projects are listed.
        try { path = ProcessCommands.ProjectPath(o); } catch (UsageException) { /* every project */ }

        var jobs = path is null ? BackgroundJobs.All() : BackgroundJobs.InProject(path);
        if (jobs.Count == 0)
        {
            Console.WriteLine("  No processing jobs.");
            return 0;
        }

        foreach (JobStatus j in jobs)
        {
            string percent = j.Fraction is { } f ? $" {f:P0}" : "";
            Console.WriteLine($"  {j.Job.Id,4}  {j.Job.Name,-24} {j.StateText + percent,-28} {Path.GetFileNameWithoutExtension(j.ProjectPath)}");
            if (j.Job.Message.Length > 0)
                Console.WriteLine("        " + j.Job.Message);
            if (j.Interrupted)
                Console.WriteLine($"        Resume it: valvarex-cli job-resume \"{j.ProjectPath}\" --job {j.Job.Id}");
        }
        return 0;
    }

    public static int Pause(Options o)
    {
        var (path, id) = Target(o);
        BackgroundJobs.Pause(path, id);
        Console.WriteLine($"  Job {id} will pause at its next safe place.");
        return 0;
    }

    public static int Resume(Options o)
    {
        var (path, id) = Target(o);
        var status = BackgroundJobs.Get(path, id) ?? throw new UsageException($"There's no job {id} in this project.");
        if (!status.CanResume) throw new UsageException($"Job {id} is {status.StateText.ToLowerInvariant()}; there's nothing to resume.");

        BackgroundJobs.WorkerPath = Environment.ProcessPath ?? BackgroundJobs.WorkerPath;
        BackgroundJobs.Resume(path, id);
        Console.WriteLine($"  Job {id} is carrying on where it stopped.");
        return 0;
    }

    public static int Stop(Options o)
    {
        var (path, id) = Target(o);
        BackgroundJobs.Stop(path, id);
        var now = BackgroundJobs.Get(path, id)?.Job;
        // Stop may finish at once; then the job's own message is shown instead of the promise to
        // stop later.
        Console.WriteLine(now?.State == JobState.Cancelled && !string.IsNullOrEmpty(now.Message)
            ? "  " + now.Message
            : $"  Job {id} will stop at its next safe place and take out what it added.");
        return 0;
    }

    private static (string Path, long Id) Target(Options o) =>
        (Path.GetFullPath(ProcessCommands.ProjectPath(o)), JobId(o));

    /// <summary>
    /// A missing or non-numeric --job is a usage error.
    /// </summary>
    private static long JobId(Options o) =>
        long.TryParse(o.Value("job"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long id)
            ? id
            : throw new UsageException("Give --job <number> (valvarex-cli jobs lists them).");
}

/// <summary>
/// Windows notifications for processing jobs. The registry entry is what makes the notification
/// show the app's name and icon.
/// </summary>
internal sealed class WindowsNotifier : IJobNotifier
{
    private const string AppId = "Valvarex";

    public void Notify(string title, string text)
    {
        try
        {
            // Registration runs before every notification so the display name and icon are in
            // place before the toast is shown.
            Register();
            var xml = Windows.UI.Notifications.ToastNotificationManager.GetTemplateContent(
                Windows.UI.Notifications.ToastTemplateType.ToastText02);
            var lines = xml.GetElementsByTagName("text");
            lines[0].AppendChild(xml.CreateTextNode(title));
            lines[1].AppendChild(xml.CreateTextNode(text));
            Windows.UI.Notifications.ToastNotificationManager.CreateToastNotifier(AppId)
                .Show(new Windows.UI.Notifications.ToastNotification(xml));
        }
            // Notifications are a nicety; a job never fails because one couldn't be shown.
        catch (Exception e) when (e is not OutOfMemoryException) { }
    }

    private static void Register()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + AppId);
        // An existing DisplayName is left alone. IconUri is rewritten only when the icon file
        // exists and its path has changed.
        if (key.GetValue("DisplayName") is null) key.SetValue("DisplayName", AppId);
        string icon = Path.Combine(AppContext.BaseDirectory, "Assets", "valvarex-256.png");
        if (File.Exists(icon) && key.GetValue("IconUri") as string != icon) key.SetValue("IconUri", icon);
    }
}
