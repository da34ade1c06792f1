using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Search.Analytics;

/// <summary>Resolved analytics field names. Immutable once returned.</summary>
public sealed record ThreadFieldNames(string ThreadId, string Indent, string Inclusive, string Count)
{
    public IReadOnlyList<string> All => [ThreadId, Indent, Inclusive, Count];
}

public sealed record NearDupeFieldNames(string Group, string Pivot, string Similarity, string Count)
{
    public IReadOnlyList<string> All => [Group, Pivot, Similarity, Count];
}

/// <summary>
/// Persisted analytics field names. The analyzers run against a user's own
/// load file, where names like "Email Thread ID" may already be taken — so
/// the chosen names are stored in the project metadata and resolved through
/// uniquification on re-runs. This is what makes re-running safe: we overwrite
/// the same fields instead of creating new ones.
/// </summary>
public static class AnalyticsFields
{
    private const string ThreadKey = "analytics:thread_fields";
    private const string NearDupeKey = "analytics:neardupe_fields";

    public static ThreadFieldNames? ThreadNames(Project project)
        => Names(project, ThreadKey, Thread) is { } f ? new(f[0], f[1], f[2], f[3]) : null;

    public static NearDupeFieldNames? NearDupeNames(Project project)
        => Names(project, NearDupeKey, NearDupe) is { } f ? new(f[0], f[1], f[2], f[3]) : null;

    public static ThreadFieldNames EnsureThread(Project project)
    { var f = Ensure(project, ThreadKey, Thread); return new(f[0], f[1], f[2], f[3]); }

    public static NearDupeFieldNames EnsureNearDupe(Project project)
    { var f = Ensure(project, NearDupeKey, NearDupe); return new(f[0], f[1], f[2], f[3]); }

    /// <summary>
    /// The wanted fields and types, in stored order. These are the default
    /// names; the names actually in use may differ.
    /// </summary>
    public static readonly (string Name, FieldType Type)[]
        Thread = [("Email Thread ID", FieldType.SingleLineText), ("Email Thread Indent", FieldType.Number),
                  ("Inclusive Email", FieldType.YesNo), ("Email Thread Count", FieldType.Number)],
        NearDupe = [("Near-Dupe Group", FieldType.SingleLineText), ("Near-Dupe Pivot", FieldType.YesNo),
                    ("Near-Dupe Similarity", FieldType.Number), ("Near-Dupe Count", FieldType.Number)];

    // The names currently in use: the cached names if all of them still
    // exist, else the wanted names if all exist with their wanted types,
    // else null.
    private static string[]? Names(Project project, string key, (string Name, FieldType Type)[] wanted)
    {
        // Cached names are stored newline-joined in wanted order; anything other than four parts
        // is treated as absent.
        var cached = project.GetMeta(key)?.Split('\n');
        // Cached names are checked for existence only, not type, since Ensure already checked
        // types when storing them.
        if (cached is { Length: 4 } && cached.All(project.Fields.Contains))
            return cached;
        // Default names are used only when every one exists with its wanted type; a partial set
        // yields null rather than a mix.
        if (!wanted.All(w => project.Fields.Find(w.Name) is { } f && f.Type == w.Type))
            return null;
        return wanted.Select(w => w.Name).ToArray();
    }

    private static string[] Ensure(Project project, string key, (string, FieldType)[] wanted)
    {
        var cached = project.GetMeta(key)?.Split('\n');
        var names = new string[wanted.Length];
        for (int i = 0; i < wanted.Length; i++)
        {
            var (defaultName, type) = wanted[i];
            // A cached name is kept only if that field still exists with the wanted type;
            // otherwise the slot is resolved again.
            if (cached is { Length: 4 } && project.Fields.Find(cached[i]) is { } f && f.Type == type)
            { names[i] = f.Name; continue; }
            string name = defaultName;
            // A field with a different type blocks its name, so a number is appended, e.g. "Email
            // Thread ID 2", then 3, until the name is free or has the right type.
            for (int n = 2; project.Fields.Find(name) is { } e && e.Type != type; n++)
                name = $"{defaultName} {n}";
            // A locked field of the right type is reused, so it is unlocked for the analyzer to
            // write into.
            if (project.Fields.Find(name) is { Locked: true })
                project.Fields.SetLocked(name, false);
            names[i] = project.Fields.GetOrAdd(name, type).Name;
        }
        // Stored every time so later runs and ThreadNames or NearDupeNames resolve to the same
        // fields.
        project.SetMeta(key, string.Join('\n', names));
        return names;
    }
}

public sealed record AnalyticsProgress(string Step, long Done, long Total);
