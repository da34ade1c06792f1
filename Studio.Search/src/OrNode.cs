/*
 * Positional record holding a list of child query nodes, forwarding Position and Length to
 * QueryNode.
 */
namespace Studio.Search;

public sealed record OrNode(IReadOnlyList<QueryNode> Items, int Position, int Length) : QueryNode(Position, Length);
