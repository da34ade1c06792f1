namespace Studio.Core.Model;

/// <summary>A field of the project: a named column of document values.</summary>
public sealed record Field(long Id, string Name, FieldType Type, bool Locked = false);
