namespace Studio.Licensing;

/// <summary>
/// Who is holding a seat. Since, LastSeen, Until and Borrowed are what the server keeps about
/// it. Id is what is used to ask for a particular seat; a seat held without one cannot be taken.
/// </summary>
public sealed record SeatHolder(
    string User,
    string Computer,
    DateTimeOffset? Since,
    DateTimeOffset? LastSeen,
    DateTimeOffset? Until,
    bool Borrowed)
{
    /// <summary>How long a seat goes un-refreshed before it is considered abandoned and can be taken over</summary>
    public static readonly TimeSpan TakeAfter = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Null or empty means this seat can never be taken, whatever its idle time.
    /// </summary>
    public string Id { get; init; }

    /// <summary>The last time a device of this user touched the seat. Null when the server did not say</summary>
    public DateTimeOffset? IdleSince { get; init; }

    /// <summary>Whole minutes since it was last seen, for wording. Never negative </summary>
    public int IdleMinutes(DateTimeOffset now)
    {
        // A missing IdleSince, or one at or after now, counts as zero minutes idle.
        if (IdleSince is not { } since || now <= since)
            return 0;
        // Truncated to whole minutes, so 29.9 minutes is 29 and not yet past TakeAfter.
        return (int)(now - since).TotalMinutes;
    }

    /// <summary>May be taken now without being polite about it first</summary>
    public bool CanBeTaken(DateTimeOffset now) =>
        !Borrowed && Id is { Length: > 0 } && IdleMinutes(now) >= (int)TakeAfter.TotalMinutes;
}
