namespace Studio.Relativity.Json;

/// <summary>An object type in a query, by artifact type id or by name.</summary>
public sealed class ObjectType
{
    public int? ArtifactId { get; set; }
    public string? Name { get; set; }
}

/// <summary>A field asked for in a query, by name or by artifact id.</summary>
public sealed class ColumnRef
{
    public int? ArtifactId { get; set; }
    public string? Name { get; set; }
}

/// <summary>A field a query is sorted on.</summary>
public sealed class SortRef
{
    public required string Field { get; set; }
    public bool Descending { get; set; }
}

/// <summary>One Object Manager query: what kind of object, which fields, which rows.</summary>
public sealed class QueryRequest
{
    public required ObjectType ObjectType { get; set; }
    public List<ColumnRef> Fields { get; set; } = [];
    public string? Condition { get; set; }
    public List<SortRef> Sorts { get; set; } = [];
    /// <summary>The first row, counted from 1.</summary>
    public int Start { get; set; } = 1;
    public int Length { get; set; } = 1000;
}
