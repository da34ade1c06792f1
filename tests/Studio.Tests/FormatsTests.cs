/*
 * Drives the load-file formats end to end against a fresh temp folder per test. A Concordance
 * volume of DAT rows, OPT lines and page images is built on disk, then imported through the same
 * probe, suggest and run sequence the command line uses. The imported project is checked directly
 * or after going out through Exporter.Run and back in. Further cases cover overlays, duplicate OPT
 * lines, delimiter detection, Excel time formats, broken rows, quoting, relinking, natives with
 * their metadata, spreadsheet redaction, profiles and path resolution.
 */
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats;

namespace Studio.Tests;

public sealed class FormatsTests : IDisposable
{
    /// <summary>
    /// The Concordance field delimiter and quote character, taken from DelimitedFormat so the rows
    /// written here match what its reader expects.
    /// </summary>
    private const char D = DelimitedFormat.ConcordanceDelimiter, Q = DelimitedFormat.ConcordanceQuote;
    /// <summary>
    /// A GUID in the name keeps parallel test classes and runs from sharing a folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "formats-tests-" + Guid.NewGuid().ToString("N"));

    public FormatsTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        // An IOException while deleting is swallowed so that a file still held open does not fail
        // the test after its asserts passed.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    private string At(string name) => Path.Combine(_folder, name);

    /// <summary>A Concordance row: every value in þ quotes, split by the DC4 delimiter.</summary>
    private static string Row(params string[] values) => string.Join(D, values.Select(v => Q + v + Q));

    /// <summary>A volume: a DAT with a header and the rows given, an OPT naming each document's pages
    /// with Windows relative paths, and the page images behind them.</summary>
    private (string Dat, string Opt) Volume(params (string Id, int Pages, string Custodian)[] docs)
    {
        // The tuple's Id is not written anywhere; each document's BegBates and EndBates come from
        // the running page counter. For example, ("ABC000001", 2) then ("ABC000003", 1) gives
        // pages 1 and 2, then page 3, and rows ABC000001–ABC000002 and ABC000003–ABC000003.
        var dat = At("VOL001.dat");
        var lines = new List<string> { Row("BegBates", "EndBates", "Custodian") };
        var opt = new List<string>();
        // The page counter runs across all documents, so page names never repeat within the
        // volume.
        var page = 1;
        foreach (var (id, pages, custodian) in docs)
        {
            var first = page;
            for (var p = 0; p < pages; p++, page++)
            {
                var name = $"ABC{page:D6}";
                Directory.CreateDirectory(At("IMAGES/001"));
                File.WriteAllBytes(At($"IMAGES/001/{name}.tif"), [0x49, 0x49, 0x2A, 0]);
                // OPT columns: page id, volume, a relative Windows path, Y on a document's first
                // page, then the page count on that first page only; later pages leave both blank.
                opt.Add($"{name},VOL001,.\\IMAGES\\001\\{name}.tif,{(p == 0 ? "Y" : "")},,,{(p == 0 ? pages : "")}");
            }
            // page has already moved one past the last page, so page - 1 is this document's
            // EndBates.
            lines.Add(Row($"ABC{first:D6}", $"ABC{page - 1:D6}", custodian));
        }
        File.WriteAllLines(dat, lines, TextEncodings.Utf8);
        File.WriteAllLines(At("VOL001.opt"), opt);
        return (dat, At("VOL001.opt"));
    }

    /// <summary>The import as the command line joins it: the data file probed, its columns suggested, then run.</summary>
    private static ImportResult Import(Project project, string? dat, string? opt, ImportMode mode = ImportMode.Append)
    {
        var settings = new ImportSettings { DataFile = dat, ImageFile = opt, Mode = mode };
        // The null-forgiving Value expects the image file to have an extension ImageLoadFile
        // recognises.
        if (opt != null) settings.ImageKind = ImageLoadFile.KindFromExtension(opt)!.Value;
        if (dat != null)
        {
            settings.DataKind = DataFiles.KindFromExtension(dat);
            settings.DataFormat = DelimitedFormat.Detect(dat);
            // The probe reads every record as a sample for column suggestion, then is disposed;
            // Importer.Run opens the data file again itself.
            using var probe = DataFiles.Open(dat, settings.DataKind, settings.DataFormat, null);
            var header = probe.ReadHeader()!;
            var sample = new List<string[]>();
            while (probe.Read() is { } record) sample.Add(record.Values);
            // Dates in the sample are read month first when suggesting column types.
            settings.Columns = ImportSettings.SuggestColumns(header, sample, DateOrder.MonthFirst, project);
        }
        return Importer.Run(project, settings);
    }

    [Fact]
    public void DatAndOptComeInAsDocumentsWithTheirPagesLinked()
    {
        // Three pages in all: ABC000001 and ABC000002 for the first document, ABC000003 for the
        // second.
        var (dat, opt) = Volume(("ABC000001", 2, "Smith"), ("ABC000003", 1, "Jones"));
        using var project = Project.Create(At("p.begwb"));

        var result = Import(project, dat, opt);

        Assert.Empty(result.BadRecords);
        Assert.Equal(2, result.Added);
        Assert.Equal(0, result.MissingFiles);
        var docs = project.Documents.All(DocumentParts.Pages).ToList();
        Assert.Equal(["ABC000001", "ABC000003"], docs.Select(d => d.DocId));
        Assert.Equal("Smith", docs[0]["Custodian"]);
        Assert.Equal(["ABC000001", "ABC000002"], docs[0].Pages.Select(p => p.Identifier));
        // The OPT's Windows paths lead to the images on this machine.
        Assert.All(docs.SelectMany(d => d.Pages), p => Assert.True(File.Exists(p.ImagePath), p.ImagePath));
    }

    [Fact]
    public void AnExportedVolumeComesBackAsTheSameDocumentsPagesAndValues()
    {
        var (dat, opt) = Volume(("ABC000001", 2, "Smith"), ("ABC000003", 1, "Jones"));
        using var project = Project.Create(At("p.begwb"));
        Import(project, dat, opt);

        // CopyFiles makes the export copy each page image into the output folder, one copy per
        // page.
        var settings = new ExportSettings { OutputFolder = At("out"), Columns = ExportSettings.DefaultColumns(project), CopyFiles = true };
        var exported = Exporter.Run(project, settings);
        Assert.Equal(2, exported.Documents);
        // Two pages for the first document plus one for the second gives three copied files.
        Assert.Equal(3, exported.FilesCopied);

        using var again = Project.Create(At("again.begwb"));
        // The export is expected to write exactly one .dat and one .opt, which are fed back in as
        // a new import.
        var back = Import(again, exported.WrittenFiles.Single(f => f.EndsWith(".dat")), exported.WrittenFiles.Single(f => f.EndsWith(".opt")));

        Assert.Empty(back.BadRecords);
        Assert.Equal(0, back.MissingFiles);
        var before = project.Documents.All(DocumentParts.Pages).ToList();
        var after = again.Documents.All(DocumentParts.Pages).ToList();
        Assert.Equal(before.Select(d => d.DocId), after.Select(d => d.DocId));
        Assert.Equal(before.Select(d => d["Custodian"]), after.Select(d => d["Custodian"]));
        Assert.Equal(before.SelectMany(d => d.Pages.Select(p => p.Identifier)), after.SelectMany(d => d.Pages.Select(p => p.Identifier)));
        // The pages now point at the copies in the exported volume.
        Assert.All(after.SelectMany(d => d.Pages), p => Assert.StartsWith(At("out"), p.ImagePath));
    }

    [Fact]
    public void ASavedExportProfileLoadsBackWithItsRenamedColumns()
    {
        using var project = Project.Create(At("p.begwb"));
        // The export column renames Custodian to Owner; the round trip must keep both the header
        // and the source.
        var settings = new ExportSettings { OutputFolder = At("out"), Columns = [new ExportColumn(Header: "Owner", Source: "Custodian")] };
        var saved = LoadFileProfiles.Save(ExportProfile.From("mine", settings), At("mine.begexport"));

        var loaded = new ExportSettings { OutputFolder = At("out") };
        // Save returns the path it wrote, which LoadExport reads back before applying the profile
        // onto fresh settings.
        LoadFileProfiles.LoadExport(saved).ApplyTo(loaded, project);
        Assert.Equal(settings.Columns, loaded.Columns);
    }

    [Fact]
    public void AnEdrmXmlVolumeCarriesItsPagesWithoutAnImageFile()
    {
        var (dat, opt) = Volume(("ABC000001", 2, "Smith"), ("ABC000003", 1, "Jones"));
        using var project = Project.Create(At("p.begwb"));
        Import(project, dat, opt);

        var exported = Exporter.Run(project, new ExportSettings
        {
            OutputFolder = At("out"), Columns = ExportSettings.DefaultColumns(project), CopyFiles = true,
            DataKind = DataFileKind.EdrmXml, ImageFiles = [],
        });
        using var again = Project.Create(At("again.begwb"));
        // Passing no image file proves the page links travel inside the EDRM XML itself.
        var back = Import(again, exported.WrittenFiles.Single(), null);

        Assert.Equal(0, back.MissingFiles);
        var docs = again.Documents.All(DocumentParts.Pages).ToList();
        Assert.Equal(["ABC000001", "ABC000003"], docs.Select(d => d.DocId));
        Assert.Equal("Jones", docs[1]["Custodian"]);
        Assert.Equal(["ABC000001", "ABC000002"], docs[0].Pages.Select(p => p.Identifier));
        Assert.All(docs.SelectMany(d => d.Pages), p => Assert.True(File.Exists(p.ImagePath), p.ImagePath));
    }

    [Fact]
    public void AFolderOfNativesComesInWithTheirMetadata()
    {
        var folder = At("natives");
        Directory.CreateDirectory(folder);
        // A minimal .docx: core properties carry title, creator and created time, app properties
        // carry company and page count, and the body is an empty document element.
        using (var zip = System.IO.Compression.ZipFile.Open(Path.Combine(folder, "memo.docx"), System.IO.Compression.ZipArchiveMode.Create))
        {
            using (var core = new StreamWriter(zip.CreateEntry("docProps/core.xml").Open()))
                core.Write("""<cp:coreProperties xmlns:cp="http://schemas.openxmlformats.org/package/2006/metadata/core-properties" xmlns:dc="http://purl.org/dc/elements/1.1/" xmlns:dcterms="http://purl.org/dc/terms/"><dc:title>Budget memo</dc:title><dc:creator>Pat Lee</dc:creator><dcterms:created>2021-03-04T05:06:07Z</dcterms:created></cp:coreProperties>""");
            using (var app = new StreamWriter(zip.CreateEntry("docProps/app.xml").Open()))
                app.Write("""<Properties xmlns="http://schemas.openxmlformats.org/officeDocument/2006/extended-properties"><Company>Acme</Company><Pages>3</Pages></Properties>""");
            using (var body = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
                body.Write("<w:document/>");
        }
        // Header lines end in CRLF and an empty line separates the headers from the body, as an
        // RFC 5322 message requires.
        File.WriteAllText(Path.Combine(folder, "note.eml"),
            "From: Ann <ann@example.com>\r\nTo: bob@example.com\r\nSubject: Lunch\r\nDate: Tue, 2 Mar 2021 10:00:00 +0000\r\nMessage-ID: <1@example.com>\r\n\r\nSee you.\r\n");
        using (var pdf = new PdfSharp.Pdf.PdfDocument())
        {
            pdf.Info.Title = "Annual report";
            pdf.AddPage();
            pdf.Save(Path.Combine(folder, "report.pdf"));
        }
        using var project = Project.Create(At("p.begwb"));

        // MetadataGroups.All asks for every metadata group the extractor knows, so title, company
        // and email subject all reach fields.
        var result = FolderImport.Run(project, new FolderImportSettings { Folder = folder, Kind = FolderKind.Natives, Metadata = Studio.Formats.Metadata.MetadataGroups.All });

        Assert.Equal(3, result.Added);
        // Documents are keyed by their FileName field so each native's values can be checked by
        // name.
        var docs = project.Documents.All(DocumentParts.Files).ToDictionary(d => (string)d["FileName"]!);
        Assert.Equal("Budget memo", docs["memo.docx"]["Title"]);
        Assert.Equal("Acme", docs["memo.docx"]["Company"]);
        Assert.Equal("Lunch", docs["note.eml"]["EmailSubject"]);
        Assert.Equal("Annual report", docs["report.pdf"]["Title"]);
        Assert.All(docs.Values, d => Assert.True(File.Exists(d.Native!.Path)));
    }

    [Fact]
    public void AMarkedSpreadsheetGoesOutWithItsMarksReplaced()
    {
        Directory.CreateDirectory(At("natives"));
        // Row 1 holds the header, so the data values land in row 2: B2 is the salary and C2 the
        // note.
        using (var sheet = new ExcelWriter(At("natives/pay.xlsx"), "Pay"))
        {
            sheet.WriteHeader("Name", "Salary", "Note");
            sheet.Write("Ann", "90000", "ask Bob's secret code");
        }
        using var project = Project.Create(At("p.begwb"));
        FolderImport.Run(project, new FolderImportSettings { Folder = At("natives"), Kind = FolderKind.Natives });
        var doc = project.Documents.All(DocumentParts.Files).Single();
        // An area redaction with empty replacement text is expected to come out as REDACTED in the
        // exported copy.
        project.NativeRedactions.AddArea(doc.RowId, "Pay", "B2", "", "test");
        // A text redaction swaps only the matched word inside the cell, keeping the rest of the
        // note.
        project.NativeRedactions.AddText(doc.RowId, "Pay", "C2", "secret", "PRIVATE", "test");

        var exported = Exporter.Run(project, new ExportSettings { OutputFolder = At("out"), Columns = ExportSettings.DefaultColumns(project), CopyFiles = true });

        var copy = Directory.GetFiles(At("out"), "*.xlsx", SearchOption.AllDirectories).Single();
        var text = Studio.Formats.Natives.Sheets.SpreadsheetText.Extract(copy);
        // The extracted text joins cells with tabs, so both marks appear in place in the one data
        // row.
        Assert.Contains("Ann\tREDACTED\task Bob's PRIVATE code", text);
        Assert.DoesNotContain("90000", text);
        // The text file is made from the redacted copy too.
        Assert.Equal(text, File.ReadAllText(Directory.GetFiles(At("out"), "*.txt", SearchOption.AllDirectories).Single()));
        Assert.Empty(exported.Warnings);
    }

    [Fact]
    public void RelinkPreviewsThenMovesThePagesToWhereTheFilesAreNow()
    {
        var (dat, opt) = Volume(("ABC000001", 2, "Smith"));
        using var project = Project.Create(At("p.begwb"));
        Import(project, dat, opt);
        Directory.Move(At("IMAGES"), At("moved"));
        var remap = new PathRemap(At("IMAGES"), At("moved"));

        // apply: false only counts: two image files, none found at the old path, both found after
        // the remap, two that would change, nothing applied.
        var preview = FileRelinker.Run(project, [LinkedKind.Images], null, remap, apply: false);
        Assert.Equal((2L, 0L, 2L, 2L, false), (preview.Files, preview.FoundBefore, preview.FoundAfter, preview.Changed, preview.Applied));
        // After the preview the pages still point at the moved-away paths, proving the preview
        // wrote nothing.
        Assert.All(project.Documents.All(DocumentParts.Pages).Single().Pages, p => Assert.False(File.Exists(p.ImagePath)));

        // Run again without apply: false, the page paths are rewritten under the new folder.
        FileRelinker.Run(project, [LinkedKind.Images], null, remap);
        Assert.All(project.Documents.All(DocumentParts.Pages).Single().Pages, p => Assert.StartsWith(At("moved"), p.ImagePath));
    }

    [Fact]
    public void OverlayChangesValuesAndAddsNoDocument()
    {
        var (dat, _) = Volume(("ABC000001", 1, "Smith"), ("ABC000002", 1, "Jones"));
        using var project = Project.Create(At("p.begwb"));
        Import(project, dat, null);

        var overlay = At("overlay.dat");
        // ABC000002 exists and gets a new custodian; ABC000009 matches no document in the project.
        File.WriteAllLines(overlay, [Row("BegBates", "Custodian"), Row("ABC000002", "Brown"), Row("ABC000009", "Green")], TextEncodings.Utf8);
        var result = Import(project, overlay, null, ImportMode.Overlay);

        // In overlay mode an unmatched id adds nothing, so only one document is updated and the
        // count stays at two.
        Assert.Equal(0, result.Added);
        Assert.Equal(1, result.Updated);
        Assert.Equal(2, project.Documents.Count);
        Assert.Equal("Brown", project.Documents.Find("ABC000002")!["Custodian"]);
    }

    [Fact]
    public void AnImageFileListingADocumentTwiceBringsItInOnce()
    {
        var (_, opt) = Volume(("ABC000001", 1, "Smith"), ("ABC000002", 1, "Jones"));
        // Appending the first OPT line again lists ABC000001's page a second time.
        File.AppendAllLines(opt, [File.ReadLines(opt).First()]);
        using var project = Project.Create(At("p.begwb"));

        var result = Import(project, null, opt);

        // The repeated line must not create a third document or count as a bad record.
        Assert.Equal(2, result.Added);
        Assert.Empty(result.BadRecords);
        Assert.Equal(["ABC000001", "ABC000002"], project.Documents.All(DocumentParts.Pages).Select(d => d.DocId));
    }

    [Fact]
    public void ASemicolonFileIsTakenAsTheSemicolonLayoutAndItsDollarAmountsAsNumbers()
    {
        // The quoted fee contains a comma and the Tags value a comma too, yet semicolons split
        // every line, which detection has to see.
        File.WriteAllLines(At("fees.csv"), ["Id;Fee;Tags", "1;\"$1,234.50\";\"a,b\"", "2;$7;c"]);

        var format = DelimitedFormat.Detect(At("fees.csv"));

        Assert.Equal("Semicolon", format.MatchingPreset()?.Name);
        // An empty Check result means the detected delimiter, quote and separator characters do
        // not clash.
        Assert.Empty(DelimiterChars.Check(format));
        // The dollar sign and thousands comma are dropped, so "$1,234.50" parses as 1234.50.
        Assert.True(ValueParser.TryParse(FieldType.Decimal, "$1,234.50", DateOrder.MonthFirst, format.MultiValueSeparator, out var fee, out _));
        Assert.Equal(1234.50m, fee);
    }

    [Fact]
    public void ElapsedHoursInAWorkbookKeepTheirWholeDays()
    {
        // Style 0 uses built-in number format 46, which ECMA-376 defines as [h]:mm:ss, and style 1
        // uses the custom [h]:mm at id 164. Both are elapsed-time formats that let hours run past
        // 24.
        const string Ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
        using (var zip = System.IO.Compression.ZipFile.Open(At("hours.xlsx"), System.IO.Compression.ZipArchiveMode.Create))
            foreach (var (name, xml) in new[]
            {
                ("xl/workbook.xml", $"<workbook {Ns}><sheets><sheet name=\"Hours\"/></sheets></workbook>"),
                ("xl/styles.xml", $"<styleSheet {Ns}><numFmts><numFmt numFmtId=\"164\" formatCode=\"[h]:mm\"/></numFmts><cellXfs><xf numFmtId=\"46\"/><xf numFmtId=\"164\"/></cellXfs></styleSheet>"),
                ("xl/worksheets/sheet1.xml", $"<worksheet {Ns}><sheetData><row r=\"1\"><c r=\"A1\" s=\"0\"><v>1.5</v></c><c r=\"B1\" s=\"1\"><v>2.25</v></c></row></sheetData></worksheet>"),
            })
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(xml);

        using var reader = ExcelReader.Open(At("hours.xlsx"));

        // Cell values count days: 1.5 days is 36 hours and 2.25 days is 54 hours. Both come out as
        // hours:minutes:seconds without wrapping at a day.
        Assert.Equal(["36:00:00", "54:00:00"], reader.Read()!.Values);
    }

    [Fact]
    public void ABrokenRowIsReportedWithItsLineAndTheOthersComeIn()
    {
        var dat = At("broken.dat");
        // The third row has three values under a two-column header.
        File.WriteAllLines(dat, [Row("BegBates", "Custodian"), Row("ABC000001", "Smith"), Row("ABC000002", "Jones", "extra"), Row("ABC000003", "Brown")],
            TextEncodings.Utf8);
        using var project = Project.Create(At("p.begwb"));

        var result = Import(project, dat, null);

        var bad = Assert.Single(result.BadRecords);
        Assert.Equal(3, bad.LineNumber);
        Assert.Equal(["ABC000002", "Jones", "extra"], bad.Values);
        Assert.Equal(2, project.Documents.Count);
    }

    [Fact]
    public void QuotedValuesKeepTheirDelimitersQuotesAndLineBreaks()
    {
        var csv = DelimitedFormat.Csv;
        // The note is quoted and holds a comma, doubled quotes and a CRLF inside the quotes.
        using var reader = new DelimitedReader(new StringReader("id,note\r\n1,\"a, \"\"b\"\"\r\nc\"\r\n2,plain\r\n"), csv);

        Assert.Equal(["id", "note"], reader.ReadHeader()!);
        var first = reader.Read()!;
        // The doubled quotes collapse to one and the quoted line break stays inside the value
        // instead of ending the record.
        Assert.Equal(["1", "a, \"b\"\r\nc"], first.Values);
        Assert.Equal(["2", "plain"], reader.Read()!.Values);
        Assert.Null(reader.Read());
    }

    [Fact]
    public void WindowsPathsResolveHereThroughRemapsAndByTheirTail()
    {
        Directory.CreateDirectory(At("VOL001/IMAGES"));
        File.WriteAllText(At("VOL001/IMAGES/a.tif"), "");
        // The remap replaces the X:\old prefix with the test folder; AddBase gives a folder to
        // look under for paths no remap covers.
        var resolver = new PathResolver([new PathRemap(@"X:\old", _folder)]);
        resolver.AddBase(_folder);

        Assert.Equal(At("VOL001/IMAGES/a.tif"), resolver.Resolve(@"X:\old\VOL001\IMAGES\a.tif"));
        // No remap matches D:\Productions, so the file is expected to be found by the trailing
        // VOL001\IMAGES\a.tif part under the added base.
        Assert.Equal(At("VOL001/IMAGES/a.tif"), resolver.Resolve(@"D:\Productions\VOL001\IMAGES\a.tif"));
        // A relative Windows path is resolved against the base folder.
        Assert.Equal(At("VOL001/IMAGES/a.tif"), resolver.Resolve(@".\VOL001\IMAGES\a.tif"));
        // All three lookups succeeded, so nothing was counted as missing.
        Assert.Equal(0, resolver.Missing);
    }
}
