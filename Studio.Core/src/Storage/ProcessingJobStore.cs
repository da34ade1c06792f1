/*
 * Keeps background processing jobs and their checkpoints in two tables of the project database, so
 * any process opening the same project reads the same state. Add queues a job, Begin marks it
 * running and logs resumes, Progress, Ask and SetState update it while it runs, and Finish clears
 * the request and worker. Remove deletes a job with its checkpoints. Checkpoints record, per
 * top-level item, the document ids saved, and the static CheckpointIn writes them inside the
 * caller's save transaction. State is stored as the enum's name and read back with Enum.Parse.
 */
using System.Globalization;
using System.Text.Json;

namespace Studio.Core.Storage;

/// <summary>Where a background processing job stands. Canceled, Cancelled and Stopped are one state.</summary>
public enum JobState
{
    Queued,
    Running,
    Paused,
    Succeeded,
    CompletedWithErrors,
    Failed,
    Canceled,
    /// <summary>
    /// Cancelled and Stopped alias Canceled's value, so Enum.Parse in Read accepts any of the three
    /// names and yields the same state.
    /// </summary>
    Cancelled = Canceled,
    Stopped = Canceled,
}

/// <summary>A background processing job as the project keeps it.</summary>
public sealed class ProcessingJobRecord
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Settings { get; set; } = "";
    public JobState State { get; set; }
    /// <summary>"pause" or "stop" while the worker is asked to; empty otherwise.</summary>
    public string Request { get; set; } = "";
    public string Stage { get; set; } = "";
    public string Step { get; set; } = "";
    public long Done { get; set; }
    public long Total { get; set; }
    public string Message { get; set; } = "";
    public string Created { get; set; } = "";
    public string Started { get; set; } = "";
    public string Finished { get; set; } = "";
    /// <summary>
    /// Times the job was begun again after its first start, in Now's format, stored as a JSON array
    /// in the resumes column.
    /// </summary>
    public List<string> Resumes { get; set; } = [];
    /// <summary>
    /// Null until SetRun is called, read from a NULL run_id column.
    /// </summary>
    public long? RunId { get; set; }
    /// <summary>The worker process's id while one runs the job.</summary>
    public int Worker { get; set; }
}

/// <summary>
/// The background jobs of one project, in the project file itself, so the worker process and the
/// program that started it see the same state. Each change is one statement.
/// </summary>
public sealed class ProcessingJobStore
{
    private readonly Project _project;

    public ProcessingJobStore(Project project)
    {
        _project = project;
        Ready(project);
    }

    /// <summary>
    /// IF NOT EXISTS lets both the constructor and CheckpointIn call this on every use; checkpoints
    /// are keyed by job and root.
    /// </summary>
    private static void Ready(Project project) => project.Execute("""
        CREATE TABLE IF NOT EXISTS processing_jobs (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, settings TEXT NOT NULL,
            state TEXT NOT NULL, request TEXT NOT NULL DEFAULT '', stage TEXT NOT NULL DEFAULT '', step TEXT NOT NULL DEFAULT '',
            done INTEGER NOT NULL DEFAULT 0, total INTEGER NOT NULL DEFAULT 0, message TEXT NOT NULL DEFAULT '',
            created TEXT NOT NULL DEFAULT '', started TEXT NOT NULL DEFAULT '', finished TEXT NOT NULL DEFAULT '',
            resumes TEXT NOT NULL DEFAULT '[]', run_id INTEGER, worker INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS processing_checkpoints (job_id INTEGER NOT NULL, root INTEGER NOT NULL, doc_ids TEXT NOT NULL,
            PRIMARY KEY (job_id, root)) WITHOUT ROWID;
        """);

    /// <summary>
    /// Local time with its UTC offset, as text; the same format fills created, started, finished
    /// and resumes.
    /// </summary>
    public static string Now() => DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);

    public long Add(string name, string settings)
    {
        _project.Execute("INSERT INTO processing_jobs (name, settings, state, created) VALUES ($name, $settings, $state, $now)",
            ("$name", name), ("$settings", settings), ("$state", JobState.Queued.ToString()), ("$now", Now()));
        // Gives the id SQLite assigned to the row just inserted on this connection.
        return (long)_project.Scalar("SELECT last_insert_rowid()")!;
    }

    public IReadOnlyList<ProcessingJobRecord> All() => Read("SELECT * FROM processing_jobs ORDER BY id");

    public ProcessingJobRecord? Get(long id) => Read("SELECT * FROM processing_jobs WHERE id = $id", ("$id", id)).FirstOrDefault();

    /// <summary>
    /// Columns are looked up by name, so the column order of SELECT * doesn't matter; an unknown
    /// state name makes Enum.Parse throw, and a JSON null in resumes becomes an empty list.
    /// </summary>
    private List<ProcessingJobRecord> Read(string sql, params (string, object?)[] values)
    {
        var list = new List<ProcessingJobRecord>();
        using var command = _project.Command(sql, values);
        using var r = command.ExecuteReader();
        while (r.Read())
            list.Add(new ProcessingJobRecord
            {
                Id = r.GetInt64(r.GetOrdinal("id")), Name = r.GetString(r.GetOrdinal("name")),
                Settings = r.GetString(r.GetOrdinal("settings")),
                State = Enum.Parse<JobState>(r.GetString(r.GetOrdinal("state"))),
                Request = r.GetString(r.GetOrdinal("request")), Stage = r.GetString(r.GetOrdinal("stage")),
                Step = r.GetString(r.GetOrdinal("step")), Done = r.GetInt64(r.GetOrdinal("done")),
                Total = r.GetInt64(r.GetOrdinal("total")), Message = r.GetString(r.GetOrdinal("message")),
                Created = r.GetString(r.GetOrdinal("created")), Started = r.GetString(r.GetOrdinal("started")),
                Finished = r.GetString(r.GetOrdinal("finished")),
                Resumes = JsonSerializer.Deserialize<List<string>>(r.GetString(r.GetOrdinal("resumes"))) ?? [],
                RunId = r.IsDBNull(r.GetOrdinal("run_id")) ? null : r.GetInt64(r.GetOrdinal("run_id")),
                Worker = r.GetInt32(r.GetOrdinal("worker")),
            });
        return list;
    }

    /// <summary>Marks the job as being worked on by this process; a later start is kept as a resume.</summary>
    public void Begin(long id, int worker)
    {
        // The job is read first so its resume list can be extended in memory and the whole list
        // written back.
        var job = Get(id) ?? throw new InvalidOperationException($"There's no job {id} in this project.");
        // A job with a start time is being resumed: its first start stays and this time is added
        // to Resumes.
        if (job.Started.Length > 0) job.Resumes.Add(Now());
        // The CASE keeps started as the first Begin set it; message is cleared so nothing from an
        // earlier run shows while this one runs.
        _project.Execute("""
            UPDATE processing_jobs SET state = $state, worker = $worker, message = '',
                started = CASE WHEN started = '' THEN $now ELSE started END, resumes = $resumes WHERE id = $id
            """, ("$state", JobState.Running.ToString()), ("$worker", worker), ("$now", Now()),
            ("$resumes", JsonSerializer.Serialize(job.Resumes)), ("$id", id));
    }

    /// <summary>
    /// Changes only state and message, leaving request, worker and finished as they were, unlike
    /// Finish.
    /// </summary>
    public void SetState(long id, JobState state, string message = "") =>
        _project.Execute("UPDATE processing_jobs SET state = $state, message = $message WHERE id = $id",
            ("$state", state.ToString()), ("$message", message), ("$id", id));

    /// <summary>Asks the worker to "pause" or "stop" at its next safe place.</summary>
    public void Ask(long id, string request) =>
        _project.Execute("UPDATE processing_jobs SET request = $request WHERE id = $id", ("$request", request), ("$id", id));

    /// <summary>
    /// One statement writes all four progress columns, so a reader never sees a stage paired with
    /// another stage's counts.
    /// </summary>
    public void Progress(long id, string stage, string step, long done, long total) =>
        _project.Execute("UPDATE processing_jobs SET stage = $stage, step = $step, done = $done, total = $total WHERE id = $id",
            ("$stage", stage), ("$step", step), ("$done", done), ("$total", total), ("$id", id));

    public void SetRun(long id, long runId) =>
        _project.Execute("UPDATE processing_jobs SET run_id = $run WHERE id = $id", ("$run", runId), ("$id", id));

    /// <summary>Ends the job in a final (or paused) state with the message the user sees.</summary>
    public void Finish(long id, JobState state, string message) =>
        _project.Execute("""
            UPDATE processing_jobs SET state = $state, message = $message, request = '', worker = 0,
                finished = CASE WHEN $paused THEN '' ELSE $now END WHERE id = $id
            """, ("$state", state.ToString()), ("$message", message), ("$paused", state == JobState.Paused),
            ("$now", Now()), ("$id", id));

    public void Remove(long id)
    {
        _project.Execute("DELETE FROM processing_jobs WHERE id = $id", ("$id", id));
        // Checkpoints are keyed by job id with no link to the job row, so they need their own
        // delete.
        _project.Execute("DELETE FROM processing_checkpoints WHERE job_id = $id", ("$id", id));
    }

    /// <summary>
    /// Notes that a top-level item's documents were saved, inside the transaction that saves them.
    /// </summary>
    public static void CheckpointIn(Project project, long jobId, int root, List<string> docIds)
    {
        // Static so a caller holding only a Project can call it inside its own transaction; Ready
        // runs again because no store may have created the tables on this project yet.
        Ready(project);
        // INSERT OR REPLACE on the (job_id, root) key means saving a root again overwrites its id
        // list rather than adding a row.
        project.Execute("INSERT OR REPLACE INTO processing_checkpoints (job_id, root, doc_ids) VALUES ($job, $root, $ids)",
            ("$job", jobId), ("$root", root), ("$ids", JsonSerializer.Serialize(docIds)));
    }

    /// <summary>The documents the job has saved so far, by top-level item number.</summary>
    public Dictionary<int, List<string>> Checkpoints(long jobId)
    {
        var saved = new Dictionary<int, List<string>>();
        // Each root maps to its deserialized id list; a JSON null reads as empty.
        using var command = _project.Command("SELECT root, doc_ids FROM processing_checkpoints WHERE job_id = $job", ("$job", jobId));
        using var r = command.ExecuteReader();
        while (r.Read()) saved[r.GetInt32(0)] = JsonSerializer.Deserialize<List<string>>(r.GetString(1)) ?? [];
        return saved;
    }

    /// <summary>
    /// Removes only checkpoints; the job row stays, unlike Remove.
    /// </summary>
    public void ClearCheckpoints(long jobId) =>
        _project.Execute("DELETE FROM processing_checkpoints WHERE job_id = $job", ("$job", jobId));
}
