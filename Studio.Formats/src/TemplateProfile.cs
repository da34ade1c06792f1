namespace Studio.Formats;

/// <summary>
/// A saved export profile bundled with a template: its name and its JSON encoding. The JSON is
/// kept opaque here.
/// </summary>
/// <param name="Name">The profile's display name.</param>
/// <param name="Json">The profile serialized to JSON.</param>
public sealed record TemplateProfile(string Name, string Json);
