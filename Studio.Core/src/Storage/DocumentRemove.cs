namespace Studio.Core.Storage;

public sealed partial class DocumentStore
{
    /// <summary>Takes the documents of these rows out of the project (their files on disk stay); returns how many went.</summary>
    public long Remove(IReadOnlyCollection<long> rowIds)
    {
        var docIds = new List<string>();
        foreach (var row in rowIds)
            if (_project.Scalar("SELECT doc_id FROM documents WHERE id = $r", ("$r", row)) is string docId) docIds.Add(docId);
        using var writer = BeginWrite("Removed documents");
        foreach (var docId in docIds) writer.Remove(docId);
        return writer.Complete().Removed;
    }
}
