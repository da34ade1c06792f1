using System.Globalization;

namespace Studio.Relativity.Json;

// Relativity's condition language: single-quoted field names and saved searches.
//
// A condition looks like  ('ArtifactID' IN SAVEDSEARCH 1234567)  and  ('Control Number' == 'PROD000123').
// These helpers build the fragments; the pieces that user (or a previous run) typed go through here so an apostrophe
// in a field name or a mischief in a saved search, which is a workspace artifact ID someone could be asked to supply,
// can't add a clause of its own.
internal static class Conditions
{
    // Single-quote a name, escaping any backslash or quote already in it with a backslash.
    public static string Quote(string value)
        => "'" + value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("'", "\\'", StringComparison.Ordinal) + "'";

    /// <summary>
    /// Field names use the same quoting as values, so a name containing an apostrophe can't end the
    /// quoted string.
    /// </summary>
    public static string Field(string name) => Quote(name);

    /// <summary>
    /// The ID is an int written with the invariant culture, so nothing but digits and a sign can
    /// reach the condition.
    /// </summary>
    public static string InSavedSearch(int searchId)
        => "('ArtifactID' IN SAVEDSEARCH " + searchId.ToString(CultureInfo.InvariantCulture) + ")";

    /// <summary>
    /// An empty sequence produces "IN []".
    /// </summary>
    public static string ArtifactIdIn(IEnumerable<int> ids)
        => "'ArtifactID' IN [" + string.Join(",", ids.Select(i => i.ToString(CultureInfo.InvariantCulture))) + "]";

    // A text-comparison condition over text values, quoted the way the language requires.
    public static string TextIn(string fieldName, IEnumerable<string> values)
        => Field(fieldName) + " IN [" + string.Join(",", values.Select(Quote)) + "]";
}
