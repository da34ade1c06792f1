/*
 * Builds page images and PDF pages, runs them through the export and the image scripts, and
 * measures the results by counting dark pixels inside boxes given in inches. Sample and PdfSample
 * create the inputs, Export runs Exporter.Run and collects the images it wrote, and Dark reads any
 * page of a TIFF, PDF or other image back. Further checks read the output file structure through
 * LibTiff, PdfSharp and PdfPig. Each test works inside its own temp folder.
 */
using System.Drawing;
using System.Drawing.Imaging;
using BitMiracle.LibTiff.Classic;
using PdfSharp.Pdf.IO;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats;
using Studio.Imaging;
using Studio.Imaging.Scripts;
using Studio.Scripting;

namespace Studio.Tests;

/// <summary>Page images as the export and the image scripts change them: stamps, redactions, exhibit
/// stamps, and the TIFF and PDF they are saved as.</summary>
public sealed class ImagingTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "imaging-tests-" + Guid.NewGuid().ToString("N"));

    public ImagingTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// The underscore keeps this helper from clashing with System.IO.Path.
    /// </summary>
    private string Path_(string name) => Path.Combine(_folder, name);

    /// <summary>A project with one document of two black-and-white letter pages at 100 dpi, each a line
    /// of text at the top.</summary>
    private Project Sample()
    {
        var project = Project.Create(Path_("case.begwb"));
        var doc = new Document("DOC001");
        for (var i = 0; i < 2; i++)
        {
            // 850 by 1100 pixels at 100 dpi is an 8.5 by 11 inch letter page, and the text drawn
            // at pixel 100, 100 sits one inch in from the top left.
            using var page = new Bitmap(850, 1100, PixelFormat.Format24bppRgb);
            page.SetResolution(100, 100);
            using (var g = Graphics.FromImage(page))
            {
                g.Clear(Color.White);
                g.DrawString("Page " + (i + 1), new Font("Arial", 24), Brushes.Black, 100, 100);
            }
            // Pages are turned to one bit per pixel before saving, so stamps and redactions are
            // drawn on bilevel images.
            using var bits = RasterEditor.ToBilevel(page);
            var path = Path_($"p{i + 1}.tif");
            RasterEditor.SaveTiff(bits, path);
            // Identifiers come out as ABC0000001 and ABC0000002.
            doc.Pages.Add(new Page { Identifier = $"ABC{i + 1:0000000}", ImagePath = path });
        }
        using var writer = project.Documents.BeginWrite("test pages");
        writer.Add(doc);
        writer.Complete();
        return project;
    }

    private List<string> Export(Project project, IExportImageProcessor? processor, IExportImageWriter? writer = null)
    {
        var output = Path_("out");
        Exporter.Run(project, new ExportSettings { OutputFolder = output, CopyFiles = true, Columns = [new ExportColumn("DocID", "DocID")], ImageProcessor = processor, ImageWriter = writer });
        // Only files under an IMAGES folder count, sorted ordinally so the list has a fixed order
        // for images[0] and images[1].
        return [.. Directory.GetFiles(output, "*", SearchOption.AllDirectories)
            .Where(f => f.Split(Path.DirectorySeparatorChar).Contains("IMAGES")).Order(StringComparer.Ordinal)];
    }

    /// <summary>The share of dark pixels in a box of a page, given in inches.</summary>
    private static double Dark(string file, int frame, double left, double top, double width, double height)
    {
        using var reader = new PageReader(100);
        using var picture = reader.Read(new PageSource(file, frame));
        var bitmap = picture.Bitmap;
        var dpi = bitmap.HorizontalResolution;
        // The box is scaled by the horizontal resolution on both axes. At 100 dpi the box 6.5,
        // 10.2, 2, 0.55 covers x 650 to 850 and y 1020 to 1075, which is 200 by 55 pixels.
        int x0 = (int)(left * dpi), y0 = (int)(top * dpi), x1 = (int)((left + width) * dpi), y1 = (int)((top + height) * dpi);
        long dark = 0;
        for (var y = y0; y < y1; y++)
            for (var x = x0; x < x1; x++)
                if (bitmap.GetPixel(x, y).GetBrightness() < 0.5f) dark++;
        // Pixels with brightness under one half count as dark, and the result is their share of
        // the box, from 0 to 1.
        return dark / (double)((x1 - x0) * (y1 - y0));
    }

    [Fact]
    public void ExportStampsThePageIdInTheChosenCorner()
    {
        using var project = Sample();
        // Before export the bottom-right box is blank, so any ink found there later comes from the
        // stamp.
        Assert.Equal(0, Dark(Path_("p1.tif"), 0, 6.5, 10.2, 2, 0.55));

        var images = Export(project, new ExportImages { Stamps = new Dictionary<StampSpot, string> { [StampSpot.BottomRight] = "[Page ID]" } });

        Assert.Equal(2, images.Count);
        // Between 1% and 50% dark means text was drawn, not a filled block.
        foreach (var image in images) Assert.InRange(Dark(image, 0, 6.5, 10.2, 2, 0.55), 0.01, 0.5);
        // Only the asked-for corner is written on.
        Assert.Equal(0, Dark(images[0], 0, 0, 10.2, 2, 0.55));
    }

    [Fact]
    public void TiffPerDocumentIsOneGroup4FileHoldingEveryPage()
    {
        using var project = Sample();

        var images = Export(project, null, new ExportImageWriter(ExportImageFormat.MultiPageTiff));

        var file = Assert.Single(images);
        using var tiff = Tiff.Open(file, "r");
        // Two directories mean both pages of the document went into the one file.
        Assert.Equal(2, tiff.NumberOfDirectories());
        for (short page = 0; page < 2; page++)
        {
            tiff.SetDirectory(page);
            Assert.Equal(Compression.CCITTFAX4, (Compression)tiff.GetField(TiffTag.COMPRESSION)[0].ToInt());
            Assert.Equal(1, tiff.GetField(TiffTag.BITSPERSAMPLE)[0].ToInt());
        }
        // Frame 1 is the second page; its text near one inch in shows that page's content was
        // kept.
        Assert.InRange(Dark(file, 1, 0.9, 0.9, 2, 0.6), 0.01, 0.6);
    }

    [Fact]
    public void PdfPerDocumentHasAPageForEachImageAndCarriesTheStamps()
    {
        using var project = Sample();
        var stamps = new ExportImages { Stamps = new Dictionary<StampSpot, string> { [StampSpot.TopRight] = "[Page ID]" } };

        var images = Export(project, stamps, new ExportImageWriter(ExportImageFormat.Pdf));

        var file = Assert.Single(images);
        using (var pdf = PdfReader.Open(file, PdfDocumentOpenMode.Import))
            Assert.Equal(2, pdf.PageCount);
        // The top-right box on the second page must hold the stamp inside the PDF the export
        // wrote.
        Assert.InRange(Dark(file, 1, 6.5, 0.2, 2, 0.5), 0.005, 0.5);
    }

    [Fact]
    public void RedactionBoxesAreBlackedOutOnTheirPageUnlessLeftOut()
    {
        using var project = Sample();
        var doc = project.Documents.Find("DOC001")!;
        // Page index 0 with left, top, width and height given as fractions of the page.
        Assert.NotNull(project.Redactions.Add(doc.RowId, 0, 0.1, 0.4, 0.5, 0.1, "", "drawn", "", ""));

        var images = Export(project, ExportImages.WithMarks(null, project, exhibits: true, exhibitsInColour: true, redactions: true));

        // The box is 0.85 by 4.4 inches from the top left, 4.25 wide and 1.1 high, on the first page only.
        Assert.True(Dark(images[0], 0, 0.9, 4.5, 4.1, 0.9) > 0.99);
        // The measured box, 0.9 to 5.0 inches across and 4.5 to 5.4 down, lies inside the 0.85 to
        // 5.1 by 4.4 to 5.5 redaction, so the first page must be almost all black there while the
        // second page stays blank.
        Assert.Equal(0, Dark(images[1], 0, 0.9, 4.5, 4.1, 0.9));

        // Leaving redactions out hands the export no changes, so the pages are copied as they are.
        Assert.Null(ExportImages.WithMarks(null, project, exhibits: true, exhibitsInColour: true, redactions: false));
    }

    [Fact]
    public void ExhibitStampIsDrawnOnTheFirstPageOfTheStampedDocument()
    {
        using var project = Sample();
        var doc = project.Documents.Find("DOC001")!;
        var style = new ExhibitMarkStyle().ToJson();
        // The document is given exhibit number 12 in the default style.
        project.ExhibitStamps.SetMany([(doc.RowId, "12", style)], "12");
        var sticker = ExhibitMarks.StickerFor(new ExhibitMark("12", style), doc, 0)!;
        // Box takes the page size in inches and gives the sticker's edges in inches, which Dark
        // then measures directly.
        var (left, top, right, bottom) = ExhibitStamps.Box(sticker, 8.5, 11)!.Value;

        var images = Export(project, ExportImages.WithMarks(null, project, exhibits: true, exhibitsInColour: false, redactions: false));

        // Ink between 2% and 90% shows a sticker with text, not an empty box or a solid fill; the
        // same box on the second page stays blank.
        Assert.InRange(Dark(images[0], 0, left, top, right - left, bottom - top), 0.02, 0.9);
        Assert.Equal(0, Dark(images[1], 0, left, top, right - left, bottom - top));
    }

    [Fact]
    public void ConvertImagesToTiffKeepsAColourPageAsAJpegAndTheRestInOneGroup4File()
    {
        using var project = Project.Create(Path_("colour.begwb"));
        var doc = new Document("DOC002");
        // The red page is the only colour one; the two black pages can be made bilevel.
        foreach (var (name, ink) in new[] { ("a", Brushes.Black), ("b", Brushes.Red), ("c", Brushes.Black) })
        {
            using var page = new Bitmap(850, 1100, PixelFormat.Format24bppRgb);
            page.SetResolution(100, 100);
            using (var g = Graphics.FromImage(page))
            {
                g.Clear(Color.White);
                g.DrawString("Page " + name, new Font("Arial", 24), ink, 100, 100);
            }
            page.Save(Path_(name + ".png"), ImageFormat.Png);
            doc.Pages.Add(new Page { Identifier = "P-" + name, ImagePath = Path_(name + ".png") });
        }
        using (var writer = project.Documents.BeginWrite("test pages")) { writer.Add(doc); writer.Complete(); }
        var script = new ConvertImages();
        script.Settings.To = ConvertImages.Output.MultiTiff;
        script.Settings.OutputFolder = Path_("converted");

        ScriptRunner.Run(project, script, backup: false);

        var pages = project.Documents.Find("DOC002")!.Pages;
        // The first and third pages share one multi-page TIFF while the colour page between them
        // gets its own file.
        Assert.Equal(pages[0].ImagePath, pages[2].ImagePath);
        Assert.EndsWith(".tif", pages[0].ImagePath);
        // The colour page is saved as a JPEG named after its page identifier.
        Assert.EndsWith("P-b.jpg", pages[1].ImagePath);
        using var tiff = Tiff.Open(pages[0].ImagePath!, "r");
        Assert.Equal(2, tiff.NumberOfDirectories());
        Assert.Equal(Compression.CCITTFAX4, (Compression)tiff.GetField(TiffTag.COMPRESSION)[0].ToInt());
    }

    [Fact]
    public void BrandImagesScriptSavesStampedCopiesAndPointsThePagesAtThem()
    {
        using var project = Sample();
        var script = new BrandImages();
        script.Settings.BottomRight = "[Page ID]";
        script.Settings.OutputFolder = Path_("branded");

        ScriptRunner.Run(project, script, backup: false);

        var pages = project.Documents.Find("DOC001")!.Pages;
        Assert.All(pages, p => Assert.StartsWith(Path_("branded"), p.ImagePath));
        Assert.InRange(Dark(pages[1].ImagePath!, 0, 6.5, 10.2, 2, 0.55), 0.01, 0.5);
        // The original p2.tif is left unstamped; only the copies in the branded folder carry the
        // stamp.
        Assert.Equal(0, Dark(Path_("p2.tif"), 0, 6.5, 10.2, 2, 0.55));
    }

    [Fact]
    public void ImageScriptsFinishWhenADocumentLeftOutHasAPageWithNoImage()
    {
        using var project = Sample();
        using (var writer = project.Documents.BeginWrite("no image"))
        {
            var blank = new Document("DOC002");
            // The page has an empty image path, and DOC002 is not among the chosen documents.
            blank.Pages.Add(new Page { Identifier = "DOC002", ImagePath = "" });
            writer.Add(blank);
            writer.Complete();
        }
        long[] chosen = [project.Documents.Find("DOC001")!.RowId];
        var brand = new BrandImages();
        brand.Settings.BottomRight = "[Page ID]";
        brand.Settings.OutputFolder = Path_("branded");
        // Only DOC001 is run, so both scripts must finish despite DOC002's page with no image.
        ScriptRunner.Run(project, brand, chosen, backup: false);
        var branded = project.Documents.Find("DOC001")!.Pages.Select(p => p.ImagePath!).ToList();
        Assert.All(branded, p => Assert.StartsWith(Path_("branded"), p));

        var convert = new ConvertImages();
        convert.Settings.To = ConvertImages.Output.MultiTiff;
        // With ReplaceOriginals set, the branded files the pages pointed at are deleted once
        // converted, which the last assert checks.
        convert.Settings.ReplaceOriginals = true;
        ScriptRunner.Run(project, convert, chosen, backup: false);
        var pages = project.Documents.Find("DOC001")!.Pages;
        Assert.Equal(pages[0].ImagePath, pages[1].ImagePath);
        Assert.All(branded, p => Assert.False(File.Exists(p)));
    }

    [Fact]
    public void ExportPdfToPdfARebuildsAPlainPdfAsPdfA()
    {
        using var project = Sample();
        var convert = new ConvertImages();
        convert.Settings.To = ConvertImages.Output.Pdf;
        convert.Settings.OutputFolder = Path_("pdfs");
        // The pages are first made into a plain PDF, which is then the input the PDF/A export
        // rebuilds.
        ScriptRunner.Run(project, convert, backup: false);
        var script = new ExportPdfToPdfA();
        script.Settings.ExportFolder = Path_("archive");

        ScriptRunner.Run(project, script, backup: false);

        using var pdf = UglyToad.PdfPig.PdfDocument.Open(Directory.GetFiles(Path_("archive"), "*.pdf").Single());
        Assert.StartsWith("PDF/A-1", Studio.Scripting.Library.ScriptHelpers.PdfALevel(pdf));
    }

    /// <summary>A project with one document whose page is a letter PDF page with the words KEEP near the top
    /// and SECRET halfway down.</summary>
    private Project PdfSample()
    {
        // The fonts are set up before PdfSharp draws with Arial.
        Studio.Formats.Reporting.PdfReportFrame.UseWindowsFonts();
        using (var made = new PdfSharp.Pdf.PdfDocument())
        {
            var page = made.AddPage();
            page.Size = PdfSharp.PageSize.Letter;
            using var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
            var font = new PdfSharp.Drawing.XFont("Arial", 24);
            // On a 612 by 792 point letter page, KEEP is drawn 100 points down and SECRET 420
            // points down, both one inch from the left.
            gfx.DrawString("KEEP", font, PdfSharp.Drawing.XBrushes.Black, 72, 100);
            gfx.DrawString("SECRET", font, PdfSharp.Drawing.XBrushes.Black, 72, 420);
            made.Save(Path_("page.pdf"));
        }
        var project = Project.Create(Path_("pdf.begwb"));
        var doc = new Document("PDF001");
        doc.Pages.Add(new Page { Identifier = "PDF0000001", ImagePath = Path_("page.pdf") });
        using (var writer = project.Documents.BeginWrite("test pages")) { writer.Add(doc); writer.Complete(); }
        return project;
    }

    [Fact]
    public void BurnRedactionsTakesTheCoveredWordOutOfAPdfPageAndKeepsTheOthers()
    {
        static List<UglyToad.PdfPig.Content.Word> Words(string file)
        {
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(file);
            return [.. pdf.GetPage(1).GetWords()];
        }
        using var project = PdfSample();
        // The box runs from 0.48 × 792 = 380.16 to 459.36 points down, so it covers SECRET at 420
        // and leaves KEEP at 100 outside.
        project.Redactions.Add(project.Documents.Find("PDF001")!.RowId, 0, 0.05, 0.48, 0.6, 0.1, "", "drawn", "", "");
        var script = new BurnRedactions();
        script.Settings.OutputFolder = Path_("burned");
        // Text Empty asks for no replacement text in the burned box.
        script.Settings.Text = BurnRedactions.TextChoice.Empty;

        ScriptRunner.Run(project, script, backup: false);

        var burned = project.Documents.Find("PDF001")!.Pages[0].ImagePath!;
        var words = Words(burned);
        Assert.DoesNotContain(words, w => w.Text.Contains("SECRET"));
        // KEEP stays searchable where the page had it.
        var (was, now) = (Words(Path_("page.pdf")).Single(w => w.Text == "KEEP").BoundingBox, Assert.Single(words, w => w.Text == "KEEP").BoundingBox);
        // KEEP may move by at most two points sideways and a few points vertically after the page
        // is rebuilt.
        Assert.InRange(now.Left - was.Left, -2, 2);
        Assert.InRange(now.Bottom - was.Bottom, -6, 2);
        // The redaction fractions become inches on the 8.5 by 11 page: 0.425, 5.28, 5.1 wide and
        // 1.1 high.
        Assert.True(Dark(burned, 0, 0.05 * 8.5, 0.48 * 11, 0.6 * 8.5, 0.1 * 11) > 0.99);
    }

    [Theory]
    [InlineData(BrandImages.Room.Shrink, 792)]
    [InlineData(BrandImages.Room.AddSpace, 840)]
    public void BrandImagesOnAPdfPageKeepsItsSizeOrGrowsAndPutsTheStampsOnIt(BrandImages.Room room, double top)
    {
        using var project = PdfSample();
        var script = new BrandImages();
        script.Settings.TopLeft = "CONFIDENTIAL";
        script.Settings.MakeRoom = room;
        script.Settings.OutputFolder = Path_("branded");

        ScriptRunner.Run(project, script, backup: false);

        using var pdf = UglyToad.PdfPig.PdfDocument.Open(project.Documents.Find("PDF001")!.Pages[0].ImagePath!);
        var page = pdf.GetPage(1);
        // Shrinking keeps the letter page; adding space grows it by the stamps' bands, 48 points top and bottom.
        Assert.Equal((0, top), (page.MediaBox.Bounds.Left, page.MediaBox.Bounds.Top));
        // Shrink keeps a 612 by 792 page. AddSpace gives height 2 × 840 − 792 = 888, that is 96
        // points more, and with a top edge of 840 the bottom edge sits at −48.
        Assert.Equal((612, 2 * top - 792), (page.Width, page.Height));
        var words = page.GetWords().ToList();
        // The stamp sits in the top left corner of the page, a quarter inch in.
        var stamp = Assert.Single(words, w => w.Text == "CONFIDENTIAL").BoundingBox;
        // A quarter inch is 18 points, so the stamp's left edge and its distance from the page top
        // must both land near that.
        Assert.InRange(stamp.Left, 17, 25);
        Assert.InRange(page.Height - stamp.Top, 17, 30);
        Assert.Contains(words, w => w.Text == "PDF0000001");
    }
}
