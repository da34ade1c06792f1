/*
 * Builds, checks and runs two kinds of Relativity job from the open project: loading documents,
 * either as load files or straight into a workspace, and overlaying coding values onto documents
 * already there. Both follow the same path. A preview method checks the page's choices and stops
 * at the first problem, shown in ProblemText. It then builds options from the controls, opens the
 * project on a worker thread to compute a preview, and shows that preview with a primary button.
 * The button runs the job, asking first wherever the workspace changes, and the result replaces
 * the preview. The connected workspace, client, project path and each page's mapping rows are
 * shared window state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Relativity;
using Studio.Relativity.Helpers;
using Studio.Relativity.Load;
using Studio.Relativity.Overlay;

namespace Studio.App;

/// <summary>
/// The Relativity window: connecting to a workspace, and Load files / Overlay fields, because they're
/// the same kinds of job.
/// </summary>
public partial class RelativityWindow : Window
{
    /// <summary>
    /// Check the load without changing anything, and offer to run it when nothing stops it.
    /// </summary>
    private async Task PreviewLoadAsync()
    {
        // Without a connected workspace, a client and an open project there is nothing to check,
        // so the method returns without any message.
        if (_ws is not { }ws || _client is not { }client || _projectPath is not { }path)
            return;
        // A mapped field with a problem noted against it is named before anything else.
        if (_loadRows.FirstOrDefault(r => r.Target is not null && r.Note.Length > 0) is { }bad)
        {
            ProblemText.Text = bad.Note;
            return;
        }
        // This is checked only after the mapped-row notes, so at most one problem is reported per
        // click.
        if (string.IsNullOrWhiteSpace(LoadStagingBox.Text))
        {
            ProblemText.Text = "Choose the folder to write the load files to.";
            return;
        }
        // Blank or unpicked controls fall back to defaults: volume "LOAD001", Append mode,
        // ReplaceAll for multi-choice fields and one parallel job. A blank server path becomes
        // null, and only rows with a target field are sent as mappings.
        LoadOptions options = new()
        {
            WorkspaceId = ws.Workspace.ArtifactId,
            StagingFolder = LoadStagingBox.Text.Trim(),
            StagingServerPath = string.IsNullOrWhiteSpace(LoadServerPathBox.Text)
                ? null : LoadServerPathBox.Text.Trim(),
            VolumeName = string.IsNullOrWhiteSpace(LoadVolumeBox.Text) ? "LOAD001" : LoadVolumeBox.Text.Trim(),
            Mode = (LoadModeCombo.SelectedItem as Choice<LoadMode>)?.Value
                ?? LoadMode.Append,
            MultiChoiceOverlay = (LoadMultiCombo.SelectedItem as Choice<MultiChoiceOverlay>)?.Value
                ?? MultiChoiceOverlay.ReplaceAll,
            IdentifierField = PickedField(LoadIdentifierCombo),
            Fields = _loadRows.Where(r => r.Target is not null)
                .Select(r => new LoadFieldMapping(r.Source, r.Target)).ToList(),
            LoadNatives = LoadNatives.IsChecked == true,
            LoadImages = LoadImages.IsChecked == true,
            ExtractedTextField = PickedField(LoadTextCombo),
            ProductionId = (LoadProductionCombo.SelectedItem as Choice<int?>)?.Value,
            FolderPathField = PickedText(LoadFolderCombo),
            OverlayKeyField = PickedField(LoadKeyCombo),
            CopyFilesToRepository = LoadCopyFiles.IsChecked == true,
            RootFolderId = _loadDestination?.Item1.ArtifactId,
            RootFolderName = _loadDestination?.Item2,
            TextInline = LoadTextInline.IsChecked == true,
            TextEncodingName = (LoadEncodingCombo.SelectedItem as Choice<string>)?.Value,
            GroupIdentifierSource = PickedText(LoadGroupCombo),
            ParallelJobs = (LoadJobsCombo.SelectedItem as Choice<int>)?.Value ?? 1
        };
        // The scope is read here, on the UI thread, because WPF controls can't be touched from
        // inside the Task.Run below.
        Scope scope = PickedScope(LoadScopeCombo);
        // The map and staging paths are saved before the check starts, so they are kept even if
        // the preview fails or is cancelled.
        SaveMap(ws);
        _recent.StagingFolder = options.StagingFolder;
        _recent.StagingServerPath = options.StagingServerPath;
        _recent.Save(_recentPath);
        // The loader's LoadsDirectly decides the button wording below and whether RunLoadAsync
        // asks before loading.
        IRelativityLoader loader = RelativityLoaders.For(client);

        await RunBusyAsync("Checking the load", "Couldn't check the load", async (token, progress) =>
        {
            // The workspace's root folder, fetched when a folder path field is chosen and no
            // destination folder was picked.
            if (options.FolderPathField is not null && options.RootFolderId is null)
                options.RootFolderId = await RelativityFolders.GetWorkspaceRootFolderIdAsync(
                    client, ws.Workspace.ArtifactId, token);
            // The project is opened and disposed inside the worker task, keeping file work off the
            // UI thread. OnlyDocIds is set there because DocIdsFor needs the open project. The
            // same options object, with that scope and any fetched root folder, is handed on to
            // RunLoadAsync.
            LoadPreview preview = await Task.Run(async () =>
            {
                using Project project = Project.Open(path);
                options.OnlyDocIds = DocIdsFor(project, scope);
                return await loader.PreviewAsync(project, options, progress, token);
            });
            StatusText.Text = "";
            // The primary button is enabled only when preview.CanLoad is true. Its task is
            // discarded, so the click doesn't wait for the load.
            ShowResult(RelativityPage.Load, new PageResult(() => RenderLoadPreview(preview, loader))
            {
                Primary = (loader.LoadsDirectly ? "Load into Relativity" : "Write the load files",
                    () => _ = RunLoadAsync(loader, options, preview, ws.Workspace.Name),
                    preview.CanLoad)
            });
        });
    }

    /// <summary>Drawing a load preview's findings.</summary>
    private void RenderLoadPreview(LoadPreview preview, IRelativityLoader loader)
    {
        // Problems outrank CanLoad: a preview with one problem reads "Fix these before loading"
        // whatever CanLoad says.
        string heading = preview.Problems.Count > 0
            ? "Fix these before loading"
            : preview.CanLoad ? "Ready to load" : "Nothing to load";
        // The Desktop Client sentence is added only when the load can go ahead but this loader
        // writes files instead of loading directly.
        ResetResult(heading, preview.Summary + (preview.CanLoad && !loader.LoadsDirectly
            ? " Relativity Server loads through the Relativity Desktop Client, so the next step writes "
                + "the load files and shows how to load them." : ""));
        AddTile("documents", preview.Documents);
        // The new and already-there split shows only when the preview reported both counts.
        if (preview.AlreadyThere is { }already && preview.New is { }added)
        {
            AddTile("new to the workspace", added);
            AddTile("already there", already);
        }
        AddTile("natives", preview.Natives);
        AddTile("images", preview.Images);
        AddTile("text files", preview.TextFiles);
        AddTile("files missing", preview.MissingFiles, alarm: true);
        AddSection("Fix before loading", preview.Problems, problem: true);
        AddSection("Worth knowing", preview.Warnings.Items);
        // How the project's fields map onto the load file's columns, so nothing's a surprise by the
        // time the files are written.
        AddSection("Columns in the load file", preview.Columns.Select(c =>
            c.Field is null ? $"{c.Column} (from {c.Source})" : $"{c.Source} → {c.Field}"));
        // The first few of the documents themselves, for a preview: the rest are counted above.
        if (preview.Rows.Count > 0)
        {
            // Headers are set by position on the shared FindingsGrid, and the loop stops at
            // whichever runs out first, so any extra columns keep their headers.
            string[] headings = ["What happens", "Document", "Folder", "Files", "Values"];
            for (int i = 0; i < FindingsGrid.Columns.Count && i < headings.Length; i++)
                FindingsGrid.Columns[i].Header = headings[i];
            // Each row becomes properties a to e, in the order of the headings above. An empty
            // action shows as "Load". Files lists only the kinds present, so a native with images
            // but no text gives "native" and the image count.
            FindingsGrid.ItemsSource = preview.Rows.Select(r => new
            {
                a = r.Action.Length > 0 ? r.Action : "Load",
                b = r.DocId,
                c = r.Folder,
                d = string.Join(", ", new[] { r.Native ? "native" : null,
                    r.Images > 0 ? Plural.Of(r.Images, "image") : null, r.Text ? "text" : null }.OfType<string>()),
                e = r.Values
            }).ToList();
            // The grid takes the remaining height, while the text row sizes to its content and its
            // scroll is capped at 220 so the findings above can't push the grid out of view.
            FindingsGrid.Visibility = Visibility.Visible;
            ResultTextRow.Height = GridLength.Auto;
            ResultGridRow.Height = new GridLength(1, GridUnitType.Star);
            ResultScroll.MaxHeight = 220;
            // The note appears only when the rows are a sample, say 50 rows of 1,200 documents.
            if (preview.Documents > preview.Rows.Count)
                AddSection("The list below", new[]
                {
                    $"Shows the first {preview.Rows.Count:N0} of {Plural.Of(preview.Documents, "document")}."
                });
        }
    }

    /// <summary>
    /// Runs the job with the same options and preview the reviewer just saw, then shows its outcome
    /// in the preview's place.
    /// </summary>
    private async Task RunLoadAsync(IRelativityLoader loader, LoadOptions options,
        LoadPreview preview, string workspace)
    {
        if (_projectPath is not { }path)
            return;
        // Only a direct load asks first; any answer but the primary one, including closing the
        // dialog, stops here. Writing load files goes ahead without asking.
        if (loader.LoadsDirectly && IdDialog.Show(this, IdDialogKind.Question,
            $"Load into “{workspace}”?",
            $"{Plural.Of(preview.Documents, "document")} go into Relativity now. A load can't be undone from here.",
            "Load", null, "Not yet", null) != IdDialogChoice.Primary)
            return;
        await RunBusyAsync(loader.LoadsDirectly ? "Loading into Relativity" : "Writing the load files",
            "The load didn't finish", async (token, progress) =>
            {
                // The project is opened again because the preview's copy was disposed when its
                // task ended.
                LoadResult result = await Task.Run(async () =>
                {
                    using Project project = Project.Open(path);
                    return await loader.LoadAsync(project, options, progress, token);
                });
                StatusText.Text = "";
                // On the result page, the folder button appears only when files were written and
                // the copy button only when there are Desktop Client steps; otherwise each is
                // null.
                ResultMessage = result.Message;
                // The result takes the preview's place, with the folder the files went to and the
                // Desktop Client's steps to hand.
                ShowResult(RelativityPage.Load, new PageResult(() => RenderLoadResult(result))
                {
                    BackText = "Load more",
                    Extra1 = result.LoadFiles.Count > 0 ? ("Open the folder", () => OpenFolder(options.StagingFolder)) : null,
                    Extra2 = result.DesktopClientSteps is { Length: > 0 } steps ? ("Copy the steps", () => CopyText(steps, "Copied the steps.")) : null,
                });
            });
    }

    /// <summary>
    /// Cancellation is named first, then whether anything reached Relativity. A direct load with,
    /// say, 2 item errors reads "Loaded, but Relativity turned some rows down".
    /// </summary>
    private void RenderLoadResult(LoadResult result)
    {
        string heading = result.Cancelled
            ? "Stopped before it finished"
            : !result.LoadedIntoRelativity ? "The load files are ready"
                : result.ItemErrors > 0 ? "Loaded, but Relativity turned some rows down" : "Loaded into Relativity";
        ResetResult(heading, result.Message);
        // Count tiles appear only for a direct load; written load files show just errors, file
        // names and steps.
        if (result.LoadedIntoRelativity)
        {
            AddTile("documents loaded", result.DocumentsLoaded);
            if (result.Created is { }created && result.Updated is { }updated)
            {
                AddTile("new", created);
                AddTile("updated", updated);
            }
            AddTile("images loaded", result.ImagesLoaded);
            // The jobs tile is shown only when more than one import job ran.
            if (result.Jobs > 1)
                AddTile("import jobs at once", result.Jobs);
            AddTile("rows turned down", result.ItemErrors, alarm: true);
        }
        AddSection("What Relativity turned down", result.Errors.Items, problem: true);
        AddSection("Files written", result.LoadFiles);
        // The steps panel is revealed only for non-empty steps and is left as it was otherwise.
        if (result.DesktopClientSteps is { } steps && steps.Length > 0)
        {
            StepsPanel.Visibility = Visibility.Visible;
            StepsBox.Text = steps;
        }
    }

    /// <summary>Open the folder the finished load was written to, in Explorer.</summary>
    private void OpenFolder(string folder)
    {
        // The folder is checked first, since it may have been removed after the load; a missing
        // folder gets a status line rather than a dialog.
        if (!Directory.Exists(folder))
        {
            StatusText.Text = "That folder isn't there any more.";
            return;
        }
        try
        {
            // The folder is quoted so a path with spaces reaches Explorer as one argument.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Only these two exception types are turned into a dialog; any other exception
            // propagates.
            IdDialog.Show(this, IdDialogKind.Problem, "The folder didn't open", folder, "OK",
                details: ex.Message);
        }
    }


    /// <summary>
    /// Put this onto the clipboard, saying so.  Where the clipboard's busy, say that instead.
    /// </summary>
    private void CopyText(string text, string done)
    {
        // The clipboard can be held by another process, in which case WPF throws COMException;
        // that gives a retry message instead of the done text.
        try
        {
            System.Windows.Clipboard.SetText(text);
            StatusText.Text = done;
        }
        catch (COMException)
        {
            StatusText.Text = "The clipboard is busy. Try again.";
        }
    }

    #region Overlay

    /// <summary>
    /// Offer the project's fields against the workspace's, and the match key, working out as much as
    /// possible for the reviewer.
    /// </summary>
    private void FillOverlayPage(WorkspaceData ws)
    {
        // Match-key candidates are the identifier field, plus any fixed-length text or
        // whole-number field.
        OverlayKeyCombo.ItemsSource = FieldChoices(ws.Fields.Where(
            f => f.IsIdentifier || f.Type is RelativityFieldType.FixedLengthText or RelativityFieldType.WholeNumber));
        // The identifier field is preselected when there is one.
        Select<Choice<RelativityField>>(OverlayKeyCombo, c => c.Value?.IsIdentifier == true);
        // The project's side of the key: its document IDs, or any imported field that sends values
        // that'll identify a document.
        List<Choice<string>> keys =
        [
            new(null, "DocID"),
            .. _projectFields
                .Where(f => f.Item2 is FieldType.Text or FieldType.WholeNumber &&
                    !string.Equals(f.Item1, LinkField, StringComparison.OrdinalIgnoreCase))
                .Select(f => new Choice<string>(f.Item1, f.Item1))
        ];
        // The first entry has a null value and stands for matching on document IDs; the other
        // entries carry the project field's name. LinkField is kept out of the list.
        OverlayProjectKeyCombo.ItemsSource = keys;
        OverlayProjectKeyCombo.SelectedIndex = 0;
        // The link option shows only when a project field is named LinkField, compared without
        // regard to case.
        OverlayUseLinks.Visibility = Vis(_projectFields.Any(f =>
            string.Equals(f.Item1, LinkField, StringComparison.OrdinalIgnoreCase)));
        List<Choice<RelativityField>> options = WritableOptions(ws);
        // Every project field but the link field, offered against the workspace's writable fields.
        _overlayRows = _projectFields
            .Where(f => !string.Equals(f.Item1, LinkField, StringComparison.OrdinalIgnoreCase))
            .Select(f => new MapRow(f.Item1, f.Item1, f.Item2, options))
            .ToList();
        OverlayMapGrid.ItemsSource = _overlayRows;
        // MatchRows pairs rows with workspace fields; the Match button below runs the same pairing
        // again.
        MatchRows(_overlayRows, ws);
    }


    /// <summary>
    /// Does nothing until a workspace is connected.
    /// </summary>
    private void OverlayMatch_Click(object sender, RoutedEventArgs e)
    {
        if (_ws is not null)
            MatchRows(_overlayRows, _ws);
    }

    /// <summary>
    /// Unticks every row but keeps each row's chosen target.
    /// </summary>
    private void OverlayNone_Click(object sender, RoutedEventArgs e)
    {
        foreach (MapRow row in _overlayRows)
            row.Send = false;
    }

    private async Task PreviewOverlayAsync()
    {
        // The same silent return as the load check when the window isn't connected or has no
        // project.
        if (_ws is not { }ws || _client is not { }client || _projectPath is not { }path)
            return;
        RelativityField key = PickedField(OverlayKeyCombo);
        if (key is null)
        {
            ProblemText.Text = "Choose the Relativity field to match the documents on.";
            return;
        }
        // Only ticked rows are checked from here on, so unticked rows with no target or a note
        // never block the preview.
        List<MapRow> chosen = _overlayRows.Where(r => r.Send).ToList();
        if (chosen.Count == 0)
        {
            ProblemText.Text = "Tick at least one field to send.";
            return;
        }
        // Checks stop at the first failure, in this order: key field, at least one ticked row,
        // every ticked row mapped, no notes.
        if (chosen.FirstOrDefault(r => r.Target is null) is { }unmatched)
        {
            ProblemText.Text = $"Pick the Relativity field “{unmatched.Display}” goes into, or untick it.";
            return;
        }
        // A ticked field with a problem noted against it stops here.
        if (chosen.FirstOrDefault(r => r.Note.Length > 0) is { }problem)
        {
            ProblemText.Text = problem.Note;
            return;
        }
        // The link field is used only when its checkbox is both visible and checked, so a checked
        // box hidden for a project without links is ignored. Blanks either clear Relativity values
        // or leave them alone.
        OverlayOptions options = new()
        {
            WorkspaceId = ws.Workspace.ArtifactId,
            KeyField = key,
            ProjectKeyField = PickedText(OverlayProjectKeyCombo),
            ArtifactIdField = OverlayUseLinks.Visibility == Visibility.Visible && OverlayUseLinks.IsChecked == true
                ? LinkField : null,
            Fields = chosen.Select(r => new OverlayFieldMapping(r.Source, r.Target)).ToList(),
            Blanks = OverlayBlankClear.IsChecked == true
                ? BlankValueAction.Clear : BlankValueAction.LeaveAlone,
            MergeMultipleChoices = OverlayMerge.IsChecked == true
        };
        Scope scope = PickedScope(OverlayScopeCombo);
        // One overlay object serves both the preview and the run, and RunAsync takes the preview
        // itself, so the run works from what was previewed.
        CodingOverlay overlay = new(client);

        await RunBusyAsync("Finding the documents in Relativity", "Couldn't check the documents",
            async (token, progress) =>
            {
                // The project is opened and scoped on a worker thread, as for the load preview.
                OverlayPreview preview = await Task.Run(async () =>
                {
                    using Project project = Project.Open(path);
                    options.OnlyDocIds = DocIdsFor(project, scope);
                    return await overlay.PreviewAsync(project, options, progress, token);
                });
                StatusText.Text = "";
                ShowResult(RelativityPage.Overlay, new PageResult(() => RenderOverlayPreview(preview))
                {
                    Primary = ("Send to Relativity", () => _ = RunOverlayAsync(overlay, preview, ws.Workspace.Name),
                        preview.CanRun)
                });
            });
    }

    private void RenderOverlayPreview(OverlayPreview preview)
    {
        // Problems again outrank CanRun in choosing the heading.
        ResetResult(preview.Problems.Count > 0
            ? "Fix these before sending"
            : preview.CanRun ? "Ready to send" : "Nothing to send", preview.Summary);
        AddTile("documents checked", preview.Documents);
        AddTile("found in Relativity", preview.Matched);
        AddTile("not found", preview.NotFound, alarm: true);
        AddTile("matched more than one", preview.Ambiguous, alarm: true);
        AddTile("nothing to send", preview.NothingToWrite);
        AddSection("Fix before sending", preview.Problems, problem: true);
        AddSection("Worth knowing", preview.Warnings.Items);
        AddSection("Fields being sent",
            preview.Options.Fields.Select(f => $"{f.ProjectField} → {f.Target.Name}"));
    }

    /// <summary>
    /// Unlike a load, the overlay always asks before changing the workspace.
    /// </summary>
    private async Task RunOverlayAsync(CodingOverlay overlay, OverlayPreview preview,
        string workspace)
    {
        // Any answer but Send leaves Relativity untouched.
        if (IdDialog.Show(this, IdDialogKind.Warning, $"Change coding in “{workspace}”?",
            $"{preview.Summary} The values already in Relativity are replaced and can't be put back from here.",
            "Send", null, "Not yet", null) != IdDialogChoice.Primary)
            return;
        await RunBusyAsync("Updating Relativity", "The update didn't finish", async (token, progress) =>
        {
            // Unlike the load, the run isn't wrapped in Task.Run; RunAsync is awaited directly.
            OverlayResult result = await overlay.RunAsync(preview, progress, token);
            ResultMessage = result.Summary;
            StatusText.Text = "";
            // Each warning is logged as a warning and the summary as a note, so the outcome is
            // still recorded after the page moves on.
            AppEventLog.Report("Relativity: Send coding back",
                result.Warnings.Items.Select(w => (EventSeverity.Warning, (string)null, w))
                    .Append((EventSeverity.Note, null, result.Summary)));
            // The updated count and warnings show for a cancelled run too; only the heading
            // changes.
            ShowResult(RelativityPage.Overlay, new PageResult(() =>
            {
                ResetResult(result.Cancelled ? "Stopped before it finished" : "Relativity is updated",
                    result.Summary);
                AddTile("documents updated", result.Updated);
                AddSection("Worth knowing", result.Warnings.Items);
            })
            { BackText = "Send more" });
        });
    }
    #endregion
}
