/*
 * Runs the Relativity client jobs end to end against an in-process RelativityServer: connection
 * testing, building the browser sign-in address, exporting into a project, loading and overlaying
 * project documents, coding overlay and production checking. The constructor seeds one workspace
 * with four fields and three documents, each with a native and an image, plus a saved search and a
 * production of the first two documents. It then starts the server and saves a profile pointing at
 * it in a ConnectionStore under a per-instance temp folder. Each test builds its own
 * RelativityClient from that profile, and several begin with GetAsync, which exports the saved
 * search's documents into a fresh project.
 */
using System.Text.Json.Nodes;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats;
using Studio.Relativity;
using Studio.Relativity.Connections;
using Studio.Relativity.Export;
using Studio.Relativity.Helpers;
using Studio.Relativity.Load;
using Studio.Relativity.Overlay;
using Studio.Relativity.Production;
using Stubs.Relativity;

namespace Studio.Tests;

/// <summary>
/// The Relativity jobs against the stand-in server on a free loopback port, seeded with one workspace of three
/// documents, a saved search and a production; the connection is saved and read back through ConnectionStore.
/// </summary>
public sealed class RelativityTests : IDisposable
{
    /// <summary>
    /// The Guid in "N" format makes the folder unique for each test instance, so runs never share
    /// connection files or projects.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "rel-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Created here but started only at the end of the constructor, after all seeding is done.
    /// </summary>
    private readonly RelativityServer _server = new();
    private readonly StubWorkspace _workspace;
    private readonly ConnectionStore _store;

    public RelativityTests()
    {
        // Created first so the connection file and the project files written later have a folder
        // to go in.
        Directory.CreateDirectory(_folder);
        // The profile saved below uses this client id and secret; the wrong-secret test changes
        // only the secret.
        _server.AddClient("studio", "s3cret");
        _workspace = _server.AddWorkspace("Matter One");
        // Control Number is the only field marked as identifier, so the overlay test can find its
        // key field with Single(f => f.IsIdentifier).
        _workspace.AddField("Control Number", "Fixed-Length Text", identifier: true, length: 255);
        _workspace.AddField("Custodian", "Fixed-Length Text", length: 100);
        // Yes and No are the only choices here, so the overlay test's "Maybe" value has no
        // matching choice.
        _workspace.AddField("Responsive", "Single Choice", false, null, "Yes", "No");
        _workspace.AddField("Extracted Text", "Long Text");
        var documents = new List<StubObject>();
        // Gives ABC001, ABC002 and ABC003. Only the third has Responsive set to No, so the saved
        // search matches two documents, which GetAsync asserts.
        for (var i = 1; i <= 3; i++)
        {
            var id = $"ABC00{i}";
            var document = _workspace.AddDocument(new Dictionary<string, string>
            {
                ["Control Number"] = id, ["Custodian"] = i == 3 ? "Lee" : "Kim", ["Responsive"] = i == 3 ? "No" : "Yes", ["Extracted Text"] = "The text of " + id,
            });
            // The export test reads this native text and the three image bytes back from the
            // downloaded files.
            _workspace.AddFile(document, "Native", id + ".eml", System.Text.Encoding.UTF8.GetBytes("native " + id));
            _workspace.AddFile(document, "OriginalImage", id + ".tif", [1, 2, 3]);
            documents.Add(document);
        }
        _workspace.AddSavedSearch("Responsive", "'Responsive' == 'Yes'", "Control Number", "Custodian");
        // The production holds the first two documents, with begin and end numbers equal to their
        // control numbers. These are exactly the documents GetAsync brings in, so the production
        // check starts clean.
        _workspace.AddProduction("Prod 1", (documents[0], "ABC001", "ABC001", false), (documents[1], "ABC002", "ABC002", false));
        // Start returns the address the server listens on, which becomes the profile's Host.
        var address = _server.Start();
        _store = new ConnectionStore(Path.Combine(_folder, "connections.json"));
        _store.Save(new ConnectionProfile { Name = "stand-in", Host = address.ToString(), ClientId = "studio", ClientSecret = "s3cret" });
    }

    public void Dispose()
    {
        // The server is disposed before the folder is deleted; an IOException from a still-locked
        // file is ignored so it cannot fail the test.
        _server.Dispose();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// With retries off, a failed request surfaces at once instead of being repeated.
    /// </summary>
    private RelativityClient Client() => new(_store.Find("stand-in")!, new Studio.Relativity.Http.RelativityClientOptions { MaxRetries = 0 });

    /// <summary>
    /// Finds the server-side document whose Control Number holds docId and returns that field's
    /// last text, or null if it has none. Single throws unless exactly one document matches.
    /// </summary>
    private string? ValueIn(string docId, string field)
        => _workspace.Documents.Single(d => d.Texts("Control Number").Contains(docId)).Texts(field).LastOrDefault();

    /// <summary>Brings the saved search's documents into a new project, as rel-get does.</summary>
    private async Task<Project> GetAsync(RelativityClient client)
    {
        // Picks the only seeded workspace by name.
        var workspace = (await client.ListWorkspacesAsync()).Single(w => w.Name == "Matter One");
        var fields = await client.ListDocumentFieldsAsync(workspace.ArtifactId);
        var options = new RelativityExportOptions
        {
            WorkspaceId = workspace.ArtifactId,
            SavedSearchId = (await client.ListSavedSearchesAsync(workspace.ArtifactId)).Single(s => s.Name == "Responsive").ArtifactId,
            Fields = [.. fields.Where(f => f.Name is "Custodian" or "Responsive")],
            TextFileField = fields.Single(f => f.Name == "Extracted Text"),
            DownloadNatives = true,
            Images = ImageDownload.Original,
            FilesFolder = Path.Combine(_folder, "files"),
        };
        var project = Project.Create(Path.Combine(_folder, "case.begwb"));
        var result = await new RelativityExporter(client).ExportAsync(project, options);
        // Two of the three seeded documents match the saved search.
        Assert.Equal(2, result.Added);
        return project;
    }

    [Fact]
    public async Task ConnectionTestSignsInAndAWrongSecretIsRefusedWithTheServersMessage()
    {
        using (var client = Client())
        {
            var test = await client.TestConnectionAsync();
            Assert.True(test.Success, test.Message + " " + test.Detail);
            // Exactly one workspace was seeded, so the success message reports one.
            Assert.Contains("1 workspace", test.Message);
        }

        var wrong = _store.Find("stand-in")!;
        wrong.ClientSecret = "guess";
        // This client is built without options, so the default retry settings apply.
        using var refused = new RelativityClient(wrong);
        var result = await refused.TestConnectionAsync();
        Assert.False(result.Success);
        Assert.Contains("invalid_client", result.Detail);
        Assert.Contains("secret given for the client “studio” is wrong", result.Detail);
    }

    [Fact]
    public void BrowserSignInOpensTheSignInAddressWhenOneIsFilledIn()
    {
        // With no SignInAddress filled in, the sign-in page is built on the profile's Host.
        var profile = new ConnectionProfile { Name = "firm", Host = "https://firm.relativity.one", ClientId = "studio", Auth = RelativityAuthKind.Browser };
        Assert.Equal("firm.relativity.one", BrowserSignIn.SignInPage(profile, "s").Host);

        // Once this is set, the authorize path is appended to it instead of to the Host.
        profile.SignInAddress = "https://login.firm.com";
        Assert.Equal("https://login.firm.com/Relativity/Identity/connect/authorize", BrowserSignIn.SignInPage(profile, "s").GetLeftPart(UriPartial.Path));
    }

    [Fact]
    public async Task GetBringsTheSearchsDocumentsFieldsTextAndFilesIntoAProject()
    {
        // Long text past the server's limit comes as Relativity's placeholder and is streamed on the side.
        _server.LongTextLimit = 10;
        // With a limit of 10, "The text of ABC001" (18 characters) is over the limit, so the text
        // file must be filled by the side stream.
        using var client = Client();
        using var project = await GetAsync(client);

        // DocumentParts.All also loads text files, natives and pages, which the assertions below
        // read.
        var documents = project.Documents.All(DocumentParts.All).ToDictionary(d => d.DocId);
        Assert.Equal(["ABC001", "ABC002"], documents.Keys.Order());
        var first = documents["ABC001"];
        Assert.Equal("Kim", first["Custodian"]);
        Assert.Equal("Yes", first["Responsive"]);
        // The exporter records each document's artifact id in this field; the overlay test later
        // names it as ArtifactIdField.
        Assert.NotNull(first["Relativity Artifact ID"]);
        Assert.Equal("The text of ABC001", File.ReadAllText(first.TextFiles.Single().Path));
        Assert.Equal("native ABC001", File.ReadAllText(first.Native!.Path));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(first.Pages.Single().ImagePath!));
    }

    [Fact]
    public async Task LoadPreviewsThenAddsTheDocumentsAndAnOverlayChangesTheirValues()
    {
        using var client = Client();
        var workspace = (await client.ListWorkspacesAsync()).Single();
        var fields = await client.ListDocumentFieldsAsync(workspace.ArtifactId);
        var native = Path.Combine(_folder, "NEW001.txt");
        File.WriteAllText(native, "a new native");
        using var project = Project.Create(Path.Combine(_folder, "load.begwb"));
        project.Fields.Add("Custodian", FieldType.Text);
        using (var writer = project.Documents.BeginWrite("test documents"))
        {
            foreach (var id in new[] { "NEW001", "NEW002" })
            {
                var document = new Document(id) { ["Custodian"] = "Ortiz" };
                if (id == "NEW001") document.Files.Add(new LinkedFile(FileKind.Native, native));
                writer.Add(document);
            }
            writer.Complete();
        }

        // Each mode gets its own staging folder, so the append and overlay runs never share staged
        // files. Field mappings pair the project's fields with the workspace fields by name and
        // type.
        LoadOptions Options(LoadMode mode) => new()
        {
            WorkspaceId = workspace.ArtifactId,
            StagingFolder = Path.Combine(_folder, "staging", mode.ToString()),
            Mode = mode,
            Fields = FieldMatcher.MatchForWriting(project.Fields.All.Select(f => (f.Name, f.Type)), fields).Select(m => new LoadFieldMapping(m.Key, m.Value)).ToList(),
        };
        var loader = RelativityLoaders.For(client);
        // The preview only reports what would happen; the server still holds its three seeded
        // documents.
        var preview = await loader.PreviewAsync(project, Options(LoadMode.Append));
        Assert.True(preview.CanLoad, string.Join(" ", preview.Problems));
        Assert.Equal(2, preview.New);
        Assert.Equal(3, _workspace.Documents.Count());

        var loaded = await loader.LoadAsync(project, Options(LoadMode.Append));
        Assert.Equal(0, loaded.ItemErrors);
        Assert.Equal(2, loaded.DocumentsLoaded);
        Assert.Equal("Ortiz", ValueIn("NEW002", "Custodian"));
        Assert.Equal("a new native", System.Text.Encoding.UTF8.GetString(_workspace.Documents.Single(d => d.Texts("Control Number").Contains("NEW001")).Files.Single().Content));

        // Appending the same documents again is turned down row by row; an overlay changes them.
        var again = await loader.LoadAsync(project, Options(LoadMode.Append));
        // Both control numbers already exist, so each appended row is refused as an item error.
        Assert.Equal(2, again.ItemErrors);
        using (var writer = project.Documents.BeginWrite("recode"))
        {
            writer.SetValues("NEW002", new Dictionary<string, object?> { ["Custodian"] = "Park" });
            writer.Complete();
        }
        var overlaid = await loader.LoadAsync(project, Options(LoadMode.Overlay));
        Assert.Equal(0, overlaid.ItemErrors);
        Assert.Equal("Park", ValueIn("NEW002", "Custodian"));
        // 3 seeded plus 2 appended; the refused append and the overlay add none.
        Assert.Equal(5, _workspace.Documents.Count());
    }

    [Fact]
    public async Task OverlaySendsTheProjectsCodingBackAndRefusesAChoiceRelativityLacks()
    {
        using var client = Client();
        using var project = await GetAsync(client);
        var workspace = (await client.ListWorkspacesAsync()).Single();
        var fields = await client.ListDocumentFieldsAsync(workspace.ArtifactId);
        // Documents are matched on the identifier field, with the artifact id read from the field
        // the export filled in.
        OverlayOptions Options() => new()
        {
            WorkspaceId = workspace.ArtifactId,
            KeyField = fields.Single(f => f.IsIdentifier),
            ArtifactIdField = "Relativity Artifact ID",
            Fields = [new OverlayFieldMapping("Responsive", fields.Single(f => f.Name == "Responsive"))],
        };
        var overlay = new CodingOverlay(client);

        using (var writer = project.Documents.BeginWrite("recode"))
        {
            writer.SetValues("ABC001", new Dictionary<string, object?> { ["Responsive"] = "No" });
            writer.Complete();
        }
        var preview = await overlay.PreviewAsync(project, Options());
        Assert.Empty(preview.Problems);
        // Both exported documents are sent, so Updated is 2 even though only ABC001 changed;
        // ABC002 keeps Yes.
        var result = await overlay.RunAsync(preview);
        Assert.True(result.Updated == 2, string.Join(" ", result.Warnings.Items));
        Assert.Equal("No", ValueIn("ABC001", "Responsive"));
        Assert.Equal("Yes", ValueIn("ABC002", "Responsive"));

        using (var writer = project.Documents.BeginWrite("recode"))
        {
            writer.SetValues("ABC002", new Dictionary<string, object?> { ["Responsive"] = "Maybe" });
            writer.Complete();
        }
        // The preview checks each value against the field's choices before anything is sent, so no
        // run is attempted.
        var refused = await overlay.PreviewAsync(project, Options());
        Assert.Contains(refused.Problems, p => p.Contains("“Maybe” in “Responsive” isn't a choice", StringComparison.Ordinal));
    }

    [Fact]
    public async Task ProductionCheckIsCleanWhenTheyMatchAndFindsADocumentMissingFromTheProduction()
    {
        using var client = Client();
        using var project = await GetAsync(client);
        var workspace = (await client.ListWorkspacesAsync()).Single();
        var production = (await client.ListProductionsAsync(workspace.ArtifactId)).Single(p => p.Name == "Prod 1");
        var check = new ProductionCheck(client);
        var options = new ProductionCheckOptions { WorkspaceId = workspace.ArtifactId, ProductionId = production.ArtifactId };

        // The project's two documents are exactly the production's two, so nothing is reported and
        // both match.
        var clean = await check.RunAsync(project, options);
        Assert.True(clean.Clean, string.Join(" ", clean.Findings));
        Assert.Equal(2, clean.Matched);

        using (var writer = project.Documents.BeginWrite("add"))
        {
            // ABC009 exists only in the project, so the next check lists it as not produced.
            writer.Add(new Document("ABC009"));
            writer.Complete();
        }
        var findings = await check.RunAsync(project, options);
        Assert.False(findings.Clean);
        Assert.Equal(["ABC009"], findings.NotInProduction);
        var report = Path.Combine(_folder, "r.csv");
        ProductionCheckReport.Write(findings, report);
        Assert.Contains("\"In the project, not produced\",ABC009", File.ReadAllText(report));
    }
}
