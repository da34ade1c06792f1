using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Tests;

/// <summary>The change journal the app's undo and Change History rest on.</summary>
public sealed class JournalTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "journal-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    [Fact]
    public void UndoAloneRefusesOverlapsAndGoingBackPutsRemovedDocumentsBack()
    {
        using var project = Project.Create(Path.Combine(_folder, "case.begwb"));
        using (var writer = project.Documents.BeginWrite("Brought in vol1.dat"))
        {
            writer.Add(new Document("A1") { Values = { ["Custodian"] = "Ann" }, Pages = { new Page { Identifier = "B1" } } });
            writer.Add(new Document("A2") { Values = { ["Custodian"] = "Bob" } });
            writer.Complete();
        }
        var load = project.Journal.Steps(limit: 1)[0];
        var a1 = project.Documents.Find("A1")!.RowId;
        var a2 = project.Documents.Find("A2")!.RowId;
        project.Edits.SetCell(a1, "Custodian", "Cy");
        project.Edits.SetCell(a2, "Custodian", "Dee");

        // The grid's undo takes back the newest edit alone.
        Assert.Equal("Changed Custodian", project.Edits.Undo()!.Description);
        Assert.Equal("Bob", project.Documents.Find("A2")!.Values["Custodian"]);

        // A later change to the same value keeps the earlier edit from being undone on its own.
        var first = project.Journal.Steps(new ChangeFilter { DocumentRowId = a1, OnlyChanges = true }, 10)[0];
        Assert.Equal("Changed Custodian", first.Action);
        project.Edits.SetCell(a1, "Custodian", "Eve");
        Assert.NotNull(project.Journal.WhyNotAlone(first.Id));
        Assert.Throws<InvalidOperationException>(() => project.Journal.UndoAlone(first.Id));

        // Going back to before the load removes its documents; undoing that puts them back whole.
        var back = project.Journal.GoBackTo(load.Id);
        Assert.Equal(0, project.Documents.Count);
        project.Journal.UndoAlone(back.Id);
        var restored = project.Documents.Find("A1")!;
        Assert.Equal("Eve", restored.Values["Custodian"]);
        Assert.Equal("B1", restored.Pages.Single().Identifier);
        Assert.Equal(2, project.Journal.Details(load.Id, 10).Lines.Count(l => l.What == "Document added"));
    }
}
