/*
 * Tests transcript import, correction, video sync, designations, reports, exhibits and cite
 * parsing. Each test loads a three-page deposition into a fresh project through Loaded, and the
 * caller owns and disposes that project. The deposition text is Head's page 1 plus pages 2 and 3,
 * separated by form feeds. Depo(true) builds a corrected copy that lets the tests check how notes,
 * designations and video times follow their lines. Every file lives in a temporary folder for each
 * instance, and Dispose deletes it.
 */
using Studio.Core.Storage;
using Studio.Core.Transcripts;
using Studio.Formats.Transcripts;

namespace Studio.Tests;

/// <summary>The transcript jobs, through the calls the `transcript` command makes.</summary>
public sealed class TranscriptTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("transcripts").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private const string Head = """
                                                             1
         1            UNITED STATES DISTRICT COURT
         2            DEPOSITION OF JOHN SMITH
         3            January 5, 2026
         4
         5                      E X H I B I T S
         6   12   Email from Smith to Jones, ABC000123    2
         7   14   Contract                                3
        """;

    private static string Depo(bool corrected) => Head + "\n\f" + $"""
                                                             2
         1   Q.  Please state your name.
        {(corrected ? " 2   (Witness sworn.)\n" : "")} {(corrected ? 3 : 2)}   A.  John Smith.
         {(corrected ? 4 : 3)}   Q.  I'm handing you Exhibit 12.
         {(corrected ? 5 : 4)}       (Exhibit 12 was marked for identification.)
         {(corrected ? 6 : 5)}   Q.  Do you recognize it?
         {(corrected ? 7 : 6)}   A.  {(corrected ? "Yes, I do." : "Yes.")}
        """ + "\n\f" + """
                                                             3
         1   Q.  And Exhibit 14?
         2   A.  That is the contract.
         3   Q.  Thank you.
        """;

    /// <summary>
    /// Writes the text into the test folder and returns the full path, so a call can be passed
    /// straight to a loader.
    /// </summary>
    private string Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>A project with the three-page deposition loaded the way `transcript import --deponent Smith --date 2026-01-05` loads it.</summary>
    private (Project Project, Transcript Transcript) Loaded(string name = "case.begwb")
    {
        // The project is not disposed here. Each test takes ownership with a using declaration,
        // and a second project can be loaded under another name.
        var project = Project.Create(Path.Combine(_dir, name));
        var loaded = TranscriptLoader.Load(project, Write("depo.txt", Depo(false)),
            new TranscriptImportOptions { Deponent = "Smith", TakenOn = "01/05/2026" });
        // The single text file yields one transcript, so Single also checks that nothing extra was
        // split off.
        return (project, loaded.Single().Transcript);
    }

    [Fact]
    public void Import_then_list_shows_the_pages_and_lines()
    {
        var (project, t) = Loaded();
        using var _ = project;
        var listed = Assert.Single(project.Transcripts.All());
        Assert.Equal(t.Id, listed.Id);
        Assert.Equal("Smith (2026-01-05)", listed.Title);
        // 16 is the line total of the three pages. The title pairs the deponent with the date
        // rewritten in year-month-day order.
        Assert.Equal((1, 3, 16), (listed.FirstPage, listed.LastPage, listed.LineCount));
        var lines = project.Transcripts.Lines(t.Id);
        Assert.Equal("A.  John Smith.", lines.Single(l => l.At == new PageLine(2, 2)).Text.Trim());
    }

    [Fact]
    public void Correcting_moves_the_note_with_its_line_and_reports_it()
    {
        var (project, t) = Loaded();
        using var _ = project;
        // The note covers 2:3 to 2:5. The inserted line shifts it to 2:4 to 2:6, which must show
        // up as one Moved entry and raise the transcript to revision 2.
        project.Transcripts.AddNote(t.Id, new LineRange(new(2, 3), new(2, 5)), "key", "#FFE08A");
        var (report, _) = TranscriptLoader.LoadCorrected(project, t.Id, Write("depo2.txt", Depo(true)));

        var note = Assert.Single(project.Transcripts.Notes(t.Id));
        Assert.Equal("2:4-2:6", note.Range.ToString());
        var entry = Assert.Single(report.Entries);
        Assert.Equal(("Note", "2:3-2:5", "2:4-2:6", LineFate.Moved), (entry.What, entry.From, entry.To, entry.Fate));
        Assert.Contains("1 corrected", report.Summary);
        Assert.Contains("1 added", report.Summary);
        Assert.Equal(2, project.Transcripts.Get(t.Id)!.Revision);
    }

    [Fact]
    public void A_corrected_line_is_flagged_and_keeps_its_video_time()
    {
        var (project, t) = Loaded();
        using var _ = project;
        // A 5000 ms time goes on 2:6, the "Yes." answer, together with a single media entry. A
        // designation is placed on that same line before the text is replaced.
        project.Transcripts.ApplySync(t.Id, [new TranscriptLine(2, 6, "", null, 5000, 0)], [new TranscriptMedia(0, "depo.mp4", null)]);
        var plaintiff = project.Transcripts.AddType("Plaintiff", "#2F6FD0", DesignationKind.Designation, "Plaintiff");
        project.Transcripts.AddDesignation(t.Id, plaintiff.Id, LineRange.Of(new(2, 6), new(2, 6)), "");
        // The corrected answer moves to 2:7 with new text. Its designation and its video time must
        // move with it, and the report holds one ChangedText entry.
        var report = project.Transcripts.ReplaceText(t.Id, TranscriptReader.Read(Write("depo2.txt", Depo(true)))[0].Lines, t);

        Assert.Equal(LineFate.ChangedText, Assert.Single(report.Entries).Fate);
        Assert.Equal("2:7", project.Transcripts.Designations(t.Id).Single().Range.ToString());
        Assert.Equal(5000, project.Transcripts.Lines(t.Id).Single(l => l.At == new PageLine(2, 7)).TimeMs);
    }

    [Fact]
    public void Sync_puts_video_times_on_the_lines()
    {
        var (project, t) = Loaded();
        using var _ = project;
        // Two lines match the transcript, and the page 9 line matches none. That gives 2 synced
        // out of 16 and a note starting "1 timed lines".
        var xml = Write("dvt.xml", """
            <OpenDVT><Information><Deponent><FirstName>John</FirstName><LastName>Smith</LastName></Deponent></Information>
            <Lines>
              <Line><PageNo>2</PageNo><LineNo>1</LineNo><Text>Q.  Please state your name.</Text><TimeMs>1000</TimeMs><Stream>0</Stream></Line>
              <Line><PageNo>2</PageNo><LineNo>2</LineNo><Text>A.  John Smith.</Text><TimeMs>3500</TimeMs><Stream>0</Stream></Line>
              <Line><PageNo>9</PageNo><LineNo>1</LineNo><Text>Nowhere.</Text><TimeMs>9000</TimeMs><Stream>0</Stream></Line>
            </Lines>
            <Streams><Stream ID="0"><URI>depo.mp4</URI><DurationMs>60000</DurationMs></Stream></Streams></OpenDVT>
            """);
        var (synced, total, notes) = TranscriptLoader.LoadSync(project, t.Id, xml);

        Assert.Equal((2, 16), (synced, total));
        Assert.Contains(notes, n => n.StartsWith("1 timed lines"));
        Assert.True(project.Transcripts.Get(t.Id)!.HasSync);
        var lines = project.Transcripts.Lines(t.Id);
        // The duration of 2:1 is 3500 − 1000 = 2500 ms, the gap to the next timed line.
        Assert.Equal(2500, new LineTiming(lines).Duration([lines.ToList().FindIndex(l => l.At == new PageLine(2, 1))]));
    }

    [Fact]
    public void Designations_exported_come_back_in_the_same()
    {
        var (project, t) = Loaded();
        using var _ = project;
        var store = project.Transcripts;
        // One designation covers 2:1 to 2:6. Its objection is sustained in part on 2:5 to 2:6, and
        // a counter covers 3:1 to 3:2, so Export writes three rows.
        var plaintiff = store.AddType("Plaintiff", "#2F6FD0", DesignationKind.Designation, "Plaintiff");
        var objection = store.AddType("Defense objection", "#B42346", DesignationKind.Objection, "Defense");
        var counter = store.AddType("Defense counter", "#C2410C", DesignationKind.Counter, "Defense");
        var d = store.AddDesignation(t.Id, plaintiff.Id, LineRange.Of(new(2, 1), new(2, 6)), "opening");
        var o = store.AddResponse(d.Id, objection.Id, DesignationKind.Objection, null, "Hearsay", "");
        store.SetRuling(o.Id, RulingOutcome.SustainedInPart, LineRange.Of(new(2, 5), new(2, 6)), "", "");
        store.AddResponse(d.Id, counter.Id, DesignationKind.Counter, LineRange.Of(new(3, 1), new(3, 2)), "", "completeness");
        var first = Path.Combine(_dir, "out.csv");
        Assert.Equal(3, DesignationFile.Export(project, t.Id, first));

        // Importing into a second project with the same transcript must give one of each item.
        // Exporting again must then give a file identical to the first.
        var (other, copy) = Loaded("other.begwb");
        using var __ = other;
        var result = DesignationFile.Import(other, copy.Id, first);
        Assert.Equal((1, 1, 1, 1), (result.Designations, result.Counters, result.Objections, result.Rulings));
        var second = Path.Combine(_dir, "back.csv");
        DesignationFile.Export(other, copy.Id, second);
        Assert.Equal(File.ReadAllText(first), File.ReadAllText(second));

        // Only designated and played are checked. 8 matches the six designated plus two countered
        // lines, and 6 is that total less the two lines of the sustained part.
        var (_, designated, played, _, _) = other.Transcripts.DesignationSet(copy.Id).Totals(other.Transcripts.Lines(copy.Id));
        Assert.Equal((8, 6), (designated, played));
    }

    [Fact]
    public void Reports_are_written_as_pdf_and_xlsx()
    {
        var (project, t) = Loaded();
        using var _ = project;
        var type = project.Transcripts.AddType("Plaintiff", "#2F6FD0", DesignationKind.Designation, "Plaintiff");
        project.Transcripts.AddDesignation(t.Id, type.Id, LineRange.Of(new(2, 1), new(2, 6)), "");
        project.Transcripts.AddNote(t.Id, LineRange.Of(new(2, 3), new(2, 4)), "key", "#FFE08A");
        // Both formats count the one designation. The annotated transcript returns 3, the page
        // count, and the exhibit index returns the two catalog exhibits. The PDF is checked only
        // by its leading "%PDF" bytes.
        Assert.Equal(1, TranscriptReports.DesignationReport(project, t.Id, Path.Combine(_dir, "d.pdf")));
        Assert.Equal(1, TranscriptReports.DesignationReport(project, t.Id, Path.Combine(_dir, "d.xlsx")));
        Assert.Equal(3, TranscriptReports.AnnotatedTranscript(project, t.Id, Path.Combine(_dir, "a.pdf")));
        Assert.Equal(2, TranscriptReports.ExhibitIndex(project, t.Id, Path.Combine(_dir, "e.xlsx")));
        Assert.Equal("%PDF", File.ReadAllText(Path.Combine(_dir, "a.pdf"))[..4]);
    }

    [Fact]
    public void Exhibits_are_found_with_the_index_and_linked_from_a_folder()
    {
        var (project, t) = Loaded();
        using var _ = project;
        // Exhibit 12 is first marked at 2:3 and mentioned again at 2:4. Exhibit 14 is first marked
        // at 3:1.
        var catalog = project.Transcripts.ExhibitCatalog(t.Id);
        Assert.Equal(["12", "14"], catalog.Select(e => e.Key));
        var twelve = catalog[0];
        Assert.Equal(("Exhibit 12", "Email from Smith to Jones", "ABC000123", "2:3"),
            (twelve.Name, twelve.Description, twelve.Bates, twelve.FirstMarked.ToString()));
        Assert.Equal("2:3, 2:4", twelve.References());
        Assert.Equal(("Contract", "3:1"), (catalog[1].Description, catalog[1].FirstMarked.ToString()));

        var folder = Directory.CreateDirectory(Path.Combine(_dir, "exhibits")).FullName;
        File.WriteAllText(Path.Combine(folder, "Exhibit 12.pdf"), "");
        File.WriteAllText(Path.Combine(folder, "Exhibit 13.pdf"), "");
        // The folder also holds Exhibit 13.pdf, which has no catalog entry, so only Exhibit 12 is
        // linked. That link applies to the whole workspace, and Exhibit 14 stays unlinked.
        var matches = project.Transcripts.MatchFolder(folder, catalog.Select(e => (e.Key, e.Label)).ToList());
        Assert.Equal(1, project.Transcripts.LinkWorkspaceExhibits(matches));

        var linked = project.Transcripts.ExhibitCatalog(t.Id);
        Assert.Equal((true, true, "Exhibit 12.pdf"), (linked[0].Link!.IsLinked, linked[0].Link!.ForWholeWorkspace, Path.GetFileName(linked[0].Link!.FilePath)));
        Assert.False(linked[1].Link!.IsLinked);
    }

    [Fact]
    public void Cites_and_exhibit_names_read_every_way_they_are_written()
    {
        // A reversed range is put in order, a short end like "-9" stays on the start page, and a
        // single cite has equal ends. A cite without a colon is rejected.
        Assert.True(LineRange.TryParse("13:2-12:4", out var r) && r.ToString() == "12:4-13:2");
        Assert.True(LineRange.TryParse("12:4-9", out r) && r.ToString() == "12:4-12:9");
        Assert.True(LineRange.TryParse("12:4", out r) && r.From == r.To);
        Assert.False(LineRange.TryParse("12-4", out _));
        // Defense forms all normalize to D1, the plaintiff form drops its zeros, and a bare
        // exhibit keeps its number. "Exhibit is" in the found line yields no match.
        Assert.Equal(["D1", "D1", "D1", "P3", "12"], new[] { "D-1", "Defense 1", "DX-1", "Plaintiff's Exhibit 003", "Exhibit 12" }.Select(ExhibitFinder.Normalize));
        var found = ExhibitFinder.Find([new TranscriptLine(4, 2, "Q.  Defendant's Exhibit 4 and PX-3, not Exhibit is.", null, null, null)]);
        Assert.Equal(["Defense Exhibit 4", "Plaintiff's Exhibit 3"], found.Select(m => ExhibitFinder.Name(m.Label)));
        // Text that starts with a known ruling parses to that outcome even with a cite after it,
        // and an unknown word gives null.
        Assert.Equal(RulingOutcome.SustainedInPart, DesignationRuling.Parse("Sustained in part (15:1-15:4 out)"));
        Assert.Null(DesignationRuling.Parse("granted"));
    }

    [Fact]
    public void A_locked_transcript_is_never_read()
    {
        // The file is seeded random bytes with three fixed values written at its start. The seed
        // keeps every run identical.
        var bytes = new byte[4096];
        new Random(7).NextBytes(bytes);
        BitConverter.GetBytes(1024u).CopyTo(bytes, 0);
        BitConverter.GetBytes(4000u).CopyTo(bytes, 4);
        BitConverter.GetBytes(100u).CopyTo(bytes, 8);
        var path = Path.Combine(_dir, "smith.ptx");
        File.WriteAllBytes(path, bytes);
        Write("smith.txt", Depo(false));

        // The reader must refuse the file and name the text file beside it. Plan must choose that
        // text file in its place.
        var locked = Assert.Throws<LockedTranscriptException>(() => TranscriptReader.Read(path));
        Assert.EndsWith("smith.txt", locked.Message.TrimEnd('.'));
        Assert.Equal("smith.txt", Path.GetFileName(Assert.Single(TranscriptFiles.Plan([path])).Path));
    }
}
