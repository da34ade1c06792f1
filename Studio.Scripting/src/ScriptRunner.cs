using System.Diagnostics.CodeAnalysis;
using System.IO;
using Studio.Core.Model;
using Studio.Core.Storage;
using Model = Studio.Core.Model;
using Storage = Studio.Core.Storage;

namespace Studio.Scripting;

/// <summary>
/// Runs a script against an open project.
/// </summary>
/// <remarks>
/// <para>
/// The whole run is one journal entry, so Ctrl+Z takes it all back.
/// </para>
/// <para>
/// It saves the way a bulk edit saves - one document-store transaction, so any
/// reader sees the whole script or none of it.
/// </para>
/// </remarks>
public static class ScriptRunner
{
    /// <summary>
    /// Parking ids are this prefix plus a 32-digit Guid, so every rename in a run parks under a
    /// different id.
    /// </summary>
    private const string TemporaryIdPrefix = "\u0001rename-";

    /// <summary>
    /// Where backups are kept. One folder, <b>every project</b>: the undo here
    /// is for a script that ran, not for recovering a project that is lost.
    /// </summary>
    public static string BackupFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Valvarex", "Undo");

    /// <summary>How many recent backups are kept, whatever their age.</summary>
    public static int BackupsToKeep { get; set; } = 20;

    /// <summary>How long a backup is kept before it is deleted - even past the count.</summary>
    public static TimeSpan BackupsKeptFor { get; set; } = TimeSpan.FromDays(14);

    /// <summary>
    /// Deletes old backups. New ones appear every time a script that changes
    /// something runs; nothing else takes them away.
    /// </summary>
    public static void PruneBackups()
    {
        // With no folder there is nothing to prune, and nothing here creates one.
        if (!Directory.Exists(BackupFolder)) return;

        // Gathers every extension in the list and sorts newest first, so the index below counts
        // recency: index 0 is the latest backup.
        List<FileInfo> backups = Storage.Project.FileExtensions
            .SelectMany(x => new DirectoryInfo(BackupFolder).GetFiles("*" + x))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .ToList();

        // Age is measured in UTC against LastWriteTimeUtc, so a clock-change hour cannot shift a
        // file across the cutoff.
        DateTime cutoff = DateTime.UtcNow - BackupsKeptFor;
        // The index is the file's position in the newest-first list, not its position in the
        // folder.
        foreach ((FileInfo file, int index) in backups.Select((f, i) => (f, i)))
        {
            // A file survives only if it is both within the count and younger than the cutoff. The
            // count is one less than BackupsToKeep, leaving room for the backup about to be made:
            // with 20, indexes 0 to 18 can stay. With a count of 0 or 1, every file is deleted.
            if (index < Math.Max(0, BackupsToKeep - 1) && file.LastWriteTimeUtc >= cutoff) continue;

            // A file that is locked or not ours to delete is left for the next prune, and the loop
            // goes on.
            try
            {
                file.Delete();
                // The extra files sit beside the backup under its full name plus these suffixes.
                // File.Delete does not throw when one is absent.
                foreach (string leftOver in new[] { "-wal", "-shm" })
                    File.Delete(file.FullName + leftOver);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <param name="scope">
    /// The documents to run it on. <c>null</c> runs it on everything.
    /// </param>
    /// <param name="backup">
    /// Back the project up before the first change - which is only made if
    /// there is one to make. <c>false</c> is for a run in the middle of others.
    /// </param>
    /// <param name="project">The open project.</param>
    /// <param name="script">What to run.</param>
    /// <param name="name">What it is called - in the results, the backup, the log.</param>
    /// <param name="progress">How far along it is.</param>
    /// <param name="cancel">Cancellation.</param>
    public static ScriptRunResult Run(
        Storage.Project project,
        Script script,
        IReadOnlyCollection<long>? scope = null,
        IProgress<ScriptProgress>? progress = null,
        CancellationToken cancel = default,
        string? name = null,
        bool backup = true)
    {
        // An explicit name wins over the attribute name or the class name, so a pack step keeps
        // the name its entry gives it.
        string scriptName = name ?? new ScriptEntryName(script).Name;
        ScriptContext context = new(project, scriptName, scope, progress, cancel);

        // Someone may have changed what is referred to since this was opened -
        // find out now, rather than twenty minutes in.
        List<string> faults = [.. script.Check(context)];
        // All faults are reported together, one per line, before anything has changed or been
        // journalled.
        if (faults.Count > 0)
            throw new ScriptFailedException(string.Join(Environment.NewLine, faults));

        using IDisposable? undo = project.Journal.Group("Ran script: " + scriptName);
        // The journal group is opened before the script runs and disposed on every path out,
        // including the rethrows below.
        try
        {
            // This only changes the context. Nothing reaches the project until Save.
            script.Run(context);
        }
        catch (OperationCanceledException)
        {
            // Asking it to stop is not something that went wrong - it gets its
            // own answer about that, which is not this one.
            if (!context.FilesChanged) throw;
        }
        catch (ScriptFailedException)
        {
            // Already worded for the user, so it is not wrapped a second time.
            throw;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
                                        or KeyNotFoundException or FormatException or IOException
                                        or UnauthorizedAccessException)
        {
            // These are expected failures, such as a missing key or a bad file, so the message
            // does not blame the script.
            throw new ScriptFailedException(scriptName + " stopped: " + ex.Message, ex);
        }
        catch (Exception ex)
        {
            // Anything else is treated as a fault in the script itself. The original exception
            // stays as the inner exception.
            throw new ScriptFailedException(
                scriptName + " stopped because of a problem in the script: " + ex.Message, ex);
        }

        // A cancelled run stops here unless the script has already changed files.
        if (!context.FilesChanged) cancel.ThrowIfCancellationRequested();

        // Cancellation after the script has changed files still saves, so that what is on disk
        // matches those files.
        return Save(project, context, scriptName, backup);
    }

    /// <summary>
    /// Puts what a script did to disk - and tells what it did, counted from
    /// what actually happened.
    /// </summary>
    private static ScriptRunResult Save(
        Storage.Project project, ScriptContext context, string scriptName, bool backup)
    {
        // Renames count as changes here. New documents are counted only in added, even if changed
        // afterwards.
        List<ScriptDocument> changed = context.AllDocuments.Where(d => !d.IsNew && !d.IsRemoved && d.Changed).ToList();
        // A document added and then removed in the same run is neither written nor counted.
        List<ScriptDocument> added = context.Added.Where(d => !d.IsRemoved).ToList();
        // Only documents that existed before can be removed from the store.
        List<ScriptDocument> removed = context.AllDocuments.Where(d => d.IsRemoved && !d.IsNew).ToList();
        List<ScriptField> newFields = context.NewFields.ToList();
        List<string> removedFields = context.RemovedFields.ToList();

        ScriptRunResult result = new()
        {
            ScriptName = scriptName,
            Report = context.Report,
            Messages = context.Messages,
            DocumentsChanged = changed.Count,
            DocumentsAdded = added.Count,
            DocumentsRemoved = removed.Count,
            FieldsAdded = newFields.Select(f => f.Name).ToList(),
            FieldsRemoved = removedFields
        };

        // Nothing to have changed - say so, and stop. No file is touched and no
        // backup is made for something that did not happen.
        if (!result.ChangedAnything) return result;

        // Back the project up BEFORE anything is written: a backup taken
        // afterwards would be a modified copy, with the name a backup has.
        string? backupPath = null;
        if (backup)
        {
            // Pruning comes first, so the fresh backup is never one of the files it deletes.
            PruneBackups();

            // Uses local time to the second, for example "Case before Fix dates 20250101-093000".
            // Invalid characters in the script name become '_'.
            string baseName = Path.Combine(BackupFolder,
                $"{Path.GetFileNameWithoutExtension(project.FilePath)} before {Safe(scriptName)} "
                + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            // If the timestamp file already exists, a suffix is added: "… (2).begwb", "…
            // (3).begwb", and so on.
            backupPath = baseName + ".begwb";

            for (int n = 2; File.Exists(backupPath); n++)
                backupPath = $"{baseName} ({n}).begwb";

            project.BackupTo(backupPath);
        }

        // The fields it creates go in before anything is written, so values for
        // them land on fields that exist.
        foreach (ScriptField field in newFields) project.Fields.GetOrAdd(field.Name, field.Type);

        // Nothing here is visible to readers until Complete. Leaving the block without it drops
        // the whole write.
        using (DocumentWriter write = project.Documents.BeginWrite("Ran script: " + scriptName))
        {
            // What the script removed goes first.
            foreach (ScriptDocument removedDoc in removed) write.Remove(removedDoc.OriginalDocId);

            // Identifiers that change are renamed in TWO passes: renaming straight
            // onto a name that the script is about to take - swapping 1 and 2, or
            // any chain - refuses, because the name is still in use until the other
            // rename has happened.
            List<ScriptDocument> renames = changed.Where(d => d.DocId != d.OriginalDocId).ToList();
            // Keyed by document, because the parking id is random and has to be found again in the
            // second pass.
            Dictionary<ScriptDocument, string> parkedAt = [];
            // First pass: every renamed document moves off its old id, so all the target ids are
            // free before any is taken.
            foreach (ScriptDocument doc in renames)
            {
                string parking = TemporaryIdPrefix + Guid.NewGuid().ToString("N");
                write.Rename(doc.OriginalDocId, parking);
                parkedAt[doc] = parking;
            }
            // Second pass: each document moves from its parking id to its final id. Swapping 1 and
            // 2 goes 1 to P1, 2 to P2, P1 to 2, P2 to 1.
            foreach (ScriptDocument doc in renames) write.Rename(parkedAt[doc], doc.DocId);

            // Values and files are set after the renames, so each document is
            // found under its new name.
            foreach (ScriptDocument doc in changed)
            {
                // Field names are matched case-insensitively. Values for fields the project lacks
                // are dropped without error.
                Dictionary<string, object> values = doc.ChangedValues
                    .Where(kv => project.Fields.Contains(kv.Key))
                    .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);

                // Only values for fields the project has are written.
                if (values.Count > 0) write.SetValues(doc.DocId, values);
                // Pages and files are replaced whole, never merged.
                if (doc.PagesChanged) write.ReplacePages(doc.DocId, doc.Pages);
                // A null native clears the native file rather than leaving the old one.
                if (doc.NativeChanged) write.ReplaceFiles(doc.DocId, FileKind.Native,
                    doc.Native is null ? [] : [doc.Native]);
                if (doc.TextChanged) write.ReplaceFiles(doc.DocId, FileKind.Text, doc.TextFiles);
            }

            // And the documents that are new - with their values, their pages and
            // their files.
            foreach (ScriptDocument doc in added)
            {
                // The id is the script's final id. New documents skip the rename passes.
                Model.Document model = new(doc.DocId) { ParentDocId = doc.ParentDocId };

                // The values it was given, under its own identifier.
                foreach ((string field, object? value) in doc.AllValues)
                    if (value is not null && project.Fields.Contains(field))
                        model.Values[field] = value;

                // Null values are not stored, and neither are values for unknown fields.
                model.Pages.AddRange(doc.Pages);
                if (doc.Native is not null) model.Files.Add(new(FileKind.Native, doc.Native));
                model.Files.AddRange(doc.TextFiles.Select(p => new LinkedFile(FileKind.Text, p)));

                // Each new document goes in as one whole model.
                write.Add(model);
            }

            // A parent is set last, after the renames and the additions, so the id it
            // refers to already exists. Parent is set after the values and files of the same document.
            foreach (ScriptDocument doc in changed)
                if (doc.ParentChanged) write.SetParent(doc.DocId, doc.ParentDocId);

            // Everything is committed here at once: removals, renames, changes and additions.
            write.Complete();
        }

        // The fields it removed go after the write is complete and closed.
        foreach (string field in removedFields) project.Fields.Remove(field);

        // The backup path goes on the result, so "Undo last script run" has
        // somewhere to put the project back.
        return result with { BackupPath = backupPath };
    }

    /// <summary>
    /// Runs the scripts of a pack, in order. Each script is <b>one journal
    /// entry</b> and one save, and each result says how much it changed.
    /// </summary>
    /// <remarks>
    /// <b>Only the first run that changes something is backed up.</b> That
    /// backup is the point the project <b>was</b> in, and it is passed forward
    /// from script to script.
    /// </remarks>
    /// <param name="project">The project to change.</param>
    /// <param name="pack">The pack whose list of scripts is run.</param>
    /// <param name="library">Where those scripts are looked up by name.</param>
    /// <param name="scope">What to run on; <c>null</c> is every document.</param>
    /// <param name="progress">Which step it is on, of how many, and how far along that step is.</param>
    /// <param name="cancel">Stops the run at the next check.</param>
    public static IReadOnlyList<ScriptRunResult> RunPack(
        Storage.Project project,
        ScriptPack pack,
        ScriptLibrary library,
        IReadOnlyCollection<long>? scope = null,
        IProgress<(int Step, int Of, string Script, ScriptProgress)>? progress = null,
        CancellationToken cancel = default)
    {
        // Resolving happens before the first step runs, so a name the library cannot find stops
        // the pack before anything changes.
        IReadOnlyList<(ScriptEntry Entry, Script Script)> steps = pack.Resolve(library);
        List<ScriptRunResult> results = [];

        // The first backup this run has made. Every script after it runs
        // under the same backup.
        string? reused = null;
        // Steps run strictly in pack order. Each one is checked against the project that earlier
        // steps left.
        for (int i = 0; i < steps.Count; i++)
        {
            (ScriptEntry entry, Script runnable) = steps[i];
            int stepIndex = i + 1;
            // Each step gets its own adapter that captures its 1-based number, for example (2, 5,
            // name, progress).
            IProgress<ScriptProgress>? here = progress is null ? null
                : new Progress<ScriptProgress>(sp => progress.Report((stepIndex, steps.Count, entry.Name, sp)));

            // A read-only script has no business taking a backup. A script
            // that changes something backs up only when there is no backup to
            // reuse - the first one.
            bool takeBackup = reused is null && !entry.ReadOnly;
            // An exception ends the pack here. Steps already saved stay saved, and results
            // gathered so far are lost with the throw.
            ScriptRunResult result = Run(project, runnable, scope, here, cancel, entry.Name, takeBackup);
            // Only a step that was asked to back up can set the shared backup. A read-only step,
            // or one that changed nothing, leaves it null, so the next changing step backs up
            // instead.
            if (takeBackup && result.BackupPath is not null) reused = result.BackupPath;

            // Later results carry the pack's first backup. Earlier results that made no change
            // keep null.
            results.Add(result with { BackupPath = reused });
        }

        return results;
    }

    /// <summary>A name that can be used as part of a file name.</summary>
    private static string Safe(string name) => string.Concat(name.Select(c =>
        Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    /// <summary>How to give a script a name on the page.</summary>
    private readonly record struct ScriptEntryName(Script Script)
    {
        /// <summary>The name to give it - its <c>[Script(Name)]</c>, else the words of its class.</summary>
        public string Name => Script.GetType()
            .GetCustomAttributes(typeof(ScriptAttribute), false)
            .OfType<ScriptAttribute>().FirstOrDefault()?.Name
            ?? OptionInfo.Words(Script.GetType().Name);
    }
}
