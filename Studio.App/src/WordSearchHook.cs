using Studio.Core.Storage;
using Studio.Search;

namespace Studio.App;

/// <summary>Lets saved searches find rows through the search index, which the storage layer
/// cannot reference itself. Installed once at startup.</summary>
internal static class WordSearchHook
{
    public static void Install()
    {
        // Replaces any earlier hook. Saved searches can run words only after this has been called.
        SavedSearchStore.WordSearch = Find;
    }

    internal static IReadOnlyCollection<long> Find(Project project, string query)
    {
        try
        {
            return SearchIndex.FindRows(project, query);
        }
        catch (SearchSyntaxException error)
        {
            // Reported as a bad argument so the caller can show it as a message.
            throw new ArgumentException(error.Message, error);
        }
    }
}
