namespace Studio.Core.Model;

/// <summary>A field of the project: a named column of document values.</summary>
public sealed record Field(long Id, string Name, FieldType Type, bool Locked = false)
{
    /// <summary>Its place in the project's field order, from 0.</summary>
    public int Position { get; init; }
}
