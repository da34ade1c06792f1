namespace Studio.Formats.Metadata;

/// <summary>Every standard + camera value an extractor finds in a file - ordered, values typed (string / long / double / bool / DateTime, and null = present but empty).</summary>
public sealed record MetadataResult(Dictionary<string, object?> Values, string? Problem);
