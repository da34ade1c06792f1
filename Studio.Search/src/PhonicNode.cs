/*
 * Positional record carrying a single Word string, forwarding Position and Length to QueryNode.
 */
namespace Studio.Search;

public sealed record PhonicNode(string Word, int Position, int Length) : QueryNode(Position, Length);
