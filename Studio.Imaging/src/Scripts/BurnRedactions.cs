/*
 * Burns the redaction boxes kept in the project's redaction store into the page images, then
 * records, retexts and clears the documents where that worked. Run loads the boxes grouped by
 * document row and page through Use, then stamps every page image of the documents that have
 * boxes. It also finds documents whose images are first held by another document with different
 * boxes. Next it calls the base run, which asks EditFor for each page's edit. Afterwards, changed
 * stamps show which documents had every boxed page rewritten. Only those get the Yes field, new
 * text from NewText and, if chosen, their boxes cleared.
 */
using System.ComponentModel;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Scripting;

namespace Studio.Imaging.Scripts;

/// <summary>
/// Paints the marked boxes in place, into the images. Unlike printing blacked-out copies, the hidden parts are gone from
/// the files, export and all other use. OCR text can't be taken apart word by word, so by default each redacted document
/// gets brand new text read from the redacted page, and the old text file isn't used any more.
/// </summary>
[Script("Burn Redactions", Tool = true, Category = "Image Tools", Version = "1.0", Id = "Studio.Imaging.BurnRedactions",
    Description = "Paints the redaction boxes marked on pages in the viewer into the images, so the hidden parts are gone for good."
                + " The redacted pages are saved in a new folder and the documents point at them, or they replace the originals if you choose.")]
public sealed class BurnRedactions : ImageScript<BurnRedactions.Options>
{
    protected override string Verb => "redacted";

    public sealed class Options : ImageScriptOptions
    {
        /// <summary>
        /// Read by EditFor for boxes that aren't text boxes: White and Gray map to fixed colours,
        /// and any other value gives black.
        /// </summary>
        [Option("Fill", Order = 2)]
        public RedactImages.Fill Color { get; set; }

        /// <summary>
        /// Errors from the base options come first. The field name is trimmed and then checked only
        /// if it isn't empty. An existing field must be Yes/No or a text type. A name that doesn't
        /// exist yet may not be a reserved column name.
        /// </summary>
        public override IEnumerable<string> Check(ScriptContext context)
        {
            foreach (var error in base.Check(context))
            {
                yield return error;
            }
            var field = RedactedField?.Trim() ?? "";
            if (field.Length == 0)
            {
                // Nothing is recorded, so there is nothing to say.
            }
            else if (context.HasField(field))
            {
                var type = context.FieldType(field);
                if (type != FieldType.YesNo && !type.IsText())
                {
                    yield return $"“Field that marks redacted documents”: {field} is a {type.DisplayName()} field, so it can't be set to Yes. Pick a Yes/No field or a new name, or leave it empty.";
                }
            }
            else if (FieldStore.ReservedNames.Contains(field))
            {
                yield return $"“Field that marks redacted documents”: {field} is a built-in column name; pick another name.";
            }
        }

        [Option("Label", Order = 1, Help = "Words written in each black box. Leave empty for plain black boxes (text boxes keep their own words).")]
        public string Label { get; set; } = "";

        [Option("Clear the boxes once they're burned in", Order = 3, Help = "They're part of the images now. Untick to keep them marked, for example to burn them into another copy.")]
        public bool ClearAfter { get; set; } = true;

        [Option("Text of redacted documents", Order = 4,
            Help = "The text file still has the words under the boxes. New text read from the redacted pages leaves them out, so they aren't produced in the text. The old text files aren't deleted.")]
        public TextChoice Text { get; set; }

        /// <summary>
        /// Run trims this; a name that is empty or only whitespace means no field is set.
        /// </summary>
        [Option("Field that marks redacted documents", Order = 5, Help = "Set to Yes on each document with redactions burned in. Leave empty for none.")]
        public string RedactedField { get; set; } = "Redacted";
    }

    /// <summary>
    /// Keep skips NewText entirely. Ocr falls back to empty files when OCR can't be started or a
    /// document's pages can't be read.
    /// </summary>
    public enum TextChoice
    {
        [Description("Make new text by reading the redacted pages (OCR)")]
        Ocr,
        [Description("Replace it with an empty text file")]
        Empty,
        [Description("Leave it alone (it still has the hidden words)")]
        Keep,
    }

    // Which documents have boxes, and which row each page image's document is.
    private Dictionary<(long Row, int Page), List<Redaction>> _boxes = [];
    /// <summary>
    /// DocId to row, case-insensitive, so EditFor can find the row from the DocID value the base
    /// run hands it.
    /// </summary>
    private Dictionary<string, long> _rows = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Sets the boxes and document rows directly; Run reads them off the project.</summary>
    public void Use(RedactionStore store, IEnumerable<(string DocId, long RowId)> documents)
    {
        // Replaces both maps. Keys are (row, zero-based page), so EditFor looks up one page's
        // boxes directly.
        _boxes = store.All()
            .GroupBy(r => (r.RowId, r.Page))
            .ToDictionary(g => g.Key, g => g.ToList());
        _rows = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var (docId, rowId) in documents)
        {
            // TryAdd keeps the first row when a DocId repeats, including repeats that differ only
            // by case.
            _rows.TryAdd(docId, rowId);
        }
    }

    public override void Run(ScriptContext context)
    {
        var store = context.Project.Redactions;
        Use(store, context.Documents.Select(d => (d.DocId, d.RowId)));
        // Only documents with at least one box key on their row are burned, recorded or retexted.
        var docs = context.Documents.Where(d => _boxes.Keys.Any(k => k.Row == d.RowId)).ToList();
        if (docs.Count == 0)
        {
            context.Report.Line("None of the chosen documents have redaction boxes marked. Draw them in the viewer (Redact), or use Find and Redact.");
            return;
        }
        // Keyed by document object, not by DocId, and stamped before base.Run, so the later
        // comparison sees what the run rewrote.
        var before = new Dictionary<ScriptDocument, List<string>>(ReferenceEqualityComparer.Instance);
        foreach (var doc in docs)
        {
            before[doc] = [.. doc.Pages.Select(Stamp)];
        }
        // Who holds an image first, for the shared-image guard.
        var firstUser = new Dictionary<(string Path, int Frame), (long Row, int Index)>();
        // All chosen documents are scanned, not just those with boxes. The first document in order
        // to reach an image path and frame becomes its holder. The path is upper-cased so that
        // case alone doesn't make two paths differ.
        foreach (var doc in context.Documents)
        {
            var sources = ImagePaths.Sources(doc);
            for (var i = 0; i < sources.Count; i++)
            {
                if (sources[i] is { } source)
                {
                    firstUser.TryAdd((source.Path.ToUpperInvariant(), source.Frame), (doc.RowId, i));
                }
            }
        }
        // A document counts as shared when one of its images is first held by another row whose
        // boxes on that image differ. For example, if rows 5 and 9 both use a.tif frame 0 and row
        // 5 came first, row 9 is shared unless its boxes match row 5's boxes on that page. The
        // holder's index is used as its page number.
        var shared = docs.Where(d => ImagePaths.Sources(d).Select((s, i) => (Source: s, Index: i)).Any(x => x.Source is not null
                                     && firstUser.TryGetValue((x.Source.Path.ToUpperInvariant(), x.Source.Frame), out var user)
                                     && user.Row != d.RowId
                                     && !SameBoxes(_boxes.GetValueOrDefault((d.RowId, x.Index)), _boxes.GetValueOrDefault(user))))
            .ToHashSet(ReferenceEqualityComparer.Instance);
        // The base run burns the pages, calling EditFor for each one; the stamps taken above must
        // come before it.
        base.Run(context);
        var shapes = 0L;
        long cleared = 0, skipped = 0;
        var cleanRows = new List<long>();
        foreach (var doc in docs)
        {
            var owned = _boxes.Where(k => k.Key.Row == doc.RowId).ToList();
            // True only when every page with boxes exists and its stamp changed, that is, when the
            // page was rewritten. A box on a page past the end makes it false.
            var untouched = owned.All(p => p.Key.Page < doc.Pages.Count && Stamp(doc.Pages[p.Key.Page]) != before[doc][p.Key.Page]);
            var count = owned.Sum(p => p.Value.Count);
            shapes += count;
            // A shared document's image may have changed because of the holder's boxes, so a
            // changed stamp doesn't prove its own boxes were burned.
            if (untouched && shared.Contains(doc))
            {
                // The shared copy got its boxes; the others didn't, or did with a different look.
                skipped++;
                context.Note(doc, "Its page images are shared with another document that has different redaction boxes, so they were burned with that document's boxes. Its own boxes are still marked; give it its own copy of the images, then burn them again.");
            }
            else if (untouched)
            {
                cleared++;
                cleanRows.Add(doc.RowId);
            }
            else
            {
                skipped++;
                context.Note(doc, "Some of its redaction boxes couldn't be burned in; they're still marked.");
            }
        }
        // Kept in the order of docs; these are the only documents marked, retexted and cleared.
        var recorded = docs.Where(d => cleanRows.Contains(d.RowId)).ToList();
        if (recorded.Count > 0 && !string.IsNullOrWhiteSpace(Settings.RedactedField))
        {
            var field = context.AddField(Settings.RedactedField.Trim(), FieldType.YesNo);
            foreach (var doc in recorded)
            {
                doc.Set(field, true);
            }
        }
        // No text is written when nothing was fully burned or when Keep is chosen.
        var rewritten = recorded.Count == 0 || Settings.Text == TextChoice.Keep ? 0 : NewText(context, recorded);
        if (Settings.ClearAfter && cleanRows.Count > 0)
        {
            // Only rows whose boxes all went in are cleared; skipped documents keep their marks.
            store.Clear(null, cleanRows);
        }
        context.Report.Line(Count(shapes, "redaction box") + " on " + Count(docs.Count, "document")
            + (Settings.ClearAfter && cleared > 0 ? $"; the boxes on {Count(cleared, "document")} were cleared, as they're in the images now." : "."));
        if (rewritten > 0)
        {
            context.Report.Line(Settings.Text == TextChoice.Ocr
                ? Count(rewritten, "redacted document") + " got new text read from the redacted pages, so the hidden words aren't in it. The old text files weren't deleted."
                : Count(rewritten, "redacted document") + " got an empty text file in place of the old one.");
        }
        else if (recorded.Count > 0 && Settings.Text == TextChoice.Keep)
        {
            context.Report.Line("The redacted documents' text was left alone, so it still has the words under the boxes. Don't produce that text.");
        }
        if (skipped > 0)
        {
            context.Report.Line(Count(skipped, "document") + " still " + (skipped == 1 ? "has" : "have") + " boxes that weren't burned in; see the notes.");
        }
    }

    /// <summary>
    /// Writes one text file per document into a Text folder and makes it the document's only text
    /// file, then returns how many were written. Pages are joined with form feeds, lines with CRLF
    /// and words with spaces.
    /// </summary>
    private int NewText(ScriptContext context, List<ScriptDocument> docs)
    {
        PageOcr? ocr = null;
        if (Settings.Text == TextChoice.Ocr)
        {
            try
            {
                // If OCR can't start, ocr stays null, and every document below gets an empty file
                // instead.
                ocr = PageOcr.Create();
            }
            catch (InvalidOperationException ex)
            {
                context.Note("The redacted pages couldn't be read (" + ex.Message + "), so the redacted documents got empty text files instead.");
            }
        }
        var written = 0;
        using var reader = new PageReader(300f);
        foreach (var doc in docs)
        {
            // Checked between documents, so cancelling leaves the documents already done with
            // their new text.
            context.ThrowIfCancelled();
            var sources = ImagePaths.Sources(doc);
            var first = sources.OfType<PageSource>().FirstOrDefault();
            // A document with no page source gets no file, and its old text files stay.
            if (first is null)
            {
                continue;
            }
            // The file goes next to the first page image when originals are replaced or no output
            // folder is set; otherwise it goes into the output folder.
            var folder = Settings.ReplaceOriginals || string.IsNullOrWhiteSpace(Settings.OutputFolder)
                ? Path.GetDirectoryName(Path.GetFullPath(first.Path))
                : Path.GetFullPath(Settings.OutputFolder);
            var file = Path.Combine(folder!, "Text", ImagePaths.SafeName(doc.DocId) + ".txt");
            var text = new System.Text.StringBuilder();
            if (ocr is not null)
            {
                try
                {
                    for (var index = 0; index < sources.Count; index++)
                    {
                        // The form feed goes before every page after the first, even a page with
                        // no source, so page breaks still line up with page numbers.
                        if (index > 0)
                        {
                            text.Append('\f');
                        }
                        if (sources[index] is not { } source)
                        {
                            continue;
                        }
                        using var picture = reader.Read(source);
                        text.Append(string.Join("\r\n", ocr.ReadWords(picture.Bitmap).Select(l => string.Join(" ", l.Select(w => w.Text)))));
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OutOfMemoryException or InvalidOperationException or System.Runtime.InteropServices.ExternalException)
                {
                    // A read failure drops the pages read so far, and an empty file is still
                    // written below.
                    text.Clear();
                    context.Note(doc, "Its redacted pages couldn't be read, so it got an empty text file. Run OCR Images on it to fill it in.");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // UTF-8 with a byte order mark.
            File.WriteAllText(file, text.ToString(), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            doc.TextFiles.Clear();
            doc.TextFiles.Add(file);
            written++;
        }
        return written;
    }

    /// <summary>The page's image as it currently is, for telling whether the run rewrote it.</summary>
    private static string Stamp(Page page)
    {
        // Pages with no image stamp as "", which never changes, so such a page never counts as
        // rewritten.
        if (string.IsNullOrWhiteSpace(page.ImagePath))
        {
            return "";
        }
        var path = Path.GetFullPath(page.ImagePath);
        // The full path plus the last-write ticks, with 0 when the file is missing. A new path or
        // a newer write time changes the stamp.
        return path + "|" + (File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0);
    }

    /// <summary>
    /// Compares box sets regardless of order, with null treated as empty. Coordinates are rounded
    /// to four decimals, so 0.12341 and 0.12344 count as the same.
    /// </summary>
    private static bool SameBoxes(List<Redaction>? a, List<Redaction>? b)
    {
        static string Key(Redaction r) => FormattableString.Invariant($"{r.Left:0.0000}|{r.Top:0.0000}|{r.Width:0.0000}|{r.Height:0.0000}|{r.Kind}|{r.Label}");
        var first = (a ?? []).Select(Key).Order().ToList();
        var second = (b ?? []).Select(Key).Order().ToList();
        return first.SequenceEqual(second);
    }

    protected override PageEdit? EditFor(Func<string, string?> value)
    {
        // No DocID, or one that isn't among the chosen documents, gives null.
        if (value("DocID") is not { } docId || !_rows.TryGetValue(docId, out var row))
        {
            return null;
        }
        // Page is one-based, so "3" gives index 2; a missing or unreadable Page gives 0.
        var page = int.TryParse(value("Page"), out var number) ? number - 1 : 0;
        if (!_boxes.TryGetValue((row, page), out var boxes))
        {
            return null;
        }
        Rgb fill = Settings.Color == RedactImages.Fill.White ? new Rgb(255, 255, 255)
            : Settings.Color == RedactImages.Fill.Gray ? new Rgb(128, 128, 128) : Rgb.Black;
        // Text boxes keep their own look through ExportImages.BoxFor. Other boxes get the chosen
        // fill and label and are marked OfPage.
        return new PageEdit
        {
            Redactions = [.. boxes.Select(r => r.IsTextBox
                ? ExportImages.BoxFor(r)
                : new RedactBox(r.Left, r.Top, r.Width, r.Height, fill, Settings.Label) { OfPage = true })],
        };
    }
}
