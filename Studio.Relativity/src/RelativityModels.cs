using Studio.Core.Model;

namespace Studio.Relativity;

/// <summary>A workspace the connection can see.</summary>
public sealed record RelativityWorkspace(int ArtifactId, string Name)
{
    public override string ToString() => Name;
}

/// <summary>A field of a workspace's object type, with what the app needs to read and write it.</summary>
/// <param name="Length">A fixed-length text field's length, when Relativity gave one.</param>
public sealed record RelativityField(int ArtifactId, string Name, RelativityFieldType Type, bool IsIdentifier = false, int? Length = null)
{
    /// <summary>The project field type its values become.</summary>
    public FieldType ProjectType => RelativityFieldTypes.ToProjectType(Type);

    public override string ToString() => Name;
}

/// <summary>A saved search of a workspace.</summary>
public sealed record RelativitySavedSearch(int ArtifactId, string Name)
{
    public override string ToString() => Name;
}

/// <summary>A production set of a workspace.</summary>
public sealed record RelativityProduction(int ArtifactId, string Name)
{
    public override string ToString() => Name;
}

/// <summary>How a connection test went: a sentence for the person, and the server's own words when it failed.</summary>
public sealed record ConnectionTestResult(bool Success, string Message, string? Detail = null);

/// <summary>How one mass update went.</summary>
public sealed record MassUpdateResult(bool Success, string? Message, long Updated);
