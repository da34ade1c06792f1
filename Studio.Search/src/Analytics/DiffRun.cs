namespace Studio.Search.Analytics;

/// <summary>One stretch of a comparison, in terms of the elements being compared.</summary>
public readonly record struct DiffRun(DiffKind Kind, int FirstStart, int SecondStart, int Count);
