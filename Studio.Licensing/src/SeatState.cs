namespace Studio.Licensing;

/// <summary>What the seat indicator should show</summary>
public enum SeatState
{
    /// <summary>
    /// No seat is required, so there is nothing to track.
    /// </summary>
    NotNeeded,

    /// <summary>The first check has not come back yet</summary>
    Starting,

    /// <summary>Confirmed against the server</summary>
    Held,

    /// <summary>Confirmed from the machine's own lease</summary>
    Borrowed,

    /// <summary>Working, but the server has not been reached for a while</summary>
    Unreachable,

    /// <summary>Nothing has ever come back</summary>
    NoConnection,

    /// <summary>
    /// These three show a refusal from the server: no free seat, the key has ended, or the key was
    /// refused.
    /// </summary>
    Full,
    Ended,
    Refused,

    /// <summary>Somebody else has now got this seat</summary>
    Taken,

    /// <summary>The trial period has run out</summary>
    TrialEnded,
}
