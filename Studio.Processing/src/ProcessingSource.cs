namespace Studio.Processing;

/// <summary>
/// One source folder, with the custodian it belongs to.
/// </summary>
/// <param name="Path">The folder, as picked.</param>
/// <param name="Custodian">Who the folder belongs to.</param>
public sealed record ProcessingSource(string Path, string Custodian);
