namespace Studio.Formats;

/// <summary>
/// Represents a problem that occurred while reading an imported load file.
/// </summary>
/// <param name="LineNumber">
/// The source line associated with the problem.
/// </param>
/// <param name="Message">The human-readable problem message.</param>
public sealed record LoadFileProblem(long LineNumber, string Message);
