/*
 * Describes one metadata field: its name, value type, group and source
 */
using Studio.Core.Model;

namespace Studio.Formats.Metadata;

public sealed record MetadataField(string Name, FieldType Type, MetadataGroups Group, string Source);
