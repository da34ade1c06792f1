namespace Studio.Processing;

/// <summary>The note kept beside a NIST list: where it came from, its release, when it was added and how many hashes it holds.</summary>
public sealed record NistListInfo(string Source, string Version, DateTime AddedUtc, long Count);
