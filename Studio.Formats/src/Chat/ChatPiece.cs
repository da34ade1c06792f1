using Studio.Core.Chat;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Formats.Chat;

// One piece out of a conversation thread: the messages picked, plus whatever one of them replied to, written to the
// project as an RSMF document.
public sealed class PieceSettings
{
    public required string DocId { get; init; }

    public required IReadOnlyCollection<int> Picks { get; init; }

    public PiecePeople? People { get; init; }

    /// <summary>
    /// Unless set, every kind of coding is carried onto the piece.
    /// </summary>
    public PieceCoding Coding { get; init; } = PieceCoding.All;
    public long LayoutId { get; init; }
    /// <summary>
    /// Prefix and digit count for piece numbering, by default "CHAT" with six digits.
    /// </summary>
    public string Prefix { get; init; } = "CHAT";
    public int Digits { get; init; } = 6;
    public PieceNumbering Numbering { get; init; }

    // Where the piece lands.
    public required string Folder { get; init; }

    public string? Label { get; init; }
}

/// <summary>
/// PulledInForReplies counts messages added only because a picked message replied to them; Messages
/// is the total written.
/// </summary>
public sealed record PieceResult( string DocId, string Source, string Original, int Messages, int PulledInForReplies, string RsmfPath, string Summary );

public sealed class PieceException( string message ) : Exception( message );
