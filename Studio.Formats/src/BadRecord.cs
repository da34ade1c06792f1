namespace Studio.Formats;

/// <summary>
/// A load-file row that could not be turned into a record, kept so the load
/// can carry on and the user can decide what to do about the ones that
/// failed. <c>Values</c> are whatever fields the row did carry.
/// </summary>
public sealed record BadRecord(long LineNumber, string Message, string[] Values);
