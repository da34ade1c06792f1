using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Studio.Relativity.Overlay;

/// <summary>
/// A preview of an overlay: how many documents get updated, how many couldn't be found, what would get written and,
/// if anything's wrong, what it is.
/// </summary>
public sealed class OverlayPreview
{
    /// <summary>
    /// Only code in this assembly builds a preview; the options object is held as passed, so
    /// changing it afterwards changes what the preview reports.
    /// </summary>
    internal OverlayPreview(OverlayOptions options) => Options = options;

    /// <summary>The options the overlay runs with.</summary>
    public OverlayOptions Options { get; }

    /// <summary>How many project documents the overlay looks at.</summary>
    public long Documents { get; internal set; }

    /// <summary>Of those: those found in Relativity, exactly once.</summary>
    public long Matched { get; internal set; }

    /// <summary>Of those: those Relativity has no document for.</summary>
    public long NotFound { get; internal set; }

    /// <summary>Of those: those the key matches more than one Relativity document for.</summary>
    public long Ambiguous { get; internal set; }

    /// <summary>Of the Matched: those whose project form holds nothing the chosen fields would write.</summary>
    public long NothingToWrite { get; internal set; }

    /// <summary>
    /// Each update's Values and Present arrays are indexed in step with Targets, so both lists must
    /// keep the same field order.
    /// </summary>
    internal List<PlannedUpdate> Updates { get; } = [];

    /// <summary>
    /// Fixed once per preview; an update's arrays hold one slot per entry here, in this order.
    /// </summary>
    internal List<RelativityField> Targets { get; } = [];

    /// <summary>Everything that's wrong. The overlay can't run until there are none.</summary>
    public List<string> Problems { get; } = [];

    /// <summary>
    /// Things to know but not act on — see <see cref="NoteList"/>.
    /// </summary>
    public NoteList Warnings { get; } = new(100);

    /// <summary>True when the overlay has no problems to fix and something to update.</summary>
    public bool CanRun => Problems.Count == 0 && Updates.Count > 0;

    /// <summary>A short note about the preview, for progress lines and the "nothing to update" message.</summary>
    public string Summary => Problems.Count > 0
        ? Plural.Of(Problems.Count, "problem") + " to fix before the overlay can run."
        : Updates.Count == 0
            ? "There's nothing to update in Relativity."
            : "Ready to update " + Plural.Of(Updates.Count, "document") + " in Relativity"
                + (NotFound > 0 ? "; " + Plural.Of(NotFound, "document") + " couldn't be found there" : "") + ".";

    /// <summary>
    /// One document to update: its artifact ID and its new value in each of the <see cref="Targets"/>.
    /// <see cref="Present"/> says whether each value's there at all.
    /// </summary>
    internal sealed record PlannedUpdate(string DocId, int ArtifactId, JsonNode[] Values, bool[] Present);
}
