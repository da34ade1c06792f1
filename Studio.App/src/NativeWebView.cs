using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Studio.App;

/// <summary>
/// The viewer's browser surface for natives: a file (picture, PDF, saved web page, the spreadsheet page) or a page of HTML
/// the renderer built. The browser engine is started on first use; where it can't start, <see cref="Problem"/> says why
/// and nothing is shown. Pages talk back through <see cref="Message"/>; <see cref="Post"/> talks to them.
/// </summary>
internal sealed class NativeWebView : Border
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvarex", "Viewer");

    private WebView2? _web;
    private Task<bool>? _starting;

    /// <summary>Why the browser couldn't show the last thing asked, or null.</summary>
    public string? Problem { get; private set; }

    /// <summary>A page sent a message (its JSON).</summary>
    public event Action<string>? Message;

    /// <summary>
    /// The browser draws over every window above it, so it is hidden while another window covers the viewer.
    /// </summary>
    public bool Covered
    {
        set
        {
            if (_web is not null)
                _web.Visibility = value ? Visibility.Hidden : Visibility.Visible;
        }
    }

    /// <summary>Shows a file by its address; false when the browser can't.</summary>
    public async Task<bool> ShowFile(string path)
    {
        if (!await Start())
            return false;
        return await Go(core => core.Navigate(new Uri(Path.GetFullPath(path)).AbsoluteUri));
    }

    /// <summary>Shows a page of HTML; a long one goes through a file, as the browser takes only 2 MB of text at once.</summary>
    public async Task<bool> ShowHtml(string html)
    {
        if (!await Start())
            return false;
        if (html.Length < 1_000_000)
            return await Go(core => core.NavigateToString(html));
        var pages = Path.Combine(Folder, "Pages");
        Directory.CreateDirectory(pages);
        var file = Path.Combine(pages, Guid.NewGuid().ToString("N") + ".html");
        await File.WriteAllTextAsync(file, html);
        return await Go(core => core.Navigate(new Uri(file).AbsoluteUri));
    }

    /// <summary>Goes to the page and waits until it has loaded; false, with the reason, when it didn't.</summary>
    private async Task<bool> Go(Action<CoreWebView2> navigate)
    {
        var core = _web!.CoreWebView2;
        var done = new TaskCompletionSource<bool>();
        void Completed(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            core.NavigationCompleted -= Completed;
            if (!e.IsSuccess)
                Problem = "The browser couldn't show it (" + e.WebErrorStatus + ").";
            done.TrySetResult(e.IsSuccess);
        }
        core.NavigationCompleted += Completed;
        navigate(core);
        return await done.Task;
    }

    /// <summary>Sends the page a message (JSON); nothing when no page is shown.</summary>
    public void Post(string json) => _web?.CoreWebView2?.PostWebMessageAsJson(json);

    /// <summary>Leaves the browser blank, so nothing of the last document stays.</summary>
    public void Clear()
    {
        Problem = null;
        if (_web?.CoreWebView2 is { } core)
            core.Navigate("about:blank");
    }

    private Task<bool> Start() => _starting ??= StartEngine();

    private async Task<bool> StartEngine()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Folder, "Engine"));
            var web = new WebView2();
            Child = web;
            await web.EnsureCoreWebView2Async(environment);
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            web.CoreWebView2.WebMessageReceived += (_, e) => Message?.Invoke(e.WebMessageAsJson);
            _web = web;
            return true;
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or IOException or UnauthorizedAccessException
            or InvalidOperationException or System.Runtime.InteropServices.COMException or DllNotFoundException or PlatformNotSupportedException)
        {
            Child = null;
            Problem = "The built-in browser (Microsoft Edge WebView2) isn't available on this PC: " + ex.Message;
            // Asked again next time, in case it has been installed meanwhile.
            _starting = null;
            return false;
        }
    }
}
