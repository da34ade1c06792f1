using System.IO;
using System.Windows;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Media;

namespace Studio.App;

// What the docked viewer asks of the window it sits in: the project's stores, the chat tools, making a
// document's images, transcribing a recording, and the undo that follows its edits.
public partial class MainWindow
{
    private bool _viewerHostHooked;

    /// <summary>The viewer's hooks into the window, once.</summary>
    private void HookViewerHost()
    {
        if (_viewerHostHooked) return;
        _viewerHostHooked = true;
        Viewer.EditChat = EditChatDetails;
        Viewer.MakeChatPieces = MakeChatPieces;
        Viewer.OpenDocId = OpenDocId;
        Viewer.Transcribe = TranscribeFromViewer;
        Viewer.ProducedFor = ProducedCopiesOf;
        Viewer.MakeImagesRequested += (_, _) => MakeImagesFromViewer();
        Viewer.RedactionsChanged += (_, _) => UpdateUndo();
        Viewer.NativeRedactionsChanged += (_, _) => UpdateUndo();
        Viewer.MediaRedactionsChanged += (_, _) => UpdateUndo();
    }

    /// <summary>The viewer's Make images: Image Natives on the document it shows, then the document again, with its pages.</summary>
    private void MakeImagesFromViewer()
    {
        if (_project is null || Viewer.CurrentDocument is not { } doc) return;
        if (ReadOnlyMode) { ShowReadOnlyNotice(); return; }
        var window = new ImageNativesWindow(_project, [new ScriptsWindow.ScopeChoice($"This document ({doc.DocId})", [doc.RowId])]) { Owner = this };
        Viewer.NativeCovered = true;
        try { window.ShowDialog(); }
        finally { Viewer.NativeCovered = false; }
        AfterRun(window.Result, window.UndoRequested);
        Viewer.ShowDocument(_project?.Documents.Find(doc.DocId));
    }

    /// <summary>The media view's Transcribe: this one recording, with the engine the person picked last (or
    /// what's ready: Deepgram with a key, else a downloaded model), as `transcribe` runs it; the transcript
    /// becomes its text. Null (nothing done) when no engine is ready or the workspace is read-only.</summary>
    private async Task<Document?> TranscribeFromViewer(Document doc, IProgress<RunProgress> progress)
    {
        if (_project is null || ReadOnlyMode) return null;
        if (SpeechLanguageWindow.ReadyEngine(AppSettings.Current.SpeechChoice, DeepgramTranscriber.Available, ModelStore.IsDownloaded) is not { } engine)
        {
            IdDialog.Show(this, IdDialogKind.Information, "Pick a speech model first",
                "There's no Deepgram key and no speech model on this computer yet. Use Transcribe (documents' mass actions) once to download one.", "OK");
            return null;
        }
        var path = _project.FilePath;
        var settings = new TranscribeRunSettings
        {
            UseDeepgram = engine.Deepgram,
            ModelPath = engine.Model is { } model ? ModelStore.PathOf(model) : "",
            OutputFolder = SpeechLanguageWindow.DefaultFolder(path, true),
        };
        var result = await Task.Run(async () =>
        {
            using var project = Project.Open(path);
            return await TranscribeRun.RunAsync(project, [doc.DocId], settings, progress, CancellationToken.None);
        });
        if (result.Notes.Count > 0) StatusText.Text = result.Notes[0];
        if (result.Done == 0) return null;
        ReloadProject($"Transcribed {doc.DocId}.");
        return _project?.Documents.Find(doc.DocId);
    }

    /// <summary>The viewer's Production images tab: the document as each produced production sent it out,
    /// read from the production's output folder (its load files, as the production viewer reads them). A
    /// folder not read yet is read in the background, and the viewer is told when it is in.</summary>
    private IReadOnlyList<ViewerPanel.ProducedCopy> ProducedCopiesOf(Document doc)
    {
        if (_project is null) return [];
        var copies = new List<ViewerPanel.ProducedCopy>();
        foreach (var item in new Studio.Core.Sets.ItemStore(_project).All(Pages.SetKinds.ProductionSet.Key).Where(i => i.Flag("produced")))
        {
            if (OutputFolderFor(item) is not { Length: > 0 } folder) continue;
            if (!_producedVolumes.TryGetValue(folder, out var volume)) { ReadProducedVolume(folder); continue; }
            if (volume.ByDocId.TryGetValue(doc.DocId, out var copy)) copies.Add(new ViewerPanel.ProducedCopy(item.Name, copy));
        }
        return copies;
    }

    private async void ReadProducedVolume(string folder)
    {
        if (!_producedReading.Add(folder)) return;
        var path = _project?.FilePath;
        try
        {
            var read = await Task.Run(() => ProductionViewerWindow.Read(folder, out _));
            if (_project?.FilePath != path) return;
            var byDocId = new Dictionary<string, Document>(StringComparer.OrdinalIgnoreCase);
            foreach (var produced in read)
                if (produced.OriginalId is { Length: > 0 } id) byDocId.TryAdd(id, produced.Document);
            _producedVolumes[folder] = new ProducedVolume(folder, byDocId);
            Viewer.ProducedChanged();
        }
        finally { _producedReading.Remove(folder); }
    }
}
