using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinPoint = System.Windows.Point;
using System.Xml.Linq;

namespace Studio.App;

/// <summary>
/// The card Valvarex shows the moment Windows hands it the launch. It has to be drawn on another thread, because
/// the thread that's about to build the window is still stuck loading it.
///
/// Nothing here asks whether dark mode is on. The mark and the card are the same on every screen, so the splash
/// doesn't look different from the window it announces. And the card is put there by hand rather than left to a
/// WPF startup location, because that location is measured again against the monitor the taskbar sits on, which
/// on a secondary monitor isn't the monitor the window will open on.
/// </summary>
internal static class StartupSplash
{
    /// <summary>
    /// The scales the picture is drawn at. They're the scales Windows can be set to, so the picture the operating
    /// system scales is as sharp as the painted one, and for whatever this array doesn't hold, the nearest one is
    /// used.
    /// </summary>
    internal static readonly int[] PictureScales = [100, 125, 150, 175, 200, 225, 250, 300];

    static readonly object Gate = new();
    static Thread? _thread;
    static Dispatcher? _dispatcher;
    static SplashWindow? _window;
    static SplashScreen? _picture;
    static IntPtr _pictureHandle;
    static bool _closed;

    internal static bool IsOpen
    {
        get { lock (Gate) { return !_closed && _thread is not null; } }
    }

    internal static Thread? CardThread
    {
        get { lock (Gate) { return _thread; } }
    }

    /// <summary>Shows the card. Does nothing once it has been shown or closed.</summary>
    internal static void Show()
    {
        lock (Gate)
        {
            // Show runs at most once per process: a second call, or any call after Close, finds
            // the thread already made or the closed flag set and returns.
            if (_closed || _thread is not null) return;

            // A background thread, so a card that never gets closed can't keep the process alive
            // after the main window quits.
            _thread = new Thread(Run) { IsBackground = true, Name = "Valvarex splash" };
            // WPF windows and SplashScreen both need a single-threaded apartment, and the
            // apartment has to be set before the thread starts.
            _thread.SetApartmentState(ApartmentState.STA);
        }

        // Started outside the lock: once the field is set, no other caller can replace it, and Run
        // takes the same lock at once.
        _thread.Start();
    }

    /// <summary>
    /// Takes the card down. Call it when the window it was announcing is ready, or when that's never going to
    /// happen.
    ///
    /// Call it with <paramref name="wait"/> when something up ahead might not come back, because there isn't time
    /// to be polite then: an update about to be applied has to replace this program on disk, and leaving a window
    /// app before it has given back the files in its folder is a prompt nobody on this run could read. The wait
    /// isn't open-ended. A card stuck behind a dialog only gets in the way, so the caller gives up after a second
    /// and quits anyway.
    /// </summary>
    internal static void Close(bool wait = false)
    {
        Dispatcher? dispatcher;
        lock (Gate)
        {
            if (_closed) return;
            // Closed is set before anything else, so a Run that hasn't reached its dispatcher yet
            // sees it and returns without showing anything.
            _closed = true;
            dispatcher = _dispatcher;
        }

        // No dispatcher yet means Run hasn't started its loop; the closed flag alone stops it.
        if (dispatcher is null) return;

        if (dispatcher.HasShutdownStarted) return;

        try
        {
            // Send priority puts the teardown ahead of any pending rendering or animation work on
            // the card's thread.
            var closing = dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
            {
                _window?.Close();
                _window = null;
                ClosePicture();
                // Shutting the dispatcher down ends Dispatcher.Run in Run, which lets the thread
                // reach its finally block and exit.
                dispatcher.InvokeShutdown();
            }));

            // Waiting from the card's own thread would block the very dispatcher that has to run
            // the teardown, so the wait only happens from another thread.
            if (wait && !dispatcher.CheckAccess())
            {
                // The result of the timed wait is ignored: after a second the caller goes on
                // whether or not the card has gone.
                closing.Wait(TimeSpan.FromSeconds(1));
            }
        }
        catch (InvalidOperationException)
        {
            // The card's thread went away between deciding to close and doing it. There's nothing left to close.
        }
    }

    static bool IsClosed
    {
        get { lock (Gate) { return _closed; } }
    }

    static void Run()
    {
        try
        {
            lock (Gate)
            {
                if (_closed) return;
                // The dispatcher is published under the lock, so Close either sees it and posts
                // the teardown, or has already set closed, which is checked on the same line.
                _dispatcher = Dispatcher.CurrentDispatcher;
            }

            // The monitor and the scale have to be settled by now, because the operating system will scale the
            // picture itself, and there is no scale to give it.
            var area = Native.WorkAreaFor(TargetPoint(), out var dpi);
            // The picture goes up before the WPF window is built, since building that window is
            // the slow part it covers.
            ShowPicture(area, dpi);

            if (IsClosed) return;

            var window = new SplashWindow(area);

            // Checked again under the lock because Close may have run while the window was being
            // built; a window that Close can't see would otherwise stay up.
            lock (Gate)
            {
                if (_closed) return;
                _window = window;
            }

            window.ContentRendered += (_, _) =>
            {
                // The card is what the rest of the launch will see, so an error has to land on top of it and be
                // readable. The splash window is above this one, so hand it back before the card goes.
                if (_pictureHandle != IntPtr.Zero && Native.IsInFront(_pictureHandle))
                {
                    // Activation happens only when the picture holds the foreground, so the card
                    // never takes focus from another program.
                    window.Activate();
                }

                // Background priority lets the card finish painting before the picture under it
                // goes, so the screen isn't left empty for a frame.
                window.Dispatcher.BeginInvoke(DispatcherPriority.Background, ClosePicture);
            };

            window.Show();
            Dispatcher.Run();
        }
        catch (Exception ex)
        {
            // Marking it closed stops a later Show from starting a second thread and makes Close a
            // no-op.
            lock (Gate) { _closed = true; }
            ErrorLog.Note("The opening card couldn't be shown: " + ex.Message);
        }
        finally
        {
            // The finally runs on every exit, including the early returns when Close came first,
            // so the picture never outlives the thread that owns it.
            ClosePicture();
            try
            {
                _window?.Close();
            }
            catch (Exception)
            {
                // The dispatcher was asked to stop while the window was building. There's nothing left to close.
            }

            _window = null;
        }
    }

    /// <summary>
    /// The window only exists once its handler has run, so the card has to be standing up on its own beforehand.
    /// SplashScreen is Windows' own way of doing that, and its window is moved here onto the work area the card
    /// will open on.
    /// </summary>
    static void ShowPicture(Int32Rect area, uint dpi)
    {
        try
        {
            var scale = PictureScaleFor(dpi);
            // One PNG per entry in PictureScales has to be built into the assembly; a missing one
            // throws and the catch goes on without a picture.
            var picture = new SplashScreen(typeof(StartupSplash).Assembly, $"Assets/Splash/card-{scale}.png");
            // Not closed automatically and topmost: the card decides when the picture goes, not
            // the first window to load.
            picture.Show(false, true);
            _picture = picture;

            // SplashScreen doesn't hand out its window, so it's found by class name among this
            // thread's windows.
            if (Native.ThreadWindow("SplashScreen") is not { } handle) return;

            _pictureHandle = handle;
            Native.SetWindowText(handle, "Opening Valvarex");

            if (Native.SizeOf(handle) is (var width, var height))
            {
                Native.Move(handle, Centered(area, width, height), false);
            }
        }
        catch (Exception)
        {
            // There's no card to show, and the window will open all the same.
            ClosePicture();
        }
    }

    /// <summary>
    /// Fields are cleared before the close is attempted, so a second call from the finally block or
    /// from ContentRendered does nothing.
    /// </summary>
    static void ClosePicture()
    {
        var picture = _picture;
        _picture = null;
        _pictureHandle = IntPtr.Zero;

        try
        {
            // A zero fade takes the picture down at once, so it never overlaps the card as it
            // goes.
            picture?.Close(TimeSpan.Zero);
        }
        catch (Exception)
        {
            // The window went away first.
        }
    }

    /// <summary>The scale to paint the card at for a monitor of <paramref name="dpi"/> dots per inch.</summary>
    internal static int PictureScaleFor(uint dpi)
    {
        // Turns dots per inch into a percentage of 96; for example 144 dpi is 150.0 and 120 dpi is
        // 125.0.
        var percent = dpi * 100.0 / 96;
        // Between two scales, MinBy keeps the first it meets, so 112.5 per cent picks 100 rather
        // than 125.
        return PictureScales.MinBy(s => Math.Abs(s - percent));
    }

    /// <summary>
    /// Where the window was sitting the last time it was closed, as the centre of it, so the monitor can be looked
    /// up before anything has to be opened. Null when there isn't one, so that it falls on the monitor Windows
    /// itself would have chosen.
    /// </summary>
    static WinPoint? TargetPoint()
    {
        try
        {
            var path = AppSettings.FilePath;

            if (!File.Exists(path)) return null;

            using var document = JsonDocument.Parse(File.ReadAllText(path));

            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;

            foreach (var property in document.RootElement.EnumerateObject())
            {
                // The name matches in any case, so a settings file written with other casing is
                // still read.
                if (!string.Equals(property.Name, "WindowBounds", StringComparison.OrdinalIgnoreCase)) continue;

                return property.Value.ValueKind == JsonValueKind.String
                    ? CenterOf(property.Value.GetString())
                    : null;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // There's no record to start from, and the card will appear on the window's own monitor.
        }

        return null;
    }

    /// <summary>The centre of a rectangle written as <c>x,y,width,height</c>, or null when it can't be one.</summary>
    internal static WinPoint? CenterOf(string? bounds)
    {
        // Null, empty, the wrong number of parts, a non-number, infinity or NaN all give null
        // rather than throwing.
        if (string.IsNullOrWhiteSpace(bounds)) return null;

        var parts = bounds.Split(',');
        if (parts.Length != 4) return null;

        var values = new double[4];
        for (var i = 0; i < 4; i++)
        {
            if (!double.TryParse(parts[i], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out values[i]) || !double.IsFinite(values[i]))
            {
                return null;
            }
        }

        // A zero or negative size is no window to centre on; for example "100,50,800,600" gives
        // (500, 350).
        if (values[2] <= 0 || values[3] <= 0) return null;

        return new WinPoint(values[0] + values[2] / 2, values[1] + values[3] / 2);
    }

    /// <summary>The index of the monitor the point falls on, or -1 when it falls on none.</summary>
    internal static int MonitorFor(WinPoint point, IReadOnlyList<(Int32Rect Area, double Scale)> monitors)
    {
        for (var i = 0; i < monitors.Count; i++)
        {
            var (area, scale) = monitors[i];

            // The bounds are in pixels and the point is in what the settings file recorded, which is
            // device-independent, so the point is scaled by the monitor's own scale.
            var x = point.X * scale;
            var y = point.Y * scale;

            // The right and bottom edges are excluded, so a point on a shared edge counts for only
            // one monitor.
            if (x >= area.X && x < area.X + area.Width && y >= area.Y && y < area.Y + area.Height) return i;
        }

        return -1;
    }

    /// <summary>
    /// Where a card of the given size sits: in the middle of the work area, which is the screen minus the taskbar.
    /// </summary>
    internal static Int32Rect Centered(Int32Rect area, int width, int height) => new(
        area.X + ((area.Width - width) / 2),
        area.Y + ((area.Height - height) / 2),
        width, height);

    /// <summary>The card itself.</summary>
    internal sealed class SplashWindow : Window
    {
        // The card draws its mark and wordmark in the Valvarex teal and amber. The card is the same on every screen,
        // so none of this checks whether dark mode is on: that call is made in the window the card announces, and
        // the card has to look like the same program. Taking part in the check here meant a second call into the
        // operating system for nothing, which is the thing that makes a machine's first call stall.
        static readonly Color Teal = Color.FromRgb(0x0F, 0x52, 0x57);
        static readonly Color Amber = Color.FromRgb(0xE0, 0xA1, 0x00);
        static readonly Color Line = Color.FromRgb(0xDC, 0xE2, 0xEA);
        static readonly Color Muted = Color.FromRgb(0x5E, 0x6B, 0x7C);
        static readonly Color Track = Color.FromRgb(0xE6, 0xEE, 0xEE);

        internal const double CardWidth = 420;
        internal const double CardHeight = 196;
        internal const double Corner = 8;

        const double BarWidth = 236;
        const double PieceWidth = 64;

        const double WordmarkWidth = 236;

        readonly Int32Rect _area;

        internal SplashWindow(Int32Rect area)
        {
            _area = area;

            Title = "Opening Valvarex";

            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            // Not activated, so a launch that's already been put behind other windows isn't pulled
            // forward by its card.
            ShowActivated = false;
            Topmost = true;
            Width = CardWidth;
            Height = CardHeight;
            WindowStartupLocation = WindowStartupLocation.Manual;

            // Off every screen until it is placed, so the card can't be seen sitting anywhere before it has
            // been moved there.
            Left = -32000;
            Top = -32000;

            Background = Brushes.White;

            BorderBrush = Frozen(Line);
            BorderThickness = new Thickness(1);

            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.Grayscale);

            // Animation follows the system's client-area animation setting, so the card stays
            // still when the user has turned animation off.
            Content = Build(SystemParameters.ClientAreaAnimation, picture: false);

            SourceInitialized += (_, _) => Place();
            // Deferred because a DPI change resizes the window after this handler; centring has to
            // use the new size.
            DpiChanged += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.Send, Place);
        }

        /// <summary>
        /// The picture drawn at <paramref name="percent"/> per cent, with nothing animated. SplashScreen puts it up
        /// while this program is starting, which is when nothing else is running to draw it, and the operating
        /// system scales it to the monitor it's on.
        /// </summary>
        internal static BitmapSource RenderPicture(int percent)
        {
            // A scale of 150 gives a 630 by 294 pixel bitmap at 144 dpi, which lays out the same
            // as 420 by 196 at 96.
            var scale = percent / 100.0;
            var card = new Border
            {
                Width = CardWidth,
                Height = CardHeight,
                Background = Brushes.White,
                BorderBrush = Frozen(Line),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(Corner),
                UseLayoutRounding = true,
                SnapsToDevicePixels = true,
                Child = Build(moving: false, picture: true)
            };
            TextOptions.SetTextRenderingMode(card, TextRenderingMode.Grayscale);
            // The border is never put in a window, so it has to be measured and arranged by hand
            // before it can be rendered.
            card.Measure(new Size(CardWidth, CardHeight));
            card.Arrange(new Rect(0, 0, CardWidth, CardHeight));
            card.UpdateLayout();

            var bitmap = new RenderTargetBitmap(
                (int)Math.Round(CardWidth * scale), (int)Math.Round(CardHeight * scale),
                96 * scale, 96 * scale, PixelFormats.Pbgra32);
            bitmap.Render(card);
            // Frozen so it can be passed to another thread.
            bitmap.Freeze();
            return bitmap;
        }

        static SolidColorBrush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        static UIElement Build(bool moving, bool picture)
        {
            var stack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            stack.Children.Add(Wordmark(moving));

            // The amber piece that runs along the track under the wordmark.
            var piece = new Rectangle { Width = PieceWidth, Height = 3, RadiusX = 1.5, RadiusY = 1.5, Fill = Frozen(Amber), HorizontalAlignment = HorizontalAlignment.Left };

            var track = new Border
            {
                Width = BarWidth,
                Height = 3,
                CornerRadius = new CornerRadius(1.5),
                Background = Frozen(Track),
                Margin = new Thickness(0, 26, 0, 0),
                ClipToBounds = true
            };

            if (moving)
            {
                // It starts one piece-width to the left, hidden by the clipped track, and runs
                // until it's past the right end.
                piece.RenderTransform = new TranslateTransform(-PieceWidth, 0);
                ((TranslateTransform)piece.RenderTransform).BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(-PieceWidth, BarWidth, TimeSpan.FromSeconds(1.3))
                    {
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    });
                track.Child = piece;
            }
            else if (!picture)
            {
                // With animation off, the piece fills the whole track and stays still. The picture gets an empty
                // track instead.
                piece.Width = BarWidth;
                track.Child = piece;
            }

            stack.Children.Add(track);

            stack.Children.Add(new TextBlock
            {
                Text = "Opening…",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                Foreground = Frozen(Muted),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0)
            });

            return stack;
        }

        /// <summary>
        /// The wordmark as it is in valvarex-wordmark.svg, drawn straight from its own path data, with a teal
        /// upright standing after the ink.
        /// </summary>
        static UIElement Wordmark(bool moving)
        {
            // What the file was measured in, so its scale is read out of it rather than being worked out as a
            // separate fraction somewhere else.
            const double FileWidth = 483.94;
            const double FileHeight = 103.13;

            var word = new Canvas { Width = FileWidth, Height = FileHeight };
            var inkEnd = 0.0;

            foreach (var (fill, data) in WordmarkParts())
            {
                var shape = Geometry.Parse(data);
                shape.Freeze();
                // The upright stands after the furthest right edge of any shape, so changes to the
                // SVG move it without code changes.
                inkEnd = Math.Max(inkEnd, shape.Bounds.Right);
                word.Children.Add(new System.Windows.Shapes.Path { Data = shape, Fill = Frozen(fill) });
            }

            var mark = new Rectangle { Width = 7, Height = 82, Fill = Frozen(Teal) };
            Canvas.SetLeft(mark, inkEnd + 14);
            Canvas.SetTop(mark, 8);

            if (moving)
            {
                // Shown for the first half of each 1.06 second cycle and hidden for the second, like a caret.
                var blink = new DoubleAnimationUsingKeyFrames
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                    Duration = TimeSpan.FromSeconds(1.06)
                };
                blink.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                blink.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.53))));
                mark.BeginAnimation(UIElement.OpacityProperty, blink);
            }

            word.Children.Add(mark);

            return new Viewbox
            {
                Width = WordmarkWidth,
                Stretch = Stretch.Uniform,
                // Forty of the file's units, scaled to the box.
                Margin = new Thickness(WordmarkWidth * 40 / FileWidth, 0, 0, 0),
                Child = word
            };
        }

        /// <summary>The wordmark's ink, one entry per filled shape, in the terms the file uses.</summary>
        internal static List<(Color Fill, string Data)> WordmarkParts()
        {
            using var stream = typeof(StartupSplash).Assembly.GetManifestResourceStream("Studio.App.Assets.valvarex-wordmark.svg")
                ?? throw new InvalidOperationException("The wordmark isn't built into the program.");

            var document = XDocument.Load(stream);
            var parts = new List<(Color, string)>();

            foreach (var path in document.Descendants().Where(e => e.Name.LocalName == "path"))
            {
                // A path without a fill is given a fallback colour, and a path without data
                // becomes an empty string; a fill ColorConverter can't read throws.
                parts.Add(((Color)ColorConverter.ConvertFromString((string?)path.Attribute("fill") ?? "#1B2430")!,
                    (string?)path.Attribute("d") ?? ""));
            }

            return parts;
        }

        void Place()
        {
            var handle = new WindowInteropHelper(this).Handle;
            // No handle yet means the window isn't created, and SourceInitialized will call again.
            if (handle == IntPtr.Zero) return;

            Native.KeepOffTaskSwitcher(handle);
            Native.RoundCorners(handle);

            if (Native.SizeOf(handle) is (var width, var height))
            {
                Native.Move(handle, Centered(_area, width, height), false);
            }
        }
    }

    /// <summary>
    /// The picture is placed by hand rather than left to the window's startup location, because that location is
    /// measured in pixels against the monitor the taskbar is on. On a secondary monitor with its own scale the
    /// point it was measured against isn't the one the window opened at, and the card goes to the wrong place by
    /// that much. Keeping the measure in one place is also what keeps the picture and the card identical.
    /// </summary>
    static class Native
    {
        [StructLayout(LayoutKind.Sequential)]
        struct POINT { public int X; public int Y; }

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left; public int Top; public int Right; public int Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        struct MONITORINFO
        {
            public int Size;
            public RECT Monitor;
            public RECT Work;
            public uint Flags; /* 1 = primary */
        }

        delegate bool MonitorProc(IntPtr monitor, IntPtr dc, ref RECT rect, IntPtr data);
        delegate bool WindowProc(IntPtr hwnd, IntPtr data);
        [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(POINT pt, uint flags);
        [DllImport("user32.dll")] static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
        [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, MonitorProc proc, IntPtr data);
        [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);
        [DllImport("user32.dll")] static extern bool EnumThreadWindows(uint threadId, WindowProc proc, IntPtr data);
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hwnd, System.Text.StringBuilder name, int size);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern bool SetWindowText(IntPtr hwnd, string text);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        // MONITOR_DEFAULTTOPRIMARY and MONITOR_DEFAULTTONEAREST.
        const uint DefaultToPrimary = 0x1;
        const uint DefaultToNearest = 0x2;

        const uint SWP_NOSIZE = 0x1;
        const uint SWP_NOZORDER = 0x4;
        const uint SWP_NOACTIVATE = 0x10;

        const int GWL_EXSTYLE = -20;
        const long WS_EX_TOOLWINDOW = 0x80;

        const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        const int DWMWCP_ROUND = 2;

        /// <summary>
        /// Any failure, or a reported zero, counts as 96 dpi, so nothing later divides by or scales
        /// with zero.
        /// </summary>
        static uint Dpi(IntPtr monitor) => GetDpiForMonitor(monitor, 0, out var dpi, out _) != 0 || dpi <= 0 ? 96 : dpi;

        /// <summary>
        /// The work area of the monitor the target point sits on, and that monitor's scale.
        ///
        /// Null means the primary monitor, and a point on no monitor that's standing means the one nearest where
        /// the window last was.
        /// </summary>
        internal static Int32Rect WorkAreaFor(WinPoint? target, out uint dpi)
        {
            // Starts on the primary monitor, which is what's used when there's no saved point.
            var monitor = MonitorFromPoint(default, DefaultToPrimary);

            if (target is { } point)
            {
                var handles = new List<IntPtr>();
                var list = new List<(Int32Rect Area, double Scale)>();
                EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (m, _, ref r, _) =>
                {
                    handles.Add(m);
                    // Scale is each monitor's dpi over 96, for example 1.5 at 144, matching the
                    // device-independent point MonitorFor converts.
                    list.Add((new Int32Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top), Dpi(m) / 96.0));
                    return true;
                }, IntPtr.Zero);

                var index = StartupSplash.MonitorFor(point, list);
                monitor = index >= 0
                    ? handles[index]
                    : MonitorFromPoint(new POINT { X = (int)Math.Round(point.X), Y = (int)Math.Round(point.Y) }, DefaultToNearest);
            }

            dpi = Dpi(monitor);

            var info = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };

            // An unreadable work area falls back to a common screen size, so the card still lands on the screen.
            if (!GetMonitorInfo(monitor, ref info)) return new Int32Rect(0, 0, 1280, 800);

            return new Int32Rect(info.Work.Left, info.Work.Top, info.Work.Right - info.Work.Left, info.Work.Bottom - info.Work.Top);
        }

        /// <summary>The picture's own window among this thread's, which is how it is told apart from the window that will follow it.</summary>
        internal static IntPtr? ThreadWindow(string className)
        {
            IntPtr? found = null;

            EnumThreadWindows(GetCurrentThreadId(), (hwnd, _) =>
            {
                // Class names longer than 63 characters are cut short and can't match.
                var name = new System.Text.StringBuilder(64);
                GetClassName(hwnd, name, name.Capacity);

                if (name.ToString() != className) return true;

                found = hwnd;
                // Returning false stops the enumeration at the first match.
                return false;
            }, IntPtr.Zero);

            return found;
        }

        internal static bool IsInFront(IntPtr hwnd) => GetForegroundWindow() == hwnd;

        internal static (int Width, int Height)? SizeOf(IntPtr hwnd)
        {
            // A failed call or an empty rectangle gives null, and callers leave the window where
            // it was.
            if (!GetWindowRect(hwnd, out var rect) || rect.Right <= rect.Left) return null;
            return (rect.Right - rect.Left, rect.Bottom - rect.Top);
        }

        internal static void Move(IntPtr hwnd, Int32Rect spot, bool resize) =>
            SetWindowPos(hwnd, IntPtr.Zero, spot.X, spot.Y, spot.Width, spot.Height, SWP_NOZORDER | SWP_NOACTIVATE | (resize ? 0 : SWP_NOSIZE));

        /// <summary>
        /// Marks the window as a tool window, which keeps it off the taskbar and out of the task switcher.
        /// </summary>
        internal static void KeepOffTaskSwitcher(IntPtr hwnd)
        {
            var style = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
            // The existing extended style is kept and only the tool-window bit is added.
            SetWindowLongPtr(hwnd, GWL_EXSTYLE, new IntPtr(style | WS_EX_TOOLWINDOW));
        }

        internal static void RoundCorners(IntPtr hwnd)
        {
            const int cornerPreference = DWMWA_WINDOW_CORNER_PREFERENCE;
            var round = DWMWCP_ROUND;

            // Where the system can't round the corners, the card simply keeps square ones.
            try
            {
                // An HRESULT failure is ignored the same way; only a missing library or entry
                // point would throw.
                DwmSetWindowAttribute(hwnd, cornerPreference, ref round, sizeof(int));
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }
    }
}
