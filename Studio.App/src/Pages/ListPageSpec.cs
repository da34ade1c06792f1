namespace Studio.App.Pages;

/// <summary>What a <see cref="ListPage"/> lists and offers: its items, columns, the commands on a row, and
/// the words for an empty list.</summary>
public sealed class ListPageSpec
{
    /// <summary>What a row is, plural ("exhibits", "processing jobs").</summary>
    public string Noun { get; init; } = "items";
    public IReadOnlyList<object> Items { get; init; } = [];
    public IReadOnlyList<ListColumn> Columns { get; init; } = [];
    public Action? New { get; init; }
    public string? NewLabel { get; init; }
    public IReadOnlyList<(string Label, string Tip, Action Run)> NewMenu { get; init; } = [];
    public Action<object>? Open { get; init; }
    public Action<object>? Edit { get; init; }
    public ListAction? DefaultAction { get; init; }
    public IReadOnlyList<ListAction> MoreActions { get; init; } = [];
    public IReadOnlyList<string> Views { get; init; } = [];
    public string? View { get; init; }
    public Action<string>? ViewChanged { get; init; }
    public string? InfoBar { get; init; }
    public Action? HideInfoBar { get; init; }
    public string EmptyGlyph { get; init; } = "";
    public string? EmptyText { get; init; }
}

/// <summary>A list column: its header, the text it shows for an item, and how it looks and filters.</summary>
public sealed class ListColumn
{
    public string Header { get; init; } = "";
    public Func<object, string?> Value { get; init; } = _ => "";
    public double Width { get; init; } = 150;
    /// <summary>The item's name: shown as a link that opens it.</summary>
    public bool Link { get; init; }
    /// <summary>A few set values: filtered by picking one.</summary>
    public bool PickFilter { get; init; }
    /// <summary>The value is a glyph, shown as a picture (a button when <see cref="Click"/> is set).</summary>
    public bool Icon { get; init; }
    public Action<object>? Click { get; init; }
    public string? ClickTip { get; init; }
}

/// <summary>A command on the selected rows; <paramref name="AlwaysOn"/> runs it on every shown row when none is selected.</summary>
public sealed record ListAction(string Label, string Tip, Action<IReadOnlyList<object>> Run, bool AlwaysOn = false)
{
    public bool NeedsRows => !AlwaysOn;
}

/// <summary>A row of a <see cref="ListPage"/>: its number, the item, and the text of each cell.</summary>
public sealed class ListRow
{
    public int Number { get; init; }
    public required object Item { get; init; }
    public string[] Cells { get; init; } = [];
}
