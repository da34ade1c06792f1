namespace Studio.Imaging.Searchable;

/// <summary>
/// Lends out enough OCR engines for the work in front of it, and no more.
/// </summary>
public sealed class OcrEnginePool : IDisposable
{
    private readonly Func<IOcrEngine> _create;
    private readonly System.Collections.Concurrent.ConcurrentBag<IOcrEngine> _free = new();
    private readonly System.Collections.Concurrent.ConcurrentBag<IOcrEngine> _all = new();

    public OcrEnginePool(Func<IOcrEngine> create) => _create = create;

    public T Use<T>(Func<IOcrEngine, T> work)
    {
        // An engine is created only when none is free, so the pool grows to the peak number of
        // callers at once.
        if (!_free.TryTake(out var engine)) { engine = _create(); _all.Add(engine); }
        try { return work(engine); }
        finally { _free.Add(engine); }
    }

    public void Dispose()
    {
        // Only call this once nothing is using the pool, or it will dispose engines still on loan.
        foreach (var engine in _all) engine.Dispose();
    }
}
