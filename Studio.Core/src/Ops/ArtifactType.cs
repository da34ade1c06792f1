namespace Studio.Core.Ops;

/// <summary>Relativity's numbers for its kinds of object.</summary>
public static class ArtifactType
{
    /// <summary>A document.</summary>
    public const int Document = 10;
}
