namespace Studio.Relativity.Overlay;

/// <summary>
/// One mapping from a field in the project to a field in Relativity: the project knows it by
/// <see cref="ProjectField"/>, Relativity knows it by <see cref="Target"/>.
/// </summary>
public sealed record OverlayFieldMapping(string ProjectField, RelativityField Target);
