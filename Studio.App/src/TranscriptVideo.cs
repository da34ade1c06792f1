using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;
using Microsoft.Win32;

using Studio.Core.Storage;
using Studio.Core.Transcripts;
using Studio.App.Pages;

namespace Studio.App;

using static Studio.App.Pages.Ui;

/// <summary>A player for the deposition video, docked above the transcript and synced with it.</summary>
/// <remarks>
/// <para>Video from Rough Answers carries a time per greeted line, which is what ties a line to a point in the
/// film. Clicking a line moves the video to it; watching the video scrolls the transcript (R25/R26). Plain text
/// has no clock, so nothing here exists for it.</para>
/// </remarks>
internal sealed class TranscriptVideo : UserControl
{
    private readonly Project _project;
    private readonly long _id;
    /// <summary>
    /// Manual behaviours mean the film starts and stops only through the calls in this class.
    /// </summary>
    private readonly MediaElement _media = new() { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual, Height = 190, Stretch = System.Windows.Media.Stretch.Uniform };
    private readonly TextBlock _time = new()
    {
        Foreground = Ui.Muted,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(8, 0, 0, 0),
    };
    private readonly TextBlock _missing = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = Ui.Muted,
        Margin = new Thickness(10),
    };
    private readonly CheckBox _follow = new()
    {
        Content = "Follow along",
        IsChecked = true,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(10, 0, 0, 0),
        ToolTip = "Scroll the transcript with the video",
    };
    /// <summary>
    /// Five checks a second keep the followed line close to the film without much work.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };

    private List<TranscriptLine> _timed = [];
    private List<TranscriptMedia> _streams = [];
    private int _stream;
    private bool _playing;
    private PageLine? _last;

    /// <summary>Raised as the video reaches a line, so the transcript can stand on it (R25).</summary>
    public event Action<PageLine>? LinePlaying;

    /// <summary>Whether the video should drive the transcript.</summary>
    public bool Follow => _follow.IsChecked == true;

    public TranscriptVideo(Project project, long id)
    {
        _project = project;
        _id = id;

        StackPanel controls = new() { Background = new SolidColorBrush(Color.FromRgb(20, 22, 26)) };
        controls.Children.Add(_media);
        controls.Children.Add(_missing);

        StackPanel bar = new() { Orientation = Orientation.Horizontal, Background = Brushes.White, Margin = new Thickness(0), Height = 32 };
        Button play = Link("Play", Toggle, "Play or pause (from the selected line, if you picked one)");
        play.Margin = new Thickness(10, 0, 0, 0);
        bar.Children.Add(play);
        bar.Children.Add(_time);
        bar.Children.Add(_follow);
        Button find = Link("Find the video…", PickFile, "Point to the video file if it has moved");
        find.Margin = new Thickness(12, 0, 0, 0);
        bar.Children.Add(find);

        DockPanel dock = new();
        DockPanel.SetDock(bar, Dock.Bottom);
        dock.Children.Add(bar);
        dock.Children.Add(controls);

        Border border = new()
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(224, 227, 231)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = dock,
        };

        Content = border;

        _timer.Tick += (_, _) => Tick();
        // Clearing _playing lets the next Toggle start the film again rather than trying to pause
        // it.
        _media.MediaEnded += (_, _) => { _playing = false; _timer.Stop(); };
        // A file that exists but won't play gets the same notice area as a missing one.
        _media.MediaFailed += (_, e) => { _playing = false; ShowMissing("The video couldn't be played (" + e.ErrorException?.Message + ")."); };
        // Stopping the timer here keeps Tick from reading and raising lines for a player no longer
        // on screen.
        Unloaded += (_, _) => { _timer.Stop(); _media.Pause(); _playing = false; };
    }

    /// <summary>Load the lines (so the video can find its points) and the recordings (to have a file).</summary>
    public void Reload(IReadOnlyList<TranscriptLine> lines)
    {
        // Sorting by stream and then by time is what lets Tick stop at the first line that starts
        // later than the film; only lines with a video time are kept, so VideoMs is never null
        // further on.
        _timed = [.. lines.Where(l => l.VideoMs != null).OrderBy(l => l.Stream).ThenBy(l => l.VideoMs)];
        _streams = [.. _project.Transcripts.Media(_id).OrderBy(m => m.Stream)];
        // With no recordings on record it still opens stream 1, so the "no video file is set"
        // notice shows and Find the video has a stream to attach the file to.
        Open(_streams.FirstOrDefault()?.Stream ?? 1);
    }

    private void Open(int stream)
    {
        _stream = stream;
        TranscriptMedia? media = _streams.FirstOrDefault(m => m.Stream == stream);
        if (media is null || string.IsNullOrWhiteSpace(media.Path) || !File.Exists(media.Path))
        {
            ShowMissing(media is null || string.IsNullOrWhiteSpace(media.Path)
                ? "The lines have video times, but no video file is set. Use Find the video to pick it."
                : "The video " + Path.GetFileName(media.Path) + " isn't where it was. Use Find the video to pick it.");
            _timer.Stop();
            _playing = false;
            _media.Source = null;
            return;
        }

        _missing.Visibility = Visibility.Collapsed;
        _media.Visibility = Visibility.Visible;
        _media.Source = new Uri(media.Path);
        // With Manual loaded behaviour, setting Source does not start the film; Pause holds it
        // still until the user plays or clicks a line.
        _media.Pause();
    }

    private void ShowMissing(string text)
    {
        _missing.Text = text;
        _missing.Visibility = Visibility.Visible;
        _media.Visibility = Visibility.Collapsed;
    }

    private void PickFile()
    {
        OpenFileDialog dialog = new()
        {
            Title = "Find the deposition video",
            Filter = "Video|*.mp4;*.m4v;*.wmv;*.avi;*.mpg;*.mpeg;*.mov|All files|*.*",
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        // The chosen path is saved for the stream on screen, and the list is read again so Open
        // sees the new path.
        _project.Transcripts.SetMediaPath(_id, _stream, dialog.FileName);
        _streams = [.. _project.Transcripts.Media(_id).OrderBy(m => m.Stream)];
        Open(_stream);
    }

    private void Toggle()
    {
        if (_media.Source is null)
        {
            return;
        }

        if (_playing)
        {
            _media.Pause();
            _timer.Stop();
            _playing = false;
            return;
        }

        _media.Play();
        _timer.Start();
        _playing = true;
    }

    /// <summary>Move to a line's point in the video and play (R24).</summary>
    public void PlayFrom(PageLine at)
    {
        // An exact match wins; otherwise the first timed line at or after the clicked point is
        // used, so an untimed line still plays from nearby.
        TranscriptLine? line = _timed.FirstOrDefault(l => l.At == at) ?? _timed.FirstOrDefault(l => l.At >= at);
        if (line?.VideoMs is not { } ms)
        {
            return;
        }

        // A line timed on another recording's clock switches the player to that recording first.
        if (line.Stream.GetValueOrDefault(1) != _stream)
        {
            Open(line.Stream.GetValueOrDefault(1));
        }

        // The recording may have no file or a missing one, in which case Open clears the source and
        // shows the notice.
        if (_media.Source is null)
        {
            return;
        }

        _media.Position = TimeSpan.FromMilliseconds(ms);
        _media.Play();
        _timer.Start();
        _playing = true;
    }

    private void Tick()
    {
        long ms = (long)_media.Position.TotalMilliseconds;
        // Hours appear only once reached: 65,000 ms shows as "1:05" and 3,725,000 ms as "1:02:05".
        _time.Text = _media.Position.ToString(_media.Position.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss");

        // The line the film is at now: the last one that has begun (R25). One from another recording has a time on
        // that film's clock, so it is left out for this recording (R32).
        TranscriptLine? current = null;
        foreach (TranscriptLine line in _timed)
        {
            if (line.Stream.GetValueOrDefault(1) != _stream)
            {
                continue;
            }

            // Lines are in time order within a stream, so every line after this one has also not
            // begun yet.
            if (line.VideoMs > ms)
            {
                break;
            }

            current = line;
        }

        // Tick runs five times a second, so the event is raised only when the current line
        // changes, not on every tick.
        if (current is not null && current.At != _last)
        {
            _last = current.At;
            LinePlaying?.Invoke(current.At);
        }
    }
}
