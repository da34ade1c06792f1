/*
 * Turns a binder plan into a folder of per-tab documents in two stages. Check resolves each tab's
 * rows, works out each document's form, exhibit label, index cells, unique file name and
 * fingerprint, and collects findings. Run stops when any finding is serious; otherwise it compares
 * each fingerprint with the previous build's manifest, keeps files that still match, copies a
 * document that sits in a second tab from its first entry, and draws the rest through MakePdf into
 * a work folder. FinishPdfs optionally adds an OCR text layer and copies the staged PDFs into
 * place, after which stale files, empty folders and the work folder go and the indexes, manifest,
 * checksums and zip are written. Changes reuses Check and the manifest to report what a rebuild
 * would add, remove or remake.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Studio.Core.Model;
using Studio.Core.Sets;
using Studio.Core.Storage;
using Studio.Formats;
using Studio.Imaging.Searchable;
using PdfSharp.Pdf.IO;

namespace Studio.Imaging.Binders;

/// <summary>Builds a shared trial binder - plan, check, save.</summary>
public static class TrialBinder
{
    /// <summary>The folder the documents go in.</summary>
    public const string FilesFolder = "Binder files";

    /// <summary>The subfolder documents go in.</summary>
    public const string DocumentsFolder = "Documents";

    /// <summary>The manifest of the last binder saved.</summary>
    public const string ManifestName = "binder.json";

    /// <summary>The checksums file.</summary>
    public const string ChecksumsName = "checksums.txt";

    /// <summary>The contents page.</summary>
    public const string HtmlIndexName = "Open me - Index.html";

    /// <summary>The contents page's PDF twin.</summary>
    public const string PdfIndexName = "Index.pdf";

    /// <summary>The combined PDF.</summary>
    public const string CombinedName = "Binder.pdf";

    /// <summary>
    /// Staging folder under FilesFolder where PDFs are drawn and natives imaged before they are
    /// copied to their tab folder; Run deletes it once FinishPdfs has copied everything out.
    /// </summary>
    private const string WorkFolder = "~work";

    /// <summary>Longest a name gets.</summary>
    public const int MaxNameLength = 80;

    /// <summary>Longest a tab folder's name gets.</summary>
    public const int MaxTabLength = 40;

    /// <summary>Extensions that are media and have no pages to make PDFs from.</summary>
    private static readonly HashSet<string> MediaTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ".xls", ".xlsx", ".xlsm", ".xlsb", ".csv", ".ods", ".tsv",
        ".mp3", ".wav", ".m4a", ".wma", ".aac", ".flac", ".ogg",
        ".mp4", ".mov", ".avi", ".wmv", ".mkv", ".m4v", ".webm", ".mpg", ".mpeg", ".3gp"
    };

    /// <summary>True for a spreadsheet, audio or video file.</summary>
    public static bool IsMedia(string? path) => path is { Length: > 0 } && MediaTypes.Contains(Path.GetExtension(path));

    /// <summary>Fields a description is guessed from, in order.</summary>
    private static readonly string[] DescriptionFields =
        { "Description", "Document Description", "Subject", "Email Subject", "Title", "File Name", "FileName", "Filename" };

    /// <summary>Fields a date is guessed from, in order.</summary>
    private static readonly string[] DateFields =
        { "Date", "Doc Date", "Document Date", "Date Sent", "DateSent", "Sent Date", "Date Received", "Date Created", "DateCreated", "Date Modified", "Last Modified" };

    /// <summary>Fields a from is guessed from, in order.</summary>
    private static readonly string[] FromFields = { "From", "Email From", "Author", "Custodian" };

    /// <summary>A new edition of a binder's folder.</summary>
    public static string NewEditionFolder(string parent, string name, DateTime? on = null)
    {
        // The stem is the name made safe and cut to 60 characters, then the day as year-month-day,
        // taken from now when no day is given; the time of day plays no part.
        var stem = SafeName(name, 60) + " - " + (on ?? DateTime.Now).ToString("yyyy-MM-dd");
        var folder = Path.Combine(parent, stem);
        // Suffixes (2), (3) and on are tried until neither a folder nor a file holds the name, so
        // an edition made earlier the same day is not reused; the folder itself is not created
        // here.
        for (var n = 2; Directory.Exists(folder) || File.Exists(folder); n++)
        {
            folder = Path.Combine(parent, $"{stem} ({n})");
        }

        return folder;
    }
    /// <summary>The documents a plan catches, and anything found wrong with it.</summary>
    public static BinderCheck Check(Project project, BinderPlan plan)
    {
        var check = new BinderCheck();
        // With no tabs there is nothing to resolve, so this serious finding is the only one
        // returned and Run will refuse to build.
        if (plan.Tabs.Count == 0)
        {
            check.Findings.Add(new BinderFinding(true, "The binder has no tabs yet.",
                "Add a tab on the Tabs tab, or check documents and use Add to trial binder.", Array.Empty<long>()));
            return check;
        }

        // Rows per tab, in the tab's order.
        var rows = new List<long[]>();
        foreach (var tab in plan.Tabs)
        {
            var found = Array.Empty<long>();
            // A tab whose selection fails with one of these exception types gets an empty row list
            // and a serious finding instead of ending the whole check; other exception types still
            // propagate.
            try
            {
                found = RowsFor(project, tab, check.Findings);
            }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException or Microsoft.Data.Sqlite.SqliteException)
            {
                check.Findings.Add(new BinderFinding(true, $"The documents for the tab {tab.Name} couldn't be found ({e.Message}).",
                    "Change the tab's documents.", Array.Empty<long>()));
            }

            // Added even when empty so that rows[t] stays lined up with plan.Tabs[t] in the
            // per-tab loop below.
            rows.Add(found);
        }

        // The union over all tabs decides which documents get loaded; a document in two tabs is
        // loaded once.
        var everywhere = rows.SelectMany(r => r).ToHashSet();
        if (everywhere.Count == 0)
        {
            // The tabs were findings of their own if they were wrong; an empty set needs one too.
            if (!check.Findings.Any(f => f.Serious))
            {
                // Added only when no serious finding was raised already, so a tab whose saved
                // search is gone doesn't also produce this general one.
                check.Findings.Add(new BinderFinding(true, "None of the tabs has any documents.",
                    "Check documents and use Add to trial binder, or point a tab at a saved search, folder or field.", Array.Empty<long>()));
            }

            return check;
        }

        var docs = new Dictionary<long, Document>();
        // Every document is read with metadata, pages and native, and only those some tab names
        // are kept; a row deleted since its tab was resolved is absent from the map and skipped
        // below.
        foreach (var d in project.Documents.All(DocumentParts.Metadata | DocumentParts.Pages | DocumentParts.Native))
        {
            if (everywhere.Contains(d.RowId))
            {
                docs[d.RowId] = d;
            }
        }

        // Field names are held case-insensitively, so the guessed field lists match however the
        // project cased them.
        var fields = project.Fields.All.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var stamps = project.ExhibitStamps.All();
        // Redactions on every layer, grouped by document; the layer filter is applied per document
        // below so marks left off the burned layer can be counted.
        var redactions = project.Redactions.All().GroupBy(r => r.RowId).ToDictionary(g => g.Key, g => g.ToList());
        // An empty layer name means the same as Every layer.
        var everyLayer = plan.RedactionLayer.Length == 0 || plan.RedactionLayer == "Every layer";
        var native = project.NativeRedactions.Documents();
        // Every field whose name contains privilege in any case is checked, so several fields may
        // take part.
        var privilegeFields = fields.Where(f => f.Contains("privilege", StringComparison.OrdinalIgnoreCase)).ToList();

        var skipped = new HashSet<long>();       // redaction marks on a layer we don't burn
        var marksOnNatives = new HashSet<long>();
        var privileged = new HashSet<long>();
        var imageless = new HashSet<long>();
        var pdfLess = new HashSet<long>();
        // Per tab folder, the file names already given there, used further down to make each name
        // unique within its folder.
        var clashes = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var usedHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Docs(1) gives 1 document and Docs(1234) gives 1,234 documents, grouped by the current
        // culture's N0 format.
        static string Docs(int n) => n == 1 ? "1 document" : $"{n:N0} documents";
        static string One(int n, string one, string many) => n == 1 ? one : many;

        for (var t = 0; t < plan.Tabs.Count; t++)
        {
            var tab = plan.Tabs[t];
            // Suffixed, never numbered in a row: the Exhibit column holds.
            var tabFolder = $"{t + 1:00} - {SafeName(tab.Name.Length > 0 ? tab.Name : $"Tab {t + 1}", MaxTabLength)}";
            // If the folder name is already taken, it is rebuilt with a numeric suffix and 4 fewer
            // characters of tab name to leave room for it.
            for (var clash = 2; !usedHeaders.Add(tabFolder); clash++)
            {
                tabFolder = $"{t + 1:00} - {SafeName(tab.Name, MaxTabLength - 4)} ({clash})";
            }

            var inTab = new List<(BinderEntry e, Document d, int loaded)>();
            var seen = 0;
            // Distinct drops a row listed twice in one tab and keeps first appearances in order,
            // which is what the added-order sort relies on.
            foreach (var row in rows[t].Distinct())
            {
                if (!docs.TryGetValue(row, out var doc))
                {
                    continue; // gone since it was filtered
                }

                var marks = redactions.GetValueOrDefault(row) ?? new List<Redaction>();
                // Only marks on the plan's layer will be burned in; when fewer survive the filter
                // than exist, the rest would be lost, so the row goes in the skipped set.
                var burned = everyLayer ? marks : marks.Where(b => b.Layer.Equals(plan.RedactionLayer, StringComparison.OrdinalIgnoreCase)).ToList();
                if (marks.Count > burned.Count)
                {
                    skipped.Add(row);
                }

                // Redactions marked on a native file can't be burned, since only page images are
                // drawn; these rows feed a serious finding.
                if (native.Contains(row))
                {
                    marksOnNatives.Add(row);
                }

                // A privilege field with a real value on it - an assertion to check before sharing.
                foreach (var f in privilegeFields)
                {
                    // Text joins a pick-list into one string, so any non-blank value other than
                    // the recognised not-privileged words counts as an assertion.
                    var v = Text(doc[f]).Trim();
                    if (v.Length > 0 && !NotPrivileged(v))
                    {
                        privileged.Add(row);
                        // One asserting field is enough to flag the document.
                        break;
                    }
                }

                // The exhibit starts as the document's existing stamp, or empty so that numbering
                // further down can fill it.
                var entry = new BinderEntry
                {
                    RowId = row,
                    DocId = doc.DocId,
                    TabIndex = t,
                    Tab = tab.Name,
                    TabFolder = tabFolder,
                    Exhibit = stamps.TryGetValue(row, out var mark) ? mark.Label : ""
                };
                entry.Bates = BatesOf(doc, fields);
                var date = ParseDate(doc, plan.DateField, DateFields, fields);
                entry.DateValue = date;
                // A parsed date prints as MM/dd/yyyy, adding h:mm tt only when it has a time; when
                // nothing parses, the raw field text is shown instead.
                entry.Date = date is { } on ? on.ToString(on.TimeOfDay == TimeSpan.Zero ? "MM/dd/yyyy" : "MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture) : FieldText(doc, plan.DateField, DateFields, fields);
                var described = FieldText(doc, plan.DescriptionField, DescriptionFields, fields);
                // With no description field set or found, the native's file name stands in, or
                // empty when there is no native.
                entry.Description = described.Length > 0 ? described : Path.GetFileName(doc.Native?.Path ?? "");
                entry.From = FieldText(doc, plan.FromField, FromFields, fields);
                // Counts only pages with an image path; MakePdf later replaces it with the number
                // of pages actually drawn.
                entry.Pages = doc.Pages.Count(p => !string.IsNullOrEmpty(p.ImagePath));
                entry.Redacted = burned.Count > 0;
                entry.NativeSource = doc.Native?.Path ?? "";
                var chosen = entry;
                // SetForm reads Redacted and NativeSource, so both must be set before this call;
                // it may change the form and sets FormNote to say why.
                SetForm(chosen, doc, tab, plan);
                // Entries wanting neither a PDF nor a native are counted for the warning that only
                // their index line goes in.
                if (!chosen.WantsPdf && !chosen.WantsNative)
                {
                    imageless.Add(row);
                }

                // Page images that were there once but aren't now: the documents were imaged and then
                // the folder moved, or Check Files was never run.
                if (doc.Pages.Any(p => !string.IsNullOrEmpty(p.ImagePath) && !File.Exists(p.ImagePath)))
                {
                    // The document stays in the binder; this only feeds a warning, and MakePdf
                    // reports the missing page when it runs.
                    pdfLess.Add(row);
                }

                // seen numbers entries in the order they were met, which the added-order sort
                // uses.
                inTab.Add((chosen, doc, seen++));
            }

            // Any Sort value not listed uses the default: exhibit label with blanks last, then
            // Bates, then load order; labels PX2, PX10 and a blank come out PX2, PX10, blank
            // because NaturalComparer reads digit runs as numbers.
            IOrderedEnumerable<(BinderEntry e, Document d, int loaded)> order = tab.Sort switch
            {
                // Empty values sink to the end.
                "Bates number" => inTab.OrderBy(e => e.e.Bates.Length == 0).ThenBy(e => e.e.Bates, NaturalComparer.Instance).ThenBy(e => e.d.LoadOrder),
                "Date" => inTab.OrderBy(e => !e.e.DateValue.HasValue).ThenBy(e => e.e.DateValue).ThenBy(e => e.d.LoadOrder),
                "Load order" => inTab.OrderBy(e => e.d.LoadOrder),
                "The order they were added" => inTab.OrderBy(e => e.loaded),
                _ => inTab.OrderBy(e => e.e.Exhibit.Length == 0).ThenBy(e => e.e.Exhibit, NaturalComparer.Instance).ThenBy(e => e.e.Bates, NaturalComparer.Instance).ThenBy(e => e.d.LoadOrder)
            }; // load order last, to break ties
            // Entries are appended tab by tab, so check.Entries is grouped by tab in plan order
            // and sorted within each tab.
            foreach (var (e, _, _) in order)
            {
                check.Entries.Add(e);
            }
        }

        // Exhibit labels go to whoever doesn't have one, numbered after the highest label already
        // given with the same prefix, so no two documents share one.
        if (plan.NumberExhibits)
        {
            // Digits are held between 1 and 9 and the start at 1 or more, so a bad setting can't
            // give an unpadded zero label.
            var digits = Math.Clamp(plan.ExhibitDigits, 1, 9);
            var next = Math.Max(plan.ExhibitStart, 1);
            // Every existing stamp in the project is scanned, not only this binder's, so new
            // numbers follow the highest taken; with prefix PX, start 1 and stamps PX7 and PX12,
            // numbering starts at 13 in either scan order.
            foreach (var label in stamps.Values.Select(m => m.Label))
            {
                // NumberStyles.None accepts digits only, so a label such as PX12A, or one too long
                // for an int, is ignored.
                if (label.StartsWith(plan.ExhibitPrefix, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(label[plan.ExhibitPrefix.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var taken)
                    && taken >= next)
                {
                    next = taken + 1;
                }
            }

            var assigned = new Dictionary<long, string>();     // one label for a document in two tabs
            // Only entries without a label are numbered, in check.Entries order, so numbers run
            // tab by tab and follow each tab's sort.
            foreach (var e in check.Entries.Where(e => e.Exhibit.Length == 0))
            {
                if (!assigned.TryGetValue(e.RowId, out var label))
                {
                    // With prefix PX and 3 digits, next 13 gives PX013; PadLeft never cuts, so
                    // 1234 gives PX1234.
                    assigned[e.RowId] = label = plan.ExhibitPrefix + (next++).ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
                }

                e.Exhibit = label;
            }
        }

        // This pass needs the final exhibit labels, so it runs after numbering: cells, file names
        // and fingerprints all read e.Exhibit.
        foreach (var e in check.Entries)
        {
            var doc = docs[e.RowId];
            foreach (var c in plan.Columns)
            {
                // Cells are keyed by header, so two columns with the same header leave the later
                // column's text.
                e.Cells[c.Header] = CellText(e, doc, c);
            }

            if (!clashes.TryGetValue(e.TabFolder, out var seenInFolder))
            {
                seenInFolder = clashes[e.TabFolder] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            var baseName = FileNameFor(plan.FileName, e, doc);
            var name = baseName;
            // Names are unique per tab folder, ignoring case; a repeat is cut to MaxNameLength
            // minus 5 characters to fit the suffix, so a second PX1 - Letter becomes PX1 - Letter
            // (2).
            for (var n = 2; !seenInFolder.Add(name); n++)
            {
                name = $"{baseName[..Math.Min(baseName.Length, MaxNameLength - 5)]} ({n})";
            }

            e.BaseName = name;

            var burned = redactions.GetValueOrDefault(e.RowId) ?? new List<Redaction>();
            // The same layer filter as in the loop above, so only marks that will be burned change
            // the fingerprint.
            var stamped = everyLayer ? burned : burned.Where(b => b.Layer.Equals(plan.RedactionLayer, StringComparison.OrdinalIgnoreCase)).ToList();
            // The fingerprint's exhibit part is the stamp's label and style when one exists, else
            // the label just numbered with an empty style, and empty when the plan draws no
            // exhibits, so turning exhibits on or off remakes every PDF.
            var exhibit = !plan.Exhibits ? "" : stamps.TryGetValue(e.RowId, out var s) ? $"{s.Label}|{s.Style}" : e.Exhibit + "|";
            e.Fingerprint = Fingerprint(plan, e, doc, exhibit, stamped);
        }

        // This and the native-marks finding are serious and stop Run; the privilege, missing-image
        // and imageless findings below only warn.
        if (skipped.Count > 0)
        {
            check.Findings.Add(new BinderFinding(true,
                $"{Docs(skipped.Count)} {One(skipped.Count, "has", "have")} redactions on a layer this binder doesn't burn in, so {One(skipped.Count, "it", "they")} would go in unredacted.",
                "Change the binder's redaction layer to Every layer (or the layer they're on), or take these documents out of the binder.",
                skipped.ToList()));
        }

        if (marksOnNatives.Count > 0)
        {
            check.Findings.Add(new BinderFinding(true,
                $"{Docs(marksOnNatives.Count)} {One(marksOnNatives.Count, "has", "have")} redactions marked on {One(marksOnNatives.Count, "its", "their")} native file, which a binder can't burn in.",
                "Image these documents and redact the page images, or take them out of the binder.",
                marksOnNatives.ToList()));
        }

        if (privileged.Count > 0)
        {
            // Names every privilege-like field joined by or, such as Privilege or Privilege Type.
            check.Findings.Add(new BinderFinding(false,
                $"{Docs(privileged.Count)} {One(privileged.Count, "has", "have")} a value in {string.Join(" or ", privilegeFields)}.",
                "Check they belong in the binder before it's shared.", privileged.ToList()));
        }

        if (pdfLess.Count > 0)
        {
            check.Findings.Add(new BinderFinding(false,
                $"{Docs(pdfLess.Count)} {One(pdfLess.Count, "has", "have")} page images that aren't on disk, so {One(pdfLess.Count, "its PDF", "their PDFs")} can't be made.",
                "Run Check Files (Home tab) to find them, or image the documents again.",
                pdfLess.ToList()));
        }

        if (imageless.Count > 0)
        {
            check.Findings.Add(new BinderFinding(false,
                $"{Docs(imageless.Count)} {One(imageless.Count, "has", "have")} no page images and no native file, so only {One(imageless.Count, "its", "their")} index line goes in.",
                "Image the documents or link their native files.", imageless.ToList()));
        }

        return check;
    }

    /// <summary>Row keys of a tab's documents, in any order.</summary>
    private static long[] RowsFor(Project project, BinderTab tab, List<BinderFinding> findings)
    {
        // Checked documents takes the tab's stored rows as they are; any deleted since are skipped
        // by Check when they aren't in the loaded documents.
        if (tab.Documents == "Checked documents")
        {
            return tab.RowIds.ToArray();
        }

        // The sources are tried in a fixed order - checked documents, saved search, folder, field
        // value - and the first one set decides; later ones are ignored.
        if (tab.SavedSearch is { } name)
        {
            var search = project.SavedSearches.Find(name);
            if (search != null)
            {
                return project.SavedSearches.Run(search);
            }

            findings.Add(new BinderFinding(true, $"The tab {tab.Name} uses the saved search {name}, which isn't there any more.",
                "Change the tab to use another saved search.", Array.Empty<long>()));
            return Array.Empty<long>();
        }

        if (tab.Folder is { } path)
        {
            // The tab's path is trimmed of backslashes and spaces at both ends, then compared
            // case-insensitively with each folder's path; the first match wins.
            var folder = project.Folders.All().FirstOrDefault(f => project.Folders.PathOf(f.Id).Equals(path.Trim('\\', ' '), StringComparison.OrdinalIgnoreCase));
            if (folder != null)
            {
                // The folder's documents come back in load order.
                return project.Grid.RowIds(GridSort.LoadOrder, project.Folders.Filter(folder.Id));
            }

            findings.Add(new BinderFinding(true, $"The tab {tab.Name} uses the folder {path}, which isn't there any more.",
                "Change the tab to use another folder.", Array.Empty<long>()));
            return Array.Empty<long>();
        }

        if (tab.FieldValue is { } pair)
        {
            var (field, value) = pair;
            if (project.Fields.Find(field) == null)
            {
                findings.Add(new BinderFinding(true, $"The tab {tab.Name} uses the field {field}, which isn't there any more.",
                    "Change the tab to use another field.", Array.Empty<long>()));
                return Array.Empty<long>();
            }

            // An exact match is tried first; only when it finds nothing does the contains search
            // below run.
            var exact = project.Grid.RowIds(GridSort.LoadOrder, new FilterCondition(GridColumn.Field(field), FilterOp.Equals, value));
            if (exact.Length > 0)
            {
                return exact;
            }

            // Exact, so that a tab filtering for SALT doesn't give a binder of "altered" too.
            var near = project.Grid.RowIds(GridSort.LoadOrder, new FilterCondition(GridColumn.Field(field), FilterOp.Contains, value)).ToHashSet();
            if (near.Count == 0)
            {
                return Array.Empty<long>();
            }

            // Contains also catches the value inside a longer text or a multi-value list, so each
            // candidate's text is split on semicolons and a piece must equal the value ignoring
            // case and spaces: SALT keeps Hot; SALT but drops Salted.
            var truncated = project.Documents.All(DocumentParts.Metadata).Where(d =>
                    near.Contains(d.RowId) && Text(d[field]).Split(';').Any(p => p.Trim().Equals(value, StringComparison.OrdinalIgnoreCase)))
                .Select(d => d.RowId).ToHashSet();
            // The kept rows go back through the grid so they come out in load order.
            return project.Grid.RowIds(GridSort.LoadOrder, new RowSetFilter(truncated, "the checked documents"));
        }

        // A tab with none of the sources set resolves to nothing and a serious finding.
        findings.Add(new BinderFinding(true, "The tab " + tab.Name + " doesn't say which documents it holds.",
            "Change the tab and pick its documents.", Array.Empty<long>()));
        return Array.Empty<long>();
    }

    /// <summary>Work out a document's form for a tab, a lone entry, and the plan - recording a reason when it has to change.</summary>
    private static void SetForm(BinderEntry e, Document doc, BinderTab tab, BinderPlan plan)
    {
        // Precedence: the plan's override for this document, then the tab's form, then Native for
        // media when NativesForMedia is on, then the plan's form, then PDF; a value Normalize
        // turns empty counts as not set.
        var form = plan.Overrides.TryGetValue(e.RowId, out var chosen) && BinderForms.Normalize(chosen) is { Length: > 0 } lone
            ? lone
            : BinderForms.Normalize(tab.Form) is { Length: > 0 } fromTab ? fromTab
            : plan.NativesForMedia && IsMedia(doc.Native?.Path) ? "Native"
            : BinderForms.Normalize(plan.Form) is { Length: > 0 } normal ? normal : "PDF";

        var hasPages = doc.Pages.Any(p => !string.IsNullOrEmpty(p.ImagePath));
        var hasNative = doc.Native is { Path.Length: > 0 };
        // A redacted document is forced to PDF because only drawn pages carry burned redactions;
        // the note is set only when this changed the form.
        if (e.Redacted)
        {
            if (form != "PDF")
            {
                e.FormNote = "Redacted, so PDF only";
            }

            form = "PDF";
        }
        else if (form != "PDF" && !hasNative)
        {
            // Any form other than PDF needs a native file; without one it falls back to PDF.
            e.FormNote = "No native file, so PDF";
            form = "PDF";
        }
        else if (form == "PDF" && !hasPages && !hasNative)
        {
            // An empty form means no file is made; CellText shows it as None.
            form = "";
            e.FormNote = "No pages or native file";
        }

        e.Form = form;
    }

    /// <summary>What goes in a mail-merge cell.</summary>
    private static string CellText(BinderEntry e, Document doc, BinderColumn c) => c.Source switch
    {
        "Exhibit" => e.Exhibit,
        "Bates" => e.Bates,
        "Date" => e.Date,
        "Description" => e.Description,
        "DocID" => e.DocId,
        "From" => e.From,
        "Pages" => e.Pages > 0 ? e.Pages.ToString("N0", CultureInfo.InvariantCulture) : "",
        "Form" => e.Form.Length == 0 ? "None" : e.Form,
        "Tab" => e.Tab,
        _ => Text(doc[c.Source])
    };

    /// <summary>The Bates of a document, with its end if there is one.</summary>
    private static string BatesOf(Document doc, HashSet<string> fields)
    {
        // Pairs are tried in this order and the first begin field that exists and has a value
        // wins; its end is added only when present and different, so ABC001 and ABC004 give ABC001
        // - ABC004, while ABC001 twice gives ABC001.
        foreach (var (begField, endField) in new[] { ("Production BegBates", "Production EndBates"), ("BegBates", "EndBates"), ("Bates Begin", "Bates End") })
        {
            if (fields.Contains(begField))
            {
                var begin = Text(doc[begField]).Trim();
                if (begin.Length > 0)
                {
                    var end = fields.Contains(endField) ? Text(doc[endField]).Trim() : "";
                    return end.Length <= 0 || end.Equals(begin, StringComparison.OrdinalIgnoreCase) ? begin : begin + " - " + end;
                }
            }
        }

        // EndBates is often blank on documents that are one page wide.
        if (doc.BegBates is not { Length: > 0 } first)
        {
            return "";
        }

        // A missing end counts as a one-page range, so only the begin is returned.
        var last = doc.EndBates ?? first;
        return last.Equals(first, StringComparison.OrdinalIgnoreCase) ? first : first + " - " + last;
    }

    /// <summary>The plan's field if it says one, else the first candidate that exists.</summary>
    private static string FieldText(Document doc, string chosen, string[] candidates, HashSet<string> fields)
    {
        // A chosen field is used even when blank; the candidates are tried only when no field is
        // chosen.
        if (chosen.Length > 0)
        {
            return Text(doc[chosen]).Trim();
        }

        foreach (var name in candidates)
        {
            if (fields.Contains(name))
            {
                var value = Text(doc[name]).Trim();
                if (value.Length > 0)
                {
                    return value;
                }
            }
        }

        return "";
    }

    /// <summary>A date field's value, whatever type it came back as.</summary>
    private static DateTime? ParseDate(Document doc, string chosen, string[] candidates, HashSet<string> fields)
    {
        // As in FieldText, a chosen field is the only one tried; otherwise the candidates the
        // project has are tried in order, and a value of another type or a blank string moves on
        // to the next.
        foreach (var name in chosen.Length > 0 ? new[] { chosen } : candidates.Where(fields.Contains))
        {
            switch (doc[name])
            {
                case DateTime on:
                    return on;
                case DateOnly day:
                    return day.ToDateTime(TimeOnly.MinValue);
                case string text when text.Trim().Length > 0:
                    // A non-blank string that doesn't parse ends the search with null rather than
                    // trying later fields; en-US puts the month before the day.
                    return DateTime.TryParse(text.Trim(), CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.AllowWhiteSpaces, out var parsed) ? parsed : null;
            }
        }

        return null;
    }

    /// <summary>A field's value as text - for a blank, a date, a number, a pick-list.</summary>
    internal static string Text(object? value) => value switch
    {
        null => "",
        string[] parts => string.Join("; ", parts),
        bool flag => flag ? "Yes" : "No",
        DateTime on => on.ToString(on.TimeOfDay == TimeSpan.Zero ? "MM/dd/yyyy" : "MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture),
        DateOnly day => day.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };

    /// <summary>Is a privilege field's value really an assertion?</summary>
    private static bool NotPrivileged(string v) => v.Trim().ToUpperInvariant() switch
    {
        "NO" or "FALSE" or "NONE" or "NOT PRIVILEGED" or "NON-PRIVILEGED" or "NOT PRIV"
            or "NONPRIVILEGED" or "PRODUCE" or "0" or "N" => true,
        _ => false
    };

    /// <summary>The file name a document's pattern makes, before filtering and uniquing.</summary>
    internal static string FileNameFor(string pattern, BinderEntry e, Document doc)
    {
        // A blank pattern falls back to exhibit, date and description.
        if (string.IsNullOrWhiteSpace(pattern))
        {
            pattern = "[Exhibit] - [Date] - [Description]";
        }

        // Token fills one [Name] placeholder; names are matched ignoring case, and a name not
        // listed is read as the document field of that name.
        string Token(Match m)
        {
            var name = m.Groups[1].Value;
            // The date token uses year-month-day when a date parsed so names sort by date, and
            // Bates keeps only the begin number, so ABC001 - ABC004 gives ABC001.
            var text = name.ToLowerInvariant() switch
            {
                "exhibit" => e.Exhibit,
                "date" => e.DateValue is { } on ? on.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : e.Date,
                "description" => WithoutFileType(e.Description),
                "bates" => e.Bates.Split(" - ", StringSplitOptions.None)[0],
                "docid" => e.DocId,
                "from" => e.From,
                "tab" => e.Tab,
                _ => Text(doc[name])
            };
            // A pick-list value can be a paragraph; a file name on one line is what this wants.
            return Sound(text);
        }

        // Pieces that came out blank or punctuation only are dropped with their separator.
        var resolved = Regex.Replace(pattern, @"\[([^\]]+)\]", new MatchEvaluator(Token)).Split(" - ");
        // Sound took the separator out of each token's text, so the split only divides the
        // pattern's pieces; a piece left blank or punctuation only is dropped, so a blank exhibit
        // doesn't leave the name starting with a separator.
        var pieces = resolved.Select(p => p.Trim()).Where(p => p.Length > 0 && p.Any(char.IsLetterOrDigit));
        // The joined name is made safe and cut to MaxNameLength.
        var joined = SafeName(string.Join(" - ", pieces), MaxNameLength);

        // A pattern that comes out empty falls back to the Bates number, then the DocID.
        if (joined.Length == 0)
        {
            // The begin Bates number is tried when the pattern leaves nothing, then the DocID.
            joined = SafeName(e.Bates.Split(" - ", StringSplitOptions.None)[0], MaxNameLength);
        }

        if (joined.Length == 0)
        {
            joined = SafeName(e.DocId, MaxNameLength);
        }

        // The row id is the last resort, so the name is never empty.
        return joined.Length > 0 ? joined : $"Document {e.RowId}";
    }

    /// <summary>A token's text on one line, without the pattern's separator in it.</summary>
    internal static string Sound(string s) => s.Replace(" - ", " ").Replace('\r', ' ').Replace('\n', ' ');

    /// <summary>A description without a trailing file type.</summary>
    internal static string WithoutFileType(string description)
    {
        // Only known file types are stripped, so Letter.docx becomes Letter while Version 2.1
        // keeps its ending; the text is trimmed only when something is stripped.
        var ext = Path.GetExtension(description.Trim());
        return ext.Length > 0 && FileTypes.Contains(ext) ? description.Trim()[..^ext.Length] : description;
    }

    /// <summary>File types a description may end in.</summary>
    private static readonly HashSet<string> FileTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".doc", ".docx", ".docm", ".rtf", ".txt", ".xls", ".xlsx", ".xlsm", ".csv", ".ppt", ".pptx",
        ".htm", ".html", ".eml", ".msg", ".png", ".jpg", ".jpeg", ".gif", ".bmp",
        ".tif", ".tiff", ".zip", ".wav", ".mp3", ".mp4", ".mov", ".xml", ".json", ".vcf", ".ics"
    };

    /// <summary>A file or folder name made safe for Windows.</summary>
    public static string SafeName(string text, int max)
    {
        // The platform's invalid name characters plus a fixed set that also covers # and %.
        var bad = Path.GetInvalidFileNameChars()
            .Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*', '#', '%' })
            .ToHashSet();

        var clean = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            // Control characters such as tabs and line breaks become spaces, which the whitespace
            // collapse below merges.
            if (char.IsControl(c))
            {
                clean.Append(' ');
            }
            else if (c == ':')
            {
                // Dropped: a time or a title can put one inside a name.
            }
            else if (bad.Contains(c))
            {
                // Path separators and the pipe become hyphens and the other bad characters
                // underscores, so A/B? gives A-B_.
                clean.Append(c is '/' or '\\' or '|' ? '-' : '_');
            }
            else
            {
                clean.Append(c);
            }
        }

        // Whitespace runs collapse to one space and the name is cut to max before the end trim
        // below.
        var name = Regex.Replace(clean.ToString(), @"\s+", " ").Trim();
        if (name.Length > max)
        {
            name = name[..max];
        }

        // Trailing dots and spaces go because Windows drops them from names; a hyphen, comma or
        // semicolon left at the end by the cut goes too, and leading spaces and dots are removed.
        name = name.TrimEnd('.', ' ', '-', ',', ';').TrimStart(' ', '.');
        // The check is on the part before any extension, so con.txt becomes _con.txt.
        var bare = Path.GetFileNameWithoutExtension(name).ToUpperInvariant();
        if (bare is "CON" or "PRN" or "AUX" or "NUL" or "COM1" or "LPT1" or "COM2" or "LPT2" or "COM3" or "LPT3" or "COM4")
        {
            name = "_" + name; // Windows reserves these, whatever the extension
        }

        return name;
    }

    /// <summary>A relative path as a link the index can carry - escaped segment by segment.</summary>
    public static string Href(string relative)
    {
        // Each segment is escaped on its own and joined with forward slashes, so spaces become %20
        // and a # in a name can't start a fragment: Documents\01 - A B.pdf gives
        // Documents/01%20-%20A%20B.pdf.
        return string.Join("/", relative.Split('/', '\\').Select(Uri.EscapeDataString));
    }

    /// <summary>
    /// Everything that makes two documents one the other can't replace - the plan's choices, the
    /// burned redactions and the source files' sizes and dates. Hex so it can be written to the
    /// manifest and read back next time without culture trouble; 32 characters is far more than enough to tell.
    /// </summary>
    private static string Fingerprint(BinderPlan plan, BinderEntry e, Document doc, string exhibit, IReadOnlyList<Redaction> burned)
    {
        var text = new StringBuilder();
        // Form, file name, searchable flag, exhibit, burned marks, page image stamps and native
        // stamp are joined with | between parts, so a change in any of them gives a different
        // hash.
        text.Append("v1|").Append(e.Form).Append('|').Append(e.BaseName).Append('|').Append(plan.Searchable)
            .Append('|').Append(exhibit).Append('|');
        // Marks are sorted by page then id so the same marks give the same text whatever order
        // they came in; coordinates use up to four decimals in the invariant culture.
        foreach (var b in burned.OrderBy(b => b.Page).ThenBy(b => b.Id))
        {
            text.Append(FormattableString.Invariant($"{b.Page}:{b.Left:0.####},{b.Top:0.####},{b.Width:0.####},{b.Height:0.####},{b.Kind},{b.Label};"));
        }

        text.Append('|');
        foreach (var page in doc.Pages)
        {
            text.Append(Stamp(page.ImagePath)).Append(';');
        }

        text.Append('|').Append(Stamp(doc.Native?.Path));
        // SHA-256 of the UTF-8 text, as uppercase hex cut to its first 32 characters, which is 128
        // bits.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())))[..32];
    }

    /// <summary>A file's path with its size and time, so a changed file changes the fingerprint.</summary>
    internal static string Stamp(string? path)
    {
        // A document with no native adds nothing for it.
        if (string.IsNullOrEmpty(path))
        {
            return "";
        }

        try
        {
            var info = new FileInfo(path);
            // Size and UTC write time in ticks; a missing file still gives its path with :missing,
            // so an image appearing or going changes the fingerprint.
            return info.Exists ? $"{path}:{info.Length}:{info.LastWriteTimeUtc.Ticks}" : path + ":missing";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A path that can't be examined gives the bare path.
            return path;
        }
    }

    /// <summary>
    /// Builds the binder in <see cref="BinderPlan.Folder"/>: a folder per tab with each document's PDF or
    /// native, the indexes, the manifest and checksums, and the zip. A folder built before is brought up to
    /// date: documents whose fingerprint is the same keep their files, and files of documents taken out go.
    /// </summary>
    public static BinderResult Run(Project project, BinderPlan plan,
        IProgress<(int Done, int Total, string Note)>? progress = null, CancellationToken cancel = default)
    {
        // Check is run again so the build uses current data, and the first serious finding stops
        // it with its problem and fix as the message.
        var check = Check(project, plan);
        if (check.Findings.FirstOrDefault(f => f.Serious) is { } stop)
        {
            throw new InvalidOperationException(stop.Problem + " " + stop.Fix);
        }

        var root = plan.Folder;
        var result = new BinderResult { Folder = root, Entries = check.Entries };
        var work = Path.Combine(root, FilesFolder, WorkFolder);
        // Creating the work folder creates the root and the files folder too.
        Directory.CreateDirectory(work);
        var saved = BinderManifest.Read(root);
        // The previous build's entries keyed by row and tab folder; if a key repeats, its first
        // entry is kept.
        var before = saved?.Entries.GroupBy(e => Key(e.RowId, e.TabFolder)).ToDictionary(g => g.Key, g => g.First())
            ?? new Dictionary<string, BinderManifestEntry>();

        // Labels Check gave documents with none are kept as exhibit stamps, so the next build finds them.
        var stamps = project.ExhibitStamps.All();
        // Labels numbered by Check are saved as stamps with an empty style, once per document even
        // if it's in several tabs; documents already stamped are left alone.
        var numbered = check.Entries.Where(e => e.Exhibit.Length > 0 && !stamps.ContainsKey(e.RowId))
            .GroupBy(e => e.RowId).Select(g => (g.Key, g.First().Exhibit, "")).ToList();
        if (numbered.Count > 0)
        {
            project.ExhibitStamps.SetMany(numbered, $"Numbered {numbered.Count:N0} documents for the trial binder {plan.Name}");
            result.Numbered = numbered.Count;
            // Reloaded so MakePdf draws the labels just saved.
            stamps = project.ExhibitStamps.All();
        }

        var rows = check.Entries.Select(e => e.RowId).ToHashSet();
        var docs = project.Documents.All(DocumentParts.Metadata | DocumentParts.Pages | DocumentParts.Native)
            .Where(d => rows.Contains(d.RowId)).ToDictionary(d => d.RowId);
        // These are the marks MakePdf burns, taken through the store's layer filter with an empty
        // plan layer meaning every layer.
        var boxes = project.Redactions.OnLayer(plan.RedactionLayer.Length == 0 ? RedactionStore.EveryLayer : plan.RedactionLayer)
            .GroupBy(r => r.RowId).ToDictionary(g => g.Key, g => (IReadOnlyList<Redaction>)g.ToList());

        var toRead = new List<(BinderEntry entry, string source, string target)>();
        // Each document's first entry that was kept or built, so entries in later tabs copy it.
        var firstOf = new Dictionary<long, BinderEntry>();
        for (var i = 0; i < check.Entries.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            var e = check.Entries[i];
            progress?.Report((i, check.Entries.Count, "Putting in " + e.DocId));
            var folderRel = DocumentsFolder + "/" + e.TabFolder;
            // Files are reused only when key and fingerprint match, the old entry had at least one
            // file, and each file it lists still exists; otherwise the entry is made again.
            if (before.TryGetValue(Key(e.RowId, e.TabFolder), out var old) && old.Fingerprint == e.Fingerprint
                && (old.Pdf.Length > 0 || old.Native.Length > 0)
                && (old.Pdf.Length == 0 || File.Exists(Full(root, old.Pdf))) && (old.Native.Length == 0 || File.Exists(Full(root, old.Native))))
            {
                // The same document, made the same way: its files stay as they are.
                e.PdfFile = old.Pdf;
                e.NativeFile = old.Native;
                e.Pages = old.Pages;
                e.Problem = old.Problem;
                result.Kept++;
                // TryAdd keeps the first entry when an earlier tab already registered this
                // document.
                firstOf.TryAdd(e.RowId, e);
                continue;
            }

            // A document in a later tab gets the first entry's files under its own name instead of
            // being drawn again.
            if (firstOf.TryGetValue(e.RowId, out var first))
            {
                // A document in a second tab is a copy of the first one made.
                CopyFrom(root, first, e, folderRel, toRead, result);
                result.Made++;
                continue;
            }

            firstOf[e.RowId] = e;
            var doc = docs[e.RowId];
            if (e.WantsPdf)
            {
                // Staged under the row id, so one staged PDF serves every tab the document is in.
                var staged = Path.Combine(work, e.RowId.ToString(CultureInfo.InvariantCulture) + ".pdf");
                var problem = MakePdf(plan, doc, e, stamps, boxes, staged, work, cancel);
                if (problem != null)
                {
                    e.Problem = problem;
                    result.Errors.Add(e.DocId + ": " + problem);
                }
                else
                {
                    var relative = folderRel + "/" + e.BaseName + ".pdf";
                    // A searchable PDF is only queued here; it reaches the tab folder in
                    // FinishPdfs after OCR, which clears PdfFile again if that copy fails.
                    if (plan.Searchable)
                    {
                        toRead.Add((e, staged, Full(root, relative)));
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Full(root, relative))!);
                        CopyFile(staged, Full(root, relative));
                    }

                    e.PdfFile = relative;
                }
            }

            // A native is copied only when the form wants one and the document has a path; a
            // failed copy is an error but leaves any PDF in place.
            if (e.WantsNative && e.NativeSource.Length > 0)
            {
                var relative = folderRel + "/" + e.BaseName + Path.GetExtension(e.NativeSource);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Full(root, relative))!);
                    CopyFile(e.NativeSource, Full(root, relative));
                    e.NativeFile = relative;
                }
                catch (Exception f) when (f is IOException or UnauthorizedAccessException)
                {
                    result.Errors.Add(e.DocId + ": its native couldn't be copied (" + f.Message + ").");
                }
            }

            result.Made++;
        }

        // Must run before the work folder is deleted, since it reads the staged PDFs there.
        FinishPdfs(plan, toRead, result, progress, cancel);

        // Files of the build before that no entry uses now are taken out.
        var used = check.Entries.SelectMany(e => new[] { e.PdfFile, e.NativeFile }).Where(f => f.Length > 0)
            .Select(f => Full(root, f)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only files listed in the previous manifest are deleted, and only when no entry of this
        // build uses the same full path; Removed counts entries, not files.
        if (saved != null)
        {
            var now = check.Entries.Select(e => Key(e.RowId, e.TabFolder)).ToHashSet();
            result.Removed = saved.Entries.Count(e => !now.Contains(Key(e.RowId, e.TabFolder)));
            foreach (var file in saved.Entries.SelectMany(e => new[] { e.Pdf, e.Native }).Where(f => f.Length > 0).Select(f => Full(root, f)))
            {
                if (!used.Contains(file))
                {
                    Delete(file);
                }
            }
        }

        try
        {
            // Deleted only after FinishPdfs has copied every staged file out.
            Directory.Delete(work, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A working copy that can't be removed is left out of the checksums and the zip anyway.
        }

        // Runs after the deletions so folders left empty by removed documents go too; the root
        // itself is kept.
        RemoveEmptyFolders(root);
        progress?.Report((check.Entries.Count, check.Entries.Count, "Writing the index"));
        if (plan.HtmlIndex)
        {
            result.HtmlIndex = Path.Combine(root, HtmlIndexName);
            // UTF-8 without a byte order mark.
            File.WriteAllText(result.HtmlIndex, BinderIndex.Html(plan, check.Entries), new UTF8Encoding(false));
        }

        if (plan.PdfIndex)
        {
            result.PdfIndex = Path.Combine(root, PdfIndexName);
            BinderIndex.WritePdf(plan, check.Entries, result.PdfIndex);
        }

        if (plan.CombinedPdf)
        {
            result.CombinedPdf = Path.Combine(root, CombinedName);
            BinderIndex.WriteCombined(plan, check.Entries, result.CombinedPdf);
        }

        // Written after every file has its final path, so the paths and fingerprints it records
        // are this build's; WriteChecksums returns the files it lists, whose sizes sum to Bytes.
        BinderManifest.Write(plan, check.Entries);
        result.Bytes = BinderManifest.WriteChecksums(root).Sum(f => f.Size);
        result.Documents = check.Entries.Count;
        result.Pdfs = check.Entries.Count(e => e.PdfFile.Length > 0);
        result.Natives = check.Entries.Count(e => e.NativeFile.Length > 0);
        // Counts only redacted entries that ended up with a PDF.
        result.Redacted = check.Entries.Count(e => e.Redacted && e.PdfFile.Length > 0);
        if (plan.Zip)
        {
            progress?.Report((check.Entries.Count, check.Entries.Count, "Making the zip"));
            // A null password is passed as empty.
            result.Zip = BinderManifest.Zip(root, plan.ZipPassword ?? "", cancel);
        }

        return result;
    }

    /// <summary>How the workspace differs from the build it follows.</summary>
    public static BinderChanges Changes(Project project, BinderPlan plan)
    {
        var saved = BinderManifest.Read(plan.Folder);
        var check = Check(project, plan);
        if (saved == null)
        {
            // With no previous manifest every entry counts as added and none as unchanged, and the
            // false flag says there was no build to compare with.
            return new BinderChanges(check.Entries.Select(Label).ToList(), Array.Empty<string>(), Array.Empty<string>(), 0, false);
        }

        // Keyed the same way as Run, by row and tab folder.
        var before = saved.Entries.ToDictionary(e => Key(e.RowId, e.TabFolder));
        var now = check.Entries.ToDictionary(e => Key(e.RowId, e.TabFolder));

        var added = check.Entries.Where(e => !before.ContainsKey(Key(e.RowId, e.TabFolder))).Select(Label).ToList();
        var removed = saved.Entries.Where(e => !now.ContainsKey(Key(e.RowId, e.TabFolder)))
            .Select(e => $"{(e.Exhibit.Length > 0 ? e.Exhibit + " " : "")}({e.DocId}) in {e.Tab}").ToList();

        // A changed fingerprint is a document whose file would be remade - a redaction moved, a layer
        // changed, a page image added.
        var changed = check.Entries.Where(e => before.TryGetValue(Key(e.RowId, e.TabFolder), out var b) && b.Fingerprint != e.Fingerprint)
            .Select(Label).ToList();
        var unchanged = check.Entries.Count(e => before.TryGetValue(Key(e.RowId, e.TabFolder), out var b) && b.Fingerprint == e.Fingerprint);

        // Gives PX013 (ABC0001) in Emails, or (ABC0001) in Emails when there is no exhibit.
        string Label(BinderEntry e) => $"{(e.Exhibit.Length > 0 ? e.Exhibit + " " : "")}({e.DocId}) in {e.Tab}";
        return new BinderChanges(added, removed, changed, unchanged, true);
    }

    /// <summary>
    /// Row id and tab folder identify an entry across builds, so one document in two tabs is two
    /// entries: row 42 in 03 - Emails gives 42|03 - Emails.
    /// </summary>
    private static string Key(long row, string tabFolder) => $"{row}|{tabFolder}";

    private static void CopyFrom(string root, BinderEntry first, BinderEntry e, string folderRel,
        List<(BinderEntry entry, string source, string meant)> toRead, BinderResult result)
    {
        // The copy takes the first entry's form, pages and problem
        e.Form = first.Form;
        e.FormNote = first.FormNote;
        e.Pages = first.Pages;
        e.Problem = first.Problem;
        // A default tuple with a null entry means the first entry's PDF isn't queued.
        var pending = toRead.FirstOrDefault(t => t.entry == first);
        if (first.PdfFile.Length > 0)
        {
            var relative = folderRel + "/" + e.BaseName + ".pdf";
            // If the first PDF is still waiting for OCR, the copy is queued on the same staged
            // file so it gets the text layer too.
            if (pending.entry != null)
            {
                toRead.Add((e, pending.source, Full(root, relative)));
            }
            else
            {
                // Otherwise the first PDF is already in its tab folder, kept or copied there, and
                // is copied from that file.
                CopyFile(Full(root, first.PdfFile), Full(root, relative));
            }

            e.PdfFile = relative;
        }

        if (first.NativeFile.Length > 0)
        {
            // The native keeps the extension of the first entry's copy.
            var relative = folderRel + "/" + e.BaseName + Path.GetExtension(first.NativeFile);
            try
            {
                CopyFile(Full(root, first.NativeFile), Full(root, relative));
                e.NativeFile = relative;
            }
            catch (Exception f) when (f is IOException or UnauthorizedAccessException)
            {
                result.Errors.Add(e.DocId + ": its native couldn't be copied (" + f.Message + ").");
            }
        }
    }

    /// <summary>Make one document's PDF - its own pages drawn into a file written straight here.</summary>
    private static string? MakePdf(BinderPlan plan, Document doc, BinderEntry e,
        IReadOnlyDictionary<long, ExhibitMark> marks, IReadOnlyDictionary<long, IReadOnlyList<Redaction>> boxes,
        string target, string work, CancellationToken cancel)
    {
        // Each source pairs a file with the page index inside that file.
        var sources = new List<(string source, int page)>();
        if (doc.Pages.Any(p => !string.IsNullOrEmpty(p.ImagePath)))
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < doc.Pages.Count; i++)
            {
                var image = doc.Pages[i].ImagePath;
                // A page without an image, or whose image is gone, stops the PDF with a problem
                // naming the one-based page.
                if (string.IsNullOrEmpty(image) || !File.Exists(image))
                {
                    return $"The image for page {i + 1} isn't on disk{(string.IsNullOrEmpty(image) ? "" : " (" + image + ")")}.";
                }

                // A file named by several pages gives page indexes 0, 1, 2 in order; a file named
                // once uses page 0.
                var pageNumber = counts.TryGetValue(image, out var n) ? n + 1 : 0;
                counts[image] = pageNumber;
                sources.Add((image, pageNumber));
            }
        }
        else
        {
            // Without page images there is nothing to burn redactions into, so a redacted document
            // fails here.
            if (e.Redacted)
            {
                return "It has redactions but no page images to burn them into.";
            }

            if (e.NativeSource.Length > 0 && File.Exists(e.NativeSource))
            {
                // A PDF native's pages are read straight from it; anything else is imaged first.
                IReadOnlyList<string>? made = null;
                // A PDF native's pages are taken from it one by one.
                if (Path.GetExtension(e.NativeSource).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        using var reader = new PageReader();
                        var pages = reader.PageCount(e.NativeSource);
                        for (var i = 0; i < pages; i++)
                        {
                            sources.Add((e.NativeSource, i));
                        }
                    }
                    catch (Exception x) when (x is IOException or InvalidOperationException or ArgumentException or NotSupportedException)
                    {
                        return $"Its PDF couldn't be read ({x.Message}).";
                    }
                }
                else if (plan.ImageNative is { } image)
                {
                    // Each document is imaged into its own folder under the work folder, removed
                    // with it after the build.
                    var folder = Path.Combine(work, "imaged-" + e.RowId.ToString(CultureInfo.InvariantCulture));
                    Directory.CreateDirectory(folder);
                    try
                    {
                        // Any exception except cancellation becomes a problem, so a cancel still
                        // ends the build.
                        made = image(e.NativeSource, folder, cancel);
                    }
                    catch (Exception x) when (x is not OperationCanceledException)
                    {
                        return $"It couldn't be imaged ({x.Message}).";
                    }

                    if (made == null || made.Count <= 0)
                    {
                        return "It has no page images, and it couldn't be imaged.";
                    }

                    foreach (var page in made)
                    {
                        // Each imaged file contributes its first page.
                        sources.Add((page, 0));
                    }
                }
                else
                {
                    return "It has no page images to make a PDF from.";
                }

                // The document's pages now point at the images the PDF is made from.
                doc.Pages.Clear();
                // The identifier is the DocID alone for one page, else DocID plus a four-digit
                // page, such as ABC0001.0003 for the third; this changes the Document that the
                // writer is given below.
                for (var i = 0; i < sources.Count; i++)
                {
                    doc.Pages.Add(new Page
                    {
                        Identifier = sources.Count == 1 ? doc.DocId : $"{doc.DocId}.{i + 1:D4}",
                        ImagePath = sources[i].source
                    });
                }
            }
            else
            {
                return "It has no page images and no native file.";
            }
        }

        // Reached by a PDF native that has no pages.
        if (sources.Count == 0)
        {
            return "It has no pages.";
        }

        var indexes = Enumerable.Range(0, sources.Count).ToList();
        // Each dictionary holds at most this document; the exhibit is left out when the plan draws
        // none, and when both are empty the writer gets no page processor.
        var processor = new ExportImages
        {
            Exhibits = plan.Exhibits && marks.TryGetValue(doc.RowId, out var mark) ? new Dictionary<long, ExhibitMark> { [doc.RowId] = mark } : new Dictionary<long, ExhibitMark>(),
            Redactions = boxes.TryGetValue(doc.RowId, out var burned) && burned.Count > 0 ? new Dictionary<long, IReadOnlyList<Redaction>> { [doc.RowId] = burned } : new Dictionary<long, IReadOnlyList<Redaction>>()
        };

        try
        {
            // Any staged file from before is removed first.
            Delete(target);
            new ExportImageWriter(ExportImageFormat.Pdf).Write(sources, target, doc, indexes,
                processor.IsEmpty ? null : (source, output) => processor.Process(source, output, doc, indexes));
            // Replaces the page count set in Check with the pages actually drawn.
            e.Pages = sources.Count;
            return null;
        }
        catch (Exception f) when (f is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException
            or OutOfMemoryException or NotSupportedException or System.Runtime.InteropServices.ExternalException or PdfReaderException)
        {
            return $"Its PDF couldn't be made ({f.Message}).";
        }
    }

    /// <summary>Puts a text layer under every fresh PDF that doesn't have one, in parallel.</summary>
    private static void FinishPdfs(BinderPlan plan, List<(BinderEntry entry, string source, string target)> toRead,
        BinderResult result, IProgress<(int done, int total, string phase)>? progress, CancellationToken cancel)
    {
        if (toRead.Count == 0)
        {
            return;
        }

        // Grouping by staged file gives one OCR job per document, however many tabs wait on it.
        var byStaged = toRead.GroupBy(t => t.source).ToList();
        SearchableOcr? ocr = null;
        if (plan.Searchable)
        {
            try
            {
                // OCR runs in English at the accurate setting; missing language data or a failed
                // start only adds a note, and the plain PDFs are copied as they are.
                ocr = new SearchableOcr(OcrQuality.Accurate, OcrLanguages.Parse("English"), true, true);
                if (ocr.MissingLanguageData.Count > 0)
                {
                    result.Notes.Add("The PDFs have no text layer: the OCR language data isn't on this computer.");
                    ocr.Dispose();
                    ocr = null;
                }
                else
                {
                    ocr.WarmUp();
                }
            }
            catch (Exception e) when (e is InvalidOperationException or DllNotFoundException or BadImageFormatException or IOException or ArgumentException or TypeInitializationException)
            {
                result.Notes.Add("The PDFs have no text layer: OCR couldn't be started (" + e.Message + ").");
                ocr?.Dispose();
                ocr = null;
            }
        }

        try
        {
            if (ocr != null)
            {
                var jobs = new List<SearchableJob>();
                for (var n = 0; n < byStaged.Count; n++)
                {
                    int pages;
                    try
                    {
                        using var reader = new PageReader();
                        // A staged PDF that can't be counted makes a job with no pages.
                        pages = reader.PageCount(byStaged[n].Key);
                    }
                    catch (Exception e) when (e is IOException or InvalidOperationException or ArgumentException)
                    {
                        pages = 0;
                    }

                    var source = Enumerable.Range(0, pages).Select(p => new PageSource(byStaged[n].Key, p)).ToList();
                    // The searchable copy is written beside the staged file with .read.pdf added.
                    jobs.Add(new SearchableJob(n, source, byStaged[n].Key + ".read.pdf"));
                }

                var finished = 0;
                // Each finished job's searchable PDF replaces the staged one, so the copy loop
                // below picks it up; a failed job leaves the plain PDF and adds a note naming the
                // first entry's DocID.
                SearchablePdfMaker.Run(jobs, ocr, r =>
                    {
                        progress?.Report((finished++, jobs.Count, "Making the PDFs searchable"));
                        if (r.Ok && File.Exists(r.Job.Target))
                        {
                            File.Delete(byStaged[r.Job.Index].Key);
                            File.Move(r.Job.Target, byStaged[r.Job.Index].Key);
                        }
                        else
                        {
                            result.Notes.Add(byStaged[r.Job.Index].First().entry.DocId + ": its PDF has no text layer (" + (r.Problem ?? "it couldn't be read") + ").");
                        }
                    },
                    cancel, 0, 300f, false);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or AggregateException)
        {
            // Cancellation marks the result cancelled, other failures add a note; in both cases
            // the loop below still copies whatever is staged.
            if (cancel.IsCancellationRequested)
            {
                result.Cancelled = true;
            }
            else
            {
                result.Notes.Add("Some PDFs have no text layer (" + e.Message + ").");
            }
        }
        finally
        {
            ocr?.Dispose();
        }

        // Then each one copied into the folder. One that couldn't is left out of the index
        foreach (var staged in byStaged)
        {
            // Every queued target is copied, plain or searchable; a failure clears PdfFile so the
            // index leaves the PDF out.
            foreach (var (e, source, target) in staged)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    CopyFile(source, target);
                }
                catch (Exception f) when (f is IOException or UnauthorizedAccessException)
                {
                    e.PdfFile = "";
                    e.Problem = "Its PDF couldn't be saved (" + f.Message + ").";
                    result.Errors.Add(e.DocId + ": " + e.Problem);
                }
            }
        }
    }

    /// <summary>A path under the root, from a relative path with either separator.</summary>
    internal static string Full(string root, string relative) => Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>Copies a file over any read-only copy, leaving the copy writable.</summary>
    private static void CopyFile(string from, string to)
    {
        // The read-only flag is cleared first so an earlier read-only copy can be overwritten.
        if (File.Exists(to))
        {
            File.SetAttributes(to, FileAttributes.Normal);
        }

        File.Copy(from, to, true);
        // A copy can come out read-only, so the flag is cleared to keep the next build able to
        // overwrite or delete it.
        var made = File.GetAttributes(to);
        if (made.HasFlag(FileAttributes.ReadOnly))
        {
            File.SetAttributes(to, made & ~FileAttributes.ReadOnly);
        }
    }

    /// <summary>Deletes a file that may be read-only.</summary>
    private static void DeleteFile(string path)
    {
        File.SetAttributes(path, FileAttributes.Normal);
        File.Delete(path);
    }

    /// <summary>
    /// Deletes quietly: a missing file is skipped, and a file that can't be removed is left without
    /// stopping the build.
    /// </summary>
    private static void Delete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                DeleteFile(path);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A copy that can't be removed gets written over next time - never a reason to stop a save
        }
    }

    /// <summary>
    /// Works bottom-up, so a folder emptied by removing its empty subfolders is itself removed; the
    /// folder passed in is kept.
    /// </summary>
    private static void RemoveEmptyFolders(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return;
        }

        foreach (var sub in Directory.GetDirectories(folder))
        {
            RemoveEmptyFolders(sub);
            try
            {
                if (!Directory.EnumerateFileSystemEntries(sub).Any())
                {
                    Directory.Delete(sub);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A folder that can't be read or removed is left - an empty folder on a
                // shared drive isn't worth stopping a save over
            }
        }
    }

    /// <summary>Compares text with its runs of digits taken as numbers, ignoring case.</summary>
    internal sealed class NaturalComparer : IComparer<string>
    {
        /// <summary>
        /// A shared instance; the comparer holds no state.
        /// </summary>
        public static readonly NaturalComparer Instance = new();

        public int Compare(string? a, string? b)
        {
            // Null compares as empty text.
            a ??= "";
            b ??= "";
            var i = 0;
            var j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
                {
                    var startA = i;
                    while (i < a.Length && char.IsAsciiDigit(a[i]))
                    {
                        i++;
                    }

                    var startB = j;
                    while (j < b.Length && char.IsAsciiDigit(b[j]))
                    {
                        j++;
                    }

                    // Leading zeros are dropped and the longer digit run is the larger, with equal
                    // lengths compared character by character, so runs of any length compare
                    // without overflow: 2 comes before 10, and 007 equals 7.
                    var numberA = a[startA..i].TrimStart('0');
                    var numberB = b[startB..j].TrimStart('0');
                    if (numberA.Length != numberB.Length)
                    {
                        return numberA.Length.CompareTo(numberB.Length);
                    }

                    var order = string.CompareOrdinal(numberA, numberB);
                    if (order != 0)
                    {
                        return order;
                    }
                }
                else
                {
                    // Other characters compare by their uppercase form, so a and A are equal.
                    var order = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    if (order != 0)
                    {
                        return order;
                    }

                    i++;
                    j++;
                }
            }

            // When one string runs out, the one with characters left sorts after, so PX1 comes
            // before PX1A.
            return (a.Length - i).CompareTo(b.Length - j);
        }
    }
}
