namespace Studio.Formats.Chat.Phone;

/// <summary>
/// Represents a titled grid of cell values — one spreadsheet tab, or one
/// table of a structured extraction — unpivoted and unmapped.
/// </summary>
public sealed record PhoneTable(
    string Name,
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows);
