/*
 * Positional record holding an ordered list of child query nodes, forwarding Position and Length
 * to QueryNode.
 */
namespace Studio.Search;

public sealed record PhraseNode(IReadOnlyList<QueryNode> Items, int Position, int Length) : QueryNode(Position, Length);
