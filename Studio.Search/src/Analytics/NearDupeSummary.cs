namespace Studio.Search.Analytics;

/// <summary>What one grouping pass found.</summary>
public sealed record NearDupeSummary(long Documents, long WithText, long Groups, long InGroups,
	long Changed, TimeSpan Took)
{
	/// <summary>What a table header says once the pass is done.</summary>
	public string Describe() => WithText == 0
		? "None of these documents has text to compare. Pull the text out of the natives first."
		: Groups == 0
			? $"Compared {WithText:N0} documents with text. None were similar enough to group."
			: $"{InGroups:N0} documents fell into {(Groups == 1 ? "1 group" : $"{Groups:N0} groups")} of near-duplicates.";
}
