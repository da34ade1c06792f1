namespace Studio.Search;

// A parsed search. Positions count from 0 and tell a student where each piece of
// their search starts.
public abstract record QueryNode(int Position, int Length);

/// <summary>
/// The text may split into several words when analyzed. It is then searched as a phrase.
/// </summary>
public sealed record WordNode(string Text, int Position, int Length) : QueryNode(Position, Length);

// * for any run of characters, ? for exactly one.
public sealed record WildcardNode(string Pattern, int Position, int Length) :
    QueryNode(Position, Length);

// A word matched by its stem.
public sealed record StemNode(string Word, int Position, int Length) : QueryNode(Position, Length);

// A word matched within a number of edits; beyond two edits a wider query is used.
public sealed record FuzzyNode(string Word, int Prefix, int Edits, int Position, int Length) :
    QueryNode(Position, Length);

// A word matched by how it sounds.
public sealed record PhonicNode(string Word, int Position, int Length) : QueryNode(Position, Length);

// Words in quotes; an empty item is a gap of one word.
public sealed record PhraseNode(QueryNode?[] Items, int Position, int Length) :
    QueryNode(Position, Length);

/// <summary>
/// Each item must match. Nested ANDs are merged into one group when compiled.
/// </summary>
public sealed record AndNode(QueryNode[] Items, int Position, int Length) :
    QueryNode(Position, Length);

/// <summary>
/// At least one item must match. Inside a proximity search, only OR may group words.
/// </summary>
public sealed record OrNode(QueryNode[] Items, int Position, int Length) :
    QueryNode(Position, Length);

// Left without Right; with no Left, every document without Right.
public sealed record AndNotNode(QueryNode? Left, QueryNode Right, int Position, int Length) :
    QueryNode(Position, Length);

// w/N finds the two within N words of each other, pre/N only in that order.
public sealed record NearNode(QueryNode Left, QueryNode Right, int Distance, bool InOrder,
    bool Exclude, int Position, int Length) : QueryNode(Position, Length);

/// <summary>
/// Only one field search may be in effect at a time. Nesting one inside another is an error.
/// </summary>
public sealed record FieldNode(string Field, QueryNode Inner, int Position, int Length) :
    QueryNode(Position, Length);

// A field's values between two numbers, two dates or two keys.
public sealed record RangeNode(string Field, string From, string To, int Position, int Length) :
    QueryNode(Position, Length);
