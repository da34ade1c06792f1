using Studio.Core.Storage;

namespace Studio.Processing;

/// <summary>
/// What one processing job produced: its summary, the settings it ran with and its item records.
/// </summary>
public sealed class ProcessingResult
{
  public required ProcessingSummary Summary { get; init; }
  public required ProcessingSettings Settings { get; init; }
  public required IReadOnlyList<ProcessingItemRecord> Items { get; init; }
  public string ReportPath { get; set; } = "";
  public long RunId { get; set; }
}

/// <summary>How far a processing job has come, for a screen to show.</summary>
public sealed record ProcessingProgress(string Step, long Done,
  long Total);
