using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Studio.Natives.Imaging;

/// <summary>A thread of its own (single-threaded apartment on Windows, as COM applications and web views need) that
/// runs the calls handed to it one at a time, so an object made there is only ever called there. Awaits inside
/// <see cref="RunAsync{T}"/> come back to the same thread, and on Windows the thread's window messages are
/// dispatched between calls.
/// </summary>
public sealed class StaWorker : IDisposable
{
    private readonly BlockingCollection<Action> _work = [];
    private readonly Thread _thread;

    public StaWorker(string name)
    {
        _thread = new Thread(Loop) { Name = name, IsBackground = true };
        if (OperatingSystem.IsWindows()) _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    private void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(new Context(this));
        while (!_work.IsCompleted)
        {
            if (_work.TryTake(out var step, 10)) step();
            if (OperatingSystem.IsWindows())
                while (PeekMessage(out var message, 0, 0, 0, 1 /* PM_REMOVE */))
                {
                    TranslateMessage(message);
                    DispatchMessage(message);
                }
        }
    }

    /// <summary>Runs <paramref name="call"/> on the thread and returns its answer, passing on what it throws.
    /// Throws <see cref="TimeoutException"/> when it takes longer than <paramref name="timeout"/>.
    /// </summary>
    public T Run<T>(Func<T> call, TimeSpan timeout, CancellationToken cancel) =>
        RunAsync(() => Task.FromResult(call()), timeout, cancel);

    /// <summary>Starts <paramref name="call"/> on the thread, lets its awaits resume there, and waits for its answer.
    /// </summary>
    public T RunAsync<T>(Func<Task<T>> call, TimeSpan timeout, CancellationToken cancel)
    {
        var answer = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _work.Add(() =>
        {
            try
            {
                call().ContinueWith(t =>
                {
                    if (t.IsFaulted) answer.TrySetException(t.Exception!.InnerExceptions);
                    else if (t.IsCanceled) answer.TrySetCanceled();
                    else answer.TrySetResult(t.Result);
                }, TaskContinuationOptions.ExecuteSynchronously);
            }
            catch (Exception e) { answer.TrySetException(e); }
        }, cancel);
        try
        {
            if (!answer.Task.Wait(timeout, cancel)) throw new TimeoutException("The call took too long.");
        }
        catch (AggregateException e) when (e.InnerException is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException);
        }
        return answer.Task.Result;
    }

    public void Dispose()
    {
        _work.CompleteAdding();
        // A thread stuck in a call is left behind; it is a background thread and ends with the program.
        _thread.Join(TimeSpan.FromSeconds(5));
    }

    /// <summary>Sends continuations back to the worker's own queue.</summary>
    private sealed class Context(StaWorker worker) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state)
        {
            if (!worker._work.IsAddingCompleted) worker._work.Add(() => d(state));
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Message { public nint Window; public uint Id; public nint W; public nint L; public uint Time; public int X, Y; }

    [DllImport("user32.dll")] private static extern bool PeekMessage(out Message message, nint window, uint min, uint max, uint remove);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(in Message message);
    [DllImport("user32.dll")] private static extern nint DispatchMessage(in Message message);
}
