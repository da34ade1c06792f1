using Studio.Core.Model;

namespace Studio.Core.Storage;

/// <summary>A field as a template carries it: name, type, whether it is locked, and its choices.</summary>
public sealed record TemplateField(string Name, FieldType Type, bool Locked, IReadOnlyList<string>? Choices);
