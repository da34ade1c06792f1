/*
 * Keeps processing runs in the project's SQLite file. Each run's record goes in as JSON with its
 * report bytes, and each of its rows goes in as JSON keyed by run id and item number. The store
 * creates its two tables on its first call. It writes a run and all its rows in one transaction,
 * and reads runs back in id order and rows in item-number order.
 */
using System.Text.Json;

namespace Studio.Core.Storage;

public sealed partial class Project
{
    private ProcessingStore? _processing;

    /// <summary>The processing runs kept in the project: their settings, summary, rows and report.</summary>
    public ProcessingStore Processing => _processing ??= new ProcessingStore(this);
}

/// <summary>One processing run (or a retry of one, as a new revision) as the Processing tab lists it.</summary>
public sealed class ProcessingRunRecord
{
    /// <summary>
    /// Set from the table's id column after a write or a read, so any value carried inside the
    /// stored JSON is ignored.
    /// </summary>
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public int Revision { get; set; } = 1;
    public string Started { get; set; } = "";
    public string Finished { get; set; } = "";
    public string Settings { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public bool Balanced { get; set; }
    public string ReportName { get; set; } = "";
    public string OutputFolder { get; set; } = "";
}

/// <summary>One row of a run: a file found, and what became of it.</summary>
public sealed class ProcessingItemRecord
{
    public int ItemNo { get; set; }
    public int? ParentNo { get; set; }
    public string Custodian { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public string VirtualPath { get; set; } = "";
    public string FileName { get; set; } = "";
    public string FileType { get; set; } = "";
    public long Size { get; set; }
    public string Md5 { get; set; } = "";
    public string Sha1 { get; set; } = "";
    public string DedupeHash { get; set; } = "";
    public string Outcome { get; set; } = "";
    public string Reason { get; set; } = "";
    public string DocId { get; set; } = "";
    public string DuplicateOf { get; set; } = "";
    public string KeptFile { get; set; } = "";
}

/// <summary>
/// Holds no rows in memory; every call reads or writes through the project's connection.
/// </summary>
public sealed class ProcessingStore
{
    private readonly Project _project;
    private bool _ready;

    internal ProcessingStore(Project project) => _project = project;

    /// <summary>
    /// Creates the tables once per store instance. The flag is set only after the SQL succeeds, so
    /// a failure is retried on the next call.
    /// </summary>
    private void Ready()
    {
        if (_ready) return;
        _project.Execute("""
            CREATE TABLE IF NOT EXISTS processing_runs (id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL, report BLOB);
            CREATE TABLE IF NOT EXISTS processing_items (run_id INTEGER NOT NULL, item_no INTEGER NOT NULL, json TEXT NOT NULL,
                PRIMARY KEY (run_id, item_no)) WITHOUT ROWID;
            """);
        _ready = true;
    }

    /// <summary>Keeps a run with its rows and report; returns the run's id.</summary>
    public long Add(ProcessingRunRecord run, List<ProcessingItemRecord> items, byte[] report)
    {
        Ready();
        // If anything below throws, disposing the transaction rolls back the run and any rows
        // already written, and the run's Id stays unchanged.
        using var tx = _project.Begin();
        _project.Execute("INSERT INTO processing_runs (json, report) VALUES ($json, $report)",
            ("$json", JsonSerializer.Serialize(run)), ("$report", report));
        // The new id is the one from the insert just above on the same connection; SQLite returns
        // it as a long, which the cast unboxes.
        var id = (long)_project.Scalar("SELECT last_insert_rowid()")!;
        foreach (var item in items)
            _project.Execute("INSERT OR REPLACE INTO processing_items (run_id, item_no, json) VALUES ($run, $no, $json)",
                ("$run", id), ("$no", item.ItemNo), ("$json", JsonSerializer.Serialize(item)));
        tx.Commit();
        // Set only after the commit, so the caller sees an id only for a run that was kept.
        run.Id = id;
        return id;
    }

    /// <summary>Every run, oldest first.</summary>
    public IReadOnlyList<ProcessingRunRecord> Runs()
    {
        Ready();
        var list = new List<ProcessingRunRecord>();
        using var command = _project.Command("SELECT id, json FROM processing_runs ORDER BY id");
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var run = JsonSerializer.Deserialize<ProcessingRunRecord>(reader.GetString(1))!;
            run.Id = reader.GetInt64(0);
            list.Add(run);
        }
        return list;
    }

    /// <summary>
    /// A run with no rows, or an id with no run, gives an empty list.
    /// </summary>
    public IReadOnlyList<ProcessingItemRecord> Items(long runId)
    {
        Ready();
        var list = new List<ProcessingItemRecord>();
        using var command = _project.Command("SELECT json FROM processing_items WHERE run_id = $run ORDER BY item_no", ("$run", runId));
        using var reader = command.ExecuteReader();
        while (reader.Read()) list.Add(JsonSerializer.Deserialize<ProcessingItemRecord>(reader.GetString(0))!);
        return list;
    }

    /// <summary>The report PDF kept with a run, or null.</summary>
    public byte[]? Report(long runId)
    {
        Ready();
        // Null when there is no such run or its report column is NULL, since Scalar turns DBNull
        // into null.
        return _project.Scalar("SELECT report FROM processing_runs WHERE id = $id", ("$id", runId)) as byte[];
    }
}
