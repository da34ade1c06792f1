namespace Studio.Core.Transcripts;

/// <summary>Where a Bates number is in the workspace: the document (row and id) and its zero-based page.</summary>
public sealed record BatesTarget(long RowId, string DocId, int PageIndex);
