using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Studio.App.Pages;
using Studio.Core.Model;
using Studio.Core.Reporting;
using Studio.Core.Storage;
using Studio.Formats;
using Studio.Qc;
using Studio.Qc.Received;

namespace Studio.App;

/// <summary>
/// The received-production steps: bringing a load file in, and tracking
/// received sets until their deficiency letters go out.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Loads a logged received production's volume through ImportWindow, then marks the new
    /// documents with its tag, records the load, updates the record's counts and status, and checks
    /// it. Returns quietly with no workspace or no record for the id.
    /// </summary>
    private async void LoadReceived(long id)
    {
        if (_project is null) return;
        var r = ReceivedStore?.Get(id);
        if (r is null) return;
        // A record that already has a Load was brought in before; loading again adds its documents
        // a second time, so the user must confirm.
        if (r.Load is not null)
        {
            if (IdDialog.Show(this, IdDialogKind.Warning, r.Tag + " is already loaded",
                    "Loading it again brings its documents in a second time.", "Load again", null, "Cancel") != IdDialogChoice.Primary)
                return;
        }
        // Start the window with the volume's own data and image files.
        var (volumeData, volumeImage) = (null as string, null as string);
        // A blank or vanished folder leaves both files null, and the import window opens empty.
        if (r.Folder.Length > 0 && Directory.Exists(r.Folder))
            (volumeData, volumeImage) = ImportWindow.FindVolumeFiles(r.Folder);
        // The last row id before the import is the low bound for marking: only rows above it came
        // from this load.
        var before = _project.Documents.LastRowId();
        var win = new ImportWindow(_project, volumeData, volumeImage,
            _currentFolderId is { } f && _project.Folders.Get(f) is not null ? f : null)
        {
            Owner = this,
        };
        win.ShowDialog();
        // Folders made in an import that was then abandoned still need the folder list redrawn.
        if (win.FoldersMade && !win.Changed) FoldersChanged();
        // Nothing was imported, or no settings came back to record, so there is nothing to mark or
        // remember.
        if (!win.Changed || win.UsedSettings is not { } used) return;
        // Taken before marking, so the remembered load covers exactly the rows this import added.
        var lastRow = _project.Documents.LastRowId();
        // The path and tag are copied out so the background task opens its own connection rather
        // than touching the window's project.
        var path = _project.FilePath;
        var tag = r.Tag;
        BusyText.Text = "Marking the documents as " + tag + "…";
        BusyOverlay.Visibility = Visibility.Visible;
        // Stays all zero if marking fails, so the record keeps its old counts and the load is
        // still remembered below.
        var stats = default((long Count, long Pages, string? First, string? Last));
        try
        {
            stats = await Task.Run(() =>
            {
                using var p = Project.Open(path);
                return MarkReceived(p, before, tag);
            });
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or Microsoft.Data.Sqlite.SqliteException)
        {
            ShowError("The documents were brought in, but couldn't be marked with the production.", ex);
        }
        finally
        {
            BusyOverlay.Visibility = Visibility.Collapsed;
        }
        // Runs even when marking failed, since the documents were brought in either way.
        RememberLoad(used, before, lastRow, stats.Count, id);
        // The row is read again because ImportWindow and the marking may have changed the store
        // since r was read.
        var refreshed = ReceivedStore?.Get(id);
        if (refreshed is not null)
        {
            refreshed.Load = ReceivedLoad.From(used);
            // Counts and Bates range are only overwritten when something was marked; a failed mark
            // leaves what was entered by hand.
            if (stats.Count > 0)
            {
                refreshed.Documents = stats.Count;
                refreshed.Pages = stats.Pages;
                refreshed.FirstBates = stats.First ?? "";
                refreshed.LastBates = stats.Last ?? "";
            }
            // Only a freshly received set moves to Loaded; a later status such as Deficiency sent
            // is kept on a reload.
            if (refreshed.Status == "Received") refreshed.Status = "Loaded";
            // A record logged without a folder takes the volume folder of the data file, or of the
            // image file if there is no data file.
            if (refreshed.Folder.Length == 0)
            {
                var file = used.DataFile ?? used.ImageFile;
                if (file is not null) refreshed.Folder = VolumeFolderOf(file);
            }
            ReceivedStore!.Save(refreshed);
        }
        ReloadProject($"Loaded {tag}: {stats.Count:N0} documents. Checking it now…");
        OfferCopyInAsync("The load file brought in documents whose files are kept elsewhere. ");
        // Awaited last, after the reload, so the check sees the newly marked documents.
        await CheckReceived(id);
    }

    /// <summary>
    /// The volume a data file belongs to. A volume's load file sits in a DATA
    /// folder beside its IMAGES folder, so the volume is one folder up from
    /// there; a load file anywhere else belongs in its own folder.
    /// </summary>
    private static string VolumeFolderOf(string file)
    {
        // For C:\Vol001\DATA\x.dat the directory is C:\Vol001\DATA, so the volume is C:\Vol001;
        // for C:\Loads\x.dat it stays C:\Loads.
        var dir = Path.GetDirectoryName(Path.GetFullPath(file)) ?? "";
        if (string.Equals(Path.GetFileName(dir), "DATA", StringComparison.OrdinalIgnoreCase))
            return Path.GetDirectoryName(dir) ?? dir;
        return dir;
    }

    /// <summary>
    /// Mark every document a load added after <paramref name="before"/> as
    /// belonging to the new production, by setting its Received production
    /// field. Records it as an edit so it can be undone. Runs off the UI thread.
    /// </summary>
    internal static (long Count, long Pages, string? First, string? Last) MarkReceived(
        Project project, long before, string tag, long upTo = long.MaxValue)
    {
        var rows = new List<long>();
        long pages = 0;
        string? first = null, last = null;
        // Scans every document, so the cost grows with the whole workspace, not only with the
        // load.
        foreach (var d in project.Documents.All(DocumentParts.Core))
        {
            // The record's high-water mark keeps a document loaded afterwards
            // out of the production it was logged as.
            if (d.RowId <= before || d.RowId > upTo) continue;
            rows.Add(d.RowId);
            pages += d.Pages.Count;
            // The first Bates is the first matching document's BegBates, falling back to its
            // DocId; the last comes from the final match, using EndBates, then BegBates, then
            // DocId.
            first ??= d.BegBates ?? d.DocId;
            last = d.EndBates ?? d.BegBates ?? d.DocId;
        }
        // An empty range adds no field or choice and records no edit.
        if (rows.Count == 0) return (0, 0, "", "");
        // The field and its choice are created on first use so the batch update has a valid value
        // to set.
        project.Fields.GetOrAdd("Received production", FieldType.SingleChoice);
        project.Fields.AddChoice("Received production", tag);
        // Applied as one edit in batches of 200, so a single undo takes back the whole marking.
        project.Edits.Apply(new BatchUpdate { FieldName = "Received production", Value = tag },
            rows, true, 200, $"Marked {rows.Count:N0} documents as {tag}");
        return (rows.Count, pages, first ?? "", last ?? "");
    }

    /// <summary>
    /// Filters Documents to the production's tag. That needs both a recorded load and the Received
    /// production field, which only exists once something was marked.
    /// </summary>
    private async Task ShowReceivedDocuments(ReceivedProduction r)
    {
        if (_project is null) return;
        if (r.Load is null || _project.Fields.Find("Received production") is null)
        {
            IdDialog.Show(this, IdDialogKind.Information, "Not loaded yet",
                "Use Load to bring " + r.Tag + " in first. Its documents then show in Documents.", "OK");
            return;
        }
        SwitchRail(RailObject.Documents, false, true);
        ShowPage(Docs);
        await ApplyBrowserPick(new FieldValueNode("Received production", r.Tag, r.Tag));
    }

    /// <summary>
    /// Remember the load in the register, so it can be logged as a received
    /// production afterwards. Returns the stored record, or null if there is
    /// nothing to remember.
    /// </summary>
    private Studio.Qc.Received.LoadRecord? RememberLoad(ImportSettings used, long before,
        long lastRow, long documents, long? receivedId = null)
    {
        // A load that added no rows leaves nothing to remember.
        if (_project is null || lastRow <= before) return null;
        // Invariant culture keeps the stored time in the same format whatever the machine's
        // locale.
        var day = DateTime.Now.ToString("MM/dd/yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
        try
        {
            var history = new LoadHistory(_project);
            var record = history.Add(used, before, lastRow, documents, day);
            // A load made from the received page keeps the production it was
            // logged as.
            if (receivedId is { } id)
            {
                record.ReceivedId = id;
                history.Save(record);
            }
            return record;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            // A failure to write the history doesn't stop the load, which has already happened;
            // the caller just gets no record.
            return null;
        }
    }

    /// <summary>
    /// After a load from Add data, ask whether the volume is a received
    /// production to log, and walk through it if it is. Loading a plain
    /// working set stays as simple as it was.
    /// </summary>
    private async void AfterLoadFile(ImportWindow window, long before, long countBefore)
    {
        if (_project is null) return;
        // The count difference is what the user is told; the row ids bound which documents are
        // marked.
        var added = _project.Documents.Count - countBefore;
        var lastRow = _project.Documents.LastRowId();
        var record = window.UsedSettings is { } s && added > 0
            ? RememberLoad(s, before, lastRow, added) : null;
        // With no remembered record there is nothing to log, so the copy-in offer is made straight
        // away.
        if (record is null || IdDialog.Show(this, IdDialogKind.Information,
                "Log this as a received production?",
                $"Did the other side send these {added:N0} documents? Logging them adds the volume to Received, marks its documents with it and checks it for problems. You can also do this later from Received.",
                "Log it", null, "Not now") != IdDialogChoice.Primary)
        {
            OfferCopyInAsync("The load file brought in documents whose files are kept elsewhere. ");
            return;
        }
        // The copy-in text is passed on so the offer is made after logging, or after the user
        // backs out.
        await LogFromLoad(record, "The load file brought in documents whose files are kept elsewhere. ");
    }

    /// <summary>
    /// Log an earlier load's volume as a received production, picking from the
    /// loads that were never logged.
    /// </summary>
    private void LogEarlierLoad()
    {
        if (_project is null) return;
        var loads = new LoadHistory(_project).NotLogged();
        if (loads.Count == 0)
        {
            IdDialog.Show(this, IdDialogKind.Information, "No earlier loads to log",
                "Begdocs remembers each load file you bring in, and none are waiting to be logged. To log a new production, use Log received.", "OK");
            return;
        }
        var win = new Studio.App.EarlierLoadWindow(loads) { Owner = this };
        // Not awaited: the logging runs on after this returns.
        if (win.ShowDialog() == true && win.Picked is { } record) LogFromLoad(record);
    }

    /// <summary>
    /// Log a loaded volume as a received production: fill in who sent it, mark
    /// its documents with the production, and check the whole volume before
    /// letting the user go, so nothing silently sits unmarked.
    /// </summary>
    private async Task LogFromLoad(Studio.Qc.Received.LoadRecord record, string? copyIn = null)
    {
        if (_project is null || ReceivedStore is not { } store) return;
        var folder = record.VolumeFolder;
        // Received today, with the guessed volume, and the load's folder only if it still exists
        // on disk.
        var blank = new ReceivedProduction
        {
            ReceivedOn = DateTime.Today.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture),
            Volume = record.VolumeGuess,
            Folder = folder.Length > 0 && Directory.Exists(folder) ? folder : "",
        };
        var win = new ReceivedDetailsWindow(blank, store, startsNew: true,
            note: $"Say who sent {(record.FileName.Length > 0 ? record.FileName : "this load file")}. Its {record.Documents:N0} documents are marked with this production, and then it's checked.")
        { Owner = this };
        // Backing out logs nothing, but files kept elsewhere are still offered for copying in.
        if (win.ShowDialog() != true || win.Result is null)
        {
            if (copyIn is not null) OfferCopyInAsync(copyIn);
            return;
        }
        var saved = win.Result;
        saved.Load = record.Load;
        saved.Status = "Loaded";
        // Saved first to get the id, which is then linked to the load record so it no longer lists
        // as not logged.
        saved = store.Save(saved);
        record.ReceivedId = saved.Id;
        new LoadHistory(_project).Save(record);

        var path = _project.FilePath;
        var tag = saved.Tag;
        BusyText.Text = "Marking the documents as " + tag + "…";
        BusyOverlay.Visibility = Visibility.Visible;
        var mark = default((long Count, long Pages, string? First, string? Last));
        try
        {
            mark = await Task.Run(() =>
            {
                using var p = Project.Open(path);
                // Limited to the remembered row range, so documents loaded after this one aren't
                // swept into it.
                return MarkReceived(p, record.AfterRow, tag, record.LastRow);
            });
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or Microsoft.Data.Sqlite.SqliteException)
        {
            ShowError("The production was logged, but its documents couldn't be marked with it.", ex);
        }
        finally
        {
            BusyOverlay.Visibility = Visibility.Collapsed;
        }
        // A failed or empty mark leaves the counts entered in the details window.
        if (mark.Count > 0)
        {
            var refreshed = ReceivedStore?.Get(saved.Id);
            if (refreshed is not null)
            {
                refreshed.Documents = mark.Count;
                refreshed.Pages = mark.Pages;
                refreshed.FirstBates = mark.First ?? "";
                refreshed.LastBates = mark.Last ?? "";
                ReceivedStore!.Save(refreshed);
            }
        }
        ReloadProject($"Logged {tag}: {mark.Count:N0} documents marked. Checking it now…");
        ReceivedChanged();
        if (copyIn is not null) OfferCopyInAsync(copyIn);
        // Checks only when a load is attached; a record without one has no marked documents to
        // look over.
        if (saved.Load is not null) await CheckReceived(saved.Id);
    }

    /// <summary>
    /// Show what the last check of a received production found, and go on to
    /// the letter or to the documents a problem names.
    /// </summary>
    private void ShowReceivedProblems(long id)
    {
        // Without a check there are no findings to show, so the user is sent to Check first.
        if (_project is null || ReceivedStore?.Get(id) is not { } r) return;
        if (r.CheckedAt is null)
        {
            IdDialog.Show(this, IdDialogKind.Information, "Not checked yet",
                "Use Check to look " + r.Tag + " over.", "OK");
            return;
        }
        var (pick, picked) = ReceivedProblemsWindow.Show(this, r);
        switch (pick)
        {
            case ReceivedProblemsWindow.Pick.Letter:
                ReceivedLetter(id);
                break;
            case ReceivedProblemsWindow.Pick.Documents when picked is not null:
                // Document ids no longer in the workspace are dropped rather than failing the
                // list.
                var rows = picked.DocIds.Select(d => _project.Documents.Find(d)?.RowId)
                    .OfType<long>().ToList();
                if (rows.Count == 0)
                {
                    IdDialog.Show(this, IdDialogKind.Information, "No documents to show",
                        "None of these documents are in the workspace.", "OK");
                    break;
                }
                SwitchRail(RailObject.Documents, false, true);
                ShowRowsInList(rows, "documents in " + r.Tag + " under " + picked.Issue);
                break;
        }
    }

    /// <summary>
    /// Check a loaded received production off the UI thread, keep what was found with its record
    /// and show the problems, if any.
    /// </summary>
    private async Task CheckReceived(long id)
    {
        if (_project is null || ReceivedStore is not { } store || store.Get(id) is not { } r || BlockedWhileReadOnly(null)) return;
        if (r.Load is null)
        {
            IdDialog.Show(this, IdDialogKind.Information, "Not loaded yet", "Use Load to bring " + r.Tag + " in first, then check it.", "OK");
            return;
        }
        var earlier = store.EarlierFromSameParty(r);
        var progress = new Progress<string>(step => { if (step is not null) ShowCheckProgress(r, step); });
        BusyText.Text = "Checking " + r.Tag + "…";
        BusyOverlay.Visibility = Visibility.Visible;
        ReceivedCheckResult result;
        try
        {
            result = await Task.Run(() => CheckReceived(r, earlier, progress));
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            ShowError("The check of " + r.Tag + " didn't finish.", ex);
            return;
        }
        finally
        {
            BusyOverlay.Visibility = Visibility.Collapsed;
        }
        if (result.Cancelled || store.Get(id) is not { } after) return;
        after.Problems = result.Problems;
        after.CheckedAt = DateTime.Now;
        if (after.Status is ReceivedStatus.Received or ReceivedStatus.Loaded) after.Status = ReceivedStatus.Checked;
        store.Save(after);
        ReceivedChanged();
        StatusText.Text = result.Problems.Count == 0 ? "Checked " + r.Tag + ": no problems found." : "Checked " + r.Tag + ": " + ReceivedProblemsText(after) + ".";
        if (result.Problems.Count > 0) ShowReceivedProblems(id);
    }

    /// <summary>
    /// When documents use files kept outside the workspace, offer to copy them in (the originals
    /// stay as they are). <paramref name="lead"/> says why the offer comes up.
    /// </summary>
    private async void OfferCopyInAsync(string lead)
    {
        // Only offered where this copy may change the workspace.
        if (_project is null || _workspace is not { } ws || ReadOnlyMode) return;
        var outside = Studio.Core.Workspaces.WorkspaceMaker.FilesOutside(ws);
        if (outside == 0) return;
        if (IdDialog.Show(this, IdDialogKind.Question, "Copy the files into the workspace?",
                lead + $"Copying them in keeps {outside:N0} files with the workspace, so it still opens when the originals move. The originals are never changed.",
                "Copy them in", null, "Not now") != IdDialogChoice.Primary)
            return;
        var path = _project.FilePath;
        var info = ws.Info;
        BusyText.Text = $"Copying {outside:N0} files into the workspace…";
        BusyOverlay.Visibility = Visibility.Visible;
        try
        {
            var made = await Task.Run(() =>
            {
                using var project = Project.Open(path);
                return Studio.Core.Workspaces.WorkspaceMaker.Make(project, info).Result;
            });
            ReloadProject($"Copied {made.Stored:N0} files into the workspace" + (made.Missing.Count > 0 ? $"; {made.Missing.Count:N0} weren't found and still point where they were." : "."));
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            ShowError("The files couldn't all be copied in.", ex);
        }
        finally
        {
            BusyOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private void ReceivedLetter(long id)
    {
        var r = ReceivedStore?.Get(id);
        if (r is null) return;
        // An unchecked production may still get a letter, but only after the user confirms it will
        // list no problems.
        if (r.CheckedAt is null && IdDialog.Show(this, IdDialogKind.Warning, "Not checked yet",
                r.Tag + " hasn't been checked, so the letter has no problems listed.", "Draft it anyway", null, "Cancel") != IdDialogChoice.Primary)
            return;
        var win = new DeficiencyLetterWindow(r) { Owner = this };
        win.ShowDialog();
        // Read the row again, so what is saved is up to date rather than
        // whatever it held before the letter was drafted.
        var after = ReceivedStore?.Get(id);
        if (after is null) return;
        after.Letter = win.LetterText;
        after.LetterTo = win.Details.To;
        after.LetterMatter = win.Details.Matter;
        after.LetterFrom = win.Details.From;
        // Only an explicit mark-as-sent changes the status; otherwise the letter is kept as a
        // draft.
        if (win.MarkedSent) after.Status = "Deficiency sent";
        ReceivedStore.Save(after);
        ReceivedChanged();
        if (win.MarkedSent) StatusText.Text = after.Tag + " marked as Deficiency sent.";
    }
}
