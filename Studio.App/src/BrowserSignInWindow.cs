using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Studio.Relativity.Connections;
using Studio.Relativity.Http;

namespace Studio.App;

/// <summary>
/// A browser dialog that shows Relativity's own sign-in page, so a user signs in with a
/// password or through AD / SSO without the app ever taking the credentials.
///
/// Studio.Relativity holds no window: it owns the protocol, meaning what to open and how
/// to read the answer (<see cref="BrowserSignIn"/>). Rendering Relativity's page is a
/// desktop concern, so it is handed in here.
/// </summary>
public sealed class BrowserSignInWindow : Window
{
    /// <summary>
    /// Where the WebView2 engine keeps its cache and cookies between runs.
    /// </summary>
    internal static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvarex", "Sign-in");

    private readonly BrowserSignInRequest _request;
    /// <summary>
    /// Continuations run asynchronously, so a caller awaiting the result never resumes inside a
    /// WebView2 event handler or the Closed handler on this window's stack.
    /// </summary>
    private readonly TaskCompletionSource<BrowserSignInResult?> _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TextBlock _status;
    private readonly WebView2 _web = new() { DefaultBackgroundColor = System.Drawing.Color.White };

    /// <summary>
    /// Wires up <see cref="BrowserSignIn.Handler"/> so each sign-in request opens this
    /// window on the application's UI thread.
    /// </summary>
    public static void Register(Application app) => BrowserSignIn.Handler = (request, cancel) => app.Dispatcher.InvokeAsync(() => ShowFor(request, cancel)).Task.Unwrap();

    private static Task<BrowserSignInResult?> ShowFor(BrowserSignInRequest request, CancellationToken cancel)
    {
        var window = new BrowserSignInWindow(request);
        // The active window is preferred so the dialog centres over whatever the user is looking
        // at. The main window is the fallback.
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w is not BrowserSignInWindow) ?? Application.Current.MainWindow;
        // An owner must be visible and can't be the window itself, otherwise setting Owner throws.
        // Without an owner, CenterOwner has nothing to centre on.
        if (owner is not null && owner.IsVisible && owner != window) window.Owner = owner;

        // The cancellation callback can run on any thread, so Close is marshalled to the window's
        // dispatcher.
        var registration = cancel.Register(() => window.Dispatcher.InvokeAsync(window.Close));
        // The registration is dropped on close, so a later cancellation doesn't touch a closed
        // window.
        window.Closed += (_, _) => registration.Dispose();

        window.Show();
        window.Activate();
        return window._done.Task;
    }

    private BrowserSignInWindow(BrowserSignInRequest request)
    {
        _request = request;

        Title = $"Sign in to {request.ConnectionName}";
        Width = 560;
        Height = 760;
        MinWidth = 420;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = true;
        FontFamily = App.UiFont;
        FontSize = 12.5;
        Background = System.Windows.Media.Brushes.White;

        _status = new TextBlock { Text = "This is Relativity's own page. Your password and code go to Relativity, not to this app.", TextWrapping = TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 3, 0, 0), Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("TextMuted") };
        var header = new System.Windows.Controls.Border
        {
            Padding = new System.Windows.Thickness(14, 10, 14, 10),
            BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("Line"),
            BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
            Child = new System.Windows.Controls.StackPanel
            {
                Children =
                {
                    new TextBlock { Text = $"Sign in to {request.Host}", FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 14, Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("TextStrong") },
                    _status,
                },
            },
        };

        var layout = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
        layout.Children.Add(header);
        layout.Children.Add(_web);
        Content = layout;

        // Start catches its own expected failures. Any other exception would escape this async
        // void handler.
        Loaded += async (_, _) => await Start();
        Closed += (_, _) =>
        {
            // Closing the window before any result counts as a cancellation and yields null.
            // TrySetResult does nothing if a result or an error was already set.
            _done.TrySetResult(null);
            _web.Dispose();
        };
    }

    private async Task Start()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // A null browser folder uses the installed WebView2 Runtime. Cookies and cache live
            // under Folder, so a session can carry over to the next sign-in.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Folder, "Engine"));
            await _web.EnsureCoreWebView2Async(environment);
            var core = _web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;

            // Relativity's sign-in may try to open a window of its own (popup); block it.
            core.NewWindowRequested += (_, e) => e.Handled = true;

            // The redirect is what the whole flow completes on. NavigationStarting stops
            // it before the engine tries to load the redirect address itself;
            // SourceChanged catches any redirect that doesn't come through a navigation
            // at all (a single-page app replacing its address bar's URL).
            core.NavigationStarting += (_, e) =>
            {
                if (!BrowserSignIn.IsRedirect(e.Uri)) return;
                e.Cancel = true;
                Finish(e.Uri);
            };
            core.SourceChanged += (_, _) =>
            {
                if (BrowserSignIn.IsRedirect(core.Source)) Finish(core.Source);
            };

            // A failed load is reported in the header, unless the flow has already
            // finished or the navigation was cancelled. Relativity's identity error page
            // means the connection's client ID was refused.
            core.NavigationCompleted += (_, e) =>
            {
                // OperationCanceled is what the engine reports when NavigationStarting cancels the
                // redirect, so it isn't shown as a load failure.
                if (!e.IsSuccess && !_done.Task.IsCompleted && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                {
                    _status.Text = $"Relativity's sign-in page couldn't be opened ({e.WebErrorStatus}). Check the connection's address and your network.";
                    return;
                }
                // Only a successful load onto an Identity page whose address mentions "error"
                // counts as a refused client ID.
                if (e.IsSuccess && core.Source.Contains("/Identity/", StringComparison.OrdinalIgnoreCase) && core.Source.Contains("error", StringComparison.OrdinalIgnoreCase))
                    _status.Text = "Relativity didn't accept this connection's client ID. Close this window and ask your Relativity admin for an Implicit client with the redirect address http://relativityimplicit/.";
            };

            core.Navigate(_request.SignInPage.AbsoluteUri);
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or COMException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // The error is set before Close, so the Closed handler's TrySetResult(null) has no
            // effect and the caller sees this exception rather than a cancellation.
            _done.TrySetException(new RelativityException(
                ex is WebView2RuntimeNotFoundException
                    ? "The sign-in page needs the Microsoft Edge WebView2 Runtime, which isn't installed on this PC."
                    : "The sign-in page couldn't be opened.",
                ex.Message));
            Close();
        }
    }

    private void Finish(string uri)
    {
        // NavigationStarting and SourceChanged can both report the same redirect. Only the first
        // call is read; later ones return here.
        if (_done.Task.IsCompleted) return;
        try
        {
            _done.TrySetResult(BrowserSignIn.ReadRedirect(uri, _request.State));
        }
        catch (RelativityException ex)
        {
            // A rejected redirect is a failure, not a cancellation: surface it.
            _done.TrySetException(ex);
        }
        // Closing is queued rather than done inline because Finish runs inside a WebView2 event,
        // and closing disposes the control raising that event.
        Dispatcher.InvokeAsync(Close);
    }
}
