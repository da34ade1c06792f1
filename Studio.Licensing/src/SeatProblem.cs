namespace Studio.Licensing;

/// <summary>Why refused</summary>
public enum SeatProblem
{
    /// <summary>
    /// Nothing was refused.
    /// </summary>
    None,

    /// <summary>Every seat is in use</summary>
    Full,

    /// <summary>The key ran out</summary>
    Expired,

    /// <summary>No such key, or disabled</summary>
    Invalid,

    /// <summary>The server did not recognise the question</summary>
    Unknown,

    /// <summary>Another machine asked at the same instant</summary>
    Busy,

    /// <summary>
    /// No answer came back at all. An answer that is not the server's is BadAnswer instead.
    /// </summary>
    NoConnection,

    /// <summary>Not the server at all: a sign-in page, a redirect, odd JSON</summary>
    BadAnswer,

    /// <summary>Held by a device of the same user that has not made itself known within SeatHolder.TakeAfter, so it can be taken rather than refused</summary>
    Taken,

    /// <summary>Held, but seen less than SeatHolder.TakeAfter ago, so it cannot be taken yet</summary>
    NotIdle,

    /// <summary>The seat that was promised has vanished: revoked, taken by another machine, or refused</summary>
    Gone,
}
