using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>A grid column as the app's windows see it: the column, its kind, and the field behind it
/// (null for a built-in column).</summary>
public sealed record ColumnInfo(GridColumn Column, FieldType Type, Field? Field)
{
    public string Name => Field?.Name ?? Column.FieldName;

    /// <summary>Only an unlocked field is written to; built-in columns stay read-only.</summary>
    public bool CanEdit => Field is { Locked: false };

    public override string ToString() => Name;
}
