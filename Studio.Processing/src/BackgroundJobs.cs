using System.Diagnostics;
using Studio.Core.Storage;

namespace Studio.Processing;

/// <summary>A background job with the project it belongs to, as a list shows it.</summary>
public sealed record JobStatus(string ProjectPath, ProcessingJobRecord Job, bool Interrupted)
{
    public string StateText => Interrupted ? "Interrupted"
        : Job.State == JobState.Running && Job.Request == "pause" ? "Pausing"
        : Job.State == JobState.Running && Job.Request == "stop" ? "Stopping"
        : Job.State switch
        {
            JobState.Queued => "Waiting to start",
            JobState.Running => "Processing",
            JobState.Paused => "Paused",
            JobState.Succeeded => "Done",
            JobState.CompletedWithErrors => "Done, with errors",
            JobState.Failed => "Failed",
            _ => "Stopped",
        };

    /// <summary>How far along it is, when it knows.</summary>
    public double? Fraction => Job.State == JobState.Running && Job.Total > 0 ? (double)Job.Done / Job.Total : null;

    public bool CanPause => !Interrupted && Job.State is JobState.Queued or JobState.Running && Job.Request.Length == 0;
    public bool CanResume => Interrupted || Job.State is JobState.Paused or JobState.Failed;
    public bool CanStop => Interrupted || Job.State is JobState.Queued or JobState.Running or JobState.Paused;
}

/// <summary>
/// Processing jobs that run in a process of their own (the command line started again with
/// job-run), so they keep going when the window that started them is closed. Their state is kept
/// in the project; the projects that have jobs are listed for this user, so jobs can list them all.
/// </summary>
public static class BackgroundJobs
{
    /// <summary>The program started to work on a job: "WorkerPath job-run project --job id".</summary>
    public static string WorkerPath { get; set; } = Environment.ProcessPath ?? "";

    private static string ListFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvarex", "job-projects.txt");

    /// <summary>Adds a job to the project, checking its settings first; returns its id.</summary>
    public static long Create(string projectPath, ProcessingSettings settings)
    {
        var problems = settings.Validate();
        if (problems.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, problems));
        using var project = Project.Open(projectPath);
        var id = new ProcessingJobStore(project).Add(settings.JobName, settings.ToJson());
        Remember(project.FilePath);
        return id;
    }

    /// <summary>Starts a worker process for the job.</summary>
    public static void Start(string projectPath, long id)
    {
        if (WorkerPath.Length == 0) throw new InvalidOperationException("There's no program to run the job with.");
        var start = new ProcessStartInfo(WorkerPath) { UseShellExecute = false, CreateNoWindow = true };
        // Run through dotnet, the worker path is the host and the CLI's own assembly comes first.
        if (Path.GetFileNameWithoutExtension(WorkerPath) == "dotnet" && Environment.GetCommandLineArgs()[0] is { } self
            && self.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            start.ArgumentList.Add(self);
        foreach (var a in new[] { "job-run", Path.GetFullPath(projectPath), "--job", id.ToString(System.Globalization.CultureInfo.InvariantCulture) })
            start.ArgumentList.Add(a);
        Process.Start(start)?.Dispose();
    }

    /// <summary>Creates the job and starts it; returns its id.</summary>
    public static long Submit(string projectPath, ProcessingSettings settings)
    {
        var id = Create(projectPath, settings);
        Start(projectPath, id);
        return id;
    }

    public static JobStatus? Get(string projectPath, long id) =>
        InProject(projectPath).FirstOrDefault(j => j.Job.Id == id);

    public static IReadOnlyList<JobStatus> InProject(string projectPath)
    {
        if (!File.Exists(projectPath)) return [];
        using var project = Project.Open(projectPath);
        return new ProcessingJobStore(project).All()
            .Select(j => new JobStatus(project.FilePath, j, j.State == JobState.Running && !Alive(j.Worker)))
            .ToList();
    }

    /// <summary>Jobs in every project that has had one on this computer.</summary>
    public static IReadOnlyList<JobStatus> All() =>
        Projects().Where(File.Exists).SelectMany(InProject).ToList();

    public static void Pause(string projectPath, long id)
    {
        Found(projectPath, id);
        Ask(projectPath, id, "pause");
    }

    /// <summary>The job, or a refusal naming it when the project has none by that number.</summary>
    private static JobStatus Found(string projectPath, long id) =>
        Get(projectPath, id) ?? throw new InvalidOperationException($"There's no job {id} in this project.");

    /// <summary>Carries on a paused, failed or interrupted job in a new worker.</summary>
    public static void Resume(string projectPath, long id)
    {
        var status = Found(projectPath, id);
        if (!status.CanResume) return;
        using (var project = Project.Open(projectPath))
            new ProcessingJobStore(project).SetState(id, JobState.Queued);
        Start(projectPath, id);
    }

    /// <summary>
    /// Stops a job and takes out what it added: a running worker is asked to and does it at its
    /// next safe place; a job no worker runs is stopped here and now.
    /// </summary>
    public static void Stop(string projectPath, long id)
    {
        var status = Found(projectPath, id);
        if (!status.CanStop) return;
        using var project = Project.Open(projectPath);
        var store = new ProcessingJobStore(project);
        if (status.Job.State == JobState.Running && !status.Interrupted)
        {
            store.Ask(id, "stop");
            return;
        }
        var removed = TakeOut(projectPath, store, status.Job);
        store.Finish(id, JobState.Stopped,
            removed > 0 ? $"Stopped. The {removed:N0} documents it had added were taken back out." : "Stopped. Nothing had been added.");
    }

    /// <summary>Drops a finished job from the list; its documents stay.</summary>
    public static void Forget(string projectPath, long id)
    {
        using var project = Project.Open(projectPath);
        new ProcessingJobStore(project).Remove(id);
    }

    public static void RemoveFrom(string projectPath, long id) => Forget(projectPath, id);

    /// <summary>Asks every running job of the project to "pause" or "stop".</summary>
    public static void RequestIn(string projectPath, string request)
    {
        foreach (var job in InProject(projectPath))
            if (request == "pause" && job.CanPause) Ask(projectPath, job.Job.Id, request);
            else if (request == "stop" && job.CanStop) Stop(projectPath, job.Job.Id);
    }

    /// <summary>Carries on every job of the project that can be.</summary>
    public static void ResumeIn(string projectPath)
    {
        foreach (var job in InProject(projectPath).Where(j => j.CanResume))
            Resume(projectPath, job.Job.Id);
    }

    /// <summary>
    /// Lets the rest of the computer come first: job work runs below normal priority, on the threads
    /// VALVAREX_MAX_THREADS allows, else on three quarters of the processors (at least one).
    /// </summary>
    public static void ShareComputer()
    {
        Studio.Core.Performance.MaxThreads = int.TryParse(Environment.GetEnvironmentVariable("VALVAREX_MAX_THREADS"), out var cap) && cap > 0
            ? cap : Math.Max(1, Environment.ProcessorCount * 3 / 4);
        try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal; }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or PlatformNotSupportedException or InvalidOperationException) { }
    }

    /// <summary>Takes the documents the job saved back out of the project; returns how many.</summary>
    public static int TakeOut(string projectPath, ProcessingJobStore store, ProcessingJobRecord job)
    {
        var saved = store.Checkpoints(job.Id).Values.SelectMany(ids => ids).ToList();
        if (saved.Count == 0) return 0;
        using var project = Project.Open(projectPath);
        var removed = 0;
        using (var writer = project.Documents.BeginWrite("Stopped " + job.Name))
        {
            foreach (var docId in saved)
                if (writer.Contains(docId)) { writer.Remove(docId); removed++; }
            writer.Complete();
        }
        store.ClearCheckpoints(job.Id);
        return removed;
    }

    private static void Ask(string projectPath, long id, string request)
    {
        using var project = Project.Open(projectPath);
        new ProcessingJobStore(project).Ask(id, request);
    }

    private static bool Alive(int pid)
    {
        if (pid <= 0) return false;
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch (ArgumentException) { return false; }
    }

    private static List<string> Projects() =>
        File.Exists(ListFile) ? File.ReadAllLines(ListFile).Where(l => l.Length > 0).Distinct().ToList() : [];

    private static void Remember(string projectPath)
    {
        var all = Projects();
        if (all.Contains(projectPath)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(ListFile)!);
        File.AppendAllLines(ListFile, [projectPath]);
    }
}
