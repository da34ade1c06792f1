using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Search.Analytics;

/// <summary>The word count and the hashes of a document's text, for finding its near copies.</summary>
public readonly record struct NearDupeSignature(int Words, uint[] Hashes);

/// <summary>Where a document goes in a near-duplicate group.</summary>
public readonly record struct NearDupePlacement(int Pivot, double Similarity);
