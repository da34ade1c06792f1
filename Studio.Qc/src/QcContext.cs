using System;
using System.Threading;
using Studio.Core.Storage;

namespace Studio.Qc;

/// <summary>
/// What a check is given: the project, how to report progress, and the
/// way to ask it to stop. Cheap to build; the document count is counted
/// once, lazily, and shared.
/// </summary>
public sealed class QcContext
{
    /// <summary>Findings a check may collect before it stops collecting (it keeps counting). Default 100,000.</summary>
    public int MaxFindingsPerCheck { get; init; } = 100_000;

    /// <summary>
    /// Minus one means not asked yet; any real count is zero or more, so an empty project is
    /// counted once and kept as zero.
    /// </summary>
    private long _documentCount = -1;

    public QcContext(Project project, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        Project = project;
        Progress = progress;
        CancellationToken = cancellationToken;
    }

    public Project Project { get; }
    public IProgress<string>? Progress { get; }
    public CancellationToken CancellationToken { get; }

    /// <summary>How many documents the project has; asked once and kept.</summary>
    public long DocumentCount => _documentCount < 0 ? _documentCount = Project.Documents.Count : _documentCount;

    /// <summary>A plain report of what is happening right now.</summary>
    public void Report(string message) => Progress?.Report(message);

    /// <summary>
    /// The loop's report: how far through a count of "<paramref name="total"/>"
    /// it is. Also asks whether to stop, every 256 steps.
    /// </summary>
    public void Tick(long done, long total, string what)
    {
        // Only every 256th step reports or checks for a stop: done 0, 256, 512 do; 1 to 255 return
        // at once. A loop that never passes a multiple of 256 is never stopped here.
        if (done % 256 != 0) return;
        CancellationToken.ThrowIfCancellationRequested();
        // A total of zero or less gives the open form with no "of", for loops that do not know
        // their end.
        Progress?.Report(total > 0 ? $"{what}: {done:N0} of {total:N0}" : $"{what}: {done:N0}");
    }

    /// <summary>Throws if the user has asked for this to stop.</summary>
    public void ThrowIfCancelled() => CancellationToken.ThrowIfCancellationRequested();
}
