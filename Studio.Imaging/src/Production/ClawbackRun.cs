/*
 * Builds a replacement volume for documents pulled back from an earlier production, then
 * optionally records the clawback in the workspace. Run checks the request, creates the volume
 * folder and writes a Concordance data file and an Opticon image file side by side, one data
 * record per clawed-back document. Each document is either re-imaged with its redactions under the
 * Bates numbers it first went out with, or replaced by a single stamped slip sheet; a failed
 * redaction attempt falls back to the slip sheet. A text summary is always written, and when the
 * plan asks for it, the documents are flagged, the privilege log updated and history added. A
 * ClawbackResult collects the paths and counts along the way.
 */
using System.Globalization;
using Studio.Core.Clawbacks;
using Studio.Core.Model;
using Studio.Core.PrivilegeLogs;
using Studio.Core.Sets;
using Studio.Core.Storage;
using Studio.Formats;

namespace Studio.Imaging.Production;

/// <summary>Runs a clawback: the replacement volume, the privilege log and the workspace flags.</summary>
public static class ClawbackRun
{
    /// <summary>The project field that records a claw back.</summary>
    public const string FlagField = "Clawed Back";

    /// <summary>The project field that records when.</summary>
    public const string DateField = "Clawed Back Date";

    /// <summary>The project field that records why.</summary>
    public const string ReasonField = "Clawback Reason";

    /// <summary>The folder for a new replacement volume: the original's name, then the next free _CB number.</summary>
    public static string NextVolumeName(string outputFolder, string originalVolume)
    {
        // No upper bound: n counts up from 1 until a folder is free, so with VOL001_CB01 present
        // and VOL001_CB02 absent it returns "VOL001_CB02". D2 pads to two digits only, so the
        // hundredth folder is _CB100. Only the folder name is returned, not the full path.
        for (var n = 1; ; n++)
        {
            var folder = $"{originalVolume}_CB{n:D2}";
            if (!Directory.Exists(Path.Combine(outputFolder, folder))) return folder;
        }
    }

    /// <summary>
    /// Reproduces the clawed-back documents as a replacement volume, updates the privilege log, and flags the
    /// workspace. The volume loads over the earlier production: the same Bates numbers, the same fields,
    /// delimiter and image paths, only the load-file name changes.
    /// </summary>
    public static ClawbackResult Run(
        Project project, Clawback clawback, ClawbackPlan plan, IProgress<(int Done, int Total, string Note)>? progress = null)
    {
        // Both checks run before anything touches the disk, so a rejected request leaves no folder
        // behind. The volume name is trimmed at every later use too.
        if (clawback.Documents.Count == 0) throw new InvalidOperationException("Pick at least one produced document to claw back.");
        if (clawback.Volume.Trim().Length == 0) throw new InvalidOperationException("The replacement volume needs a name.");

        var result = new ClawbackResult();
        var volume = Path.Combine(plan.OutputFolder, clawback.Volume.Trim());
        Directory.CreateDirectory(volume);
        result.VolumeFolder = volume;
        result.DataFile = Path.Combine(volume, clawback.Volume.Trim() + ".dat");
        result.ImageFile = Path.Combine(volume, clawback.Volume.Trim() + ".opt");

        // The stamps the original production was stamped with, so the pages that go out again match what the
        // recipients already have.
        var stamps = plan.Stamps.Where(s => !string.IsNullOrWhiteSpace(s.Value)).ToDictionary(s => s.Key, s => ProductionRun.StampWording(s.Value));
        // The font size is held to 4 through 72 points, so 100 becomes 72 and 0 becomes 4.
        var style = new StampStyle { Font = plan.Font, Size = Math.Clamp(plan.FontSize, 4, 72), Bold = true };
        // An empty layer name is read as every layer. Grouping by RowId lets each document's boxes
        // be looked up by row id in the loop below.
        var redactions = project.Redactions.OnLayer(clawback.RedactionLayer.Length == 0 ? "Every layer" : clawback.RedactionLayer)
            .GroupBy(r => r.RowId).ToDictionary(g => g.Key, g => (IReadOnlyList<Redaction>)g.ToList());
        // The default wording carries [Reason] and [Bates range], which Lookup resolves once they
        // are trimmed and uppercased. The slip's font size is fixed at 24, whatever the plan says.
        var slip = new ProductionPlaceholder
        {
            Wording = ProductionRun.StampWording(clawback.SlipWording.Trim().Length > 0 ? clawback.SlipWording
                : "Document withheld\n\nClawed back as [Reason]\n\n[Bates range]"),
            PageSize = plan.PageSize, FontSize = 24,
        };

        using (var loadFile = DelimitedWriter.Create(result.DataFile, DelimitedFormat.Concordance))
        using (var opticon = new StreamWriter(result.ImageFile, false, TextEncodings.Utf8) { NewLine = "\r\n" })
        {
            // Nine columns, and every record below writes nine values in this order, with
            // NativePath and TextPath left empty.
            loadFile.Write(new[] { "BegBates", "EndBates", "BegAttach", "EndAttach", "PageCount", "NativePath", "TextPath", FlagField, "Replacement" });

            var done = 0;
            foreach (var cd in clawback.Documents)
            {
                // done is reported before it is incremented, so the first report reads 0 of N and
                // the last N-1 of N.
                progress?.Report((done++, clawback.Documents.Count, $"Replacing {cd.Range}"));
                // With neither a row id nor a doc id there is nothing to look up, doc stays null,
                // and a redacted treatment falls through to a slip sheet.
                var doc = cd.RowId > 0 || cd.DocId.Length > 0 ? project.Documents.Find(cd.DocId) : null;
                var treatment = cd.Treatment;
                IReadOnlyList<(string Bates, string Image)> pages = [];

                if (treatment == ClawbackTreatment.ProduceRedacted)
                {
                    // The checks run in order and the first that fails supplies the reason. The
                    // page-count check matters because Redacted pairs each current page with
                    // cd.PageNumbers by position.
                    var bad = doc == null ? "it isn't in this workspace any more"
                        : !redactions.ContainsKey(doc.RowId) ? "it has no redactions" + (string.IsNullOrEmpty(clawback.RedactionLayer) || clawback.RedactionLayer == "Every layer" ? "" : $" on the {clawback.RedactionLayer} layer")
                        : doc.Pages.Count == 0 || doc.Pages.Any(p => string.IsNullOrEmpty(p.ImagePath) || !File.Exists(p.ImagePath)) ? "its page images aren't all there"
                        : doc.Pages.Count != cd.PageNumbers.Count ? $"it has {doc.Pages.Count:N0} pages now but went out with {cd.PageNumbers.Count:N0}"
                        : null;
                    if (bad == null)
                    {
                        // Only the listed exception types are turned into a fallback; any other
                        // exception leaves Run altogether.
                        try
                        {
                            pages = Redacted(doc!, cd, volume, redactions[doc!.RowId], stamps, style);
                            result.RedactedDocuments++;
                            result.RedactedPages += pages.Count;
                        }
                        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or OutOfMemoryException or System.Runtime.InteropServices.ExternalException)
                        {
                            bad = "its redacted pages couldn't be made (" + e.Message + ")";
                        }
                    }
                    // Switching the treatment here lets the Withhold block just below pick the
                    // document up in the same pass.
                    if (bad != null) { result.Problems.Add($"{cd.Range} couldn't be produced again redacted because {bad}, so it's withheld with a slip sheet instead."); treatment = ClawbackTreatment.Withhold; }
                }

                if (treatment == ClawbackTreatment.Withhold)
                {
                    // A withheld document always becomes exactly one page, numbered with its first
                    // Bates number.
                    pages = [(cd.Beg, SlipSheet(slip, doc, cd, clawback.Reason, volume, plan.SlipDpi, stamps, style))];
                    result.SlipSheets++;
                }

                for (var i = 0; i < pages.Count; i++)
                {
                    // Each Opticon line gives the Bates number, volume, image path relative to the
                    // volume with a leading dot and separator, a Y break on the first page only,
                    // two empty fields, and the page count on the first page only. Three pages
                    // give "…,Y,,,3" and then two lines ending ",,,".
                    opticon.WriteLine(string.Join(",", pages[i].Bates, clawback.Volume.Trim(),
                        "." + Path.DirectorySeparatorChar + Path.GetRelativePath(volume, pages[i].Image), i == 0 ? "Y" : "", "", "", i == 0 ? pages.Count.ToString(CultureInfo.InvariantCulture) : ""));
                }
                // One record a document: the Bates number of its first page, so the delimited file lines up with
                // the Opticon one above.
                loadFile.Write(new[] { cd.Beg, cd.End, cd.BegAttach, cd.EndAttach, pages.Count.ToString(CultureInfo.InvariantCulture), "", "",
                    "Yes", treatment == ClawbackTreatment.ProduceRedacted ? "Produced again with redactions" : "Withheld" });
                // The treatment actually applied, after any fallback, is what Flag, Log and the
                // summary see.
                result.Documents.Add(cd with { Treatment = treatment });
            }
        }
        // The summary is written even when nothing is recorded in the workspace.
        WriteSummary(clawback, result);

        if (plan.Record)
        {
            progress?.Report((clawback.Documents.Count, clawback.Documents.Count, "Updating the documents and the privilege log"));
            // The recorded copy carries the final treatments, so the withheld and redacted counts
            // in the history include fallbacks.
            var recorded = clawback with { Documents = result.Documents };
            Flag(project, recorded, result);
            Log(project, recorded, result);
            // Production history is only added when the clawback names a production id; the
            // project history line below is added whenever the plan asks for recording.
            if (clawback.ProductionId > 0)
            {
                new ItemStore(project).AddHistory(clawback.ProductionId, $"Clawed back {Count(recorded.Documents.Count)} as {recorded.Reason} on {recorded.Date} ({clawback.Name}): {recorded.Ranges}. {recorded.Withheld:N0} withheld, {recorded.Redacted:N0} produced again redacted, in {recorded.Volume}");
            }
            project.History.Add("Clawed back " + Count(recorded.Documents.Count), clawback.Name + ": " + recorded.Ranges);
        }
        return result;
    }

    /// <summary>
    /// Formats with the current culture's grouping, so 1 gives "1 document" and 1200 gives "1,200
    /// documents" in an English culture.
    /// </summary>
    private static string Count(int n) => n == 1 ? "1 document" : $"{n:N0} documents";

    /// <summary>The document's page images again, redacted and stamped the way the production was.</summary>
    private static List<(string Bates, string Image)> Redacted(
        Document doc, ClawbackDocument cd, string volume, IReadOnlyList<Redaction> boxes,
        IReadOnlyDictionary<StampSpot, string> stamps, StampStyle style)
    {
        // The Bates numbers the pages are renumbered to are the ones they went out under, so the volume reads
        // the same as the one the recipients already have.
        var pages = doc.Pages.ToList();
        // The document's page list is rebuilt from copies whose Identifier is the Bates number
        // they were produced under, in page order. This relies on the count check in Run, since
        // cd.PageNumbers is indexed by page position.
        doc.Pages.Clear();
        for (var i = 0; i < pages.Count; i++) doc.Pages.Add(pages[i] with { Identifier = cd.PageNumbers[i] });   // record update

        var writer = new ExportImages
        {
            Stamps = stamps, Style = style,
            Redactions = new Dictionary<long, IReadOnlyList<Redaction>> { [doc.RowId] = boxes },
        };
        var produced = new List<(string, string)>();
        // Consecutive pages that share one source image, as in a multi-page TIFF, are written as
        // one output file. Pages 0–2 from a.tif and page 3 from b.tif give two files, named for
        // PageNumbers[0] and PageNumbers[3]; a source that comes back after another gives a
        // separate file.
        for (var i = 0; i < pages.Count;)
        {
            var source = pages[i].ImagePath;
            var j = i;
            while (j + 1 < pages.Count && pages[j + 1].ImagePath == source) j++;
            var indexes = Enumerable.Range(i, j - i + 1).ToList();
            // One image file a source, as in the production, named for its first Bates number.
            var output = Path.Combine(volume, "IMAGES", "0001", Safe(cd.PageNumbers[i]) + Path.GetExtension(source!).ToLowerInvariant());
            writer.Process(source!, output, doc, indexes);
            // Every page in the group points at the same output file, so Opticon lists the shared
            // file once per page.
            foreach (var k in indexes) produced.Add((cd.PageNumbers[k], output));
            i = j + 1;
        }
        return produced;
    }

    /// <summary>A slip sheet for a document that can't be produced again, stamped the way the others are.</summary>
    private static string SlipSheet(
        ProductionPlaceholder slip, Document? doc, ClawbackDocument cd, string reason, string volume,
        int dpi, IReadOnlyDictionary<StampSpot, string> stamps, StampStyle style)
    {
        // A numbered page every time, like the other slip sheets in the set; when there are stamps it's drawn
        // once and stamped over afterwards, the way the generated pages are.
        var output = Path.Combine(volume, "IMAGES", "0001", Safe(cd.Beg) + ".tif");
        // Lookup can return null for an unknown name; the result is passed on with the
        // null-forgiving operator as it stands.
        using (var page = slip.Draw(name => Lookup(name, cd, reason, doc)!, dpi))
        {
            ProductionPlaceholder.SaveTiff(page, output);
        }
        // Stamping reads the drawn sheet and writes a sibling file prefixed with "~", which then
        // overwrites the sheet. The throwaway one-page document gives ExportImages a page at index
        // 0 carrying the Bates number.
        if (stamps.Count > 0)
        {
            var one = new Document(cd.DocId.Length > 0 ? cd.DocId : cd.Beg);
            one.Pages.Add(new Page { Identifier = cd.Beg, ImagePath = output });
            var withStamp = Path.Combine(Path.GetDirectoryName(output)!, "~" + Path.GetFileName(output));
            var writer = new ExportImages { Stamps = stamps, Style = style };
            writer.Process(output, withStamp, one, [0]);
            File.Move(withStamp, output, true);
        }
        return output;
    }

    /// <summary>
    /// Names are matched after trimming and uppercasing, so "bates range" and " Bates Range " both
    /// give the range. Any other name is read as a field of the document, and yields null when
    /// there is no document or no value.
    /// </summary>
    private static string? Lookup(string name, ClawbackDocument cd, string reason, Document? doc)
    {
        switch (name.Trim().ToUpperInvariant())
        {
            case "BATES":
            case "BEGBATES":
            case "PAGEID":
            case "PAGE ID":
            case "BATES NUMBER":
            case "PRODUCTION NUMBER":
                return cd.Beg;
            case "ENDBATES":
                return cd.End;
            case "RANGE":
            case "BATES RANGE":
            case "PRODUCTION RANGE":
                return cd.Range;
            case "DOCID":
                return cd.DocId;
            case "REASON":
            case "PRIVILEGE":
                return reason;
            case "PAGES":
                return cd.PageNumbers.Count.ToString(CultureInfo.InvariantCulture);
        }
        var value = doc?[name];
        return value == null ? null : ProductionPlaceholder.Text(value);
    }

    /// <summary>Flags the produced documents as clawed back, with when and why.</summary>
    private static void Flag(Project project, Clawback clawback, ClawbackResult result)
    {
        // Only documents with a doc id still in the workspace are flagged. The early return comes
        // before GetOrAdd, so no fields are created when nothing would be flagged.
        var known = clawback.Documents.Where(d => d.DocId.Length > 0 && project.Documents.Contains(d.DocId)).ToList();
        if (known.Count == 0) return;
        // GetOrAdd can hand back an existing field of another type, which is why each value below
        // is chosen by the field's actual type.
        var flag = project.Fields.GetOrAdd(FlagField, FieldType.YesNo);
        var date = project.Fields.GetOrAdd(DateField, FieldType.Date);
        var reason = project.Fields.GetOrAdd(ReasonField, FieldType.Text);
        // A date not in yyyy-MM-dd form falls back to today.
        var when = DateOnly.TryParseExact(clawback.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateOnly.FromDateTime(DateTime.Today);
        using var writer = project.Documents.BeginWrite("Clawed back (" + clawback.Name + ")");
        foreach (var cd in known)
        {
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                [flag.Name] = flag.Type == FieldType.YesNo ? true : "Yes",
                [date.Name] = date.Type == FieldType.Date ? when : date.Type == FieldType.DateTime ? when.ToDateTime(TimeOnly.MinValue) : clawback.Date,
                [reason.Name] = reason.Type.IsText() ? clawback.Reason + " (" + clawback.Name + ")" : null,
            };
            // Flagged counts only the writes that SetValues reports as applied.
            if (writer.SetValues(cd.DocId, values)) result.Flagged++;
        }
        // Complete is called once, after every value is set; the using statement disposes the
        // writer afterwards.
        writer.Complete();
    }

    /// <summary>Logs the produced documents on the privilege log, as clawed back.</summary>
    private static void Log(Project project, Clawback clawback, ClawbackResult result)
    {
        var log = project.PrivilegeLog;
        FillOptions fill;
        // Saved fill settings that throw ArgumentException are replaced by default options, so a
        // bad setting doesn't stop the log update.
        try { fill = PrivilegeLogFill.Resolve(project, log.FillSettings); } catch (ArgumentException) { fill = PrivilegeLogFill.Resolve(project, new FillOptions()); }
        var protocol = log.Protocol;
        var privilege = PrivilegeText.ParsePrivilege(clawback.Reason);
        var otherPrivilege = PrivilegeText.OtherWords(clawback.Reason);
        // A reason the parser can't place becomes Other, with the whole reason as the
        // other-privilege text.
        if (privilege == PrivilegeKind.None) { privilege = PrivilegeKind.Other; otherPrivilege = clawback.Reason; }
        var existing = log.Entries(true);
        var note = $"Produced in {clawback.ProductionName} and clawed back on {clawback.Date} ({clawback.Name}).";
        var changes = new List<LogEntry>();
        foreach (var cd in clawback.Documents)
        {
            var doc = cd.DocId.Length > 0 ? project.Documents.Find(cd.DocId) : null;
            var status = cd.Treatment == ClawbackTreatment.ProduceRedacted ? EntryStatus.Redacted : EntryStatus.Withheld;
            // An existing row is matched on the document's row id, and the first match wins.
            var row = doc == null ? null : existing.FirstOrDefault(e => e.DocumentIds.Contains(doc.RowId));
            if (row != null)
            {
                // The updated row drops any withdrawal and keeps its own description unless that
                // is empty. The note is only appended when it isn't already there, so running the
                // same clawback twice doesn't repeat it.
                changes.Add(row with
                {
                    Bates = cd.Range, Status = status, Privilege = privilege, OtherPrivilege = otherPrivilege, ClawedBack = clawback.Date,
                    Edited = true, Withdrawn = false, WithdrawnWhy = "",
                    Description = row.Description.Length > 0 ? row.Description : clawback.Description,
                    Note = row.Note.Contains(note, StringComparison.Ordinal) ? row.Note : (row.Note.Length > 0 ? row.Note + " " : "") + note,
                });
                result.LogUpdated++;
                continue;
            }
            // Not on the log yet, so a row is added, filled from the document the same way as any other row,
            // with the top of its family as the family key.
            var source = doc;
            // The walk climbs ParentDocId to the top of the family, so C under B under A gives A
            // as the family key. The seen set stops a loop, and a parent that can't be found
            // leaves source unchanged; its parent is then already in seen, so the walk ends.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string? parent;
            while ((parent = source?.ParentDocId) != null && parent.Length > 0 && seen.Add(parent))
                source = project.Documents.Find(parent) ?? source;
            // Yields "" when the fill option names no field or the document is gone, so a missing
            // document gives a row with only the clawback's own details.
            string Field(string field) => field.Length > 0 && doc != null ? PrivilegeLogFill.Text(doc[field]) : "";
            // A date that parses with the invariant culture is rewritten as yyyy-MM-dd, otherwise
            // the raw text is kept. An empty description falls back to the clawback's, and DocIds
            // falls back to the first Bates number when there is no doc id.
            changes.Add(new LogEntry
            {
                Bates = cd.Range,
                Date = DateTime.TryParse(Field(fill.DateField), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dated) ? dated.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : Field(fill.DateField),
                DocType = Field(fill.DocTypeField), Author = Field(fill.AuthorField), To = Field(fill.ToField),
                Cc = Field(fill.CcField), Bcc = Field(fill.BccField), Subject = Field(fill.SubjectField),
                Custodian = Field(fill.CustodianField), Privilege = privilege, OtherPrivilege = otherPrivilege,
                Description = Field(fill.DescriptionField) is { Length: > 0 } description ? description : clawback.Description,
                Status = status, ClawedBack = clawback.Date, Edited = true, Note = note,
                FamilyKey = source?.DocId ?? cd.DocId,
                ThreadKey = Field(fill.ThreadField),
                DocumentIds = doc != null ? [doc.RowId] : [],
                DocIds = [cd.DocId.Length > 0 ? cd.DocId : cd.Beg],
            });
            result.LogAdded++;
        }
        // The guard leaves the log untouched when there are no changes.
        if (changes.Count == 0) return;
        log.Save(changes, "Clawback", "Added clawed-back documents to the privilege log (" + clawback.Name + ")");
        // Numbering runs after the save, using the protocol read before the changes were made.
        log.Number(protocol);
    }

    private static void WriteSummary(Clawback clawback, ClawbackResult result)
    {
        // The summary sits in the volume folder, named after the volume, so it sits next to the
        // two load files.
        result.SummaryFile = Path.Combine(result.VolumeFolder, clawback.Volume.Trim() + " summary.txt");
        var lines = new List<string>
        {
            "Replacement volume: " + clawback.Volume.Trim(),
            "Replaces documents from: " + clawback.ProductionName,
            "Clawback date: " + clawback.Date,
            "Reason: " + clawback.Reason,
            "",
            $"Documents: {result.Documents.Count:N0}",
            $"Withheld (slip sheet): {result.SlipSheets:N0}",
            $"Produced again with redactions: {result.RedactedDocuments:N0} ({result.RedactedPages:N0} pages)",
            "",
            "Load files (load over the earlier production, matched on BegBates):",
            "  " + Path.GetFileName(result.DataFile) + " (data, Concordance delimiters; NativePath and TextPath are empty on purpose)",
            "  " + Path.GetFileName(result.ImageFile) + " (images, Opticon)",
            "",
            "Documents:",
        };
        // The listing uses each document's final treatment, so a fallback shows as withheld.
        lines.AddRange(result.Documents.Select(d => "  " + d.Range + ": " + (d.Treatment == ClawbackTreatment.ProduceRedacted ? "produced again with redactions" : "withheld")));
        File.WriteAllLines(result.SummaryFile, lines, TextEncodings.Utf8);
    }

    private static string Safe(string name)
    {
        // Each character that isn't allowed in a file name becomes an underscore, so "ABC/0001"
        // gives "ABC_0001".
        var bad = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray());
    }
}
