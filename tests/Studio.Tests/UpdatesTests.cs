/*
 * Runs the update check, the installer download and its hash check, the update policy, and the
 * error-report pipeline against files in a temporary folder. Feed writes an installer and a JSON
 * version list into that folder. The update tests run three steps in order: check the feed for a
 * version, download the installer it names, then compare the installer's hash. Error reports go
 * from ErrorReportBuilder to ErrorReportQueue and then to ErrorReportSender. A fake
 * HttpMessageHandler answers for the server and records every body that is posted.
 */
using System.Net;
using System.Security.Cryptography;
using Studio.Core;
using Studio.Core.ErrorReports;

namespace Studio.Tests;

/// <summary>The app's update check and error reports, through Studio.Core's Updates and ErrorReports.</summary>
public sealed class UpdatesTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the Guid gives every test its own folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "updates-tests-" + Guid.NewGuid().ToString("N"));

    public UpdatesTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// Three versions are listed but only the 2.0.0 installer is written, so only that one can be
    /// downloaded; only 2.0.0 carries a hash and notes.
    /// </summary>
    private string Feed(string installerText, string sha256)
    {
        var feed = Path.Combine(_folder, "feed");
        Directory.CreateDirectory(feed);
        File.WriteAllText(Path.Combine(feed, "Valvarex-2.0.0.msi"), installerText);
        // With $$ the holes are {{...}}, so the JSON's single braces stay literal text.
        File.WriteAllText(Path.Combine(feed, "update.json"), $$"""
            {"versions": [
              {"version": "1.5.0", "channel": "stable", "installer": "Valvarex-1.5.0.msi"},
              {"version": "2.0.0", "channel": "stable", "installer": "Valvarex-2.0.0.msi", "sha256": "{{sha256}}", "notes": "New"},
              {"version": "2.1.0", "channel": "early", "installer": "Valvarex-2.1.0.msi"}
            ]}
            """);
        return feed;
    }

    [Fact]
    public async Task FolderFeedOffersNewestStableThenDownloadsAndChecksIt()
    {
        // ToHexString gives uppercase hex, and this string is what the feed publishes for 2.0.0.
        var sha = Convert.ToHexString(SHA256.HashData("installer"u8.ToArray()));
        var feed = Feed("installer", sha);

        // From 1.4 with early versions off, 2.0.0 is the newest stable release, because 2.1.0 is
        // only early; the installer name is resolved to a path inside the feed folder.
        var found = await UpdateCheck.CheckAsync(feed, new Version(1, 4), default, null, early: false);
        Assert.Equal(new Version(2, 0, 0), found!.Version);
        Assert.Equal(Path.Combine(feed, "Valvarex-2.0.0.msi"), found.Installer);
        Assert.Equal(new Version(2, 1, 0), (await UpdateCheck.CheckAsync(feed, new Version(1, 4), default, null, early: true))!.Version);
        // From 2.0 nothing stable is newer, so the check gives null.
        Assert.Null(await UpdateCheck.CheckAsync(feed, new Version(2, 0), default, null, early: false));

        var file = await UpdateDownload.DownloadAsync(found, Path.Combine(_folder, "down"), new Version(1, 4));
        Assert.True(await UpdateDownload.MatchesAsync(file, sha));
    }

    [Fact]
    public async Task InstallerWithAnotherHashIsThrownAway()
    {
        // The installer holds "tampered" but the feed publishes the hash of "installer", so the
        // two disagree.
        var feed = Feed("tampered", Convert.ToHexString(SHA256.HashData("installer"u8.ToArray())));
        var found = await UpdateCheck.CheckAsync(feed, new Version(1, 4));
        var down = Path.Combine(_folder, "down");

        // Directory.GetFiles would throw if the folder were absent, so the download must create
        // the folder and then remove its own bad file.
        await Assert.ThrowsAsync<UpdateMismatchException>(() => UpdateDownload.DownloadAsync(found!, down, new Version(1, 4)));
        Assert.Empty(Directory.GetFiles(down));
    }

    [Fact]
    public void PolicyTurningChecksOffLeavesNoFeed()
    {
        var path = Path.Combine(_folder, "update-policy.json");
        // With checks turned off, FeedFor gives null whatever feed is asked for, the feed is
        // locked, and a request for early versions is refused.
        File.WriteAllText(path, """{"checkForUpdates": false, "allowEarlyVersions": false}""");
        var policy = UpdatePolicy.Load(path);
        Assert.Null(policy.FeedFor("https://updates.example/update.json"));
        Assert.True(policy.FeedLocked);
        Assert.False(policy.EarlyFor(true));
        // A policy file that doesn't exist loads defaults, so an empty feed request falls back to
        // DefaultFeed.
        Assert.Equal(UpdatePolicy.DefaultFeed, UpdatePolicy.Load(Path.Combine(_folder, "none.json")).FeedFor(""));
    }

    [Fact]
    public async Task ErrorReportIsScrubbedQueuedAndSentOnce()
    {
        Exception error;
        // The message is thrown and caught so it behaves as a real error. It mixes a folder path,
        // the current user name, a document number, an email address and a matter name.
        try { throw new IOException($@"Can't read C:\Cases\Smith v Jones\{Environment.UserName}\ABC0001234.pdf for jane@firm.example in Matter X"); }
        catch (IOException ex) { error = ex; }
        // The extra term "Matter X" is passed in, so the scrubber removes it as well as what it
        // finds on its own.
        var report = ErrorReportBuilder.Build(error, new ErrorReportContext("id", "1.2.3", "b"), ErrorScrubber.ForThisComputer(["Matter X"]), crash: false);
        Assert.DoesNotContain("Cases", report.Message);
        Assert.DoesNotContain("ABC0001234", report.Message);
        Assert.DoesNotContain("jane@firm.example", report.Message);
        Assert.DoesNotContain("Matter X", report.Message);

        var queue = new ErrorReportQueue(Path.Combine(_folder, "queue"));
        // The with expression copies the record with UserSent set, and the queued JSON file shows
        // the flag.
        Assert.True(queue.Add(report with { UserSent = true }));
        Assert.Contains("\"userSent\":true", File.ReadAllText(Assert.Single(queue.Pending())));

        // The first send gets a 500, so the report stays queued. The second gets 200 and empties
        // the queue. Two bodies in all shows it was posted once per attempt and not again after
        // success.
        var server = new Answering(HttpStatusCode.InternalServerError);
        var sender = new ErrorReportSender(queue, new Uri("https://reports.example/api/errors"), () => true, "Valvarex/1.2.3", server);
        using var client = new HttpClient(server);
        await sender.SendAllAsync(client);
        Assert.Single(queue.Pending());
        server.Status = HttpStatusCode.OK;
        await sender.SendAllAsync(client);
        Assert.Empty(queue.Pending());
        Assert.Equal(2, server.Bodies.Count);
        Assert.Contains("\"kind\":\"System.IO.IOException\"", server.Bodies[^1]);
    }

    /// <summary>
    /// Answers every request with Status and records each request body; Status can be set so a test
    /// can change the answer partway through.
    /// </summary>
    private sealed class Answering(HttpStatusCode status) : HttpMessageHandler
    {
        public HttpStatusCode Status { get; set; } = status;
        public List<string> Bodies { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The null-forgiving read expects the sender to attach content to every request.
            Bodies.Add(await request.Content!.ReadAsStringAsync(cancellationToken));
            return new HttpResponseMessage(Status);
        }
    }
}
