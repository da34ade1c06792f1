using System;
using System.Collections.Generic;

namespace Studio.Search;

/// <summary>
/// What happened when the index was brought up to date.
///
/// A run that is <see cref="Stopped"/> is not a failure - stopping is something
/// a person asks for on purpose - so this does not carry one.
/// </summary>
public sealed record IndexUpdateResult(
    long Documents,
    long Indexed,
    long Unchanged,
    long Removed,
    long MissingText,
    bool Stopped,
    TimeSpan Took)
{
    /// <summary>
    /// What to tell a person who asked for this run.
    /// </summary>
    public string Describe()
    {
        var parts = new List<string>();

        // Zero counts are left out so the summary lists only what happened.
        if (Indexed > 0)
        {
            parts.Add($"{Indexed:N0} document{(Indexed == 1 ? "" : "s")} indexed");
        }
        if (Unchanged > 0)
        {
            parts.Add($"{Unchanged:N0} already up to date");
        }
        if (Removed > 0)
        {
            parts.Add($"{Removed:N0} no longer in the project taken out");
        }
        if (MissingText > 0)
        {
            parts.Add($"{MissingText:N0} text file{(MissingText == 1 ? " wasn't" : "s weren't")} found");
        }

        // With no counts above zero, nothing was indexed, kept or removed, so the index holds no
        // documents.
        string summary = parts.Count == 0 ? "The index is empty." : string.Join(", ", parts) + ".";

        // A stopped run leaves work undone, so the message says how to finish it; for example
        // "Stopped. 12 documents indexed. Update the index again to finish."
        return Stopped ? "Stopped. " + summary + " Update the index again to finish." : summary;
    }
}
