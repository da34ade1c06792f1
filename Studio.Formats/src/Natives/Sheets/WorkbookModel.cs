namespace Studio.Formats.Natives.Sheets;

/// <summary>A workbook as read for showing and searching: its sheets, in tab order, and the cell formats they share.</summary>
public sealed class WorkbookModel
{
    private readonly Dictionary<CellLook, int> _looks = [];

    public List<SheetModel> Sheets { get; } = [];

    /// <summary>Every distinct cell format, listed once; cells, rows and columns point into it. Entry 0 is the
    /// workbook's default format (the first one registered).</summary>
    public List<CellLook> Looks { get; } = [new CellLook()];

    public int ActiveSheet { get; set; }

    /// <summary>A note shown above the sheets, when there is something to say about the whole file.</summary>
    public string? Note { get; set; }

    /// <summary>The index of a format in <see cref="Looks"/>, adding it the first time it's seen.</summary>
    public int Look(CellLook look)
    {
        if (_looks.Count == 0) { Looks[0] = look; return _looks[look] = 0; }
        if (_looks.TryGetValue(look, out var index)) return index;
        Looks.Add(look);
        return _looks[look] = Looks.Count - 1;
    }
}

/// <summary>One sheet: its stored cells, row and column settings, merges, comments, drawings and view.</summary>
public sealed class SheetModel
{
    public string Name { get; set; } = "";
    public SheetVisibility Visibility { get; set; }
    /// <summary>Why the sheet couldn't be read, when it couldn't.</summary>
    public string? Problem { get; set; }
    public string? TabColor { get; set; }
    public List<CellModel> Cells { get; } = [];
    public SortedDictionary<int, LineInfo> Rows { get; } = [];
    public SortedDictionary<int, LineInfo> Columns { get; } = [];
    public List<CellRange> Merges { get; } = [];
    public List<CommentModel> Comments { get; } = [];
    public List<DrawingModel> Drawings { get; } = [];
    public int MaxRow { get; set; }
    public int MaxColumn { get; set; }
    /// <summary>Whether cells past the reader's limit were dropped.</summary>
    public bool Truncated { get; set; }
    /// <summary>In pixels.</summary>
    public double DefaultRowHeight { get; set; } = 20;
    /// <summary>In pixels.</summary>
    public double DefaultColumnWidth { get; set; } = 64;
    public bool ShowGridLines { get; set; } = true;
    public bool ShowHeaders { get; set; } = true;
    public bool RightToLeft { get; set; }
    public int Zoom { get; set; } = 100;
    public int TopRow { get; set; }
    public int LeftColumn { get; set; }
    public int FrozenRows { get; set; }
    public int FrozenColumns { get; set; }
}

/// <summary>One stored cell: what it shows (<see cref="Text"/>), its kind ('s' text, 'n' number, 'd' date, 'b' boolean,
/// 'e' error), the number behind it, the stored text when formatting changed it, and its conditional formats.</summary>
public sealed class CellModel
{
    public int Row { get; init; }
    public int Col { get; init; }
    public int Look { get; init; }
    public string? Formula { get; init; }
    public char Kind { get; set; } = 's';
    public string Text { get; set; } = "";
    public double? Number { get; set; }
    public string? Raw { get; set; }
    public List<TextRun>? Runs { get; set; }
    public string? FormatColor { get; set; }
    public string? CfFill { get; set; }
    public string? CfColor { get; set; }
    public bool? CfBold { get; set; }
    public bool? CfItalic { get; set; }
    public bool? CfStrike { get; set; }
    /// <summary>A data bar's length as a share of the cell's width.</summary>
    public double? Bar { get; set; }
    public string? BarColor { get; set; }
}

/// <summary>A block of cells, zero-based and inclusive, corners in order.</summary>
public readonly record struct CellRange(int Row1, int Col1, int Row2, int Col2);

/// <summary>A row's height or a column's width in pixels (null for the default), whether it's hidden, and its format.</summary>
public sealed record LineInfo(double? Size, bool Hidden, int Look);

/// <summary>A value as its number format shows it, with the format's colour and whether it's a date.</summary>
public readonly record struct FormattedValue(string Text, string? Color, bool IsDate);

internal static partial class ConditionalFormats
{
    private static bool IsNumeric(CellModel c) => c.Number is not null && c.Kind is 'n' or 'd';
}
