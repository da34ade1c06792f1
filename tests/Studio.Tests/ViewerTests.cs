/*
 * Builds a project with two documents of two and three identified pages, writes them in one batch,
 * then resolves Bates numbers and document ids to a document, a page index and a row.
 */
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Tests;

/// <summary>What the transcript view's Bates links open: the document and the page carrying the number.</summary>
public sealed class ViewerTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("viewer").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void FindBatesGivesThePageThatCarriesTheNumberAndPageOneForADocumentId()
    {
        using var project = Project.Create(Path.Combine(_folder, "case.begwb"));
        // Complete is called before the writer is disposed, and the lookups below expect both
        // documents to be stored.
        using (var writer = project.Documents.BeginWrite("Brought in vol1.dat"))
        {
            writer.Add(new Document("A1") { Pages = { new Page { Identifier = "ABC0001" }, new Page { Identifier = "ABC0002" } } });
            writer.Add(new Document("A2") { Pages = { new Page { Identifier = "ABC0003" }, new Page { Identifier = "ABC0004" }, new Page { Identifier = "ABC0005" } } });
            writer.Complete();
        }

        // Spaces and lower case don't matter: ABC0004 is the second page of A2, so the page index
        // is 1 (counted from zero). A document id opens page 0, and an unknown number gives null.
        var onPage = project.Transcripts.FindBates(" abc0004 ")!;
        Assert.Equal(("A2", 1, project.Documents.Find("A2")!.RowId), (onPage.DocId, onPage.PageIndex, onPage.RowId));
        var byName = project.Transcripts.FindBates("A1")!;
        Assert.Equal(("A1", 0), (byName.DocId, byName.PageIndex));
        Assert.Null(project.Transcripts.FindBates("ABC0009"));
    }
}
