using System.IO;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;

namespace Studio.Natives.Imaging;

/// <summary>Renders an Office file to PDF by driving the Office application itself, over COM - starting a
/// copy, opening the file with its prompts turned off, exporting it to PDF, and closing the document unsaved.
/// </summary>
/// <remarks>
/// <para>Each application runs on a thread of its own, started on first use, kept for later files, and
/// closed when this is disposed. Every call into an application is made on that thread.</para>
/// <para>Each copy is started with its automation security forced to disabled, so a document's macros
/// don't run while it is printed.</para>
/// </remarks>
public sealed partial class OfficePdfPrinter : IDisposable
{
    /// <summary>A password no document is expected to have, passed when opening so that a protected file
    /// fails to open instead of asking for its password.
    /// </summary>
    private const string NoPassword = "\u0001idwb\u0001";

    private readonly OfficePrint _print;

    /// <summary>The applications this is running, one for each kind.</summary>
    private readonly Dictionary<App, Running> _running = [];

    /// <summary>How long a print may take before the application is stopped and the answer is a timeout.
    /// </summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(5);

    public OfficePdfPrinter(OfficePrint print) => _print = print;

    /// <summary>Which application opens this file, or null when none does - the extension decides.
    /// </summary>
    public static App? AppFor(string path) => Kinds.TryGetValue(Path.GetExtension(path), out var app) ? app : null;

    /// <summary>Whether <paramref name="app"/> is registered on this machine.
    /// </summary>
    public static bool Installed(App app) => Type.GetTypeFromProgID(Programs[app].Program) is not null;

    /// <summary>Prints <paramref name="path"/> to the PDF at <paramref name="pdfPath"/>, with a copy of the
    /// application opening it, on this printer's thread.
    /// </summary>
    public void Print(string path, string pdfPath, CancellationToken cancel = default)
    {
        var app = AppFor(path) ?? throw new NotSupportedException("Office doesn't print this kind of file.");

        var running = Start(app);
        var source = Path.GetFullPath(path);
        var target = Path.GetFullPath(pdfPath);

        // The output folder is created before the export, since the application may not create
        // missing folders itself.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        try {
            running.Worker.Run(() => {
                switch (app) {
                    case App.Word:
                        PrintWord(running.App, source, target);
                        break;
                    case App.Excel:
                        PrintExcel(running.App, source, target);
                        break;
                    default:
                        PrintSlides(running.App, source, target);
                        break;
                }

                return true;
            }, Timeout, cancel);
        }
        catch (TimeoutException) {
            // A timed-out or cancelled print may leave the application busy with the call, so it
            // is forced down rather than asked to quit; the next Print starts a fresh copy through
            // Start.
            Stop(app, force: true);
            throw new TimeoutException($"Office took longer than {Timeout.TotalMinutes:0} minutes to print the file, so it was stopped.");
        }
        catch (OperationCanceledException) {
            Stop(app, force: true);
            throw;
        }
        catch (COMException ex) when (LooksLikePassword(ex)) {
            throw new PasswordProtectedException("The file has a password.");
        }
        catch (Exception ex) when (ex is COMException or InvalidComObjectException or RuntimeBinderException) {
            // When the application itself has gone away, its copy is closed; either way the failure is
            // reported as an I/O error.
            if (ex is InvalidComObjectException or COMException { HResult: -2147417848 /* RPC_E_DISCONNECTED */ or -2147023174 /* RPC_S_SERVER_UNAVAILABLE */ or -2147023170 /* RPC_S_CALL_FAILED */ })
                Stop(app, force: true);

            // An empty or whitespace message is replaced by the fallback text in Clean, so the
            // IOException always carries something readable.
            throw new IOException(Clean(ex.Message), ex);
        }
    }

    /// <summary>Whether an error is the application refusing a file because of its password.
    /// </summary>
    private static bool LooksLikePassword(COMException ex) =>
        ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase);

    private static string Clean(string message) => message.Trim() is { Length: > 0 } text ? text : "Office couldn't print the file.";

    /// <summary>Opens the document read-only, exports it to PDF, and closes it without saving.
    /// </summary>
    private void PrintWord(dynamic app, string source, string target)
    {
        var documents = app.Documents;

        // Opened read-only, without conversion or encoding prompts and without repairing it; the unused
        // password makes a protected document fail instead of asking for one.
        var document = documents.Open(
            FileName: source,
            ConfirmConversions: false, ReadOnly: true, AddToRecentFiles: false,
            PasswordDocument: NoPassword, PasswordTemplate: NoPassword,
            Revert: false, Visible: false, OpenAndRepair: false, NoEncodingDialog: true);

        try {
            try {
                // Turning off tracking and changing the revision view are best-effort. A document
                // that refuses them is still exported with whatever view it has.
                document.TrackRevisions = false;

                if (_print.TrackedChanges) {
                    var view = document.ActiveWindow.View;

                    view.RevisionsFilter.Markup = 2; // wdRevisionsMarkupAll
                    view.RevisionsFilter.View = 0; // wdRevisionsViewFinal
                    view.ShowRevisionsAndComments = true;
                }
            }
            catch (COMException) { }

            // When tracked changes are wanted, Item is 7 and the markup view set above is printed;
            // otherwise Item is 0 and only the content is printed.
            document.ExportAsFixedFormat(
                OutputFileName: target, ExportFormat: 17 /* wdExportFormatPDF */,
                OpenAfterExport: false, OptimizeFor: 0, Range: 0,
                Item: _print.TrackedChanges ? 7 /* wdExportDocumentWithMarkup */ : 0 /* wdExportDocumentContent */,
                IncludeDocProps: false, KeepIRM: true,
                CreateBookmarks: 0 /* wdExportCreateNoBookmarks */, DocStructureTags: false,
                BitmapMissingFonts: true, UseISO19005_1: false);
        }
        finally {
            // Close and release also run when Open succeeded but the export threw, so the document
            // never stays open inside the kept application.
            document.Close(SaveChanges: 0 /* wdDoNotSaveChanges */);
            Marshal.FinalReleaseComObject(document);
        }
    }

    /// <summary>Opens the workbook, applies the sheet settings, prints every sheet to the one PDF, and closes
    /// without saving.
    /// </summary>
    private void PrintExcel(dynamic app, string source, string target)
    {
        var sheets = _print.Sheets;

        var workbook = app.Workbooks.Open(
            Filename: source, UpdateLinks: 0, ReadOnly: true, Password: NoPassword, WriteResPassword: NoPassword,
            IgnoreReadOnlyRecommended: true, Notify: false, AddToMru: false);

        try {
            // Page setup changes are batched while print communication is off; not every copy of Excel
            // has the property.
            try {
                // If setting this property throws, the loop below still runs and each page-setup
                // change is applied as it is made.
                app.PrintCommunication = false;
            }
            catch (COMException) { }

            foreach (var sheet in workbook.Sheets) {
                dynamic worksheet = sheet;

                try {
                    // In Excel, -1 means xlSheetVisible. Hidden and very hidden sheets are both
                    // made visible so the export includes them.
                    if (sheets.Unhide && (int)worksheet.Visible != -1)
                        worksheet.Visible = -1;
                }
                catch (COMException) { }

                // Sheets without cells, such as chart sheets, get only the page settings that apply to them.
                var exposed = true;

                try {
                    // This reads the property only to probe it. Chart sheets have no Cells, so the
                    // read throws and the cell-only steps below are skipped.
                    _ = worksheet.Cells;
                }
                catch (Exception ex) when (ex is COMException or RuntimeBinderException) { exposed = false; }

                if (exposed && sheets.Unhide) {
                    try {
                        worksheet.Cells.EntireRow.Hidden = false;
                        worksheet.Cells.EntireColumn.Hidden = false;
                    }
                    catch (COMException) { }
                }

                if (exposed && sheets.AutoFitColumns)
                    try { worksheet.UsedRange.Columns.AutoFit(); } catch (Exception ex) when (ex is COMException or RuntimeBinderException) { }

                try {
                    dynamic setup = worksheet.PageSetup;

                    if (sheets.Orientation != SheetOrientation.CurrentPage)
                        setup.Orientation = sheets.Orientation == SheetOrientation.Landscape ? 2 : 1;

                    // Fitting needs Zoom set to false first. FitToPagesTall = false leaves the
                    // height unbounded, so wide sheets are one page wide and as tall as they need
                    // to be.
                    if (sheets.Fit != default) {
                        setup.Zoom = false;
                        setup.FitToPagesWide = 1;

                        if (sheets.Fit == SheetFit.OnePagePerSheet)
                            setup.FitToPagesTall = 1;
                        else
                            setup.FitToPagesTall = false;
                    }

                    if (exposed) {
                        setup.PrintGridlines = sheets.Gridlines;

                        if (sheets.Headings != SheetSetting.Current)
                            setup.PrintHeadings = sheets.Headings == SheetSetting.On;

                        setup.PrintComments = sheets.Comments
                            ? 1 /* xlPrintSheetEnd */
                            : -4142 /* xlPrintNoComments */;

                        if (sheets.PageOrder != SheetPageOrder.Current)
                            setup.Order = sheets.PageOrder == SheetPageOrder.DownThenOver ? 1 : 2;
                    }
                }
                catch (COMException) { }
            }

            // Turned back on so the batched page setup is applied before the export.
            try {
                app.PrintCommunication = true;
            }
            catch (COMException) { }

            // Exactly one PDF: the whole workbook, every sheet.
            workbook.ExportAsFixedFormat(
                Type: 0 /* PDF */, Filename: target, Quality: 0 /* Standard */, IncludeDocProperties: false,
                IgnorePrintAreas: sheets.IgnorePrintAreas, OpenAfterPublish: false);
        }
        finally {
            // Close(false) discards any changes, including the unhiding and page setup done above,
            // so the source file is never changed.
            workbook.Close(false);
            Marshal.FinalReleaseComObject(workbook);
        }
    }

    /// <summary>An application this can print from.
    /// </summary>
    public enum App { Word, Excel, PowerPoint }

    /// <summary>An application of one kind, on its own thread, and whether it's one this started or one that
    /// was already open.
    /// </summary>
    private sealed class Running(StaWorker worker, dynamic app, HashSet<int> started, bool shared)
    {
        public StaWorker Worker { get; } = worker;

        /// <summary>The application's automation object.</summary>
        public dynamic App { get; } = app;

        /// <summary>The processes this started - the only ones this may close.</summary>
        public HashSet<int> Started { get; } = started;

        /// <summary>True when a copy was already open and this uses it rather than one of its own.</summary>
        public bool Shared { get; } = shared;
    }

    private static readonly Dictionary<string, App> Kinds = new(StringComparer.OrdinalIgnoreCase) {
        [".doc"] = App.Word, [".docx"] = App.Word, [".docm"] = App.Word, [".dot"] = App.Word,
        [".dotx"] = App.Word, [".dotm"] = App.Word, [".rtf"] = App.Word, [".odt"] = App.Word,
        [".wpd"] = App.Word,
        [".xls"] = App.Excel, [".xlsx"] = App.Excel, [".xlsm"] = App.Excel, [".xlsb"] = App.Excel,
        [".xlt"] = App.Excel, [".xltx"] = App.Excel, [".xltm"] = App.Excel, [".ods"] = App.Excel,
        [".ppt"] = App.PowerPoint, [".pptx"] = App.PowerPoint, [".pptm"] = App.PowerPoint, [".pps"] = App.PowerPoint,
        [".ppsx"] = App.PowerPoint, [".pot"] = App.PowerPoint, [".potx"] = App.PowerPoint, [".odp"] = App.PowerPoint
    };

    /// <summary>Each application's registered program, and the process it's running as.
    /// </summary>
    private static readonly Dictionary<App, (string Program, string Process)> Programs = new() {
        [App.Word] = ("Word.Application", "WINWORD"),
        [App.Excel] = ("Excel.Application", "EXCEL"),
        [App.PowerPoint] = ("PowerPoint.Application", "POWERPNT")
    };

    /// <summary>Returns the running copy of the application, starting one on a thread of its own when there
    /// is none yet.
    /// </summary>
    private Running Start(App app)
    {
        // One copy is kept per application for the life of this printer. It is created lazily and
        // removed only by Stop.
        if (_running.TryGetValue(app, out var running))
            return running;

        var (program, process) = Programs[app];
        var type = Type.GetTypeFromProgID(program) ?? throw new NotSupportedException($"{app} isn't installed on this PC.");

        // The processes already running before the start, so that only ones this started are ever closed.
        var before = Ids(process);

        StaWorker? worker = null;

        try {
            worker = new($"Imager {app}");

            // Every setting is applied on the worker thread that owns the object. A start that
            // takes more than two minutes throws, and the catch below disposes the worker.
            var instance = worker.Run(() => {
                dynamic appObject = Activator.CreateInstance(type)!;

                switch (app) {
                    case App.Word:
                        appObject.Visible = false;
                        appObject.DisplayAlerts = 0;
                        appObject.AutomationSecurity = 3; // msoAutomationSecurityForceDisabled

                        try {
                            appObject.Options.UpdateLinksAtOpen = false;
                            appObject.Options.ConfirmConversions = false;
                            appObject.Options.DoNotPromptForConvert = true;
                        }
                        catch (COMException) { /* not every copy has these */ }

                        break;
                    case App.Excel:
                        appObject.Visible = false;
                        appObject.DisplayAlerts = false;
                        appObject.AutomationSecurity = 3; // msoAutomationSecurityForceDisabled
                        appObject.AskToUpdateLinks = false;
                        appObject.EnableEvents = false;
                        appObject.ScreenUpdating = false;

                        break;
                    default:
                        // PowerPoint takes its own alert constant here, not a boolean or 0. Some
                        // versions reject AutomationSecurity, so a failure there is ignored.
                        appObject.DisplayAlerts = 1; // ppAlertsNone

                        try {
                            appObject.AutomationSecurity = 3; // msoAutomationSecurityForceDisabled
                        }
                        catch (COMException) { }

                        break;
                }

                return appObject;
            }, TimeSpan.FromMinutes(2), CancellationToken.None);

            // What was added while starting belongs to this copy.
            var after = Ids(process);
            // PIDs that appear between the two snapshots are taken to be this copy's processes; a
            // process some other program started in the same window would be counted as well. When
            // the application was already running and no new process appeared, the set is empty,
            // so a forced stop ends nothing.
            after.ExceptWith(before);

            // PowerPoint runs a single instance, so when one was already open this one is that copy.
            return _running[app] = new Running(worker, instance, after, shared: app == App.PowerPoint && before.Count > 0);
        }
        catch {
            worker?.Dispose();
            throw;
        }
    }

    /// <summary>The ids of the processes currently running under an image name.</summary>
    private static HashSet<int> Ids(string process)
    {
        var ids = new HashSet<int>();

        foreach (var found in System.Diagnostics.Process.GetProcessesByName(process)) {
            ids.Add(found.Id);
            found.Dispose();
        }

        return ids;
    }

    /// <summary>Shuts an application down and removes it - asking it to quit, and ending the processes this
    /// started when it is forced or the asking fails.
    /// </summary>
    /// <remarks>
    /// A copy that was already open is never quit and never ended.
    /// </remarks>
    private void Stop(App app, bool force)
    {
        // Removing the entry first means a second Stop for the same application, or one after
        // Dispose, returns at once, and a later Print starts a new copy.
        if (!_running.Remove(app, out var running))
            return;

        // A shared copy was already open before this started, so it is never quit; it is only
        // released and its worker is disposed.
        if (!force && !running.Shared) {
            // A copy that doesn't quit when asked is forced down instead.
            try {
                running.Worker.Run(() => {
                    dynamic application = running.App;
                    application.Quit();

                    return true;
                }, TimeSpan.FromSeconds(30), CancellationToken.None);
            }
            catch (Exception ex) when (ex is TimeoutException or COMException or InvalidComObjectException or RuntimeBinderException) {
                // A copy that fails or times out on Quit falls through to the forced path, which
                // ends the processes recorded in Started.
                force = true;
            }
        }

        // The release runs on the worker because the object was created there. It has to finish
        // before the worker is disposed, since the worker is the only thread the object can be
        // called on.
        try {
            running.Worker.Run(() => {
                Marshal.FinalReleaseComObject(running.App);
                return true;
            }, TimeSpan.FromSeconds(10), CancellationToken.None);
        }
        catch (Exception ex) when (ex is TimeoutException or COMException or InvalidComObjectException or ArgumentException) {
            // The application is gone or unresponsive; there is nothing more to release.
        }

        running.Worker.Dispose();

        // Only the processes this started are ended.
        if (force && !running.Shared) {
            foreach (var id in running.Started) {
                try {
                    using System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(id);
                    if (!process.HasExited) process.Kill();
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) {
                    // Gone already - nothing left to do.
                }
            }
        }
    }

    public void Dispose()
    {
        // The keys are copied first because Stop removes entries from the dictionary during the
        // loop. This is a normal stop: it asks each copy to quit and forces only the copies that
        // don't respond.
        foreach (var app in _running.Keys.ToList())
            Stop(app, false);
    }
}
