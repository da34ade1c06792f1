using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Studio.Core.Storage;
using Studio.Relativity.Connections;
using Studio.Relativity.Http;

namespace Studio.App;

/// <summary>A window that shows the Relativity login page in WebView2, for connections that sign
/// in through the browser instead of with an API key. Once the user is signed in, the cookies the
/// page set for the API are handed back through <see cref="WebLogin.Handler"/>.</summary>
public sealed class WebLoginWindow : Window
{
    private readonly WebLoginRequest _request;
    private readonly TextBlock _status;
    /// <summary>
    /// Continuations run asynchronously, so completing the task from the Closed handler or a
    /// navigation event never runs the caller's code inline on the UI thread.
    /// </summary>
    private readonly TaskCompletionSource<string?> _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly WebView2 _web = new()
    {
        // White behind the page instead of the control's default, to match the login page.
        DefaultBackgroundColor = System.Drawing.Color.White,
    };
    private readonly CancellationTokenSource _closing = new();
    private bool _checking;

    /// <summary>Points <see cref="WebLogin"/> at this window, shown on the application's
    /// dispatcher.</summary>
    public static void Register(Application app)
    {
        // The request can arrive on any thread. InvokeAsync moves window creation onto the UI
        // thread, and Unwrap yields the window's own result task.
        WebLogin.Handler = (request, cancel) => app.Dispatcher.InvokeAsync(() => ShowFor(request, cancel)).Task.Unwrap();
    }

    private static Task<string?> ShowFor(WebLoginRequest request, CancellationToken cancel)
    {
        var window = new WebLoginWindow(request);
        // Prefers the active window that is not another sign-in window, then falls back to the
        // main window.
        Window parent = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w is not WebLoginWindow)
            ?? Application.Current.MainWindow;
        // Centred over the window that asked.
        if (parent != null && parent.IsVisible && !ReferenceEquals(parent, window))
        {
            window.Owner = parent;
        }
        // When the caller cancels, the window closes.
        CancellationTokenRegistration registration = cancel.Register(() => window.Dispatcher.InvokeAsync(window.Close));
        // Disposing the registration on close stops a later cancellation from touching a window
        // that is already gone.
        window.Closed += (_, _) => registration.Dispose();
        window.Show();
        window.Activate();
        return window._done.Task;
    }

    private WebLoginWindow(WebLoginRequest request)
    {
        _request = request;
        Title = "Sign in to " + request.ConnectionName;
        Width = 1000;
        Height = 760;
        MinWidth = 480;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = true;
        FontFamily = App.UiFont;
        FontSize = 12.5;
        Background = System.Windows.Media.Brushes.White;

        var banner = new Border
        {
            Padding = new Thickness(14, 10, 14, 10),
            BorderBrush = (Brush)Application.Current.FindResource("Line"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "Sign in to " + request.Host, FontWeight = FontWeights.SemiBold, FontSize = 14,
                        Foreground = (Brush)Application.Current.FindResource("TextStrong") },
                    new TextBlock
                    {
                        Text = "Sign in as you do in your browser. This window closes by itself once you're in. "
                            + "Your password and code go to Relativity, not to this app.",
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 3, 0, 0),
                        Foreground = (Brush)Application.Current.FindResource("TextMuted"),
                    },
                },
            },
        };
        // The explanatory line below the heading doubles as the status line, so errors replace
        // that text.
        _status = (TextBlock)((StackPanel)banner.Child).Children[1];
        Content = new DockPanel { Children = { banner, _web } };
        DockPanel.SetDock(banner, Dock.Top);

        Loaded += async (_, _) => await Start();
        Closed += (_, _) =>
        {
            // Order matters. Cancelling first stops any cookie check still in flight, the result
            // then resolves to null unless a header or error was already set, and the control is
            // disposed last.
            _closing.Cancel();
            _done.TrySetResult(null);
            _web.Dispose();
        };
    }

    private async Task Start()
    {
        try
        {
            Directory.CreateDirectory(BrowserSignInWindow.Folder);
            // The browser data is kept in its own folder under the sign-in folder.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: Path.Combine(BrowserSignInWindow.Folder, "Engine"),
                options: null);
            await _web.EnsureCoreWebView2Async(environment);
            CoreWebView2 core = _web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // Passwords and form entries typed here are not remembered by this window.
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // Pages that try to open a new window stay in this one.
            core.NewWindowRequested += (_, e) => e.Handled = true;

            core.NavigationCompleted += async (_, e) =>
            {
                // Once a result is set, later navigations, for example those during closing, are
                // ignored.
                if (_done.Task.IsCompleted)
                {
                    return;
                }
                if (!e.IsSuccess)
                {
                    // A cancelled navigation is not worth reporting; the next one follows it.
                    if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                    {
                        _status.Text = $"Relativity's login page couldn't be opened ({e.WebErrorStatus}). Check the connection's address and your network.";
                    }
                    return;
                }
                await CheckSignedIn(core);
            };

            core.Navigate(_request.LoginPage.AbsoluteUri);
        }
        // Failures are handed to whoever is waiting on the result, so it does not stay pending.
        // InvalidOperationException covers the window being closed while the control starts.
        catch (Exception error) when (error is WebView2RuntimeNotFoundException or COMException or InvalidOperationException or IOException or UnauthorizedAccessException or DllNotFoundException or BadImageFormatException)
        {
            // The error's own message is passed as detail, and the window closes. Closed then
            // finds the task already faulted, so its null result is ignored.
            _done.TrySetException(new RelativityException(
                error is WebView2RuntimeNotFoundException
                    ? "The login page needs the Microsoft Edge WebView2 Runtime, which isn't installed on this PC."
                    : error is DllNotFoundException or BadImageFormatException
                        ? "The login page couldn't be opened because part of Valvarex is missing. Repair or reinstall Valvarex, then try again."
                        : "The login page couldn't be opened.", error.Message));
            Close();
        }
    }

    /// <summary>Once a page on the API's own host (outside its identity pages) has loaded, reads
    /// the cookies for the API and, if they work, hands them back and closes the window.</summary>
    private async Task CheckSignedIn(CoreWebView2 core)
    {
        // _checking keeps overlapping navigations from running two cookie checks at once. A source
        // that is not an absolute URI is ignored.
        if (_checking || !Uri.TryCreate(core.Source, UriKind.Absolute, out Uri? page))
        {
            return;
        }
        // Pages on another host or under /Identity/ are still part of signing in, so cookies are
        // not read there yet.
        if (!page.Host.Equals(_request.ApiAddress.Host, StringComparison.OrdinalIgnoreCase)
            || page.AbsolutePath.Contains("/Identity/", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        _checking = true;
        try
        {
            List<CoreWebView2Cookie> cookies = await core.CookieManager.GetCookiesAsync(_request.ApiAddress.AbsoluteUri);
            // No cookies yet means the user is not signed in, so the window waits for the next
            // navigation.
            if (cookies.Count == 0)
            {
                return;
            }
            // Builds a Cookie header value, e.g. "a=1; b=2".
            string header = string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value));
            // The header is returned only when the API accepts it. Otherwise the window stays open
            // for later pages.
            if (await _request.CookiesWork(header, _closing.Token))
            {
                _done.TrySetResult(header);
                Close();
            }
        }
        // Closed while this was asking.
        catch (OperationCanceledException)
        {
        }
        // The next navigation tries again.
        catch (COMException)
        {
        }
        finally
        {
            _checking = false;
        }
    }
}
