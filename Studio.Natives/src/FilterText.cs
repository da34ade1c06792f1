/*
 * Gets a document's text by loading the Windows IFilter registered for the file, wrapping the
 * returned COM pointer with source-generated wrappers, and pulling chunks, then each chunk's text,
 * in a loop. Text chunks tagged as the storage contents property go into a body buffer, and all
 * other text chunks go into a second buffer. The body is returned unless it is blank after
 * trimming. Has only checks the registry and loads nothing. Read releases the wrapper and the
 * pointer in a finally block, so a failure partway through still frees the filter.
 */
namespace Studio.Natives;

using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Text;

/// <summary>Reads a document's text through the IFilter handler Windows has registered for its format.</summary>
internal static partial class FilterText
{
    /// <summary>
    /// A password error is always thrown, even after some text has been gathered. Other chunk
    /// errors just end the read when there is text to keep.
    /// </summary>
    public const int PasswordError = unchecked((int)0x8004170B);

    /// <summary>Whether the handler for a format is registered at all.</summary>
    public static bool Has(string extension)
    {
        if (string.IsNullOrEmpty(extension) || !OperatingSystem.IsWindows()) return false;
        // The extension's key (such as ".docx") needs a PersistentHandler subkey with a non-empty
        // default value; a missing key gives null and so false.
        using var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(extension + @"\PersistentHandler");
        return (key?.GetValue(null) as string) is { Length: > 0 };
    }

    /// <summary>The document's text, as the filter delivered it: the main body's text, or where there is none, the other text the filter gave.</summary>
    public static string Read(string path, CancellationToken cancel)
    {
        int hr = LoadIFilter(path, IntPtr.Zero, out nint pFilter);
        // A success code with a null pointer still counts as failure and is reported as E_FAIL.
        if (hr != 0 || pFilter == IntPtr.Zero) Marshal.ThrowExceptionForHR(hr == 0 ? unchecked((int)0x80004005) : hr);
        var instance = Wrappers.GetOrCreateObjectForComInstance(pFilter, CreateObjectFlags.UniqueInstance);
        var filter = (IFilter)instance!;
        try
        {
            hr = filter.Init(31, 0, IntPtr.Zero, out _);
            if (hr != 0) Marshal.ThrowExceptionForHR(hr);
            var body = new StringBuilder();
            var other = new StringBuilder();
            var buf = new char[8192];
            for (;;)
            {
                cancel.ThrowIfCancellationRequested();
                hr = filter.GetChunk(out var chunk);
                if (hr == FilterText.EndOfChunks) break;
                if (hr < 0)
                {
                    if (hr != PasswordError && body.Length + other.Length > 0) break;
                    Marshal.ThrowExceptionForHR(hr);
                    break;
                }
                if ((chunk.Flags & 1) == 0) continue;   // CHUNK_TEXT only - these aren't properties
                var into = chunk.PropertySet == StorageProperties && chunk.PropertyKind == 1 && chunk.PropertyValue == StoragePropertyContents ? body : other;
                // Pieces are joined only after the buffer already holds text, so there is no
                // leading separator: break type 0 adds nothing, 1 or 2 add a space, and any other
                // type adds a newline.
                if (into.Length > 0) into.Append(chunk.BreakType == 1 || chunk.BreakType == 2 ? " " : chunk.BreakType == 0 ? "" : "\n");
                do
                {
                    uint length = (uint)buf.Length;
                    // The length goes in as the buffer's capacity in chars and comes back as the
                    // count written, clamped below in case it exceeds the buffer.
                    unsafe { fixed (char* p = buf) hr = filter.GetText(ref length, p); }
                    if (hr == NoMoreText) break;
                    if (hr < 0) { if (hr == PasswordError) Marshal.ThrowExceptionForHR(hr); break; }
                    into.Append(buf, 0, (int)Math.Min(length, (uint)buf.Length));
                }
                while (hr != LastText);
            }
            // Carriage returns, paragraph and line separators and vertical tabs all become
            // newlines, so "\r\n" ends up as two newlines.
            return (body.ToString().Trim().Length > 0 ? body : other).ToString().Replace('\r', '\n').Replace('\u2029', '\n').Replace('\u2028', '\n').Replace('\u000B', '\n');
        }
        finally
        {
            (instance as ComObject)?.FinalRelease();
            // The raw pointer from LoadIFilter is released separately after the wrapper's own
            // release.
            Marshal.Release(pFilter);
        }
    }

    const int EndOfChunks = unchecked((int)0x80041700);
    const int NoMoreText = unchecked((int)0x80041701);
    const int LastText = 0x00041709;

    [LibraryImport("query.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int LoadIFilter(string path, IntPtr outer, out nint filter);

    private static readonly StrategyBasedComWrappers Wrappers = new();
    private static readonly Guid StorageProperties = new("B725F130-47EF-101A-A5F1-02608C9EEBAC");
    private const uint StoragePropertyContents = 19;

    [GeneratedComInterface, Guid("89BCB740-6119-101A-BCB7-00DD010655AF")]
    internal partial interface IFilter
    {
        [PreserveSig] int Init(uint flags, uint attributeCount, IntPtr attributes, out uint resultFlags);
        [PreserveSig] int GetChunk(out StatChunk chunk);
        [PreserveSig] unsafe int GetText(ref uint length, char* buffer);
        [PreserveSig] int GetValue(out IntPtr value);
        [PreserveSig] int BindRegion(IntPtr region, in Guid riid, out IntPtr unknown);
    }

    internal struct StatChunk
    {
        public uint Id;
        public int BreakType, Flags;
        public uint Locale;
        public Guid PropertySet;
        public uint PropertyKind;
        public nint PropertyValue;
        public uint SourceChunk, SourceStart, SourceLength;
    }
}
