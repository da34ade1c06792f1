// Stand-in for WinRT's Windows.Storage (a file by its path) and Windows.Storage.Streams (a stream in
// memory), with System.IO's AsStreamForRead, which exist only on Windows.
using Windows.Foundation;

namespace Windows.Storage
{
    /// <summary>A file on disk.</summary>
    public interface IStorageFile
    {
        string Path { get; }
    }

    /// <summary>A file on disk, found by its full path.</summary>
    public sealed class StorageFile : IStorageFile
    {
        private StorageFile(string path) => Path = path;

        public string Path { get; }

        public string Name => System.IO.Path.GetFileName(Path);

        /// <summary>The file at a full path; fails as WinRT does for a relative path or a missing file.</summary>
        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            if (!System.IO.Path.IsPathFullyQualified(path))
                return new AsyncOperation<StorageFile>(Task.FromException<StorageFile>(new ArgumentException("The path must be a full path.", nameof(path))));
            if (!File.Exists(path))
                return new AsyncOperation<StorageFile>(Task.FromException<StorageFile>(new FileNotFoundException("The file can't be found.", path)));
            return new AsyncOperation<StorageFile>(Task.FromResult(new StorageFile(path)));
        }
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>A stream to read from.</summary>
    public interface IInputStream : IDisposable
    {
        internal Stream Stream { get; }
    }

    /// <summary>A stream that can be read and written anywhere.</summary>
    public interface IRandomAccessStream : IDisposable
    {
        internal Stream Stream { get; }

        IInputStream GetInputStreamAt(ulong position);
    }

    /// <summary>A stream held in memory.</summary>
    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        private readonly MemoryStream _memory = new();

        Stream IRandomAccessStream.Stream => _memory;

        public ulong Size => (ulong)_memory.Length;

        /// <summary>A reader over the bytes from <paramref name="position"/> on.</summary>
        public IInputStream GetInputStreamAt(ulong position) =>
            new InputStream(new MemoryStream(_memory.ToArray(), (int)position, (int)(_memory.Length - (long)position), writable: false));

        public void Dispose() => _memory.Dispose();

        private sealed class InputStream(Stream stream) : IInputStream
        {
            Stream IInputStream.Stream => stream;

            public void Dispose() => stream.Dispose();
        }
    }
}

namespace System.IO
{
    /// <summary>Reads a WinRT stream as a .NET stream.</summary>
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this global::Windows.Storage.Streams.IInputStream stream) => stream.Stream;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    /// <summary>Marks the namespace the real extensions live in; the code names it in its usings.</summary>
    internal static class WindowsRuntimeNamespace
    {
    }
}
