using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;

namespace Studio.App;

/// <summary>
/// Shows a native file through the preview handler Windows has for its kind (the same one Explorer's preview pane uses:
/// Word, Excel, PowerPoint, Outlook and the rest), in a child window inside the viewer.
/// </summary>
internal sealed class NativePreview : HwndHost
{
    /// <summary>The shell's key under a file kind that names its preview handler.</summary>
    private const string PreviewHandlerKey = "ShellEx\\{8895b1c6-b41f-4c1c-a562-0d564250836f}";

    private IntPtr _window;
    private IPreviewHandler? _handler;
    private Stream? _file;

    /// <summary>The preview handler registered for the extension (".docx"), or null when there is none.</summary>
    public static Guid? HandlerFor(string extension)
    {
        if (!OperatingSystem.IsWindows() || extension.Length == 0)
            return null;
        // The extension's own key is tried first, then the file type it points at.
        var value = Registry.GetValue("HKEY_CLASSES_ROOT\\" + extension + "\\" + PreviewHandlerKey, null, null) as string;
        if (value is null && Registry.GetValue("HKEY_CLASSES_ROOT\\" + extension, null, null) is string type)
            value = Registry.GetValue("HKEY_CLASSES_ROOT\\" + type + "\\" + PreviewHandlerKey, null, null) as string;
        return Guid.TryParse(value, out var clsid) ? clsid : null;
    }

    /// <summary>Shows the file; false, with the reason, when no handler takes it.</summary>
    public bool Show(string path, out string? problem)
    {
        Unload();
        problem = null;
        if (HandlerFor(Path.GetExtension(path)) is not { } clsid)
        {
            problem = "Windows has no preview for " + Path.GetExtension(path) + " files.";
            return false;
        }
        if (_window == IntPtr.Zero)
        {
            problem = "The preview isn't on the screen yet.";
            return false;
        }
        try
        {
            var handler = Activator.CreateInstance(Type.GetTypeFromCLSID(clsid, true)!)!;
            if (handler is IInitializeWithFile withFile)
                withFile.Initialize(path, 0);
            else if (handler is IInitializeWithStream withStream)
                withStream.Initialize(new ManagedStream(_file = File.OpenRead(path)), 0);
            else
            {
                Marshal.FinalReleaseComObject(handler);
                problem = "The preview for " + Path.GetExtension(path) + " files can't open a file.";
                return false;
            }
            _handler = (IPreviewHandler)handler;
            var rect = Bounds();
            _handler.SetWindow(_window, ref rect);
            _handler.DoPreview();
            return true;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or IOException or UnauthorizedAccessException or TypeLoadException)
        {
            Unload();
            problem = "The preview couldn't show it: " + ex.Message;
            return false;
        }
    }

    /// <summary>Lets go of the file shown, if any.</summary>
    public void Unload()
    {
        if (_handler is not null)
        {
            try { _handler.Unload(); }
            catch (COMException) { }
            Marshal.FinalReleaseComObject(_handler);
            _handler = null;
        }
        _file?.Dispose();
        _file = null;
    }

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        _window = CreateWindowEx(0, "static", "", WsChild | WsVisible | WsClipChildren, 0, 0,
            (int)Math.Max(1, ActualWidth), (int)Math.Max(1, ActualHeight), hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        return new HandleRef(this, _window);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        Unload();
        DestroyWindow(hwnd.Handle);
        _window = IntPtr.Zero;
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        if (_handler is null)
            return;
        var rect = Bounds();
        try { _handler.SetRect(ref rect); }
        catch (COMException) { }
    }

    private Rect32 Bounds()
    {
        // The handler works in device pixels.
        var scale = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1;
        return new Rect32 { Right = (int)(ActualWidth * scale), Bottom = (int)(ActualHeight * scale) };
    }

    private const int WsChild = 0x40000000, WsVisible = 0x10000000, WsClipChildren = 0x02000000;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style, int x, int y,
        int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr window);

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect32
    {
        public int Left, Top, Right, Bottom;
    }

    [ComImport, Guid("8895b1c6-b41f-4c1c-a562-0d564250836f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPreviewHandler
    {
        void SetWindow(IntPtr hwnd, ref Rect32 rect);
        void SetRect(ref Rect32 rect);
        void DoPreview();
        void Unload();
        void SetFocus();
        void QueryFocus(out IntPtr hwnd);
        [PreserveSig] int TranslateAccelerator(IntPtr msg);
    }

    [ComImport, Guid("b7d14566-0509-4cce-a71f-0a554233bd9b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IInitializeWithFile
    {
        void Initialize([MarshalAs(UnmanagedType.LPWStr)] string path, uint mode);
    }

    [ComImport, Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IInitializeWithStream
    {
        void Initialize(System.Runtime.InteropServices.ComTypes.IStream stream, uint mode);
    }

    /// <summary>A .NET stream as the COM stream a preview handler reads from.</summary>
    private sealed class ManagedStream(Stream stream) : System.Runtime.InteropServices.ComTypes.IStream
    {
        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int read = stream.Read(pv, 0, cb);
            if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, read);
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten) => throw new COMException("Read only", unchecked((int)0x80030005));

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            long at = stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
            if (plibNewPosition != IntPtr.Zero) Marshal.WriteInt64(plibNewPosition, at);
        }

        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
            => pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG { type = 2, cbSize = stream.Length };

        public void SetSize(long libNewSize) => throw new COMException("Read only", unchecked((int)0x80030005));
        public void CopyTo(System.Runtime.InteropServices.ComTypes.IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) => throw new NotSupportedException();
        public void Commit(int grfCommitFlags) { }
        public void Revert() { }
        public void LockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
        public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
        public void Clone(out System.Runtime.InteropServices.ComTypes.IStream ppstm) => throw new NotSupportedException();
    }
}
