namespace Studio.Formats;

/// <summary>One line of a tabular file and its fields — what a reader hands out.</summary>
public sealed record DelimitedRecord(long LineNumber, string[] Values);
