using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Formats.Chat;

// Where a batch of piece documents lands, and whether to make one folder per custodian.
//
// Makes the folders it needs, reuses the ones that already exist, and reports how many documents actually moved.
public sealed record ChatFolderChoice( string Path, bool PerCustodian );

public static class ChatFolders
{
    public static long Place( Project project, IEnumerable<string> docIds, ChatFolderChoice choice )
    {
        // An empty path only means something with per-custodian folders, which then sit at the top
        // level.
        if( choice is null || ( choice.Path.Length == 0 && !choice.PerCustodian ) )
            return 0;

        // Duplicate ids, compared without case, are counted once, and ids that match no document
        // are dropped.
        List<Document> documents = docIds.Distinct( StringComparer.OrdinalIgnoreCase )
            .Select( project.Documents.Find ).OfType<Document>().ToList();

        if( documents.Count == 0 )
            return 0;

        // Null when the path is empty, so custodian folders are created at the top level.
        long? root = Ensure( project, choice.Path, null );
        long moved = 0;

        foreach( IGrouping<string, Document> lane in choice.PerCustodian
            ? documents.GroupBy( d => d.Values.TryGetValue( "Custodian", out object? c ) ? Convert.ToString( c )?.Trim() ?? "" : "", StringComparer.OrdinalIgnoreCase )
            : documents.GroupBy( _ => "" ) )
        {
            // A custodian named "finance/legal" would otherwise become two nested folders.
            string name = string.Concat( lane.Key.Select( c => c is '/' or '\\' ? '-' : c ) );
            long? parent = name.Length == 0 ? root : Ensure( project, name, root );

            // Only reached when the root is null and there is no custodian name: no folder to move
            // into, so the group is skipped.
            if( parent is null )
                continue;

            moved += project.Folders.MoveDocuments( lane.Select( d => d.RowId ).ToList(), parent );
        }

        return moved;
    }

    // Walks the path one folder at a time, reusing a folder of the same name under the same parent or creating it.
    private static long? Ensure( Project project, string path, long? parent )
    {
        long? above = parent;

        foreach( string part in path.Split( new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries ) )
        {
            // Copied so the lambda reads the parent of this step and not the updated one.
            long? value = above;
            // Names match without case, so "Finance" reuses an existing "finance" folder instead
            // of making a second one.
            above = project.Folders.All().FirstOrDefault( f => f.ParentId == value && string.Equals( f.Name, part, StringComparison.OrdinalIgnoreCase ) )?.Id
                ?? project.Folders.Create( part, above ).Id;
        }

        return above;
    }
}
