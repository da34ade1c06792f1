namespace Studio.Relativity;

/// <summary>
/// A Relativity object type — Document or any other — identified by its artifact type id.
/// </summary>
public sealed record RelativityObjectType(int ArtifactTypeId, string Name)
{
    /// <summary>
    /// Document is recognised only by this artifact type id; the name is not consulted.
    /// </summary>
    public bool IsDocument => ArtifactTypeId == 10;

    public override string ToString() => Name;
}

/// <summary>
/// A capped list of notes shown to the user — skipped groups, refused exports — so thousands of similar notes
/// don't turn into thousands of lines.
///
/// <para>Everything's counted though: the list is just the display of it. <see cref="Count"/> includes the ones
/// that didn't fit, which is what the user should see first.</para>
/// </summary>
public sealed class NoteList
{
    private readonly List<string> _items = new();
    private int _dropped;

    public NoteList(int limit = 100) => Limit = limit;

    public int Limit { get; }

    public void Add(string message)
    {
        // Add, Count and Items all lock the same list, so notes may be added from several threads
        // while the list is read.
        lock (_items)
        {
            // Once the limit is reached, later notes are only counted; the first Limit notes are
            // the ones kept, in arrival order.
            if (_items.Count < Limit)
            {
                _items.Add(message);
            }
            else
            {
                _dropped++;
            }
        }
    }

    /// <summary>How many notes there were altogether, including ones that weren't listed.</summary>
    public int Count
    {
        // With a limit of 100 and 250 notes added, this returns 250 while Items holds 100 entries
        // plus one summary line.
        get { lock (_items) { return _items.Count + _dropped; } }
    }

    public IReadOnlyList<string> Items
    {
        get
        {
            lock (_items)
            {
                // A copy is returned either way, so callers can enumerate it while other threads
                // keep adding. The summary line is appended only when something was dropped, e.g.
                // "…and 150 more like these."
                return _dropped == 0
                    ? _items.ToList()
                    : [.. _items, $"…and {_dropped.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)} more like these."];
            }
        }
    }
}

/// <summary>
/// Counts how often each kind of problem occurred while producing a preview — per field, per section, per object
/// type — together with a couple of example values.
///
/// <para>Tallying by kind keeps the receipt short and says *how much* of each kind there was — which is what
/// actually tells you whether it's "a file or two" or "every file".</para>
/// </summary>
internal sealed class ProblemTally
{
    /// <summary>
    /// Keys compare ordinally, so names differing only in case are tallied separately.
    /// </summary>
    private readonly Dictionary<string, (long count, List<string> examples)> _byKey = new(StringComparer.Ordinal);
    /// <summary>
    /// The dictionary has no reliable order, so first-occurrence order of keys is kept here for
    /// Sentences. This class takes no locks, unlike NoteList.
    /// </summary>
    private readonly List<string> _order = new();

    /// <summary>
    /// At most this many example values are kept per kind — enough to show the shape of the problem without
    /// turning a line in the receipt into a paragraph.
    /// </summary>
    private const int ExampleLimit = 3;

    /// <summary>
    /// Records one occurrence.
    /// </summary>
    /// <param name="key">What was *counted* — field name, section title, object type. Occurrences with the same key are
    /// grouped together, so the phrasing has to fit all of them.</param>
    /// <param name="example">A value to quote, when there's one worth quoting (a name, not a file's bytes).</param>
    public void Add(string key, string example)
    {
        if (!_byKey.TryGetValue(key, out var entry))
        {
            entry = (0, new List<string>());
            _order.Add(key);
        }
        // Duplicate examples are skipped, so repeats of one value don't use up the three slots;
        // the count still rises for every call.
        if (entry.examples.Count < ExampleLimit && !entry.examples.Contains(example))
        {
            entry.examples.Add(example);
        }
        // The tuple is a value, so the incremented count has to be stored back; the example list
        // is shared and already updated in place.
        _byKey[key] = (entry.count + 1, entry.examples);
    }

    public bool Any => _order.Count > 0;

    /// <summary>
    /// One sentence per kind, in the order the kinds first occurred.
    /// </summary>
    public IEnumerable<string> Sentences(Func<string, long, string> describe) =>
        _order.Select(k =>
        {
            var (count, examples) = _byKey[k];
            // With count 12 and examples a, b this yields the describe text followed by " For
            // example: a, b."
            return describe(k, count) + (examples.Count > 0 ? $" For example: {string.Join(", ", examples)}." : "");
        });
}

/// <summary>Counts phrased the way a sentence wants them.</summary>
internal static class Plural
{
    /// <summary>
    /// `1 field`, `3 fields` — or with a given plural form: `1 entry`, `3 entries`.
    /// </summary>
    public static string Of(long n, string one, string? many = null) =>
        n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " " +
        (n == 1 ? one : (many ?? one + "s"));
}

/// <summary>
/// One selectable value of a single- or multi-choice field — its identity, so a value can be sent back by id
/// (“this record is *Responsive*”) rather than by its text, which changes and repeats.
/// </summary>
public sealed record RelativityChoice(int ArtifactId, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// One file behind a document.
/// </summary>
public sealed record RelativityDocumentFile(
    string Guid, string FileName, string FileType, int Order, long Size, int? ProductionArtifactId);
