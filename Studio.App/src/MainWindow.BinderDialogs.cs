/*
 * Runs a binder check without exporting and condenses its entries into a one-line count of
 * documents, tabs, PDFs, natives and redactions. It then logs a history line for the set and
 * chooses a dialog. A clean check shows a plain notice; otherwise the dialog's severity follows
 * whether export is still allowed.
 */
using System.Linq;
using System.Threading.Tasks;
using Studio.Core.Sets;
namespace Studio.App {
public partial class MainWindow {
    // Checks a binder without exporting it, notes the result in the set's
    // history, and offers to list the documents that need a look.
    async Task CheckBinderAsync(SetItem item) {
        var check = await CheckBinderQuietly(item);
        if (check is null) return;
        // Documents and redactions count distinct row ids, since one row can carry several
        // entries, while PDFs and natives count entries; entries for rows 7, 7 and 9 give 2
        // documents.
        int docs = check.Entries.Select(e => e.RowId).Distinct().Count();
        int redacted = check.Entries.Where(e => e.Redacted).Select(e => e.RowId).Distinct().Count();
        int natives = check.Entries.Count(e => e.WantsNative);
        int tabs = BinderTabs.Read(item).Count;
        string summary = $"{docs:N0} document{(docs == 1 ? "" : "s")} in {tabs:N0} tab{(tabs == 1 ? "" : "s")}: {check.Entries.Count(e => e.WantsPdf):N0} as PDFs and {natives:N0} as natives. {redacted:N0} redacted (PDF only).";
        new ItemStore(_project).AddHistory(item.Id, check.Findings.Count != 0
            ? $"Checked: {check.Findings.Count} thing{(check.Findings.Count == 1 ? "" : "s")} to look at"
            : "Checked: ready to export");
        if (check.Findings.Count == 0) {
            IdDialog.Show(this, IdDialogKind.Information, "Ready to export", summary, "OK", null, null, null);
            return;
        }
        // These are the rows named by every finding, without repeats; when there are none the
        // secondary button is left out, so only Close remains.
        var rows = check.Findings.SelectMany(f => f.RowIds).Distinct().ToList();
        if (IdDialog.Show(this, check.CanExport ? IdDialogKind.Warning : IdDialogKind.Problem,
                check.CanExport ? "Ready, with things to look at" : "Fix these before exporting", summary,
                "Close", rows.Count > 0 ? "Show those documents" : null, null, FindingsText(check.Findings)) == IdDialogChoice.Secondary)
            await ShowRowsInList(rows, "documents in " + item.Name + " to look at");
    }
}
}
