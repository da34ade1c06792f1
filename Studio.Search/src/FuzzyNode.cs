/*
 * Positional record carrying a Word with two integer settings, Prefix and Edits, plus Position and
 * Length.
 */
namespace Studio.Search;

public sealed record FuzzyNode(string Word, int Prefix, int Edits, int Position, int Length) : QueryNode(Position, Length);
