using System.Collections.Generic;
using System.Linq;

namespace Studio.App.Pages;

/// <summary>One kind of fillable Set: the fields the form asks for, the list columns, and the explorer binding.</summary>
public sealed class SetKind
{
    /// <summary>Key of the kind.</summary>
    public required string Key { get; init; }
    /// <summary>Explorer glyph.</summary>
    public string Glyph { get; init; } = "\uE8B7";
    /// <summary>Singular name of a record.</summary>
    public required string One { get; init; }
    /// <summary>Plural name of the records.</summary>
    public required string Many { get; init; }
    /// <summary>Explorer page title.</summary>
    public required string Page { get; init; }
    /// <summary>The fields the form asks for.</summary>
    public required IReadOnlyList<SetFieldDef> Fields { get; init; }
    /// <summary>Explorer empty-state text.</summary>
    public string EmptyText { get; init; }
    /// <summary>The list columns beyond the Name.</summary>
    public IReadOnlyList<(string Label, string Key)> Columns { get; init; } = System.Array.Empty<(string Label, string Key)>();
    /// <summary>Enter and the "..." menu.</summary>
    public string DefaultAction { get; init; } = "Edit";

    /// <summary>Whether the kind holds profiles.</summary>
    public bool IsProfile { get; init; }
    /// <summary>The default of the first field with the given <see cref="SetFieldDef.Key"/>, or empty.</summary>
    public string Default(string key) => Fields.FirstOrDefault(f => f.Key == key)?.Default ?? "";
}
