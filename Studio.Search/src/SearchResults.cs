using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Search;

/// <summary>
/// Puts a set of documents -- the search hits, a term's hits -- where a later pass or a review screen can
/// get at them: a value in a field on each record. It writes the one field it is asked for and nothing else.
/// </summary>
public static class SearchResults
{
    /// <summary>
    /// Writes <paramref name="value"/> into <paramref name="fieldName"/> for every row in
    /// <paramref name="rowIds"/>, creating the field -- as a Yes / No, which is what a hit looks like in
    /// review -- if it does not already exist. Returns the rows touched.
    /// </summary>
    public static long SaveToField(Project project, IReadOnlyCollection<long> rowIds, string fieldName, string value = null, string query = null)
    {
        // Trimmed first, so a name of only spaces is refused and " Hot " finds the field named
        // "Hot".
        fieldName = fieldName.Trim();
        if (fieldName.Length == 0) throw new ArgumentException("Type the name of the field to save the results in.");
        // An empty set writes nothing and adds no field, so an empty search leaves the project as
        // it was.
        if (rowIds.Count == 0) return 0;

        // A field that is already there is used as it is, so its type decides what a hit is written as.
        var field = project.Fields.Find(fieldName) ?? project.Fields.Add(fieldName, FieldType.Boolean);
        // A blank or missing value becomes "Yes", so a text or choice field still gets a visible
        // tag.
        var tag = string.IsNullOrWhiteSpace(value) ? "Yes" : value.Trim();

        // The value goes in the form a field of that type stores: true into a Yes / No field, the tag as
        // typed into a text one, the tag appended to the choices of a choice one.
        var update = field.Type switch
        {
            FieldType.Boolean => new BatchUpdate { FieldName = field.Name, Value = true },
            FieldType.String or FieldType.LongString => new BatchUpdate { FieldName = field.Name, Value = tag },
            FieldType.Choice or FieldType.MultiChoice => new BatchUpdate { FieldName = field.Name, Action = BatchAction.AppendChoice, Value = tag },
            _ => throw new ArgumentException($"Search results can't be saved in “{field.Name}”: it is a {field.Type.DisplayName().ToLowerInvariant()} field. Pick a Yes / No, text or choice field, or type a new name.")
        };
        // The query only names the edit in its description; the rows written are the same either
        // way.
        var what = query == null ? "search hits" : "hits for " + query;
        // Rows go in chunks of 200; the count returned is the documents the edit reports, not
        // rowIds.Count.
        return project.Edits.Apply(update, rowIds, targetMatches: true, chunkSize: 200,
            description: $"Marked {rowIds.Count:N0} {what} in {field.Name}").Documents;
    }
}
