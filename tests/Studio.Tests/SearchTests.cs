/*
 * Runs the search job on a small project rebuilt for each test. The constructor writes four
 * documents with Author and Amount values, each linked to its own text file, and makes D4 a child
 * of D3. Tests refresh the index with SearchIndex.Update before querying. Find maps the index's
 * row ids back to sorted document ids by reopening the project. Dispose deletes the folder with
 * everything in it.
 */
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Search;

namespace Studio.Tests;

/// <summary>The search job through the calls the command line makes: index the project, search, mark, report.</summary>
public sealed class SearchTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder and
    /// project file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("search-").FullName;
    private readonly string _path;

    public SearchTests()
    {
        _path = Path.Combine(_folder, "case.begwb");
        using var project = Project.Create(_path, "Search");
        project.Fields.Add("Author", FieldType.Text);
        project.Fields.Add("Amount", FieldType.Number);
        // The writer is disposed at the end of the constructor, after Complete and before the
        // project, because using declarations are released in reverse order.
        using var writer = project.Documents.BeginWrite("test documents");
        (string id, string text, string author, int amount, string? parent)[] docs =
        [
            ("D1", "The contract was signed by both sides.", "jones", 50, null),
            ("D2", "A draft contract for review.", "jones", 500, null),
            ("D3", "Mr Smyth sent the invoice payment today.", "smith", 5, null),
            ("D4", "Attachment: the invoice itself.", "lee", 7, "D3"),
        ];
        // D4's ParentDocId ties it to D3, which forms the only family that the term report test
        // relies on.
        foreach (var (id, text, author, amount, parent) in docs)
        {
            var file = Path.Combine(_folder, id + ".txt");
            File.WriteAllText(file, text);
            var document = new Document(id) { ParentDocId = parent };
            document["Author"] = author;
            document["Amount"] = amount;
            document.Files.Add(new LinkedFile(FileKind.Text, file));
            writer.Add(document);
        }
        writer.Complete();
    }

    public void Dispose() => Directory.Delete(_folder, true);

    private string[] Find(string query)
    {
        // The index and project are opened for each call and disposed on return. Only RowId and
        // DocId are read, so documents load with DocumentParts.None, and the ids are ordered so
        // assertions can compare exact arrays.
        using var index = SearchIndex.Open(_path);
        var rows = index.Search(query).RowIds.ToHashSet();
        using var project = Project.Open(_path);
        return project.Documents.All(DocumentParts.None).Where(d => rows.Contains(d.RowId)).Select(d => d.DocId).Order().ToArray();
    }

    [Fact]
    public void Queries_find_the_right_documents()
    {
        // NOT draft drops D2, and the phrase occurs only in D3. contr* matches contract in D1 and
        // D2, and signed is within three words of contract only in D1. The range 1 to 100 keeps
        // amounts 50, 5 and 7 but excludes 500.
        SearchIndex.Update(_path);
        Assert.Equal(["D1"], Find("contract AND NOT draft"));
        Assert.Equal(["D3"], Find("\"invoice payment\""));
        Assert.Equal(["D1", "D2"], Find("contr*"));
        Assert.Equal(["D3"], Find("#smith"));
        Assert.Equal(["D1"], Find("contract w/3 signed"));
        Assert.Equal(["D3"], Find("author:smith"));
        Assert.Equal(["D1", "D3", "D4"], Find("amount:[1 TO 100]"));
    }

    [Fact]
    public void An_unclosed_bracket_is_a_syntax_error_with_its_place()
    {
        var e = Assert.Throws<SearchSyntaxException>(() => QueryParser.Parse("(contract OR draft"));
        // The position reported is that of the unclosed opening bracket, not the end of the text.
        Assert.Equal(0, e.Position);
    }

    [Fact]
    public void A_field_before_a_minus_sign_is_a_syntax_error()
    {
        var e = Assert.Throws<SearchSyntaxException>(() => QueryParser.Parse("author: -smith"));
        // Position 8 is the minus sign, after six letters, the colon and the space.
        Assert.Equal(8, e.Position);
    }

    [Fact]
    public void The_index_is_brought_up_to_date_and_dropped()
    {
        SearchIndex.Update(_path);
        Assert.True(SearchIndex.Exists(_path));
        // D5 is added after the first update, so IsBehind must report the index as stale until the
        // second Update picks D5 up.
        using (var project = Project.Open(_path))
        {
            using var writer = project.Documents.BeginWrite("one more");
            var file = Path.Combine(_folder, "D5.txt");
            File.WriteAllText(file, "another contract");
            var document = new Document("D5");
            document.Files.Add(new LinkedFile(FileKind.Text, file));
            writer.Add(document);
            writer.Complete();
        }
        using (var index = SearchIndex.Open(_path))
        using (var project = Project.Open(_path))
            Assert.True(index.IsBehind(project));
        SearchIndex.Update(_path);
        Assert.Equal(["D1", "D2", "D5"], Find("contract"));
        SearchIndex.Delete(_path);
        Assert.False(SearchIndex.Exists(_path));
    }

    [Fact]
    public void Save_to_marks_the_hits_and_the_term_report_counts_unique_and_family_hits()
    {
        SearchIndex.Update(_path);
        using (var project = Project.Open(_path))
        {
            using var index = SearchIndex.Open(_path);
            var hits = index.Search("invoice");
            // invoice occurs in D3 and D4, so two rows are marked. The new Hit field is checked as
            // yes/no after reopening.
            Assert.Equal(2, SearchResults.SaveToField(project, hits.RowIds, "Hit"));
        }
        using (var project = Project.Open(_path))
        {
            Assert.Equal(FieldType.YesNo, project.Fields.Get("Hit").Type);
            var roots = project.Grid.FamilyRoots();
            using var index = SearchIndex.Open(_path);
            var report = TermReport.Run(index, ["invoice", "contract", "signed"], roots);
            Assert.True(report.HasFamilies);
            // Mapping every root to itself puts each document in a family of one, so HasFamilies
            // is false.
            Assert.False(TermReport.Run(index, ["invoice"], roots.ToDictionary(p => p.Key, p => p.Key)).HasFamilies);
            // invoice hits D3 and D4, contract hits D1 and D2, and signed hits D1. Unique counts
            // documents that no other listed term hits: D1 also has contract, which gives signed 0
            // and contract 1. All four documents hit some term.
            Assert.Equal([2L, 2L, 1L], report.Lines.Select(l => l.Documents));
            Assert.Equal([2L, 1L, 0L], report.Lines.Select(l => l.Unique));
            Assert.Equal(4, report.AnyTerm);
            var csv = Path.Combine(_folder, "r.csv");
            File.WriteAllText(csv, report.ToCsv());
            Assert.Contains("Documents with family", File.ReadAllText(csv));
        }
    }

    [Fact]
    public void An_old_lucene_search_is_written_in_the_new_syntax()
    {
        // The plus is dropped, a minus becomes NOT, and slop 3 becomes w/4. Text that cannot be
        // parsed gives null.
        Assert.Equal("contract NOT draft", OldSearches.FromLucene("+contract -draft"));
        Assert.Equal("contract w/4 signed", OldSearches.FromLucene("\"contract signed\"~3"));
        Assert.Null(OldSearches.FromLucene("(broken"));
    }
}
