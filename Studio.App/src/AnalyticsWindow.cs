using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Studio.App;

/// <summary>
/// Email threading or near-duplicates: which documents to run over (and for near-duplicates how alike
/// they must be), Start, the run's progress and result, and what to look at next.
/// </summary>
internal sealed class AnalyticsWindow : Window
{
    private readonly AnalyticsKind _kind;
    private readonly Func<AnalyticsKind, IReadOnlyCollection<long>, string, double, AnalyticsJob> _start;
    private readonly ComboBox _scope = new() { Height = 28, VerticalContentAlignment = VerticalAlignment.Center, DisplayMemberPath = nameof(Choice<int>.Text) };
    private readonly Slider _bar = new() { Minimum = 50, Maximum = 100, TickFrequency = 1, IsSnapToTickEnabled = true };
    private readonly TextBlock _barText = new() { Margin = new Thickness(0, 4, 0, 0) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
    private readonly StackPanel _guides = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button _go;
    private readonly Button _stop;
    private AnalyticsJob? _job;

    /// <summary>The follow-up picked, run by the main window once this one has closed.</summary>
    public Action? Then { get; private set; }

    public AnalyticsWindow(AnalyticsKind kind, IReadOnlyList<(string Label, IReadOnlyCollection<long>? Rows)> scopes, double bar,
        AnalyticsJob? running, Func<AnalyticsKind, IReadOnlyCollection<long>, string, double, AnalyticsJob> start,
        IReadOnlyList<(string Label, string Help, Action Run)> guides)
    {
        _kind = kind;
        _start = start;
        ToolUi.Setup(this, kind == AnalyticsKind.Threads ? "Email threads" : "Near-duplicates", 520);

        _scope.ItemsSource = scopes.Select(s => new Choice<IReadOnlyCollection<long>?>(s.Rows, s.Label)).ToList();
        _scope.SelectedIndex = 0;
        _bar.Value = Math.Round(Math.Clamp(bar, 0.5, 1.0) * 100);
        _bar.ValueChanged += (_, _) => ShowBar();
        ShowBar();

        var stack = new StackPanel { Margin = new Thickness(18) };
        stack.Children.Add(ToolUi.Note(kind == AnalyticsKind.Threads
            ? "Puts the emails into conversations: each gets a thread id, its place in the thread, and whether it is inclusive (holds text no other email in the thread does)."
            : "Groups documents whose text is nearly the same. Each group has a pivot; the others carry how alike they are to it."));
        stack.Children.Add(Label("Documents"));
        stack.Children.Add(_scope);
        if (kind == AnalyticsKind.NearDupes)
        {
            stack.Children.Add(Label("How alike (50% to 100%)"));
            stack.Children.Add(_bar);
            stack.Children.Add(_barText);
        }
        stack.Children.Add(_status);
        foreach (var (label, help, run) in guides)
        {
            var b = ToolUi.Button(label, (_, _) => { Then = run; Close(); }, width: 200);
            b.ToolTip = help;
            b.HorizontalAlignment = HorizontalAlignment.Left;
            b.Margin = new Thickness(0, 4, 0, 0);
            _guides.Children.Add(b);
        }
        _guides.Visibility = Visibility.Collapsed;
        stack.Children.Add(_guides);

        var row = new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = false };
        var close = ToolUi.Button("Close", (_, _) => Close());
        _stop = ToolUi.Button("Stop", (_, _) => _job?.Cancel.Cancel());
        _go = ToolUi.Button("Start", (_, _) => Start(), primary: true);
        foreach (var b in new[] { close, _stop, _go })
        {
            DockPanel.SetDock(b, Dock.Right);
            row.Children.Add(b);
        }
        stack.Children.Add(row);
        Content = stack;

        if (running != null) Watch(running);
        else ShowJob();
        Closed += (_, _) => { if (_job != null) _job.Changed -= OnJobChanged; };
    }

    private static TextBlock Label(string text) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 12, 0, 4),
    };

    private void ShowBar() => _barText.Text = $"{_bar.Value:0}% alike or more";

    private void Start()
    {
        if (_scope.SelectedItem is not Choice<IReadOnlyCollection<long>?> scope) return;
        // The main window refuses a second run while one is going, and says why.
        var job = _start(_kind, scope.Value!, scope.Text, _bar.Value / 100.0);
        if (job != null) Watch(job);
    }

    private void Watch(AnalyticsJob job)
    {
        if (_job != null) _job.Changed -= OnJobChanged;
        _job = job;
        job.Changed += OnJobChanged;
        ShowJob();
    }

    private void OnJobChanged() => Dispatcher.BeginInvoke(ShowJob);

    private void ShowJob()
    {
        bool running = _job is { Finished: false };
        _go.IsEnabled = _scope.IsEnabled = _bar.IsEnabled = !running;
        _stop.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        _status.Text = _job?.Status ?? "";
        _guides.Visibility = _job is { Finished: true, Summary: not null } ? Visibility.Visible : Visibility.Collapsed;
    }
}
