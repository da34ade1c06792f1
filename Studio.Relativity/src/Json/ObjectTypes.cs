namespace Studio.Relativity.Json;

/// <summary>The system object types the app reads by artifact type id: the name a query gives the type, and the fields read from it.</summary>
internal static class ObjectTypes
{
    public static (string Noun, IReadOnlyList<RelativityField> Fields) Of(int artifactTypeId) => artifactTypeId switch
    {
        WorkspaceTemplate.LayoutType => ("Layout",
        [
            new(0, "ArtifactID", RelativityFieldType.WholeNumber),
            new(0, "Name", RelativityFieldType.FixedLengthText),
            new(0, "Type", RelativityFieldType.SingleObject),
        ]),
        _ => throw new ArgumentOutOfRangeException(nameof(artifactTypeId), artifactTypeId, "The app reads no fields of this object type."),
    };
}

/// <summary>How a field is named in a query's fields and sorts.</summary>
internal static class Naming
{
    public static string QueryFieldName(RelativityField field) => field.Name;
}
