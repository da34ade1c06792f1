using System.Globalization;
using Studio.Core.Storage;

namespace Studio.Imaging.AutoRedact;

/// <summary>
/// Turns everything a page search found into saved redaction boxes and text values on a named layer.
/// </summary>
public static class AutoRedactApply
{
    /// <summary>What was applied: the number of redaction boxes and text values recorded, and the documents touched.</summary>
    public sealed record Outcome(long Boxes, long TextValues, long Documents);

    /// <summary>Records every box of every <paramref name="accepted"/> hit under one journal group, so
    /// one undo removes the whole pass.</summary>
    public static Outcome Apply(Project project, IReadOnlyCollection<AutoRedactHit> accepted,
        string layer, string label, string kind)
    {
        // Documents counts distinct rows among the accepted hits, including hits whose boxes were
        // all refused.
        var documents = accepted.Select(h => h.RowId).Distinct().Count();
        var boxes     = accepted.Sum(h => h.Boxes.Count);
        var forLayer  = layer.Length == 0 ? "" : $" on the {layer} layer";
        // Only boxes and text values the store reports as added are counted, so the outcome can be
        // lower than the group's title says.
        long boxed = 0, words = 0;

        // The title is built before anything is added, from the planned box count.
        using (project.Journal.Group($"Automatic redaction: {Plural(boxes, "box", "boxes")} on {Plural(documents, "document", "documents")}{forLayer}"))
        {
            foreach (var hit in accepted)
            {
                foreach (var b in hit.Boxes)
                {
                    if (project.Redactions.Add(hit.RowId, hit.Page, b.Left, b.Top, b.Width, b.Height,
                            label, source: "auto", layer: layer, kind: kind) != null)
                        boxed++;
                }

                // The hit's text values and its value, each once regardless of case.
                foreach (var text in hit.TextValues.Append(hit.Value).Distinct(StringComparer.OrdinalIgnoreCase))
                    if (project.Redactions.Text.Add(hit.RowId, text, label, layer)) words++;
            }
        }

        return new Outcome(boxed, words, documents);
    }

    /// <summary>
    /// Counts are shown with the current culture's digit grouping, e.g. 1,234 boxes.
    /// </summary>
    private static string Plural(long n, string one, string many) => $"{n.ToString("N0", CultureInfo.CurrentCulture)} {(n == 1 ? one : many)}";
}
