using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Studio.Core.Storage;
using Studio.Formats;

namespace Studio.App;

/// <summary>Compiles the program's methods ahead of their first use, a few milliseconds at a time
/// while the dispatcher is idle, so that the first use of a window or control does not stall.
/// <see cref="RuntimeHelpers.PrepareMethod"/> compiles a method's code without running it.</summary>
internal static class Warmup
{
    /// <summary>
    /// Set on the first call and never cleared, so a second Start returns the same task instead of
    /// walking the methods again.
    /// </summary>
    private static TaskCompletionSource? _done;
    /// <summary>
    /// One lazy enumerator shared across slices, so each slice resumes where the last one stopped.
    /// </summary>
    private static IEnumerator<MethodBase>? _work;

    /// <returns>A task that completes when there is nothing left to prepare.</returns>
    public static Task Start()
    {
        if (_done != null)
        {
            return _done.Task;
        }
        _done = new TaskCompletionSource();
        _work = Methods().GetEnumerator();
        Queue();
        return _done.Task;
    }

    private static void Queue()
    {
        // Only once the application is idle, so it never outranks input, layout or rendering.
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, Slice);
    }

    private static void Slice()
    {
        var watch = Stopwatch.StartNew();
        try
        {
            // Works for about 12 ms per slice and then yields, so a slice stays short compared
            // with a 16 ms frame. One method is always finished before the clock is checked again.
            while (watch.ElapsedMilliseconds < 12)
            {
                if (_work!.MoveNext())
                {
                    try
                    {
                        RuntimeHelpers.PrepareMethod(_work.Current.MethodHandle);
                    }
                    // A method that cannot be prepared is compiled the ordinary way when it is run.
                    catch (Exception)
                    {
                    }
                    continue;
                }
                // Enumeration is exhausted, so the task completes and no further slice is queued.
                _done!.TrySetResult();
                return;
            }
        }
        // Anything failing while walking the methods ends the warm-up; the rest is compiled the
        // ordinary way when it is first run.
        catch (Exception)
        {
            _done!.TrySetResult();
            return;
        }
        // Budget used up with work left, so the next slice waits for the next idle moment.
        Queue();
    }

    /// <summary>Every method and constructor with a body across the program's three assemblies,
    /// the main window's first.</summary>
    private static IEnumerable<MethodBase> Methods()
    {
        foreach (Assembly assembly in new[] { typeof(MainWindow).Assembly, typeof(Project).Assembly, typeof(WorkspaceTemplates).Assembly })
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException error)
            {
                // A partial load still warms every type that did load. Types that failed come back
                // as nulls and are dropped.
                types = error.Types.Where(t => t != null).ToArray()!;
            }
            // OrderBy is stable, so the main window's methods come first and every other type
            // keeps the order GetTypes gave.
            foreach (Type type in types.OrderBy(t => t == typeof(MainWindow) ? 0 : 1))
            {
                // Open generic types and interfaces have no code that can be prepared without type
                // arguments.
                if (type.IsGenericTypeDefinition || type.IsInterface)
                {
                    continue;
                }
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    // Abstract, open generic and body-less (extern or runtime-provided) methods
                    // are skipped because PrepareMethod cannot compile them as they stand.
                    if (!method.IsAbstract && !method.ContainsGenericParameters && method.GetMethodBody() != null)
                    {
                        yield return method;
                    }
                }
                // Static constructors are not listed (no Static flag), so running type
                // initialisers is never forced here.
                foreach (ConstructorInfo constructor in type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (constructor.GetMethodBody() != null)
                    {
                        yield return constructor;
                    }
                }
            }
        }
    }
}
