using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Formats;

/// <summary>What to send back out to the reviewers.</summary>
/// <remarks>
/// This is how reviewers return the file: the same Control Number a delimited
/// load file carried in, with the coding columns after it, filled in. It is a
/// plain delimited file in every direction, so it opens in Excel, loads into
/// another review tool, or round-trips through this one.
/// 
/// Exports a subset of the coding fields on request. A reviewer doing relevance
/// should not have privilege calls, issue coding or notes in front of them.
/// </remarks>
public sealed class CodingOverlaySettings
{
    /// <summary>Field names to write back. One column each, after the identifier.</summary>
    public required IReadOnlyList<string> Fields { get; init; }

    public string IdentifierHeader { get; init; } = "Control Number";

    /// <summary>
    /// Skip rows with nothing coded in any of the chosen fields.
    /// A reviewer's round comes back as a handful of rows, not the whole collection.
    /// </summary>
    public bool OnlyCoded { get; init; } = true;

    public IReadOnlyCollection<long>? RowIds { get; init; }

    public DelimitedFormat Format { get; init; } = DelimitedFormat.Concordance;

    public string DateFormat { get; init; } = "MM/dd/yyyy";
}

public static class CodingOverlayFile
{
    /// <summary>Rows written.</summary>
    public static long Write(Project project, string path, CodingOverlaySettings settings,
        CancellationToken cancel = default)
    {
        // An overlay with no coding columns would carry identifiers only, so it is refused.
        if (settings.Fields.Count == 0) throw new ArgumentException(
            "Pick at least one field to send back.");

        // Resolved once, not once per row. The columns are a fixed list.
        var fields = settings.Fields.Select(project.Fields.Get).ToList();
        var all = project.Fields.All.ToList();
        var positions = fields.Select(f => all.FindIndex(a => a.Id == f.Id)).ToList();

        var export = new ExportSettings
        {
            OutputFolder = Path.GetDirectoryName(Path.GetFullPath(path))!,
            DataFormat = settings.Format,
            DateFormat = settings.DateFormat
        };

        var masks = FieldMasks.Load(project);
        // Explicit row ids are exported in the order given; otherwise the whole grid goes out in
        // load order.
        var rowIds = (settings.RowIds?.ToArray()
      ?? project.Grid.RowIds(GridSort.LoadOrder)).ToArray();

        Directory.CreateDirectory(export.OutputFolder);
        long written = 0;

        using (var w = DelimitedWriter.Create(path, settings.Format))
        {
            // The identifier column is how the file finds its way back in, and a
            // reader has to be able to tell which column that is by name.
            if (settings.Format.HasHeader)
                w.Write([settings.IdentifierHeader, .. fields.Select(f => f.Name)]);

            var rows = project.Grid;
            // Rows are fetched 2000 ids at a time, and cancellation is checked between batches, so
            // a cancel takes effect at most one batch later.
            foreach (var batch in rowIds.Chunk(2000))
            {
                cancel.ThrowIfCancellationRequested();
                foreach (var row in rows.Rows(batch))
                {
                    // A chosen field not found among the project's fields has position -1, and a
                    // row shorter than the field list gives no value; both read as null and count
                    // as blank.
                    var values = positions.Select(i => i >= 0 && i < row.Values.Length ? row.Values[i] : null).ToList();
                    // With OnlyCoded, a row is kept if any one chosen field has a value; rows
                    // blank in every chosen field never reach the file.
                    if (settings.OnlyCoded && values.All(CodingLayoutStore.IsBlank)) continue;
                    // The identifier column always holds the row's DocId, whatever header name is
                    // written above it.
                    w.Write([row.DocId, .. values.Select((v, n) => Exporter.Format(v, export,
                        masks.GetValueOrDefault(fields[n].Name)))]);
                    written++;
                }
            }
        }
        // Counts only rows written, so with OnlyCoded this can be less than the rows read.
        return written;
    }
}
