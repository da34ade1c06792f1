// Stand-in for WinRT's Windows.Foundation async types and the System.WindowsRuntimeSystemExtensions
// (AsTask, await), which exist only on Windows. Each async operation is a finished or running Task.
using System.Runtime.CompilerServices;

namespace Windows.Foundation
{
    /// <summary>A WinRT action with no result.</summary>
    public interface IAsyncAction
    {
        internal Task Task { get; }
    }

    /// <summary>A WinRT operation with a result.</summary>
    public interface IAsyncOperation<TResult>
    {
        internal Task<TResult> Task { get; }
    }

    internal sealed class AsyncAction(Task task) : IAsyncAction
    {
        Task IAsyncAction.Task => task;
    }

    internal sealed class AsyncOperation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>
    {
        Task<TResult> IAsyncOperation<TResult>.Task => task;
    }

    /// <summary>A width and height, in device-independent pixels (96 to the inch) for a PDF page.</summary>
    public readonly record struct Size(float Width, float Height);

    /// <summary>A rectangle.</summary>
    public readonly record struct Rect(double X, double Y, double Width, double Height);
}

namespace System
{
    /// <summary>Turns WinRT async calls into tasks, and lets them be awaited.</summary>
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task AsTask(this global::Windows.Foundation.IAsyncAction source) => source.Task;

        public static Task<TResult> AsTask<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> source) => source.Task;

        public static TaskAwaiter GetAwaiter(this global::Windows.Foundation.IAsyncAction source) => source.Task.GetAwaiter();

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> source) => source.Task.GetAwaiter();
    }
}
