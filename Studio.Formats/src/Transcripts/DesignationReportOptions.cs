/*
 * Holds the settings for a designation chart report: its name, the columns, a type filter, and
 * flags for answers, totals and page orientation. Presets provides ready-made configurations that
 * Preset finds by name. Header gives each column its printed heading, and ParseColumns turns typed
 * text into columns by matching either the column's enum name or that heading.
 */
using Studio.Core;

namespace Studio.Formats.Transcripts;

public sealed record DesignationReportOptions
{
    public string Name { get; init; } = "Designation chart";

    public IReadOnlyList<DesignationColumn>? Columns { get; init; } =
    [
        DesignationColumn.Ref, DesignationColumn.Type, DesignationColumn.Range, DesignationColumn.Testimony,
        DesignationColumn.Exhibits, DesignationColumn.Basis, DesignationColumn.Ruling
    ];

    public IReadOnlyCollection<long>? TypeIds { get; init; }
    public bool IncludeAnswers { get; init; } = true;
    public bool IncludeTotals { get; init; } = true;
    public bool Landscape { get; init; } = true;

    /// <summary>
    /// Each preset sets only what differs from the record's defaults, so "Page:line list" still
    /// includes answers and totals. Callers share these instances and can derive variants with
    /// `with`.
    /// </summary>
    public static IReadOnlyList<DesignationReportOptions> Presets { get; } =
    [
        new() { Name = "Designation chart" },
        new()
        {
            Name = "Objections and rulings",
            Columns =
            [
                DesignationColumn.Ref, DesignationColumn.Type, DesignationColumn.Range, DesignationColumn.RespondsTo,
                DesignationColumn.Basis, DesignationColumn.Note, DesignationColumn.Ruling
            ]
        },
        new()
        {
            Name = "Page:line list",
            Columns =
            [
                DesignationColumn.Ref, DesignationColumn.Type, DesignationColumn.Kind, DesignationColumn.From,
                DesignationColumn.To, DesignationColumn.Lines, DesignationColumn.Duration, DesignationColumn.Exhibits
            ],
            Landscape = false
        },
        new()
        {
            Name = "Testimony excerpts",
            Columns = [DesignationColumn.Type, DesignationColumn.Range, DesignationColumn.Testimony],
            IncludeAnswers = false
        }
    ];

    /// <summary>The conventional heading a column gets in a filed chart.</summary>
    public static string Header(DesignationColumn c) => c switch
    {
        DesignationColumn.Ref => "No.",
        DesignationColumn.Type => "Designated by",
        DesignationColumn.Party => "Party",
        DesignationColumn.Kind => "Kind",
        DesignationColumn.Range => "Page:line",
        DesignationColumn.From => "From",
        DesignationColumn.To => "To",
        DesignationColumn.Lines => "Lines",
        DesignationColumn.Duration => "Run time",
        DesignationColumn.Testimony => "Testimony",
        DesignationColumn.RespondsTo => "Answers",
        DesignationColumn.Basis => "Objection",
        DesignationColumn.Ruling => "Ruling",
        DesignationColumn.Note => "Note",
        DesignationColumn.Exhibits => "Exhibits cited",
        _ => c.ToString()
    };

    /// <summary>
    /// Only the argument is trimmed, and case is ignored, so " page:LINE list " finds "Page:line
    /// list". Returns null when no preset matches.
    /// </summary>
    public static DesignationReportOptions? Preset(string name) =>
        Presets.FirstOrDefault(p => p.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Parses a comma-separated list — `ref,type,range,lines,exhibits,ruling` —
    /// matching names or headings loosely.</summary>
    public static IReadOnlyList<DesignationColumn> ParseColumns(string text)
    {
        var columns = new List<DesignationColumn>();
        // Empty pieces are dropped, so an empty string gives an empty list and "ref,,type" gives
        // two columns.
        foreach (var raw in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Only letters are kept, so "page:line" becomes "pageline". That matches the heading
            // of Range, and "run time" matches Duration.
            var key = new string(raw.Where(char.IsLetter).ToArray());
            // The -1 default marks "no match"; a plain default would silently give the enum's zero
            // value. If a key matches more than one column, the first in enum order wins.
            var c = Enum.GetValues<DesignationColumn>().FirstOrDefault(c =>
                c.ToString().Equals(key, StringComparison.OrdinalIgnoreCase) ||
                new string(Header(c).Where(char.IsLetter).ToArray()).Equals(key,
                    StringComparison.OrdinalIgnoreCase), (DesignationColumn)(-1));
            if (c < 0)
                throw new ArgumentException(
                    $"There's no column called \"{raw}\". Columns: " +
                    $"{string.Join(", ", Enum.GetNames<DesignationColumn>()).ToLowerInvariant()}.");
            // Duplicates are kept, so "ref,ref" yields Ref twice.
            columns.Add(c);
        }

        return columns;
    }
}
