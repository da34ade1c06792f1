/*
 * Builds a binder's index in three forms: a standalone HTML page, a PDF of the index alone, and
 * one combined PDF that holds the index followed by every tab's documents. Html writes everything
 * as a single string, with inline CSS and a script for searching and sorting. Both PDF writers
 * first call DrawIndex, which lays out landscape index pages and records a LinkSpot for each
 * clickable label. Link annotations can only be added once all pages exist, so each writer runs
 * through those spots afterwards. WritePdf turns them into relative file links, while
 * WriteCombined points them at pages inside the same file.
 */
using System.Text;
using System.Globalization;
using System.Net;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Studio.Core.Reporting;
using Studio.Formats.Reporting;

namespace Studio.Imaging.Binders;

/// <summary>
/// The binder's index: one table per tab, listing the documents in it in the
/// column order the plan sets up.
///
/// The page is one self-contained html file and the index is a PDF. Both keep
/// the binder folder as their root: every link is relative, so the whole binder
/// keeps working once the folder has been zipped up and unpacked somewhere
/// else. The PDF links through PdfSharp's own file and document links.
///
/// The index pages are drawn with the shared PdfReportFrame, which puts its
/// header and footers on them. The combined file adds a divider page and a
/// bookmark per tab and a bookmark per document.
/// </summary>
public static class BinderIndex
{
    /// <summary>
    /// One link target on an index page, for the links to be added once the
    /// index has been drawn.
    /// </summary>
    private sealed record LinkSpot(int Page, XRect Rect, BinderEntry? Entry, string Kind, int Tab);

    /// <summary>
    /// Page margin in points, used on every index page for the left and right edges, the space
    /// under the header and the room above the footer.
    /// </summary>
    private const double Margin = 36;

    /// <summary>
    /// The browseable index.html: a header, a search box, one anchored table per
    /// tab and a script that filters the rows and sorts them.
    /// </summary>
    public static string Html(BinderPlan plan, IReadOnlyList<BinderEntry> entries)
    {
        string E(string s) => WebUtility.HtmlEncode(s);
        // A plan without branding or context still renders: it gets no firm line or logo, and the
        // context's title falls back to the plan name.
        ReportBranding branding = plan.Branding ?? ReportBranding.None;
        ReportContext context = plan.Context ?? new ReportContext { Title = plan.Name };
        string accent = branding.AccentHex;
        // Counts distinct RowId values rather than entries, so a document with entries in more
        // than one tab is counted once in the summary line.
        int documents = entries.Select(e => e.RowId).Distinct().Count();
        var b = new StringBuilder();
        b.Append("<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        b.Append("<title>").Append(E(plan.Name)).Append(" - Index</title>\n<style>\n");
        b.Append(":root{--accent:").Append(accent).Append(";}\n");
        b.Append("""
*{box-sizing:border-box}
body{margin:0;font-family:"Segoe UI",Arial,sans-serif;font-size:14px;color:#1f2328;background:#f6f7f9}
header{background:#fff;border-bottom:4px solid var(--accent);padding:22px 32px 16px}
header .firm{display:flex;align-items:center;gap:14px;color:#57606a;font-size:13px}
header .firm img{max-height:44px;max-width:220px}
h1{margin:10px 0 4px;font-size:26px;font-weight:600}
.meta{color:#57606a;font-size:13px;margin:2px 0}
.bar{position:sticky;top:0;z-index:2;background:#fff;border-bottom:1px solid #d0d7de;padding:10px 32px;display:flex;gap:18px;align-items:center;flex-wrap:wrap}
.bar input{font:inherit;padding:7px 10px;border:1px solid #afb8c1;border-radius:6px;width:min(420px,100%)}
.bar .count{color:#57606a;font-size:13px}
nav{padding:14px 32px 0;display:flex;gap:8px;flex-wrap:wrap}
nav a{display:inline-block;padding:5px 11px;border-radius:14px;background:#fff;border:1px solid #d0d7de;color:#1f2328;text-decoration:none;font-size:13px}
nav a:hover{border-color:var(--accent)}
main{padding:6px 32px 40px}
section{margin-top:22px;background:#fff;border:1px solid #d0d7de;border-radius:8px;overflow:hidden}
section h2{margin:0;padding:11px 16px;font-size:16px;font-weight:600;background:var(--accent);color:#fff}
section h2 .n{font-weight:400;opacity:.85;font-size:13px;margin-left:8px}
table{border-collapse:collapse;width:100%}
th{position:relative;text-align:left;font-weight:600;font-size:12.5px;color:#424a53;background:#f6f8fa;border-bottom:1px solid #d0d7de;padding:8px 10px;cursor:pointer;user-select:none;white-space:nowrap}
th:hover{color:var(--accent)}
th.up::after{content:" \25B2";font-size:10px} th.down::after{content:" \25BC";font-size:10px}
td{padding:8px 10px;border-bottom:1px solid #eaeef2;vertical-align:top}
tr:last-child td{border-bottom:0}
tr:hover td{background:#f6f8fa}
td.ex{white-space:nowrap}
td.ex a{font-weight:600}
a{color:var(--accent)}
.open a{display:inline-block;margin-right:8px;white-space:nowrap}
.tag{display:inline-block;font-size:11px;padding:1px 7px;border-radius:9px;background:#fff1e5;color:#953800;margin-left:6px;white-space:nowrap}
.problem{color:#b42318;font-size:12.5px}
.note{color:#57606a;font-size:12px}
footer{color:#6e7781;font-size:12px;padding:0 32px 30px}
.hidden{display:none}
@media print{.bar,nav{display:none}body{background:#fff}section{break-inside:auto;border:0}header{padding:0 0 10px}main,footer{padding-left:0;padding-right:0}a{color:#000;text-decoration:none}}

""");
        b.Append("</style>\n</head>\n<body>\n<header>\n");
        if (branding.HasLogo || branding.HasFirm)
        {
            b.Append("<div class=\"firm\">");
            // The logo goes inline as a data URI, so the page needs no separate image file next to
            // it.
            string? logo = branding.LogoDataUri;
            if (logo != null) b.Append("<img alt=\"\" src=\"").Append(logo).Append("\">");
            if (branding.HasFirm) b.Append("<span>").Append(E(branding.FirmName)).Append("</span>");
            b.Append("</div>\n");
        }
        b.Append("<h1>").Append(E(plan.Name)).Append("</h1>\n");
        if (context.WorkspaceLine.Length > 0)
            b.Append("<p class=\"meta\">").Append(E(context.WorkspaceLine)).Append("</p>\n");
        // The "Made" date comes from the local clock and is formatted with the invariant culture,
        // so the month name is always English.
        b.Append("<p class=\"meta\">").Append(E(Count(documents, "document") + " in " + Count(plan.Tabs.Count, "tab") + ". Made " + DateTime.Now.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture) + ".")).Append("</p>\n</header>\n");
        b.Append("<div class=\"bar\"><input id=\"q\" type=\"search\" placeholder=\"Find in the index\" aria-label=\"Find in the index\" autofocus><span class=\"count\" id=\"count\"></span></div>\n");
        // The tab navigation strip is only written when there is more than one tab; its hrefs
        // "#tab1", "#tab2"… match the section ids written below.
        if (plan.Tabs.Count > 1)
        {
            b.Append("<nav aria-label=\"Tabs\">");
            for (int t = 0; t < plan.Tabs.Count; t++)
                b.Append("<a href=\"#tab").Append(t + 1).Append("\">").Append(E(TabTitle(plan, t))).Append("</a>");
            b.Append("</nav>\n");
        }
        b.Append("<main>\n");
        for (int t = 0; t < plan.Tabs.Count; t++)
        {
            var rows = entries.Where(e => e.TabIndex == t).ToList();
            b.Append("<section id=\"tab").Append(t + 1).Append("\">\n<h2>").Append(E(TabTitle(plan, t))).Append("<span class=\"n\">").Append(E(Count(rows.Count, "document"))).Append("</span></h2>\n");
            // An empty tab gets a note and no table. The script depends on this: a section without
            // a tbody stays visible while a search is active.
            if (rows.Count == 0)
            {
                b.Append("<p class=\"note\" style=\"padding:12px 16px\">No documents in this tab.</p>\n</section>\n");
                continue;
            }
            b.Append("<table>\n<thead><tr>");
            foreach (BinderColumn c in plan.Columns)
                b.Append("<th>").Append(E(c.Header)).Append("</th>");
            b.Append("<th>Open</th></tr></thead>\n<tbody>\n");
            foreach (BinderEntry e in rows)
            {
                b.Append("<tr>");
                for (int i = 0; i < plan.Columns.Count; i++)
                {
                    BinderColumn c = plan.Columns[i];
                    string shown = e.Cells.GetValueOrDefault(c.Header, "");
                    // a date sorts by the date itself: the cell's own text is for people
                    string sortKey = c.Source == "Date" && e.DateValue is DateTime d
                        ? d.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture) : shown;
                    b.Append("<td data-sort=\"").Append(E(sortKey)).Append('"');
                    if (i == 0) b.Append(" class=\"ex\"");
                    b.Append('>');
                    // Only the first column links to the main file, and only when there is both a
                    // file and some text to click.
                    if (i == 0 && e.MainFile.Length > 0 && shown.Length > 0)
                        b.Append("<a href=\"").Append(E(TrialBinder.Href(e.MainFile))).Append("\" target=\"_blank\">").Append(E(shown)).Append("</a>");
                    else
                        b.Append(E(shown));
                    if (i == 0 && e.Redacted) b.Append("<span class=\"tag\">Redacted</span>");
                    b.Append("</td>");
                }
                b.Append("<td class=\"open\">");
                if (e.PdfFile.Length > 0) b.Append("<a href=\"").Append(E(TrialBinder.Href(e.PdfFile))).Append("\" target=\"_blank\">PDF</a>");
                // The native link's label is the file extension, lowercased and without its dot;
                // "Memo.XLSX" becomes "Native (xlsx)".
                if (e.NativeFile.Length > 0) b.Append("<a href=\"").Append(E(TrialBinder.Href(e.NativeFile))).Append("\" target=\"_blank\">Native (").Append(E(Path.GetExtension(e.NativeFile).TrimStart('.').ToLowerInvariant())).Append(")</a>");
                // An entry with no main file shows its Problem text, or "Not in the binder" if
                // that is empty. The form note is shown only for entries that do have a main file.
                if (e.MainFile.Length == 0) b.Append("<span class=\"problem\">").Append(E(e.Problem.Length > 0 ? e.Problem : "Not in the binder")).Append("</span>");
                else if (e.FormNote.Length > 0) b.Append("<div class=\"note\">").Append(E(e.FormNote)).Append("</div>");
                b.Append("</td></tr>\n");
            }
            b.Append("</tbody>\n</table>\n</section>\n");
        }
        b.Append("</main>\n<footer>Every link opens a file inside this binder folder, so it works offline and after the folder is copied or unzipped. Keep the folder together.</footer>\n");
        // The script filters rows by requiring every typed word to appear somewhere in the row's
        // text. A header click sorts that table by the cell's data-sort value, and clicking the
        // same header again reverses the order. The numeric localeCompare puts "Ex 2" before "Ex
        // 10".
        b.Append("""
<script>
(function(){
  var q=document.getElementById('q'),count=document.getElementById('count');
  var rows=[].slice.call(document.querySelectorAll('tbody tr'));
  function show(){
    var words=q.value.toLowerCase().split(/\s+/).filter(Boolean),shown=0;
    rows.forEach(function(r){var t=r.textContent.toLowerCase();var ok=words.every(function(w){return t.indexOf(w)>=0;});r.classList.toggle('hidden',!ok);if(ok)shown++;});
    [].forEach.call(document.querySelectorAll('section'),function(s){var any=s.querySelectorAll('tbody tr:not(.hidden)').length>0||!s.querySelector('tbody');s.classList.toggle('hidden',words.length>0&&!any);});
    count.textContent=words.length?shown+' of '+rows.length+' shown':rows.length+' in the index';
  }
  q.addEventListener('input',show);show();
  [].forEach.call(document.querySelectorAll('table'),function(table){
    [].forEach.call(table.querySelectorAll('th'),function(th,i){
      th.addEventListener('click',function(){
        var up=!th.classList.contains('up');
        [].forEach.call(table.querySelectorAll('th'),function(h){h.classList.remove('up','down');});
        th.classList.add(up?'up':'down');
        var body=table.tBodies[0],list=[].slice.call(body.rows);
        list.sort(function(a,b){var x=(a.cells[i].getAttribute('data-sort')||a.cells[i].textContent),y=(b.cells[i].getAttribute('data-sort')||b.cells[i].textContent);
          var c=x.localeCompare(y,undefined,{numeric:true,sensitivity:'base'});return up?c:-c;});
        list.forEach(function(r){body.appendChild(r);});
      });
    });
  });
})();
</script>

""");
        b.Append("</body>\n</html>\n");
        return b.ToString();
    }

    /// <summary>"Tab 1: Cover Sheets" - the name the divider page and the index use.</summary>
    private static string TabTitle(BinderPlan plan, int t) => $"Tab {t + 1}: {plan.Tabs[t].Name}";

    /// <summary>
    /// Pluralises by appending "s" and groups thousands: 1 gives "1 document", 0 gives "0
    /// documents", 1200 gives "1,200 documents".
    /// </summary>
    private static string Count(int n, string one) => n == 1 ? "1 " + one : $"{n:N0} {one}s";

    /// <summary>The index alone, as a PDF whose links open the binder's files.</summary>
    public static void WritePdf(BinderPlan plan, IReadOnlyList<BinderEntry> entries, string path)
    {
        PdfReportFrame.UseWindowsFonts();
        using var pdf = new PdfDocument();
        var frame = new PdfReportFrame(plan.Branding, plan.Context ?? new ReportContext { Title = plan.Name });
        frame.SetInfo(pdf);
        pdf.Info.Title = plan.Name + " - Index";

        // DrawIndex adds the index pages to the still-empty document, so its spot page numbers and
        // tab starts are indexes into pdf.Pages.
        var (start, spots, tabStart) = DrawIndex(pdf, frame, plan, entries);
        foreach (LinkSpot s in spots)
        {
            PdfPage page = pdf.Pages[s.Page];
            PdfRectangle r = Rect(page, s.Rect);
            // A tab spot jumps to the index page where that tab's table starts; AddDocumentLink
            // takes a one-based page number, hence p + 1.
            if (s.Kind == "tab")
            {
                if (tabStart.TryGetValue(s.Tab, out int p)) page.AddDocumentLink(r, p + 1);
            }
            else
            {
                // The other kinds become file links that use the entry's relative path, so they
                // resolve against the folder that holds the saved PDF. A spot whose path is empty
                // gets no link.
                string rel = s.Kind == "native" ? s.Entry!.NativeFile : s.Kind == "pdf" ? s.Entry!.PdfFile : s.Entry!.MainFile;
                if (rel.Length > 0) page.AddFileLink(r, rel);
            }
        }

        // Creates the target folder first so saving into a folder that does not exist yet still
        // works.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        pdf.Save(path);
    }

    /// <summary>
    /// One combined PDF: the index, then per tab a divider page and the pages
    /// of its documents, with a bookmark per tab and per document.
    /// </summary>
    public static void WriteCombined(BinderPlan plan, IReadOnlyList<BinderEntry> entries, string path)
    {
        PdfReportFrame.UseWindowsFonts();
        var imports = new List<PdfDocument>();
        try
        {
        using var pdf = new PdfDocument();
        var frame = new PdfReportFrame(plan.Branding, plan.Context ?? new ReportContext { Title = plan.Name });
        frame.SetInfo(pdf);
        pdf.Info.Title = plan.Name;

        // The index is drawn first so its pages are pages 0 onward. Pages added later are appended
        // after them, so the page numbers in the spots stay valid.
        List<LinkSpot> spots = DrawIndex(pdf, frame, plan, entries).Spots;
        XColor accent = frame.Accent;
        // The outline for the index points at the first index page.
        pdf.Outlines.Add("Index", pdf.Pages[0], true);

        var entryPage = new Dictionary<BinderEntry, int>();
        var tabStart = new Dictionary<int, int>();
        for (int t = 0; t < plan.Tabs.Count; t++)
        {
            var rows = entries.Where(e => e.TabIndex == t).ToList();
            // The tab's start is recorded before its divider is added, so it is the divider's page
            // index; tab links and bookmarks land on the divider.
            tabStart[t] = pdf.PageCount;
            Divider(pdf, accent, t, plan.Tabs[t].Name, rows.Count);
            PdfOutline tab = pdf.Outlines.Add(TabTitle(plan, t), pdf.Pages[tabStart[t]], true);
            foreach (BinderEntry e in rows)
            {
                // Recorded before any page is added, so this is the index of the document's first
                // imported page, or of its slip page.
                entryPage[e] = pdf.PageCount;
                bool added = false;
                if (e.PdfFile.Length > 0 && File.Exists(TrialBinder.Full(plan.Folder, e.PdfFile)))
                {
                    try
                    {
                        // Import mode is what PdfSharp needs to copy the source's pages into
                        // another document.
                        PdfDocument src = PdfReader.Open(TrialBinder.Full(plan.Folder, e.PdfFile), PdfDocumentOpenMode.Import);
                        imports.Add(src);
                        foreach (PdfPage p in src.Pages) pdf.AddPage(p);
                        added = src.PageCount > 0;
                    }
                    catch (Exception ex) when (ex is PdfReaderException or IOException or InvalidOperationException) { }
                }
                // An entry whose PDF is missing, unreadable or empty gets a single slip page, so
                // every entry still has a page for its bookmark and links.
                if (!added) Slip(pdf, accent, e);
                tab.Outlines.Add(EntryLabel(e), pdf.Pages[entryPage[e]]);
            }
        }
        foreach (LinkSpot s in spots)
        {
            PdfPage page = pdf.Pages[s.Page];
            PdfRectangle r = Rect(page, s.Rect);
            if (s.Kind == "tab")
            {
                // In the combined file, "main" and "pdf" spots both jump to the document's own
                // first page in this file. Only native files stay external file links.
                page.AddDocumentLink(r, tabStart[s.Tab] + 1);
            }
            else if (s.Kind == "native" && s.Entry!.NativeFile.Length > 0)
            {
                page.AddFileLink(r, s.Entry.NativeFile);
            }
            else if (entryPage.TryGetValue(s.Entry!, out int p))
            {
                page.AddDocumentLink(r, p + 1);
            }
        }
        // Makes viewers open the file with the bookmark panel showing.
        pdf.PageMode = PdfPageMode.UseOutlines;

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            pdf.Save(path);
        }
        finally
        {
            // the import sources stay open until the combined file is saved,
            // since the pages added from them are written out then
            foreach (PdfDocument src in imports) src.Dispose();
        }
    }

    private static string EntryLabel(BinderEntry e)
    {
        // Picks the bookmark's lead: the exhibit, else the first Bates number before " - ", else
        // the DocId; a Bates of "AB0001 - AB0009" gives "AB0001".
        string tag = e.Exhibit.Length > 0 ? e.Exhibit : (e.Bates.Length > 0 ? e.Bates.Split(" - ")[0] : e.DocId);
        // Descriptions longer than 70 characters are cut to 70 and given "..." so bookmarks stay
        // one readable line.
        string desc = e.Description.Length > 70 ? e.Description[..70] + "..." : e.Description;
        return desc.Length > 0 ? tag + " - " + desc : tag;
    }

    // a page link takes its rectangle in PDF points from the bottom left
    private static PdfRectangle Rect(PdfPage page, XRect r)
    {
        double h = page.Height.Point;
        // Flips the top-left XRect into PDF space. On a 612-point-high page, a rect at y 100 with
        // height 10.5 becomes 501.5 to 512.
        return new PdfRectangle(new XPoint(r.X, h - r.Y - r.Height), new XPoint(r.X + r.Width, h - r.Y));
    }

    /// <summary>
    /// Pages are US Letter in points, 612 by 792, with the sides swapped for landscape.
    /// </summary>
    private static PdfPage NewPage(PdfDocument pdf, bool landscape)
    {
        PdfPage p = pdf.AddPage();
        p.Width = XUnit.FromPoint(landscape ? 792 : 612);
        p.Height = XUnit.FromPoint(landscape ? 612 : 792);
        return p;
    }

    /// <summary>
    /// The index pages, in landscape, with the spots the links go on and the
    /// index page each tab's table starts on.
    /// </summary>
    private static (int Pages, List<LinkSpot> Spots, Dictionary<int, int> TabStart) DrawIndex(PdfDocument pdf, PdfReportFrame frame, BinderPlan plan, IReadOnlyList<BinderEntry> entries)
    {
        PdfReportFrame.UseWindowsFonts();
        XFont body = new("Arial", 8.5), bold = new("Arial", 8.5, XFontStyleEx.Bold), link = new("Arial", 8.5, XFontStyleEx.Underline);
        XFont title = new("Arial", 11, XFontStyleEx.Bold), small = new("Arial", 7.5);
        XSolidBrush accent = new(frame.Accent), muted = new(XColor.FromArgb(87, 96, 106)), red = new(XColor.FromArgb(180, 35, 24));
        XPen rule = new(XColor.FromArgb(217, 221, 227), 0.5);
        XSolidBrush headFill = new(XColor.FromArgb(243, 245, 248));
        var pages = new List<PdfPage>();
        var spots = new List<LinkSpot>();
        var tabStart = new Dictionary<int, int>();
        XGraphics? g = null;
        double y = 0, bottom = 0, width = 0;

        // Starts a new index page. The previous page's graphics are disposed first, since only one
        // XGraphics is kept at a time. The running y, the bottom limit and the usable width all
        // reset from the new page, and the frame draws its larger header only on the first page.
        void Page()
        {
            g?.Dispose();
            PdfPage page = NewPage(pdf, landscape: true);
            pages.Add(page);
            g = XGraphics.FromPdfPage(page);
            y = frame.DrawHeader(g, page, Margin, firstPage: pages.Count == 1);
            // Keeps 16 points above the bottom margin clear for the footer the frame adds later.
            bottom = page.Height.Point - Margin - 16;
            width = page.Width.Point - 2 * Margin;
        }

        Page();

        // Wanted column widths in points, keyed by column source. Description asks for 0 because
        // it takes whatever width the others leave.
        static double Want(BinderColumn c) => c.Source switch
        {
            "Exhibit" => 62, "Bates" => 120, "Date" => 62, "From" => 110, "Pages" => 34,
            "Form" => 74, "DocID" => 96, "Tab" => 90, "Description" => 0, _ => 96,
        };

        int documents = entries.Select(e => e.RowId).Distinct().Count();
        g!.DrawString(Count(documents, "document") + " in " + Count(plan.Tabs.Count, "tab") + ". Click a document's link to open its file from the binder folder (Adobe Reader or Acrobat).",
            body, muted, new XRect(Margin, y, width, 10.5), XStringFormats.TopLeft);
        y += 16.5;
        if (plan.Tabs.Count > 1)
        {
            for (int t = 0; t < plan.Tabs.Count; t++)
            {
                // Each tab line is checked against the bottom, so a long list of tabs can run onto
                // more pages.
                if (y + 10.5 > bottom) Page();
                string shown = TabTitle(plan, t) + "  (" + Count(entries.Count(e => e.TabIndex == t), "document") + ")";
                g!.DrawString(shown, link, accent, new XRect(44, y, width, 10.5), XStringFormats.TopLeft);
                // The link rectangle is as wide as the measured label, not the full line, so only
                // the words are clickable.
                spots.Add(new LinkSpot(pages.Count - 1, new XRect(44, y, g.MeasureString(shown, link).Width, 10.5), null, "tab", t));
                y += 11.5;
            }
            y += 8;
        }

        var cols = plan.Columns.ToList();
        var widths = cols.Select(Want).ToArray();
        int desc = cols.FindIndex(c => c.Source == "Description");
        // The table leaves 78 points for the Open column (70 for text plus padding). At least 140
        // points are kept for the description: with a 720-point width, the table is 642 and the
        // other columns may sum to 502 at most.
        double table = width - 78, total = widths.Sum();
        // Without a Description column, the last column's wanted width is dropped and that column
        // takes the remainder instead.
        if (desc < 0 && cols.Count > 0) { desc = cols.Count - 1; total -= widths[desc]; widths[desc] = 0; }
        // Columns wanting too much are scaled down in proportion. If they want 600 against a 502
        // limit, each is multiplied by about 0.837, leaving 140 for the description.
        if (total > table - 140) { double k = (table - 140) / Math.Max(1, total); for (int i = 0; i < widths.Length; i++) widths[i] *= k; total = widths.Sum(); }
        if (desc >= 0) widths[desc] = table - total;

        for (int t = 0; t < plan.Tabs.Count; t++)
        {
            var rows = entries.Where(e => e.TabIndex == t).ToList();
            // A tab whose bar and first lines would not fit in the space left starts on a new
            // page, so its title is not stranded at the foot of a page.
            if (y + 22 + 31.5 > bottom) Page();
            // Records the page where the tab's bar is drawn, used as the target of the tab links.
            tabStart[t] = pages.Count - 1;
            g!.DrawRectangle(accent, Margin, y, width, 20);
            g.DrawString(TabTitle(plan, t) + "   (" + Count(rows.Count, "document") + ")", title, XBrushes.White,
                new XRect(44, y + 4, width - 16, 14), XStringFormats.TopLeft);
            y += 20;
            if (rows.Count == 0)
            {
                g.DrawString("No documents in this tab.", body, muted, new XRect(40, y + 4, width, 10.5), XStringFormats.TopLeft);
                y += 28.5;
                continue;
            }
            // Draws the column header row at y. It is called again after each page break inside a
            // tab, so every page of a table has its headings.
            void Head()
            {
                double x = Margin;
                g!.DrawRectangle(headFill, Margin, y, width, 18.5);
                for (int i = 0; i < cols.Count; i++)
                {
                    g.DrawString(cols[i].Header, bold, XBrushes.Black, new XRect(x + 4, y + 4, widths[i] - 8, 10.5), XStringFormats.TopLeft);
                    x += widths[i];
                }
                g.DrawString("Open", bold, XBrushes.Black, new XRect(x + 4, y + 4, 70, 10.5), XStringFormats.TopLeft);
                y += 18.5;
                g.DrawLine(rule, Margin, y, Margin + width, y);
            }
            Head();
            foreach (BinderEntry e in rows)
            {
                // Each cell is wrapped to its column's width minus 4 points of padding on each
                // side, and cut to at most 6 lines.
                var cells = cols.Select((c, i) => Wrap(g!, e.Cells.GetValueOrDefault(c.Header, ""), body, widths[i] - 8).Take(6).ToList()).ToList();
                var links = new List<(string Text, string Kind)>();
                if (e.PdfFile.Length > 0) links.Add(("PDF", "pdf"));
                if (e.NativeFile.Length > 0) links.Add(("Native (" + Path.GetExtension(e.NativeFile).TrimStart('.').ToLowerInvariant() + ")", "native"));
                var note = e.MainFile.Length == 0 ? Wrap(g!, e.Problem.Length > 0 ? e.Problem : "Not in the binder", small, 70).Take(4).ToList() : new List<string>();
                // The row height comes from the taller of the cells and the Open column, where
                // links and problem notes stack, plus one line if redacted. For example, 3 cell
                // lines against 2 links and a redacted tag gives 3 lines: 3 × 10.5 + 8 = 39.5.
                double height = Math.Max(1, Math.Max(cells.Max(c => c.Count), Math.Max(links.Count, note.Count) + (e.Redacted ? 1 : 0))) * 10.5 + 8;
                // A row that would cross the bottom moves whole to a new page under a repeated
                // header; rows are never split.
                if (y + height > bottom) { Page(); Head(); }
                double x = Margin;
                for (int i = 0; i < cols.Count; i++)
                {
                    // The first column is drawn as an accent-coloured link when the entry has a
                    // main file, and in bold when it does not.
                    XFont font = i == 0 && e.MainFile.Length > 0 ? link : (i == 0 ? bold : body);
                    XBrush brush = i == 0 && e.MainFile.Length > 0 ? accent : XBrushes.Black;
                    for (int l = 0; l < cells[i].Count; l++)
                        g!.DrawString(cells[i][l], font, brush, new XRect(x + 4, y + 4 + l * 10.5, widths[i] - 8, 10.5), XStringFormats.TopLeft);
                    if (i == 0 && e.MainFile.Length > 0 && cells[i].Count > 0)
                        spots.Add(new LinkSpot(pages.Count - 1, new XRect(x + 4, y + 4, Math.Min(widths[i] - 8, cells[i].Max(s => g!.MeasureString(s, font).Width)), cells[i].Count * 10.5), e, "main", t));
                    x += widths[i];
                }
                double oy = y + 4;
                // Links, then any problem note, then the redacted tag stack down the Open column,
                // each on its own 10.5-point line.
                foreach ((string label, string kind) in links)
                {
                    g!.DrawString(label, link, accent, new XRect(x + 4, oy, 70, 10.5), XStringFormats.TopLeft);
                    spots.Add(new LinkSpot(pages.Count - 1, new XRect(x + 4, oy, g.MeasureString(label, link).Width, 10.5), e, kind, t));
                    oy += 10.5;
                }
                foreach (string n in note) { g!.DrawString(n, small, red, new XRect(x + 4, oy, 70, 10.5), XStringFormats.TopLeft); oy += 10.5; }
                if (e.Redacted) g!.DrawString("Redacted", small, muted, new XRect(x + 4, oy, 70, 10.5), XStringFormats.TopLeft);
                y += height;
                g!.DrawLine(rule, Margin, y, Margin + width, y);
            }
            y += 14;
        }

        g?.Dispose();
        // the frame puts its footer on every index page
        frame.DrawFooters(pages, Margin);
        return (pages.Count, spots, tabStart);
    }

    private static void Divider(PdfDocument pdf, XColor accent, int t, string name, int count)
    {
        // Divider pages are portrait, whatever the orientation of the documents around them.
        PdfPage page = NewPage(pdf, landscape: false);
        using XGraphics g = XGraphics.FromPdfPage(page);
        double w = page.Width.Point, h = page.Height.Point;
        // A 90-point accent strip runs down the right edge, with the tab number in white at its
        // top.
        g.DrawRectangle(new XSolidBrush(accent), w - 90, 0, 90, h);
        g.DrawString($"{t + 1}", new XFont("Arial", 40, XFontStyleEx.Bold), XBrushes.White, new XRect(w - 90, 70, 90, 50), XStringFormats.Center);
        g.DrawString($"TAB {t + 1}", new XFont("Arial", 12, XFontStyleEx.Bold), new XSolidBrush(accent), new XRect(60, 280, w - 200, 20), XStringFormats.TopLeft);
        XFont bold = new("Arial", 28, XFontStyleEx.Bold);
        // The tab name is wrapped to at most 4 lines of 36 points. The document count sits just
        // below the last line drawn, so it moves up for short names.
        var lines = Wrap(g, name, bold, w - 200).Take(4).ToList();
        for (int i = 0; i < lines.Count; i++)
            g.DrawString(lines[i], bold, XBrushes.Black, new XRect(60, 306 + i * 36, w - 200, 36), XStringFormats.TopLeft);
        g.DrawString(Count(count, "document"), new XFont("Arial", 12), new XSolidBrush(XColor.FromArgb(87, 96, 106)), new XRect(60, 320 + lines.Count * 36, w - 200, 20), XStringFormats.TopLeft);
    }

    /// <summary>A stand-in page for a document whose PDF could not be added.</summary>
    private static void Slip(PdfDocument pdf, XColor accent, BinderEntry e)
    {
        PdfPage page = NewPage(pdf, landscape: false);
        using XGraphics g = XGraphics.FromPdfPage(page);
        double w = page.Width.Point;
        XFont big = new("Arial", 20, XFontStyleEx.Bold), line = new("Arial", 12), muted = new("Arial", 12, XFontStyleEx.Underline);
        // The slip is headed by the exhibit, or by the DocId when there is no exhibit, above up to
        // three lines of description.
        g.DrawString(e.Exhibit.Length > 0 ? e.Exhibit : e.DocId, big, XBrushes.Black, new XRect(72, 220, w - 144, 26), XStringFormats.TopCenter);
        double y = 256;
        foreach (string l in Wrap(g, e.Description, line, w - 144).Take(3)) { g.DrawString(l, line, XBrushes.Black, new XRect(72, y, w - 144, 16), XStringFormats.TopCenter); y += 16; }
        y += 18;
        // A document kept only in native form gets a file link to that file; any other missing
        // document shows its problem text in place of a link.
        if (e.NativeFile.Length > 0)
        {
            g.DrawString("Provided in native form", new XFont("Arial", 14, XFontStyleEx.Bold), new XSolidBrush(accent), new XRect(72, y, w - 144, 20), XStringFormats.TopCenter);
            y += 26;
            string s = e.NativeFile;
            XSize size = g.MeasureString(s, muted);
            // centred on the line the path is on, so the link's rectangle is the
            // label's own and a reader's highlight sits under the words
            double x0 = Math.Max(72, (w - size.Width) / 2);
            g.DrawString(s, muted, new XSolidBrush(accent), new XRect(x0, y, w - 2 * x0, 16), XStringFormats.TopLeft);
            // The link is capped at the page's text width, matching the widest the drawn label can
            // be.
            page.AddFileLink(Rect(page, new XRect(x0, y, Math.Min(size.Width, w - 144), 16)), s);
        }
        else
        {
            g.DrawString("Not in the binder", new XFont("Arial", 14, XFontStyleEx.Bold), new XSolidBrush(XColor.FromArgb(180, 35, 24)), new XRect(72, y, w - 144, 20), XStringFormats.TopCenter);
            y += 24;
            foreach (string l in Wrap(g, e.Problem, line, w - 144).Take(3)) { g.DrawString(l, line, XBrushes.Black, new XRect(72, y, w - 144, 16), XStringFormats.TopCenter); y += 16; }
        }
    }

    /// <summary>The text, wrapped to the width and to the breaks it already has.</summary>
    private static List<string> Wrap(XGraphics g, string text, XFont font, double width)
    {
        var lines = new List<string>();
        // Null or empty text gives no lines; callers then draw nothing and count zero lines for
        // the height.
        if (string.IsNullOrEmpty(text)) return lines;
        // A width floor of 10 points keeps a very narrow column from forcing a cut on every single
        // character.
        width = Math.Max(width, 10);
        // Existing line breaks always start a new line. Blank lines in the text add nothing, since
        // an empty current line is never kept.
        foreach (string part in text.Replace("\r", "").Split('\n'))
        {
            string current = "";
            foreach (string w in part.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string word = w;
                // A word wider than the column is broken up. The current line is flushed first,
                // then the longest prefix that fits is split off, repeatedly; each piece is at
                // least one character, so the loop always ends.
                while (g.MeasureString(word, font).Width > width && word.Length > 1)
                {
                    if (current.Length > 0) { lines.Add(current); current = ""; }
                    int cut = word.Length - 1;
                    while (cut > 1 && g.MeasureString(word[..cut], font).Width > width) cut--;
                    lines.Add(word[..cut]);
                    word = word[cut..];
                }
                // Words are added to the line while the joined text still fits; otherwise the line
                // is kept and the word begins the next one.
                string trial = current.Length == 0 ? word : current + " " + word;
                if (g.MeasureString(trial, font).Width <= width) current = trial;
                else { lines.Add(current); current = word; }
            }
            if (current.Length > 0) lines.Add(current);
        }
        return lines;
    }

    internal static string th(string s) => WebUtility.HtmlEncode(s);
}
