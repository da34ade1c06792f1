using System.Globalization;
using System.Runtime.InteropServices;

using Microsoft.Web.WebView2.Core;

using Studio.Imaging;

namespace Studio.Natives.Imaging;

/// <summary>
/// Renders an HTML page to a PDF with the real browser engine — WebView2's
/// <c>PrintToPdfAsync</c>, which prints through the Chromium it hosts.
///
/// The controller is parented to a hidden popup window made on a dedicated
/// STA worker thread. Every page is written to a file under one virtual host
/// and navigated to with a fresh address.
///
/// If a print fails because the controller broke, the controller and its
/// window are dropped and the print is tried once more on a fresh one.
/// Dispose tears the controller down on its own thread within a bounded wait,
/// then removes the page files.
/// </summary>
public sealed class HtmlPdfPrinter : IDisposable
{
    /// <summary>The single virtual host every page is served from.</summary>
    private const string Host = "imager.melriria";
    /// <summary>The top-level window style: <c>WS_POPUP</c>, a window that is
    /// never shown.</summary>
    private const int WsPopup = unchecked((int)0x80000000);

    /// <summary>The private root the engine's user data lives under.</summary>
    private readonly string _root;
    /// <summary>The hosted folder the page files are written to.</summary>
    private readonly string _folder;
    /// <summary>The dedicated STA thread the window lives on, made on first use:
    /// controllers are STA COM objects and only talk on that thread.</summary>
    private StaWorker? _worker;
    /// <summary>The hidden window the controller is parented to.</summary>
    private nint _window;
    /// <summary>The one controller in use; replaced wholesale when a print path
    /// recovers from a broken one.</summary>
    private CoreWebView2Controller? _controller;
    /// <summary>Increments per page.</summary>
    private int _page;

    [DllImport("user32.dll", EntryPoint = "CreateWindowEx", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll", EntryPoint = "DestroyWindow")]
    private static extern bool DestroyWindow(nint hwnd);

    public HtmlPdfPrinter(string? root = null)
    {
        _root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Valvarex", "Imager");
        // Pages are kept under a folder named for the process id, so two processes sharing one
        // root never write over each other's page files.
        _folder = Path.Combine(_root, "Pages", Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Whether a WebView2 runtime can be found at all.</summary>
    public static bool Available()
    {
        try
        {
            var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            return !string.IsNullOrEmpty(version);
        }
        catch (Exception e) when (e is WebView2RuntimeNotFoundException or DllNotFoundException or
                                      COMException)
        {
            return false;
        }
    }

    /// <summary>Prints one document: HTML, with its page setup, to a PDF file.</summary>
    public void Print(string html, string pdfPath, HtmlPageSetup setup, CancellationToken cancel = default)
    {
        _worker ??= new StaWorker("Imager page engine");
        try
        {
            // The wait is bounded at three minutes. A cancellation skips the retry below, because
            // the filter only matches while the token is not cancelled.
            _worker.RunAsync(() => PrintAsync(html, pdfPath, setup), TimeSpan.FromMinutes(3), cancel);
        }
        catch (Exception e) when (e is COMException or InvalidOperationException or IOException
                                      && !cancel.IsCancellationRequested)
        {
            // One recovery, for a controller that broke rather than a page that
            // failed: the next print proceeds on a fresh one.
            _worker.Run(() => { Reset(); return true; }, TimeSpan.FromSeconds(30), default);
            // The second attempt has no catch of its own, so a failure here reaches the caller.
            _worker.RunAsync(() => PrintAsync(html, pdfPath, setup), TimeSpan.FromMinutes(3), cancel);
        }
    }

    /// <summary>Drops the one controller in use and its window. A
    /// <c>COMException</c> while closing a broken controller is ignored.</summary>
    private void Reset()
    {
        // Close on a broken controller can throw; the state is cleared either way so the next Core
        // call builds a fresh one.
        try { _controller?.Close(); }
        catch (COMException) { }
        _controller = null;
        if (_window != nint.Zero) DestroyWindow(_window);
        _window = nint.Zero;
    }

    /// <summary>Rendering happens on the worker thread; the awaits yield to its
    /// dispatcher, so the web view's messages can still run.</summary>
    private async Task<bool> PrintAsync(string html, string pdfPath, HtmlPageSetup setup)
    {
        CoreWebView2 core = await Core();
        Directory.CreateDirectory(_folder);
        // The page is served over the virtual host; the file names rotate
        // through four slots.
        string name = $"page-{++_page % 4}.html";
        await File.WriteAllTextAsync(Path.Combine(_folder, name), html);
        var loaded = new TaskCompletionSource<bool>();
        // The result is TrySetResult, so a second completion event for the same navigation is
        // ignored.
        void Loaded(object? _, CoreWebView2NavigationCompletedEventArgs e) => loaded.TrySetResult(e.IsSuccess);
        core.NavigationCompleted += Loaded;
        try
        {
            // A fresh address defeats the browser's cached copy of any earlier
            // page written under the same name.
            core.Navigate($"https://{Host}/{name}?v={_page}");
            // Bounded: a renderer that never reports navigation completion must
            // not leave this print running forever.
            if (await Task.WhenAny(loaded.Task, Task.Delay(TimeSpan.FromMinutes(1))) != loaded.Task)
                throw new TimeoutException("The page took too long to lay out.");
            if (!loaded.Task.Result)
                throw new IOException("The page couldn't be loaded.");
        }
        finally
        {
            core.NavigationCompleted -= Loaded;
        }
        // Sized from the page setup: CSS pages are written at 96 dpi, so a paper
        // page is a different number of CSS pixels and the content must be
        // scaled to fit it. Fitting the horizontal measure is enough — PDF pages
        // are cut at their own height regardless.
        var (paperW, paperH) = setup.Landscape
            ? (setup.HeightInches, setup.WidthInches)
            : (setup.WidthInches, setup.HeightInches);
        double scale = 1d;
        try
        {
            // The root is narrowed to the printable width while measuring, so the fixed viewport
            // does not count as content; the root's own inline width is put back afterwards.
            string width = ((paperW - 2 * setup.MarginInches) * 96d).ToString("0.##", CultureInfo.InvariantCulture);
            string extentScript =
                "(() => { const d = document.documentElement, b = document.body, old = d.style.width; " +
                $"d.style.width = '{width}px'; " +
                "let w = b ? b.getBoundingClientRect().left + b.scrollWidth : 0; " +
                "for (const el of document.querySelectorAll('body *')) w = Math.max(w, el.getBoundingClientRect().right); " +
                "d.style.width = old; return w; })()";
            // ExecuteScriptAsync returns the value as JSON text. A number parses directly, and
            // anything else leaves the scale at 1.
            string raw = await core.ExecuteScriptAsync(extentScript);
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double extent) && extent > 0)
            {
                double pageCssPx = (paperW - 2 * setup.MarginInches) * 96d;
                // The two-pixel allowance stops rounding noise from shrinking a page that already
                // fits. Example: Letter with half-inch margins gives (8.5 - 1) * 96 = 720 CSS px.
                // An extent of 1440 gives a scale of 0.5, and the scale never drops below 0.1.
                if (extent > pageCssPx + 2) scale = Math.Max(0.1, pageCssPx / extent);
            }
        }
        catch (Exception e) when (e is COMException or InvalidOperationException)
        {
            // A page we could not measure still prints, at its own size.
        }
        var print = core.Environment.CreatePrintSettings();
        // Portrait is always sent because landscape is already expressed by swapping width and
        // height above.
        print.Orientation = CoreWebView2PrintOrientation.Portrait;
        print.PageWidth = paperW;
        print.PageHeight = paperH;
        print.MarginTop = print.MarginBottom = print.MarginLeft = print.MarginRight = setup.MarginInches;
        print.ShouldPrintBackgrounds = true;
        print.ShouldPrintHeaderAndFooter = false;
        print.ScaleFactor = scale;
        // Creates the PDF's folder first; GetFullPath makes a relative path resolve against the
        // current directory, as it does in the call below.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pdfPath))!);
        bool done = await core.PrintToPdfAsync(Path.GetFullPath(pdfPath), print);
        // PrintToPdfAsync reports failure by returning false, not by throwing. Throwing
        // IOException lets Print treat it as a broken controller and retry once.
        if (!done) throw new IOException("The page couldn't be printed.");
        return true;
    }

    /// <summary>The controller, created on first use.</summary>
    private async Task<CoreWebView2> Core()
    {
        // Once created, the controller is reused for every page until Reset or Dispose clears it.
        if (_controller is not null) return _controller.CoreWebView2;
        Directory.CreateDirectory(_folder);
        // The window is never shown; its 1200 x 1600 size matches the controller bounds set below,
        // which gives layout a fixed viewport.
        _window = CreateWindowEx(0, "Static", "", WsPopup, 0, 0, 1200, 1600,
            nint.Zero, nint.Zero, nint.Zero, nint.Zero);
        var environment = await CoreWebView2Environment.CreateAsync(
            userDataFolder: Path.Combine(_root, "Engine"));
        _controller = await environment.CreateCoreWebView2ControllerAsync(_window);
        _controller.Bounds = new System.Drawing.Rectangle(0, 0, 1200, 1600);
        CoreWebView2 core = _controller.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        // Documents arrive done: the page's own scripts do not run.
        core.Settings.IsScriptEnabled = false;
        // Deny stops pages on other origins from reading the folder. The request filter below also
        // blocks those pages' own http(s) requests.
        core.SetVirtualHostNameToFolderMapping(Host, _folder, CoreWebView2HostResourceAccessKind.Deny);
        // Web requests are answered only for the virtual host; any other
        // http(s) host is blocked.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            var uri = new Uri(e.Request.Uri);
            bool web = uri.Scheme is "http" or "https";
            if (web && !uri.Host.Equals(Host, StringComparison.OrdinalIgnoreCase))
                e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Blocked", "");
        };
        // Navigation is confined to the virtual host; the renderer must not
        // be able to leave the page it was given.
        core.NavigationStarting += (_, e) =>
        {
            var uri = new Uri(e.Uri);
            bool inHost = uri.Host.Equals(Host, StringComparison.OrdinalIgnoreCase);
            // about: URLs such as about:blank are allowed so the engine's own blank pages still
            // load.
            if (!inHost && uri.Scheme != "about") e.Cancel = true;
        };
        // The page cannot open a window of its own.
        core.NewWindowRequested += (_, e) => e.Handled = true;
        return core;
    }

    /// <summary>Closes the controller and its window on the thread that owns
    /// them, then removes the page files.</summary>
    public void Dispose()
    {
        // If nothing was ever printed, there is no worker, window or page folder to clean up.
        if (_worker is null) return;
        try
        {
            // Bounded: dispose must not wait long on a worker that is still busy.
            _ = _worker.Run(() =>
            {
                _controller?.Close();
                _controller = null;
                if (_window != nint.Zero) DestroyWindow(_window);
                _window = nint.Zero;
                return true;
            }, TimeSpan.FromSeconds(10), default);
        }
        catch (Exception e) when (e is TimeoutException or COMException or InvalidOperationException)
        {
            // The worker is disposed regardless.
        }
        _worker.Dispose();
        _worker = null;
        // Page files may still be locked by the engine; a failed delete is ignored rather than
        // failing Dispose.
        try { Directory.Delete(_folder, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
