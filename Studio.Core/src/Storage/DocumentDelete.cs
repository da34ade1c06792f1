/*
 * Deleting happens in two steps. Plan reads the project's documents, page images, native and text
 * files, redactions and productions, and works out which documents and files a delete touches. Run
 * then carries out that plan: it changes the database in one transaction, records the change in
 * the history, and only then removes files from disk. Run trusts the plan's per-document counts,
 * so a plan should be made just before it is run.
 */
using Studio.Core.Model;

namespace Studio.Core.Storage;

/// <summary>What a delete takes: the documents themselves with all their files, or only some of their files.</summary>
public enum DeleteMode { Everything, Images, Natives, ImagesAndNatives }

/// <summary>One document a delete touches, with how many of each kind of file it has.</summary>
public sealed record DeleteItem(long RowId, string DocId, int Images, int Natives, int Texts, bool Picked, bool Redacted, bool Produced);

/// <summary>What a delete will do, worked out before anything goes.</summary>
public sealed class DeletePlan
{
    public DeleteMode Mode { get; init; }
    public IReadOnlyList<DeleteItem> Documents { get; init; } = [];
    /// <summary>The files that go from disk.</summary>
    public IReadOnlyList<string> FilesToDelete { get; init; } = [];
    /// <summary>The files kept because documents the delete leaves still use them.</summary>
    public IReadOnlyList<string> SharedFiles { get; init; } = [];

    public bool RemovesDocuments => Mode == DeleteMode.Everything;
    /// <summary>
    /// ImagesAndNatives takes both kinds of file but, unlike Everything, keeps the documents, their
    /// text files and their field values.
    /// </summary>
    public bool TakesImages => Mode is DeleteMode.Everything or DeleteMode.Images or DeleteMode.ImagesAndNatives;
    public bool TakesNatives => Mode is DeleteMode.Everything or DeleteMode.Natives or DeleteMode.ImagesAndNatives;
    public bool TakesText => Mode == DeleteMode.Everything;

    /// <summary>The attachments the family rule adds to the picked documents.</summary>
    public long Attachments => Documents.Count(d => !d.Picked);
    /// <summary>
    /// These totals are zero for any kind the mode keeps, and the sums are taken as long;
    /// DeleteItem itself always holds the full counts.
    /// </summary>
    public long Images => TakesImages ? Documents.Sum(d => (long)d.Images) : 0;
    public long Natives => TakesNatives ? Documents.Sum(d => (long)d.Natives) : 0;
    public long Texts => TakesText ? Documents.Sum(d => (long)d.Texts) : 0;
    public long Redacted => Documents.Count(d => d.Redacted);
    public long Produced => Documents.Count(d => d.Produced);
    /// <summary>Redactions would be lost, or produced documents deleted: the delete has to be confirmed.</summary>
    public bool NeedsForce => Redacted > 0 || (RemovesDocuments && Produced > 0);
    /// <summary>
    /// A files-only delete can be empty even with documents picked: for example, Natives mode on
    /// two documents that have no natives gives 0 + 0, so IsEmpty is true.
    /// </summary>
    public bool IsEmpty => Documents.Count == 0 || (!RemovesDocuments && Images + Natives == 0);
}

/// <summary>What a delete did.</summary>
public sealed record DeleteResult(long Documents, long Pages, long Natives, long FilesDeleted, long FilesKept, long FilesMissing,
    IReadOnlyList<(string File, string Problem)> Failed);

/// <summary>Deletes documents, or their images or natives, from the project and their files from disk.</summary>
public static class DocumentDelete
{
    /// <summary>The fields that describe a native, blanked when the natives go.</summary>
    private static readonly string[] NativeFields = ["HasNative", "NativePath", "FileExt"];

    public static DeletePlan Plan(Project project, IReadOnlyCollection<long> rows, DeleteMode mode)
    {
        var docs = Documents(project);
        // Rows the project lacks are dropped, and repeated rows collapse into one.
        var picked = rows.Where(docs.ContainsKey).ToHashSet();
        var taken = new HashSet<long>(picked);
        if (mode == DeleteMode.Everything)
        {
            // Attachments go with their parent, down the whole family.
            var children = docs.Where(d => d.Value.Parent is not null).ToLookup(d => d.Value.Parent!, d => d.Key, StringComparer.OrdinalIgnoreCase);
            // This walks the family breadth-first: each dequeued row's children are found by its
            // DocId, matched case-insensitively. taken.Add returns false for a row already seen,
            // which ends loops. For example, picking A, whose child B has child C, takes A, B and
            // C, with B and C marked as not picked.
            var queue = new Queue<long>(picked);
            while (queue.Count > 0)
                foreach (var child in children[docs[queue.Dequeue()].DocId])
                    if (taken.Add(child)) queue.Enqueue(child);
        }
        // Links are read for the whole project, not just the taken rows, because deciding whether
        // a file is shared needs the links that stay.
        var images = Read(project, "SELECT document_id, image_path FROM pages WHERE image_path IS NOT NULL AND image_path <> ''");
        var files = Read(project, "SELECT document_id, path FROM files WHERE kind = $k", ("$k", (int)FileKind.Native));
        var texts = Read(project, "SELECT document_id, path FROM files WHERE kind = $k", ("$k", (int)FileKind.Text));
        // Either redaction table may not exist yet; Rows returns an empty set for a missing table.
        var redacted = Rows(project, "redactions", "row_id");
        redacted.UnionWith(Rows(project, "native_redactions", "document_id"));
        var produced = ProducedRows(project);

        var going = new List<(long Row, string Path)>();
        // The mode tests here match TakesImages, TakesNatives and TakesText.
        if (mode != DeleteMode.Natives) going.AddRange(images.Where(f => taken.Contains(f.Row)));
        if (mode != DeleteMode.Images) going.AddRange(files.Where(f => taken.Contains(f.Row)));
        if (mode == DeleteMode.Everything) going.AddRange(texts.Where(f => taken.Contains(f.Row)));
        // A file another document (or, for an images-only delete, another kind of link) still uses stays.
        var stays = images.Concat(files).Concat(texts).Except(going).Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A path linked more than once among the pairs that go is listed only once.
        var paths = going.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        int Count(List<(long Row, string Path)> list, long row) => list.Count(f => f.Row == row);
        return new DeletePlan
        {
            Mode = mode,
            Documents = [.. taken.Order().Select(r => new DeleteItem(r, docs[r].DocId, Count(images, r), Count(files, r), Count(texts, r),
                picked.Contains(r), redacted.Contains(r), produced.Contains(r)))],
            FilesToDelete = [.. paths.Where(p => !stays.Contains(p))],
            SharedFiles = [.. paths.Where(stays.Contains)],
        };
    }

    /// <summary>Carries out the plan: the project first, in one transaction, then the files on disk.</summary>
    public static DeleteResult Run(Project project, DeletePlan plan)
    {
        long documents = 0, pages = 0, natives = 0;
        // All the database changes commit together or not at all.
        using (var transaction = project.Begin())
        {
            foreach (var d in plan.Documents)
            {
                if (plan.RemovesDocuments)
                {
                    // The dependent rows go before the document row itself. The continue skips the
                    // per-kind steps, since nothing of the document is left.
                    foreach (var table in new[] { "document_values", "pages", "files", "document_folders" })
                        project.Execute($"DELETE FROM {table} WHERE document_id = $r", ("$r", d.RowId));
                    documents += project.Execute("DELETE FROM documents WHERE id = $r", ("$r", d.RowId));
                    continue;
                }
                // The d.Images > 0 and d.Natives > 0 checks use the plan's counts, not a fresh
                // read of the project.
                if (plan.TakesImages && d.Images > 0)
                    pages += project.Execute("UPDATE pages SET image_path = NULL WHERE document_id = $r AND image_path IS NOT NULL", ("$r", d.RowId));
                if (plan.TakesNatives && d.Natives > 0)
                {
                    natives += project.Execute("DELETE FROM files WHERE document_id = $r AND kind = $k", ("$r", d.RowId), ("$k", (int)FileKind.Native));
                    // The native's describing fields are blanked by deleting their stored values;
                    // a field the project doesn't have is skipped.
                    foreach (var name in NativeFields)
                        if (project.Fields.Find(name) is { } field)
                            project.Execute("DELETE FROM document_values WHERE document_id = $r AND field_id = $f", ("$r", d.RowId), ("$f", field.Id));
                }
            }
            // In Everything mode both kinds of redaction go; in a files-only mode, only those tied
            // to the kind of file taken go.
            foreach (var d in plan.Documents.Where(d => d.Redacted))
            {
                if (plan.TakesImages) DeleteFrom(project, "redactions", "row_id", d.RowId);
                if (plan.TakesNatives) DeleteFrom(project, "native_redactions", "document_id", d.RowId);
            }
            // The commit comes before any disk work, so files are removed only after no committed
            // row points at them.
            transaction.Commit();
        }
        // The deletes in the Everything branch don't count pages, so the plan's image total stands
        // in for it.
        if (plan.RemovesDocuments) pages = plan.Images;
        // The default arm covers ImagesAndNatives.
        var what = plan.Mode switch
        {
            DeleteMode.Everything => $"Deleted {documents:N0} documents",
            DeleteMode.Images => $"Deleted the images of {pages:N0} pages",
            DeleteMode.Natives => $"Deleted {natives:N0} natives",
            _ => $"Deleted the images of {pages:N0} pages and {natives:N0} natives",
        };
        // The history gives the planned number of files, before the outcome on disk is known.
        project.History.Add(what, $"{plan.FilesToDelete.Count:N0} files from disk");

        long deleted = 0, missing = 0;
        var failed = new List<(string File, string Problem)>();
        foreach (var path in plan.FilesToDelete)
        {
            // A file that is already gone counts as missing, not as a failure.
            if (!File.Exists(path)) { missing++; continue; }
            try
            {
                // On Windows the file goes to the Recycle Bin, with dialogs only for errors;
                // elsewhere File.Delete removes it for good.
                if (OperatingSystem.IsWindows())
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                else
                    File.Delete(path);
                deleted++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors are collected here; any other exception leaves the
                // method, with the database already committed.
                failed.Add((path, ex.Message));
            }
        }
        // FilesKept is the number of shared files the plan left on disk.
        return new DeleteResult(documents, pages, natives, deleted, plan.SharedFiles.Count, missing, failed);
    }

    private static Dictionary<long, (string DocId, string? Parent)> Documents(Project project)
    {
        var docs = new Dictionary<long, (string, string?)>();
        using var command = project.Command("SELECT id, doc_id, parent_doc_id FROM documents");
        using var reader = command.ExecuteReader();
        while (reader.Read()) docs[reader.GetInt64(0)] = (reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2));
        return docs;
    }

    /// <summary>
    /// Each query must return the row id as an integer in column 0 and the path as text in column
    /// 1.
    /// </summary>
    private static List<(long Row, string Path)> Read(Project project, string sql, params (string, object?)[] args)
    {
        var list = new List<(long, string)>();
        using var command = project.Command(sql, args);
        using var reader = command.ExecuteReader();
        while (reader.Read()) list.Add((reader.GetInt64(0), reader.GetString(1)));
        return list;
    }

    /// <summary>
    /// The table's existence is checked through SQLite's sqlite_master catalogue.
    /// </summary>
    private static bool HasTable(Project project, string table) =>
        project.Scalar("SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $t", ("$t", table)) is not null;

    /// <summary>The rows a table that may not have been made yet names.</summary>
    private static HashSet<long> Rows(Project project, string table, string column)
    {
        var rows = new HashSet<long>();
        if (!HasTable(project, table)) return rows;
        using var command = project.Command($"SELECT DISTINCT {column} FROM {table}");
        using var reader = command.ExecuteReader();
        while (reader.Read()) rows.Add(reader.GetInt64(0));
        return rows;
    }

    private static void DeleteFrom(Project project, string table, string column, long row)
    {
        if (HasTable(project, table)) project.Execute($"DELETE FROM {table} WHERE {column} = $r", ("$r", row));
    }

    /// <summary>The documents a production numbered: those holding a value in a production set's begin field.</summary>
    private static HashSet<long> ProducedRows(Project project)
    {
        var rows = new HashSet<long>();
        // Each production set names its begin field. A set with a blank field name, or one the
        // project lacks, is skipped, and any document holding a non-empty value in that field
        // counts as produced.
        foreach (var set in new Sets.ItemStore(project).All("production-set"))
        {
            var name = set["beg_field"];
            if (string.IsNullOrWhiteSpace(name) || project.Fields.Find(name) is not { } field) continue;
            using var command = project.Command("SELECT document_id FROM document_values WHERE field_id = $f AND value IS NOT NULL AND value <> ''", ("$f", field.Id));
            using var reader = command.ExecuteReader();
            while (reader.Read()) rows.Add(reader.GetInt64(0));
        }
        return rows;
    }
}
