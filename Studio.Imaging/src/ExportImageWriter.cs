using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using Studio.Core.Model;
using Studio.Formats;

namespace Studio.Imaging;

/// <summary>
/// Writes a job's pages as image files: TIFF, JPEG, or PDF, one file per page or one file per
/// document.
/// </summary>
public sealed class ExportImageWriter : IExportImageWriter
{
    public ExportImageWriter(ExportImageFormat format) => Format = format;

    public ExportImageFormat Format { get; }

    /// <summary>Bit depth, for TIFF and PDF.</summary>
    public PageColour Colour { get; init; }

    /// <summary>Mark the written PDF as PDF/A after the notes go in.</summary>
    public bool PdfA { get; init; }

    /// <summary>Lay the PDF out for page-at-a-time viewers, with qpdf. A no-op without it.</summary>
    public bool FastWeb { get; init; }

    /// <summary>Stamp notes, written into the PDFs as FreeText annotations. Null writes none.</summary>
    public ExportImages? StampNotes { get; init; }

    public bool IsPdf => Format is ExportImageFormat.Pdf or ExportImageFormat.SinglePagePdf;

    public string Extension => Format switch
    {
        ExportImageFormat.SinglePageJpeg => ".jpg",
        ExportImageFormat.Pdf or ExportImageFormat.SinglePagePdf => ".pdf",
        _ => ".tif",
    };

    public bool OnePerDocument =>
        Format is ExportImageFormat.MultiPageTiff or ExportImageFormat.Pdf;

    /// <summary>Files that were asked for fast web view but written without it, because qpdf
    /// isn't installed.</summary>
    public int NotFastWeb { get; private set; }

    /// <summary>Pages whose frame pointed past the end of their image file, so that file's last
    /// page was used.</summary>
    public int PastEnd { get; private set; }

    public string Describe()
    {
        var how = Format switch
        {
            ExportImageFormat.SinglePageTiff => "saved as single-page TIFFs",
            ExportImageFormat.SinglePageJpeg => "saved as JPEGs",
            ExportImageFormat.MultiPageTiff => "saved as one TIFF per document",
            ExportImageFormat.SinglePagePdf => "saved as one PDF per page",
            _ => "saved as one PDF per document",
        };

        var extras = new List<string>();
        if (PastEnd > 0) extras.Add($"{PastEnd:N0} page{(PastEnd == 1 ? "" : "s")} pointed past the end of {(PastEnd == 1 ? "its" : "their")} image file, so that file's last page was used");
        if (!IsPdf) return extras.Count == 0 ? how : $"{how} ({string.Join(", ", extras)})";

        if (PdfA) extras.Add("PDF/A");
        if (StampNotes is not null && StampNotes.Stamps.Values.Any(s => !string.IsNullOrWhiteSpace(s))) extras.Add("stamps as notes");
        if (FastWeb) extras.Add(NotFastWeb > 0 ? $"fast web view ({NotFastWeb:N0} skipped: qpdf isn't on this computer)" : "fast web view");
        return extras.Count == 0 ? how : $"{how} ({string.Join(", ", extras)})";
    }

    public void Write(IReadOnlyList<(string, int)> pages, string target, Document doc,
        IReadOnlyList<int> pageIndexes, Action<string, string>? process)
    {
        var sources = pages.Select(p => new PageSource(p.Item1, p.Item2)).ToList();

        // Every file written along the way, whether or not it survived to target: none of them
        // is left behind.
        var temps = new List<string>();
        // Each temporary name is recorded before anything is written to it, so the finally block
        // can delete it even when a writer fails partway through the file.
        string Next() { var t = Temp(target); temps.Add(t); return t; }

        try
        {
            // The file the pages land in; each later step writes a new temporary file and hands
            // it on.
            var file = Next();

            // A frame past its file's last page reads its last page, and is counted in
            // `PastEnd`. Only sources with a frame other than 0 are checked, so a run of
            // single-page files reads no header at all.
            using (var reader = new PageReader(0f))
            {
                var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < sources.Count; i++)
                {
                    var s = sources[i];
                    if (s.Frame == 0) continue;
                    // A file's page count is read at most once, however many sources point into
                    // it; the path key ignores case, so two spellings of one file share that
                    // count.
                    if (!counts.TryGetValue(s.Path, out var n)) counts[s.Path] = n = reader.PageCount(s.Path);
                    // A frame equal to or above the count is clamped to the last page, e.g. frame
                    // 5 of a 3-page file reads frame 2. An empty file gives n = 0, and the frame
                    // is held at 0.
                    if (s.Frame >= n) { sources[i] = s with { Frame = Math.Max(0, n - 1) }; PastEnd++; }
                }

                // JPEG writes the first source; PDF and TIFF write every source into one file.
                switch (Format)
                {
                    case ExportImageFormat.SinglePageJpeg:
                        // Only the first source is written, so a JPEG job is expected to pass one
                        // page per call; an empty list throws here.
                        ImageConverter.WriteJpeg(sources[0], file, reader);
                        break;
                    case ExportImageFormat.Pdf or ExportImageFormat.SinglePagePdf:
                        ImageConverter.WritePdf(sources, file, Colour, reader);
                        break;
                    default:
                        ImageConverter.WriteTiff(sources, file, Colour, reader);
                        break;
                }
            }

            if (process is not null)
            {
                var next = Next();
                // The caller's step reads the current file and writes a new temporary one, which
                // then becomes the file later steps work on.
                process(file, next);
                file = next;
            }

            // Finishing runs before linearizing, because rewriting the PDF afterwards would undo
            // the fast web layout.
            if (IsPdf && (PdfA || StampNotes is not null))
            {
                var next = Next();
                FinishPdf(file, next, doc, pageIndexes);
                file = next;
            }

            // Fast web view, last. A machine without qpdf still gets the file; the gap is counted
            // for the summary.
            if (IsPdf && FastWeb)
            {
                // On this path qpdf writes straight to target and the last temporary file is left
                // for the finally block to delete; on the other paths the file is moved to target
                // instead.
                if (QpdfTool.IsInstalled) QpdfTool.Linearize(file, target);
                else { NotFastWeb++; File.Move(file, target); }
            }
            else File.Move(file, target);
        }
        finally
        {
            foreach (var f in temps)
            {
                // Cleanup failures are swallowed so they can't hide an exception thrown by the
                // write itself.
                try { if (File.Exists(f)) File.Delete(f); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>Reopen a PDF our own writer made, write its stamp notes in, and mark it PDF/A
    /// when asked.</summary>
    private void FinishPdf(string source, string target, Document doc, IReadOnlyList<int> pageIndexes)
    {
        Formats.Reporting.PdfReportFrame.UseWindowsFonts();
        // The source is read fully into memory before it is opened, so its file handle isn't held
        // while the result is saved.
        using var stream = new MemoryStream(File.ReadAllBytes(source));
        using var pdf = PdfReader.Open(stream, PdfDocumentOpenMode.Modify);

        // Sets Creator, not Producer.
        pdf.Info.Creator = "Begdocs";

        // The rubber-stamp notes.
        if (StampNotes is { } notes)
        {
            // Pages are matched to pageIndexes by position; when the two counts differ, the extra
            // pages or indexes get no notes.
            for (var i = 0; i < pdf.PageCount && i < pageIndexes.Count; i++)
            {
                var page = pdf.Pages[i];
                var box = page.MediaBox;
                var landscape = box.Width > box.Height;
                foreach (var stamp in notes.StampsFor(doc, pageIndexes[i], landscape))
                    AddNote(pdf, page, stamp, notes.Style, notes.EdgeGaps);
            }
        }

        if (PdfA) pdf.SetPdfA();
        pdf.Save(target);
    }

    /// <summary>One note, written into the page as a FreeText annotation with its own appearance
    /// stream, drawn in the core Helvetica font with WinAnsiEncoding.</summary>
    internal static void AddNote(PdfDocument pdf, PdfPage page, Stamp stamp, StampStyle style, Edges gaps)
    {
        var mark = stamp.Style ?? style;
        var lines = stamp.Lines;
        if (lines.Count == 0) return;
        // The line pitch is 1.2 times the font size, e.g. 12 pt text steps 14.4 pt per line.
        double size = mark.Size, line = size * 1.2;

        // Widths are measured with Arial, but the note is drawn in Helvetica, which has matching
        // metrics, so the measured widths hold for the drawn text.
        var measure = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
        var font = new XFont("Arial", size, mark.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
        var widths = lines.Select(l => (float)measure.MeasureString(l, font).Width).ToList();

        var box = page.MediaBox;
        double width = box.Width, height = box.Height;

        // The margins inside the page's media box, from the edge gaps in inches.
        var left = gaps.Left * 72;
        var top = gaps.Top * 72;
        // Right and bottom are taken as widths of the usable area rather than coordinates: on a
        // 612-pt page with half-inch gaps, left is 36 and right is 612 - 36 - 36 = 540.
        var right = width - left - gaps.Right * 72;
        var bottom = height - top - gaps.Bottom * 72;

        var placed = StampLayout.Place(stamp.Spot, (float)left, (float)top, (float)right, (float)bottom, widths, (float)line).ToList();
        // The 2-pt pad on the width and the 1-pt insets below give the text a one-point margin
        // inside its box.
        float minX = placed.Min(s => s.X), top2 = placed[0].Y, maxW = widths.Max() + 2;
        double area = lines.Count * line + 2;
        // Layout measures from the top down, while PDF measures from the bottom up, so the top is
        // flipped against the page height and offset by the media box origin.
        double rectLeft = box.X1 + minX - 1, rectBottom = box.Y1 + height - top2 - area + 1;

        var c = mark.Colour;
        var colour = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{c.R / 255.0:0.###} {c.G / 255.0:0.###} {c.B / 255.0:0.###} rg");
        var baseFont = mark.Bold ? "Helvetica-Bold" : "Helvetica";

        var body = new System.Text.StringBuilder();
        body.Append("/Tx BMC q BT /F1 ").Append(N(size)).Append(" Tf ").Append(colour).Append('\n');
        for (var i = 0; i < lines.Count; i++)
        {
            float x = placed[i].X - minX + 1;
            // Baselines are placed from the top of the form: the first line sits one font size
            // below its 1-pt inset, and each later line drops one pitch.
            double y = area - 1 - i * line - size;
            body.Append("1 0 0 1 ").Append(N(x)).Append(' ').Append(N(y)).Append(" Tm (").Append(Escape(lines[i])).Append(") Tj\n");
        }
        body.Append("ET Q EMC");

        var font1 = new PdfDictionary(pdf);
        font1.Elements.SetName("/Type", "/Font");
        font1.Elements.SetName("/Subtype", "/Type1");
        font1.Elements.SetName("/BaseFont", "/" + baseFont);
        font1.Elements.SetName("/Encoding", "/WinAnsiEncoding");
        pdf.Internals.AddObject(font1);

        var f1 = new PdfDictionary(pdf);
        f1.Elements["/F1"] = font1.Reference;
        var resources = new PdfDictionary(pdf);
        resources.Elements["/Font"] = f1;

        var form = new PdfDictionary(pdf);
        form.Elements.SetName("/Type", "/XObject");
        form.Elements.SetName("/Subtype", "/Form");
        form.Elements["/BBox"] = new PdfArray(pdf, new PdfReal(0), new PdfReal(0), new PdfReal(maxW), new PdfReal(area));
        form.Elements["/Resources"] = resources;
        // Latin-1 turns each char up to 255 into a single byte, which lines up with the one-byte
        // codes Escape lets through.
        form.CreateStream(System.Text.Encoding.Latin1.GetBytes(body.ToString()));
        pdf.Internals.AddObject(form);

        var appearance = new PdfDictionary(pdf);
        appearance.Elements["/N"] = form.Reference;

        var annotation = new StampNote(pdf);
        annotation.Elements["/Rect"] = new PdfArray(pdf, new PdfReal(rectLeft), new PdfReal(rectBottom),
            new PdfReal(rectLeft + maxW), new PdfReal(rectBottom + area));
        annotation.Elements["/Contents"] = new PdfString(string.Join("\n", lines));
        annotation.Elements["/DA"] = new PdfString("/Helv " + N(size) + " Tf " + colour);
        // Flag 4 is the Print flag, so the note is printed along with the page.
        annotation.Elements["/F"] = new PdfInteger(4);
        annotation.Elements["/AP"] = appearance;

        // The note's Title names the firm, where one is set.
        var brand = Studio.Core.Reporting.FirmBranding.Cached();
        if (brand is not null && brand.HasFirm)
            annotation.Elements["/T"] = new PdfString(brand.FirmName.Trim());

        page.Annotations.Add(annotation);
    }

    private sealed class StampNote : PdfAnnotation
    {
        public StampNote(PdfDocument document) : base(document)
            => Elements.SetName("/Subtype", "/FreeText");
    }

    private static string N(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    // Escapes the string delimiters; one-byte codes go straight through, and a question mark
    // stands in for anything outside them.
    private static string Escape(string text)
    {
        var s = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
            if (c is '(' or ')' or '\\') s.Append('\\').Append(c);
            else s.Append(c >= ' ' && c <= 255 ? c : '?');
        return s.ToString();
    }

    /// <summary>A name the writer won't pick up, in the target's own folder so that it's finished
    /// with a move instead of a cross-drive copy.</summary>
    private static string Temp(string target) => Path.Combine(Path.GetDirectoryName(target)!,
        "~" + Guid.NewGuid().ToString("N")[..8] + Path.GetExtension(target));
}
