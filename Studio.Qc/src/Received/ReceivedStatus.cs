namespace Studio.Qc.Received;

/// <summary>Where a received volume is in being processed. Plain text rather than an enum,
/// because a case keeps what it was given.</summary>
public static class ReceivedStatus
{
    /// <summary>
    /// These strings are stored as they stand in saved records, so renaming one leaves older
    /// records holding a status no longer in All.
    /// </summary>
    public const string Received = "Received";
    public const string Loaded = "Loaded";
    public const string Checked = "Checked";
    public const string DeficiencySent = "Deficiency sent";

    /// <summary>
    /// Listed in processing order, which is the order a picker offers them in.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [Received, Loaded, Checked, DeficiencySent];
}
