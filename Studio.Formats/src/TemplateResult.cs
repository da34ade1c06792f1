using System.Collections.Generic;

namespace Studio.Formats;

/// <summary>
/// What installing a template did: how many of each thing were added, and which entries were
/// skipped.
/// </summary>
public sealed record TemplateResult(
    int Fields,
    int Choices,
    int Layouts,
    int Searches,
    int Profiles,
    IReadOnlyList<string> Skipped)
{
    /// <summary>
    /// A short sentence listing the non-zero counts, or a note that nothing was added.
    /// </summary>
    public string Describe()
    {
        var parts = new List<string>();
        Add(Fields, "field");
        Add(Choices, "choice");
        Add(Layouts, "coding layout");
        Add(Searches, "saved search");
        Add(Profiles, "export profile");
        // Example: Fields=2, Profiles=1 gives "Added 2 fields, 1 export profile".
        return parts.Count == 0 ? "Nothing new to add" : "Added " + string.Join(", ", parts);

        void Add(int n, string one)
        {
            // Zero and negative counts are left out, so "Nothing new to add" covers a result with
            // no positive count. The Skipped list never appears in the sentence.
            if (n > 0)
                parts.Add($"{n:N0} {one}{(n == 1 ? "" : "s")}");
        }
    }
}
