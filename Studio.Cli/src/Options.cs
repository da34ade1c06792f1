/*
 * Splits command-line tokens into positional arguments and named options, and turns bad usage into
 * UsageException. Parse fills two views of the named options: _named keeps the last value for each
 * name, ignoring case, and _all keeps every occurrence in order. Value, Flag and Int read _named,
 * while Values reads _all. With and Without rebuild both views from _all so that they stay
 * consistent.
 */
namespace Studio.Cli;

/// <summary>A usage mistake.</summary>
internal sealed class UsageException : Exception
{
    public UsageException(string message) : base(message) { }
}

/// <summary>
/// Tiny argument parser: bare tokens are positional, <c>--name value</c> sets a named option.
/// </summary>
internal sealed class Options
{
    private readonly List<string> _positional = new();
    /// <summary>
    /// A null value means the option was given with no value after it.
    /// </summary>
    private readonly Dictionary<string, string?> _named = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(string Name, string? Value)> _all = new();

    /// <summary>Every occurrence of a repeating option, in the order typed.</summary>
    public IEnumerable<string> Values(string name) =>
        _all.Where(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(a => a.Value
            ?? throw new UsageException("--" + name + " needs a value."));

    public static Options Parse(IEnumerable<string> args)
    {
        Options o = new();
        var list = args.ToList();
        for (int i = 0; i < list.Count; i++)
        {
            string a = list[i];
            if (a.StartsWith("--", StringComparison.Ordinal))
            {
                string name = a[2..];
                // A following token that starts with "--" is never taken as a value, so "--a --b"
                // leaves a as null; ["--out","x","in"] gives out=x and positional "in".
                bool hasValue = i + 1 < list.Count && !list[i + 1].StartsWith("--", StringComparison.Ordinal);
                // The ++i skips the consumed value so that it is not also read as positional.
                o._named[name] = hasValue ? list[++i] : null;
                o._all.Add((name, o._named[name]));
            }
            else
            {
                o._positional.Add(a);
            }
        }
        return o;
    }

    public string Positional(int index, string what) => index < _positional.Count
        ? _positional[index]
        : throw new UsageException("Missing " + what + ".");

    /// <summary>
    /// Returns null when the option is absent, but throws when it is present without a value.
    /// </summary>
    public string? Value(string name) => _named.TryGetValue(name, out string? v)
        ? v ?? throw new UsageException("--" + name + " needs a value.")
        : null;

    /// <summary>
    /// True even when the option was given with no value.
    /// </summary>
    public bool Flag(string name) => _named.ContainsKey(name);

    /// <summary>A copy without one option.</summary>
    public Options Without(string name)
    {
        Options c = new();
        c._positional.AddRange(_positional);
        foreach ((string n, string? v) in _all.Where(a => !a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            c._all.Add((n, v));
            // Rebuilding from _all lets the last remaining occurrence win, as in Parse.
            c._named[n] = v;
        }
        return c;
    }

    /// <summary>A copy with one option set (replacing any existing value).</summary>
    public Options With(string name, string value)
    {
        Options c = new();
        c._positional.AddRange(_positional);
        foreach ((string n, string? v) in _all.Where(a => !a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            c._all.Add((n, v));
            c._named[n] = v;
        }
        // Appending last makes this value the one _named keeps, and it comes last in Values.
        c._all.Add((name, value));
        c._named[name] = value;
        return c;
    }

    public int Int(string name, int fallback)
    {
        string? v = Value(name);
        // "--n -3" yields the value "-3", which parses but fails n >= 0 and throws.
        return v is null ? fallback
            : int.TryParse(v, out int n) && n >= 0
                ? n : throw new UsageException("--" + name + " must be a whole number.");
    }
}
