using Studio.Core.Model;

namespace Studio.Formats.Metadata;

/// <summary>
/// One metadata field the extractor writes.
/// </summary>
/// <param name="Name">The field name, which is also the column it is written to.</param>
/// <param name="Type">The column's type.</param>
/// <param name="Group">Which kinds of file the field belongs to, as bit-flags, so a column set can be filtered by it.</param>
/// <param name="Doc">A one-line description of what the field holds.</param>
public record MetadataField(string Name, FieldType Type, MetadataGroups Group, string Doc);
