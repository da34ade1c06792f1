/*
 * Builds and runs a dialog that either transcribes documents' audio or video (with Deepgram online
 * or a local Whisper model) or translates their text with DeepL, depending on the ModelUse passed
 * in. The constructor lays out one shared set of controls, showing or relabelling them per mode
 * and pre-selecting the speech engine saved last time. RunAsync reads the controls into a
 * TranscribeRunSettings or TranslateRunSettings and, before a local transcription, makes sure the
 * model, enough memory and, for videos, FFmpeg are there. It then opens the project on a worker
 * thread and hands off to TranscribeRun or TranslateRun, reporting progress back to the bar and
 * status line. _cancel is the shared state marking a run in progress: while it is set, Close and
 * closing the window stop the run instead of closing.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

using Studio.Core;
using Studio.Core.Storage;
using Studio.Media;

namespace Studio.App;

/// <summary>Asks what a transcribe or translate run should do, and does it.</summary>
/// <remarks>
/// One window for both, because the two ask almost the same things: which
/// documents, which language, and where the text goes.
/// </remarks>
internal sealed partial class SpeechLanguageWindow : Window
{
    /// <summary>
    /// Set only when a run finishes without throwing, including one stopped partway (its Cancelled
    /// flag is then true); stays null if no run has completed.
    /// </summary>
    public MediaRunResult? Result { get; private set; }

    private readonly ModelUse _use;
    private readonly string _projectPath;
    /// <summary>
    /// Turns the numeric ids of the chosen scope into the document id strings the run works on;
    /// called once per run in RunAsync.
    /// </summary>
    private readonly Func<IReadOnlyCollection<long>, IReadOnlyCollection<string>> _docIds;

    private readonly ComboBox _scope = new() { Height = 28, VerticalContentAlignment = VerticalAlignment.Center, DisplayMemberPath = "Text" };
    private readonly StackPanel _models = new();
    /// <summary>
    /// Shared by both modes: for transcription its values are language codes from
    /// Transcriber.Languages, and for translation they are plain language names used as both value
    /// and label.
    /// </summary>
    private readonly ComboBox _language = new() { Height = 28, VerticalContentAlignment = VerticalAlignment.Center, DisplayMemberPath = "Text" };          // spoken language, or the one to translate into
    private readonly ComboBox _source = new() { Height = 28, VerticalContentAlignment = VerticalAlignment.Center, DisplayMemberPath = "Text" };            // translation: what to translate
    private readonly ComboBox _from = new() { Height = 28, VerticalContentAlignment = VerticalAlignment.Center, DisplayMemberPath = "Text" };              // translation: from
    private readonly CheckBox _intoEnglish = new() { Content = "Write the words in English, whatever language is spoken", Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Its wording is set in the constructor, because the same box means "use the transcript" or
    /// "use the translation" depending on the mode.
    /// </summary>
    private readonly CheckBox _makeText = new() { Margin = new Thickness(0, 6, 0, 0) };
    private readonly CheckBox _times = new() { Content = "Put the time before each line, like [00:01:05]", IsChecked = true, Margin = new Thickness(0, 6, 0, 0) };
    private readonly CheckBox _subtitles = new() { Content = "Also write subtitles (.srt)", Margin = new Thickness(0, 6, 0, 0) };
    private readonly CheckBox _video = new() { Content = "Also make a copy of each video with the subtitles in it", Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// Enabled only while _video is ticked (see the Click handler); RunAsync also ANDs it with
    /// _video, so a tick left over from before is ignored.
    /// </summary>
    private readonly CheckBox _burn = new() { Content = "Draw the words onto the picture (shows in every player, but takes about as long as the video)", Margin = new Thickness(24, 4, 0, 0), IsEnabled = false };
    /// <summary>
    /// Matters only when the source language is worked out per document; it is disabled otherwise,
    /// and RunAsync ignores it unless _from is on its first entry.
    /// </summary>
    private readonly CheckBox _skipSame = new() { Content = "Leave documents already in that language alone", IsChecked = true, Margin = new Thickness(0, 6, 0, 0) };
    private readonly CheckBox _redo = new() { Content = "Do documents done before again", Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBox _folder = new() { Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly ProgressBar _bar = new() { Height = 6, Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed, Maximum = 1 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
    private readonly Button _go;
    private readonly Button _close;
    /// <summary>
    /// Non-null exactly while a run, including any model or FFmpeg download it starts, is in
    /// progress; set and cleared only by RunAsync.
    /// </summary>
    private CancellationTokenSource? _cancel;

    /// <param name="textFields">The project's data file fields, offered as what to translate.</param>
    /// <param name="scopes">The choices for which documents to work on, in order.</param>
    public SpeechLanguageWindow(ModelUse use, string projectPath,
        IReadOnlyList<(string Label, IReadOnlyCollection<long> Ids)> scopes,
        Func<IReadOnlyCollection<long>, IReadOnlyCollection<string>> docIds,
        IReadOnlyList<string> textFields)
    {
        _use = use;
        _projectPath = projectPath;
        _docIds = docIds;
        // Any use other than Transcription is treated as translation throughout the window.
        bool transcribe = use == ModelUse.Transcription;
        ToolUi.Setup(this, transcribe ? "Transcribe" : "Translate", 660);
        Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/begdocs.ico"));

        // The scopes keep the order they were passed in, and the first one is selected.
        _scope.ItemsSource = scopes.Select(s => new Choice<IReadOnlyCollection<long>>(s.Ids, s.Label)).ToList();
        _scope.SelectedIndex = 0;

        // The Deepgram option, when it's available.
        string? picked = AppSettings.Current.SpeechChoice;     // what they chose last time
        // True until the first radio button is added, so that with no saved choice only the
        // topmost option starts checked.
        bool first = true;
        if (transcribe && DeepgramTranscriber.Available)
        {
            // Deepgram starts checked when nothing was saved or the saved choice was Deepgram; its
            // Tag is the string constant, which is how Model tells it apart from a LocalModel.
            var dg = new RadioButton { Tag = DeepgramChoice, GroupName = "model", Margin = new Thickness(0, 4, 0, 4), IsChecked = picked == null || picked == DeepgramChoice };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = "Deepgram (online, most accurate and fastest)", FontWeight = FontWeights.SemiBold });
            panel.Children.Add(new TextBlock { Text = "Sends only the sound to Deepgram over the internet. Says who's speaking (Speaker 1, Speaker 2). " +
                "An hour of audio takes about a minute.", Foreground = ToolUi.Muted, TextWrapping = TextWrapping.Wrap });
            var credit = new TextBlock { Foreground = ToolUi.Muted, TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(credit);
            // Not awaited: the window opens at once and the credit line fills in when the balance
            // comes back, or stays empty.
            ShowDeepgramCreditAsync(credit);
            dg.Content = panel;
            _models.Children.Add(dg);
            first = false;
        }

        // How much translation allowance is left, when translating with DeepL.
        var lineLeft = new TextBlock { Foreground = ToolUi.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        if (!transcribe)
        {
            // Also not awaited; lineLeft is added to the layout further down, so the text appears
            // there whenever the usage call returns.
            if (DeepLTranslator.Available) _ = ShowDeepLLeftAsync(lineLeft);
            else lineLeft.Text = "This copy of the app has no DeepL key, so it can't translate. Contact support.";
        }

        // The Whisper models: on offer to transcribe, nothing to translate with.
        var models = transcribe ? ModelStore.For(use) : [];
        // For translation the list is empty, so this loop adds nothing and _models stays empty.
        foreach (var model in models)
        {
            var rb = new RadioButton { Tag = model, GroupName = "model", Margin = new Thickness(0, 4, 0, 4) };
            var panel = new StackPanel();
            // The " on this computer" suffix appears only when Deepgram is offered, to tell local
            // models apart from it.
            panel.Children.Add(new TextBlock { Text = model.Name + (DeepgramTranscriber.Available ? " on this computer" : ""), FontWeight = FontWeights.SemiBold });
            panel.Children.Add(new TextBlock
            {
                Text = model.Description + "  " + (ModelStore.IsDownloaded(model) ? "On this computer." : $"Needs a one-time download of about {model.SizeText}."),
                Foreground = ToolUi.Muted, TextWrapping = TextWrapping.Wrap
            });
            rb.Content = panel;
            // With a saved choice, only the model whose Id matches is checked; without one, a
            // model is checked only if it is the first button of all, i.e. Deepgram wasn't added.
            rb.IsChecked = picked == null ? first : model.Id == picked;
            first = false;
            _models.Children.Add(rb);
        }
        // Falls back to the first button when the saved choice matches nothing on offer, e.g.
        // "deepgram" was saved but Deepgram isn't available now.
        if (transcribe && !_models.Children.OfType<RadioButton>().Any(r => r.IsChecked == true))
            ((RadioButton)_models.Children[0]).IsChecked = true;

        // Filled in from the project path, but the user can edit it or use Browse; RunAsync only
        // requires it to be non-blank.
        _folder.Text = DefaultFolder(projectPath, transcribe);

        var body = new StackPanel { Margin = new Thickness(18) };
        body.Children.Add(ToolUi.Note(transcribe
            ? "Listens to each document's audio or video native and writes what's said as text. Deepgram works online; the Whisper models run on " +
              "this computer and send nothing anywhere (use them for recordings that mustn't leave it)."
            : "Puts each document's text into another language with DeepL. The text is sent to DeepL over the internet; a short document takes a few seconds.",
            top: 0));
        if (!transcribe) body.Children.Add(lineLeft);

        body.Children.Add(Label("Documents"));
        body.Children.Add(_scope);
        if (transcribe)
        {
            body.Children.Add(Label("Speech model"));
            body.Children.Add(_models);
        }

        // - the language, and what to do with it
        if (transcribe)
        {
            // Presumably the first entry is the detect-automatically one, since RunAsync falls
            // back to "auto" and the translate list filters that code out.
            _language.ItemsSource = Transcriber.Languages.Select(l => new Choice<string>(l.Code, l.Name)).ToList();
            _language.SelectedIndex = 0;
            body.Children.Add(Label("Language spoken"));
            body.Children.Add(_language);
            body.Children.Add(_intoEnglish);

            _makeText.Content = ("Make the transcript each document's text");
            _makeText.IsChecked = true;
            body.Children.Add(Label("Transcripts"));
            body.Children.Add(_makeText);
            body.Children.Add(_times);
            body.Children.Add(_subtitles);
            body.Children.Add(_video);
            body.Children.Add(_burn);
            body.Children.Add(new TextBlock
            {
                Text = "The copies go in the folder below, named by DocID. The originals aren't changed. Recordings with sound only get just the transcript.",
                Foreground = ToolUi.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24, 4, 0, 0)
            });
            // Only enables or disables _burn; unticking _video leaves _burn's tick alone, which
            // RunAsync covers.
            _video.Click += (_, _) => _burn.IsEnabled = _video.IsChecked == true;
        }
        else
        {
            // The value passed on as Into is the English name itself, e.g. "German", not a
            // language code.
            _language.ItemsSource = new[] { "English", "Spanish", "French", "German", "Portuguese", "Italian", "Chinese", "Japanese", "Korean", "Arabic", "Russian" }
                .Select(l => new Choice<string>(l, l)).ToList();
            _language.SelectedIndex = 0;
            // A null value means the language is detected for each document separately.
            var froms = new List<Choice<string?>> { new(null, "Work it out for each document") };
            // Names only, without the "auto" entry, sorted for the current culture; the name
            // doubles as the value passed to the run as From.
            froms.AddRange(Transcriber.Languages.Where(l => l.Code != "auto")
                .Select(l => l.Name).Order(StringComparer.CurrentCulture).Select(n => new Choice<string?>(n, n)));
            _from.ItemsSource = froms;
            _from.SelectedIndex = 0;
            body.Children.Add(Label("The documents are in"));
            body.Children.Add(_from);
            body.Children.Add(new TextBlock
            {
                Text = "Pick the language if you know it, especially when it's close to another (Spanish and Portuguese, say). It's then used for every " +
                       "document, and none is left out as already translated.",
                Foreground = ToolUi.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0)
            });
            // Picking a fixed source language turns off "leave documents already in that language
            // alone", matching the note shown above.
            _from.SelectionChanged += (_, _) => _skipSame.IsEnabled = _from.SelectedIndex == 0;
            body.Children.Add(Label("Translate into"));
            body.Children.Add(_language);

            // A null value means the document's text file; any other value is the name of a data
            // field to translate.
            var sources = new List<Choice<string?>> { new(null, "Each document's text file") };
            sources.AddRange(textFields.Select(f => new Choice<string?>(f, $"The field “{f}”")));
            _source.ItemsSource = sources;
            _source.SelectedIndex = 0;
            body.Children.Add(Label("Translate"));
            body.Children.Add(_source);
            body.Children.Add(_skipSame);

            _makeText.Content = ("Make the translation each document's text (the original's path is kept in a field)");
            body.Children.Add(_makeText);
        }
        body.Children.Add(_redo);

        body.Children.Add(Label("Write the text files to"));
        var folderRow = new DockPanel();
        // Browse only changes _folder.Text; nothing is created until a run writes there.
        var browse = ToolUi.Button("Browse…", (_, _) => Browse());
        DockPanel.SetDock(browse, Dock.Right);
        folderRow.Children.Add(browse);
        folderRow.Children.Add(_folder);
        body.Children.Add(folderRow);
        body.Children.Add(_bar);

        var bottom = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        // Doubles as Stop: during a run it only signals cancellation, and RunAsync's finally turns
        // it back into Close.
        _close = ToolUi.Button("Close", (_, _) =>
        {
            if (_cancel is { } c) c.Cancel();
            else Close();
        });
        // RunAsync ignores clicks while a run is in progress, though the button is also disabled
        // then.
        _go = ToolUi.Button(transcribe ? "Transcribe" : "Translate", async (_, _) => await RunAsync(), primary: true);
        // Right-docked children stack inward in the order added, so Close sits at the far right,
        // Transcribe/Translate to its left, and _status, added last, fills the remaining space.
        DockPanel.SetDock(_close, Dock.Right);
        DockPanel.SetDock(_go, Dock.Right);
        bottom.Children.Add(_close);
        bottom.Children.Add(_go);
        bottom.Children.Add(_status);
        body.Children.Add(bottom);

        Content = body;
        // Closing the window mid-run only cancels it and keeps the window open; once RunAsync
        // clears _cancel, the next close goes through.
        Closing += (_, e) => { if (_cancel is { } c) { c.Cancel(); e.Cancel = true; } };
    }

    /// <summary>
    /// Saved as the speech choice when Deepgram is picked, and compared case-insensitively in
    /// ReadyEngine.
    /// </summary>
    const string DeepgramChoice = "deepgram";

    private static TextBlock Label(string text) => new()
    {
        Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4)
    };

    /// <summary>The folder to write the text files to, next to the project file.</summary>
    internal static string DefaultFolder(string projectPath, bool transcribe)
    {
        // The null-forgiving operator assumes projectPath has a directory part.
        string dir = Path.GetDirectoryName(projectPath)!;
        string name = Path.GetFileNameWithoutExtension(projectPath);
        // Paths containing that folder pair write under the user's Documents folder instead, still
        // named after the project file. E.g. a project at C:\Cases\Case.db in transcribe mode
        // gives C:\Cases\Case transcripts.
        if (projectPath.Contains(Path.Combine("Begdocs", "Untitled"), StringComparison.OrdinalIgnoreCase))
            dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Path.Combine(dir, name + (transcribe ? " transcripts" : " translations"));
    }

    /// <summary>The model or Deepgram to run with, given the provider's choice and what's downloaded.</summary>
    /// <remarks>
    /// The chosen Whisper model, if it's there; otherwise Deepgram, when there's
    /// a key; otherwise any downloaded model. **True** when it's Deepgram.
    /// </remarks>
    internal static (bool Deepgram, LocalModel? Model)? ReadyEngine(string? picked, bool deepgram, Func<LocalModel, bool> downloaded)
    {
        var local = ModelStore.For(ModelUse.Transcription).ToList();
        // A pick naming a translation model, or any unknown id, falls through here just like a
        // missing one.
        if (picked != null && !picked.Equals(DeepgramChoice, StringComparison.OrdinalIgnoreCase)
            && ModelStore.Find(picked) is { Use: ModelUse.Transcription } chosen && downloaded(chosen))
            return (false, chosen);
        if (deepgram) return (true, null);
        return local.FirstOrDefault(downloaded) is { } any ? (false, any) : null;
    }

    private static async Task ShowDeepgramCreditAsync(TextBlock target)
    {
        // BalanceAsync is given 10 seconds; a timeout ends in the OperationCanceledException catch
        // and the line stays empty.
        using var deepgram = new DeepgramTranscriber(DeepgramTranscriber.Key);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            // A null balance leaves the credit line blank.
            if (await deepgram.BalanceAsync(timeout.Token) is not { } balance) return;
            decimal left = balance;
            // E.g. 13.00 left gives about 50 hours of audio.
            decimal hours = left / 0.26m;                                      // roughly 26 cents an audio hour
            // The amount is always shown in US dollar format, whatever the user's culture.
            target.Text = left <= 0
                ? "The Deepgram credit is used up. Pick a model on this computer, and let support know."
                : $"About {left.ToString("C2", CultureInfo.GetCultureInfo("en-US"))} of Deepgram credit left " +
                  $"(roughly {hours:N0} hours of audio).";
            // Under 10 of credit, the line turns to the app's "Danger" brush as a warning.
            if (left < 10) target.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Danger");
        }
        catch (OperationCanceledException) { }
    }

    private static async Task ShowDeepLLeftAsync(TextBlock target)
    {
        try
        {
            // The translator is created inside the try, so failures while building it are caught
            // as well as failures in the call.
            using var deepl = new DeepLTranslator(DeepLTranslator.Key);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var (used, limit) = await deepl.UsageAsync(timeout.Token);
            // A limit of zero or less leaves the line blank.
            if (limit <= 0) return;
            // Clamped at zero so usage over the limit doesn't show a negative figure.
            long left = Math.Max(0, limit - used);
            target.Text = left == 0
                ? "The DeepL allowance is used up, so nothing can be translated until support tops it up."
                : $"About {left:N0} characters left in the DeepL allowance (a typical page is around 3,000).";
            // Turns red under a tenth of the limit, e.g. 40,000 left of 500,000 (under 50,000).
            if (left < limit / 10) target.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Danger");
        }
        catch (Exception e) when (e is TranslationStoppedException or IOException or HttpRequestException or OperationCanceledException) { }
    }

    /// <summary>
    /// Null when the Deepgram button is checked (its Tag is a string) or nothing is; RunAsync
    /// treats null as "use Deepgram".
    /// </summary>
    private LocalModel? Model => _models.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Tag as LocalModel;

    private void Browse()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose where to write the text files" };
        // The dialog opens at the current folder only if that folder already exists.
        if (Directory.Exists(_folder.Text)) dialog.InitialDirectory = _folder.Text;
        if (dialog.ShowDialog(this) == true) _folder.Text = dialog.FolderName;
    }

    /// <summary>Makes sure the chosen model's files are on this computer, downloading them if not.</summary>
    private async Task<bool> EnsureModelAsync(LocalModel model, CancellationToken cancel)
    {
        // No dialog appears when the model is already present.
        if (ModelStore.IsDownloaded(model)) return true;
        // Declining returns false, and RunAsync then ends the run without any message.
        if (IdDialog.Show(this, IdDialogKind.Question, "Download the model?",
            $"{model.Name} needs a one-time download of about {model.SizeText} from Hugging Face (huggingface.co). " +
            $"It's kept on this computer and everything runs offline after that. Its license is {model.License}.",
            "Download", secondary: "Not now") != IdDialogChoice.Primary)
            return false;

        _status.Text = "Downloading " + model.Name + "…";
        _bar.Visibility = Visibility.Visible;
        _bar.Value = 0;
        try
        {
            // Progress runs from 0 to 1, matching the bar's Maximum of 1; a cancellation
            // propagates to RunAsync's OperationCanceledException handler.
            await ModelStore.DownloadAsync(model, new Progress<double>(p => { _bar.Value = p; _status.Text = $"Downloading {model.Name}: {p:P0}"; }), cancel);
            return true;
        }
        catch (HttpRequestException e)
        {
            // Only HTTP failures are caught here; the bar stays visible until RunAsync's finally
            // hides it.
            IdDialog.Show(this, IdDialogKind.Problem, "The model couldn't be downloaded", "Check the internet connection (or ask IT whether huggingface.co is blocked) and try again.", details: e.Message);
            return false;
        }
    }

    /// <summary>Warns when this model won't fit in free memory; "run anyway" carries on.</summary>
    /// <remarks>
    /// A model needs its file's size in free memory plus about 1.2 GB to work in.
    /// A short recording can finish before the swapping builds up, so this warns
    /// rather than stops.
    /// </remarks>
    private bool EnoughMemory(LocalModel model)
    {
        // Divides by 2^30; e.g. 2,800,000,000 bytes shows as "2.6 GB".
        static string Gb(long bytes) => (bytes / 1073741824.0).ToString("0.#", CultureInfo.CurrentCulture) + " GB";
        long freeBefore = Performance.AvailableMemory;
        long file;
        // The model's size is taken from its file on disk, so this has to run after
        // EnsureModelAsync.
        try { file = new FileInfo(ModelStore.PathOf(model)).Length; }
        catch (IOException) { return true; }                  // no file to measure
        long needed = file + 1_200_000_000L;                   // this model's weights and work space
        // Zero or negative free memory is treated as unknown and lets the run go ahead. E.g. a 1.6
        // GB file needs 2.8 GB; with 2.0 GB free the warning shows.
        if (freeBefore <= 0 || freeBefore >= needed) return true;

        var pick = IdDialog.Show(this, IdDialogKind.Warning, "Not enough free memory for this model",
            $"{model.Name} needs about {Gb(needed)} of free memory, and this computer has {Gb(freeBefore)} free right now. It will still work, " +
            $"but very slowly (minutes for a short document). Close other programs first (web browsers and Teams use a lot), or pick a smaller model.",
            "Run anyway", secondary: "Go back");
        // "Run anyway" returns true; "Go back" or closing the dialog falls through to false.
        if (pick == IdDialogChoice.Primary) return true;

        _status.Text = "Close some programs or pick a smaller model, then run again.";
        return false;
    }

    /// <summary>Makes sure FFmpeg is on this computer, downloading it once if not.</summary>
    /// <remarks>
    /// FFmpeg writes the videos with the subtitles in, and draws them onto the
    /// picture when asked. It's fetched from its own site the first time a video
    /// needs it, and kept for the next time.
    /// </remarks>
    private async Task<bool> EnsureFfmpegAsync(CancellationToken cancel)
    {
        // When already installed, no dialog is shown and nothing is fetched.
        if (FfmpegTool.IsInstalled) return true;
        if (IdDialog.Show(this, IdDialogKind.Question, "Download the video tool?",
            "Making videos with subtitles uses FFmpeg, a free video tool. It needs a one-time download of about 80 MB from github.com " +
            "(the FFmpeg builds linked from ffmpeg.org). It's kept on this computer and runs offline after that. Its license is LGPL 2.1 or later.",
            "Download", secondary: "Not now") != IdDialogChoice.Primary)
            return false;

        _status.Text = "Downloading FFmpeg…";
        _bar.Visibility = Visibility.Visible;
        _bar.Value = 0;
        try
        {
            // Cancellation isn't caught here and reaches RunAsync's handler.
            await FfmpegTool.DownloadAsync(new Progress<double>(p => { _bar.Value = p; _status.Text = $"Downloading FFmpeg: {p:P0}"; }), cancel);
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            IdDialog.Show(this, IdDialogKind.Problem, "FFmpeg couldn't be downloaded", "Check the internet connection (or ask IT whether github.com is blocked) and try again.", details: e.Message);
            return false;
        }
    }

    /// <summary>Runs the transcription or translation the window is set up for, the way `transcribe` and
    /// `translate` run it, on a connection of its own; Close stops it. The result stays in <see cref="Result"/>.</summary>
    private async Task RunAsync()
    {
        // Ignores a second start while a run is still going.
        if (_cancel is not null) return;
        bool transcribe = _use == ModelUse.Transcription;
        string folder = _folder.Text.Trim();
        // A blank folder stops here, before any setting is saved or any download starts.
        if (folder.Length == 0) { _status.Text = "Pick where to write the text files."; return; }
        var ids = (_scope.SelectedItem as Choice<IReadOnlyCollection<long>>)?.Value;
        // A scope with no selection leaves docIds null.
        IReadOnlyCollection<string>? docIds = ids is null ? null : _docIds(ids);
        // Kept in a local as well, so finally disposes this run's source even after _cancel is
        // cleared.
        var cancel = _cancel = new CancellationTokenSource();
        _go.IsEnabled = false;
        _close.Content = "Stop";
        // Created on the UI thread, so Progress<T> raises these callbacks there. E.g. Done 3,
        // Within 0.5, Total 10 gives a bar of 0.35 and "(4 of 10)"; Math.Min keeps the last item
        // from showing "11 of 10".
        var progress = new Progress<RunProgress>(p =>
        {
            _bar.Visibility = Visibility.Visible;
            _bar.Value = p.Total == 0 ? 0 : Math.Min(1, (p.Done + p.Within) / p.Total);
            _status.Text = $"{p.Status} ({Math.Min(p.Done + 1, p.Total):N0} of {p.Total:N0})";
        });
        try
        {
            MediaRunResult result;
            if (transcribe)
            {
                var model = Model;
                // Saved before any checks, so the choice is remembered even if the download or
                // memory check then stops the run.
                AppSettings.Current.SpeechChoice = model?.Id ?? DeepgramChoice;
                AppSettings.Current.Save();
                // Deepgram (model null) skips both checks; for a local model, the download comes
                // first because the memory check measures the file.
                if (model is not null && (!await EnsureModelAsync(model, cancel.Token) || !EnoughMemory(model))) return;
                bool video = _video.IsChecked == true;
                // FFmpeg is needed only for the video copies; declining it ends the run before
                // anything is transcribed.
                if (video && !await EnsureFfmpegAsync(cancel.Token)) return;
                // An empty ModelPath goes with UseDeepgram; a missing language choice falls back
                // to "auto".
                var settings = new TranscribeRunSettings
                {
                    UseDeepgram = model is null,
                    ModelPath = model is null ? "" : ModelStore.PathOf(model),
                    OutputFolder = folder,
                    Options = new TranscribeOptions { Language = (_language.SelectedItem as Choice<string>)?.Value ?? "auto", IntoEnglish = _intoEnglish.IsChecked == true },
                    WriteSubtitles = _subtitles.IsChecked == true,
                    MakeVideo = video,
                    BurnIn = video && _burn.IsChecked == true,
                    Times = _times.IsChecked == true,
                    MakeText = _makeText.IsChecked == true,
                    Redo = _redo.IsChecked == true,
                };
                // The project is opened on the worker thread as a separate connection and disposed
                // once the run returns.
                result = await Task.Run(async () =>
                {
                    using var project = Project.Open(_projectPath);
                    return await TranscribeRun.RunAsync(project, docIds!, settings, progress, cancel.Token);
                });
            }
            else
            {
                // SkipSameLanguage applies only when the source language is detected per document,
                // matching the enabled state of _skipSame.
                var settings = new TranslateRunSettings
                {
                    OutputFolder = folder,
                    Into = (_language.SelectedItem as Choice<string>)?.Value ?? "English",
                    From = (_from.SelectedItem as Choice<string?>)?.Value,
                    SourceField = (_source.SelectedItem as Choice<string?>)?.Value,
                    MakeText = _makeText.IsChecked == true,
                    SkipSameLanguage = _skipSame.IsChecked == true && _from.SelectedIndex == 0,
                    Redo = _redo.IsChecked == true,
                };
                result = await Task.Run(async () =>
                {
                    using var project = Project.Open(_projectPath);
                    return await TranslateRun.RunAsync(project, docIds!, settings, progress, cancel.Token);
                });
            }
            // Set before the summary, so a result that reports partial cancellation is still kept.
            Result = result;
            var verb = transcribe ? "Transcribed" : "Translated";
            // E.g. "Transcribed 12, 3 done before, 1 failed, 2 without audio or video." The
            // no-media count shows only when transcribing and non-zero.
            _status.Text = $"{verb} {result.Done:N0}, {result.Skipped:N0} done before, {result.Failed:N0} failed"
                + (transcribe && result.NotMedia > 0 ? $", {result.NotMedia:N0} without audio or video" : "")
                + (result.Cancelled ? ". Stopped." : ".");
            // Notes from the run are listed in the dialog's details, one per line.
            if (result.Notes.Count > 0)
                IdDialog.Show(this, IdDialogKind.Information, result.Failed > 0 ? "Some documents weren't done" : "Notes from the run",
                    _status.Text, "OK", details: string.Join(Environment.NewLine, result.Notes));
        }
        catch (OperationCanceledException) { _status.Text = "Stopped. What was finished is kept."; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or HttpRequestException or InvalidOperationException
            or InvalidDataException or TranslationStoppedException or Microsoft.Data.Sqlite.SqliteException)
        {
            _status.Text = "";
            IdDialog.Show(this, IdDialogKind.Problem, transcribe ? "The transcription stopped" : "The translation stopped", e.Message, "OK");
        }
        finally
        {
            _cancel = null;
            cancel.Dispose();
            _go.IsEnabled = true;
            _close.Content = "Close";
            _bar.Visibility = Visibility.Collapsed;
        }
    }
}
