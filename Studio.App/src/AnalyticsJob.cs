using System;
using System.Threading;
using Studio.Search.Analytics;

namespace Studio.App;

/// <summary>
/// One analytics run in the background (email threading or near-duplicates): where it has got to,
/// how it ended, and the means to stop it. <see cref="Changed"/> tells the window and the status bar.
/// </summary>
internal sealed class AnalyticsJob
{
    public AnalyticsKind Kind { get; set; }
    /// <summary>The documents it runs over, as the scope list names them.</summary>
    public string Scope { get; init; } = "";
    public string? ScopeId { get; init; }
    public string Name => Kind == AnalyticsKind.Threads ? "Email threading" : "Finding near-duplicates";
    public AnalyticsProgress? Last { get; set; }
    public CancellationTokenSource Cancel { get; } = new();
    public bool Finished { get; set; }
    public bool Stopped { get; set; }
    /// <summary>What the run found, once it has finished well.</summary>
    public string? Summary { get; set; }
    public string? Error { get; set; }

    public string Status => Finished
        ? Summary ?? Error ?? Name + " was stopped. Nothing was changed."
        : Last is { } p ? $"{Name}: {p.Step} {p.Done:N0} of {p.Total:N0}" : Name + "…";

    public event Action? Changed;

    public void Raise() => Changed?.Invoke();

    public void Report(AnalyticsProgress progress)
    {
        Last = progress;
        Raise();
    }
}
