/*
 * Builds a throwaway project on disk, runs the e-mail threading and near-duplicate analytics over
 * it, then reopens the project to read back the fields those analytics wrote. Make registers every
 * value key as a Text field, loads all documents in one completed write, and links a text file for
 * each document that has text. Field reopens the file, so only what reached disk is seen. The
 * inclusive-e-mail case skips the project and feeds EmailThreader word arrays directly.
 */
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Search.Analytics;

namespace Studio.Tests;

/// <summary>The analytics the app runs on a project: e-mail threading and near-duplicates write their fields.</summary>
public sealed class AnalyticsTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder, since xUnit builds a new instance per test, and Dispose
    /// removes the folder with everything inside it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("analytics-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string Make(params (string Id, Dictionary<string, object?> Values, string? Text)[] docs)
    {
        var path = Path.Combine(_folder, "case.begwb");
        using var project = Project.Create(path, "Analytics");
        // Fields are added before the write starts, one per distinct key across all documents, so
        // every value is stored as text.
        foreach (var name in docs.SelectMany(d => d.Values.Keys).Distinct()) project.Fields.Add(name, FieldType.Text);
        using var writer = project.Documents.BeginWrite("test documents");
        foreach (var (id, values, text) in docs)
        {
            var document = new Document(id);
            foreach (var (k, v) in values) document[k] = v;
            if (text is not null)
            {
                // The text file is named after the document id, so ids must be usable as file
                // names.
                var file = Path.Combine(_folder, id + ".txt");
                File.WriteAllText(file, text);
                document.Files.Add(new LinkedFile(FileKind.Text, file));
            }
            writer.Add(document);
        }
        // A write that is not completed is not kept, as the storage tests show.
        writer.Complete();
        return path;
    }

    private static Dictionary<string, string?> Field(string path, string field)
    {
        using var project = Project.Open(path);
        // Values come back through ToString, so booleans read as "False" and "True" and missing
        // values read as null; a repeated DocId would make ToDictionary throw.
        return project.Documents.All(DocumentParts.All).ToDictionary(d => d.DocId, d => d[field]?.ToString());
    }

    [Fact]
    public void A_reply_joins_its_emails_thread_and_another_email_gets_its_own()
    {
        var path = Make(
            ("M1", new() { ["MessageID"] = "<a@x>", ["Subject"] = "Budget", ["From"] = "ann@x", ["To"] = "bob@x", ["DateSent"] = "2024-01-02" }, "Here is the budget."),
            ("M2", new() { ["MessageID"] = "<b@x>", ["InReplyTo"] = "<a@x>", ["Subject"] = "RE: Budget", ["From"] = "bob@x", ["To"] = "ann@x", ["DateSent"] = "2024-01-03" }, "Thanks. > Here is the budget."),
            ("M3", new() { ["MessageID"] = "<c@x>", ["Subject"] = "Lunch", ["From"] = "cat@x", ["To"] = "ann@x", ["DateSent"] = "2024-01-04" }, "Lunch on Friday?"));
        EmailThreading.Run(path, null);
        var thread = Field(path, "Email Thread ID");
        Assert.False(string.IsNullOrEmpty(thread["M1"]));
        Assert.Equal(thread["M1"], thread["M2"]);
        Assert.NotEqual(thread["M1"], thread["M3"]);
        // The reply quotes the whole first e-mail, so only the reply is inclusive.
        var inclusive = Field(path, "Inclusive Email");
        Assert.Equal(("False", "True"), (inclusive["M1"], inclusive["M2"]));
    }

    [Fact]
    public void Of_two_copies_whose_lengths_differ_by_a_tenth_the_earlier_stays_inclusive()
    {
        var first = EmailThreader.Words(string.Join(' ', Enumerable.Range(0, 100).Select(i => "word" + i)));
        // later is the first text plus its first 11 words: 111 words against 100, about a tenth
        // longer, and the earlier e-mail is the one expected to stay inclusive.
        var later = first.Concat(first.Take(11)).ToArray();
        EmailHeader[] emails =
        [
            new() { RowId = 1, DocId = "M1", Sent = new DateTime(2024, 1, 2) },
            new() { RowId = 2, DocId = "M2", Sent = new DateTime(2024, 1, 3) },
        ];
        Assert.Equal([true, false], EmailThreader.Inclusive(emails, [0, 1], [-1, 0], e => e == 0 ? first : later));
    }

    [Fact]
    public void Near_duplicate_texts_share_a_group()
    {
        const string text = "The parties agree that the shipment of widgets will arrive at the warehouse before the end of the month and payment follows within thirty days.";
        var path = Make(
            ("D1", new() { ["Title"] = "a" }, text),
            ("D2", new() { ["Title"] = "b" }, text.Replace("thirty", "forty")),
            ("D3", new() { ["Title"] = "c" }, "Completely different words about the weather in the mountains this autumn, with rain and snow and wind on every single day of the trip."));
        // D2 differs from D1 in one of its 25 words, while D3 shares only a few common words with
        // them; all three are longer than the 10-word minimum.
        NearDuplicates.Run(path, null, threshold: 0.8, minWords: 10);
        var group = Field(path, "Near-Dupe Group");
        Assert.False(string.IsNullOrEmpty(group["D1"]));
        Assert.Equal(group["D1"], group["D2"]);
        Assert.NotEqual(group["D1"], group["D3"]);
    }
}
