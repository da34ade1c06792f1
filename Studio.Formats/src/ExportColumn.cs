namespace Studio.Formats;

/// <summary>One column of an exported data file: the header it is written under and what fills it,
/// a field's name or a built-in column's.</summary>
public sealed record ExportColumn(string Header, string Source);

/// <summary>
/// The columns the exporter fills itself. The built-in ones come before any field of the same
/// name; the extra ones are computed only where no field has that name.
/// </summary>
public static class BuiltInColumns
{
    /// <summary>The built-in columns, in the order the exporter checks them.</summary>
    public static IReadOnlyList<string> All { get; } =
        ["DocID", "BegBates", "EndBates", "PageCount", "TextPath", "BegAttach", "EndAttach", "ParentDocID", "NativePath"];

    /// <summary>The computed columns a field of the same name stands in for.</summary>
    private static readonly string[] Extra =
        ["GroupID", "AttachRange", "AttachIDs", "NumAttach", "IsAttach", "IsParent", "PageFileNames", "HasNative", "FileName",
         "FileExt", "FileSize", "NativeMD5", "NativeRedacted", "HasText", "TextSize", "TextContents", "TextMD5", "HasImages",
         "PageID", "PageNumber", "LoadOrder"];

    public static bool IsBuiltIn(string name) => All.Contains(name, StringComparer.OrdinalIgnoreCase);

    public static bool IsExtra(string name) => Extra.Contains(name, StringComparer.OrdinalIgnoreCase);
}
