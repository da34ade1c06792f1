/*
 * Loads four documents into a fresh project and checks the grid's multi-key and natural sorting,
 * the computed IsParent and AttachIDs columns, and merging choice values across documents. The
 * field order and the data it uses are fixed in Loaded, and every test starts from that same set.
 */
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Tests;

/// <summary>The document grid's sorting on several keys and its worked-out columns, and choice edits.</summary>
public sealed class GridTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "grid-tests-" + Guid.NewGuid().ToString("N"));

    public GridTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    private Project Loaded()
    {
        var project = Project.Create(Path.Combine(_folder, "case.begwb"));
        project.Fields.Add("Custodian", FieldType.Text);
        project.Fields.Add("Issue", FieldType.Choice);
        using var writer = project.Documents.BeginWrite("load");
        // DOC9.1 is DOC9's child, and DOC9 holds "hot" in lowercase beside DOC10's "Hot".
        foreach (var (id, custodian, issue, parent) in new[]
                 {
                     ("DOC10", "Ann", "Hot", (string?)null), ("DOC2", "Bob", "Cold", null),
                     ("DOC9", "Ann", "hot", null), ("DOC9.1", "Ann", "Warm", "DOC9"),
                 })
        {
            var document = new Document(id) { ParentDocId = parent };
            document["Custodian"] = custodian;
            document["Issue"] = issue;
            writer.Add(document);
        }
        writer.Complete();
        return project;
    }

    private static string[] DocIds(Project project, long[] rows) => [.. project.Grid.Rows(rows).Select(r => r.DocId)];

    [Fact]
    public void SortsByFieldThenBuiltInInNaturalOrderAndWorksOutFamilyColumns()
    {
        using var project = Loaded();
        // The true flag makes the DocId key run descending: within the three documents for the
        // first custodian that gives DOC10, DOC9.1, DOC9, then DOC2 for the second custodian.
        var sort = GridSort.ByField("Custodian") with { Then = [GridSort.By(BuiltInColumn.DocId, true) with { Natural = true }] };

        Assert.Equal(["DOC10", "DOC9.1", "DOC9", "DOC2"], DocIds(project, project.Grid.RowIds(sort)));
        // Natural order compares digit runs as numbers, so DOC2 comes before DOC9 and DOC10 comes
        // last, where ordinal comparison would put DOC10 before DOC2.
        Assert.Equal(["DOC2", "DOC9", "DOC9.1", "DOC10"], DocIds(project, project.Grid.RowIds(GridSort.By(BuiltInColumn.DocId) with { Natural = true })));

        // Only DOC9 has a child, so the IsParent filter leaves one row.
        var parents = project.Grid.RowIds(GridSort.LoadOrder, new FilterCondition(GridColumn.Of(BuiltInColumn.IsParent), FilterOp.Equals, "Yes"));
        var rows = project.Grid.Rows(parents, system: true);
        // The system values arrive as an array in SystemColumns.All order, so AttachIDs is found
        // by its index there.
        var at = SystemColumns.All.ToList().FindIndex(c => c.BuiltIn == BuiltInColumn.AttachIDs);
        Assert.Equal("DOC9.1", Assert.Single(rows).System[at]);
    }

    [Fact]
    public void MergingChoicesChangesEveryDocumentAndKeepsTheListOrder()
    {
        using var project = Loaded();
        project.Fields.SetChoiceOrder("Issue", ["Warm", "Hot", "Cold"]);

        // Three documents change: DOC10's "Hot", DOC2's "Cold" and DOC9's lowercase "hot".
        var result = ChoiceEdits.Replace(project, "Issue", ["Hot", "Cold"], "Key", true);

        Assert.Equal(3, result.Documents);
        // The merged value takes the place of the first replaced choice, after Warm; Hot and Cold
        // leave the list.
        Assert.Equal(["Warm", "Key"], project.Fields.OrderedChoices("Issue"));
        Assert.Equal([("Warm", 1L), ("Key", 3L)], ChoiceEdits.Usage(project, "Issue").Select(t => ((string)t.Value!, t.Count)));
    }
}
