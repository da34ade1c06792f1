namespace Studio.Qc;

/// <summary>
/// The built-in checks, in their standard order.
/// </summary>
public static class QcChecks
{
    /// <summary>A fresh instance of every built-in check, all enabled.</summary>
    public static IReadOnlyList<IQcCheck> CreateAll() =>
    [
        new VolumeCheck(),
        new BatesGapCheck(),
        new DuplicateBatesCheck(),
        new DuplicateDocumentsCheck(),
        new FieldLengthCheck(),
        new DateCheck(),
        new FamilyCheck(),
        new BlankPageCheck(),
        new EmptyTextCheck(),
        new BlankFieldsCheck(),
    ];

    /// <summary>The ids of every built-in check.</summary>
    public static IReadOnlyList<string> Ids =>
        [.. CreateAll().Select(c => c.Id)];

    /// <summary>A fresh instance of one check by id, or null if there's no such check.</summary>
    public static IQcCheck? Create(string id) =>
        CreateAll().FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
}
