using System.Reflection;

namespace Studio.Scripting;

/// <summary>
/// What Studio shows about a script without running it. <see cref="Script"/> instances are
/// created through <see cref="Create"/> when a script is about to run.
/// </summary>
public sealed class ScriptEntry
{
    internal ScriptEntry(Type type, ScriptSource source, string? filePath = null)
    {
        Type = type;
        // A class without the attribute still gets an entry, named from its type name through
        // OptionInfo.Words.
        var metadata = type.GetCustomAttribute<ScriptAttribute>()
            ?? new ScriptAttribute(OptionInfo.Words(type.Name));
        Name = metadata.Name;
        Category = metadata.Category;
        Description = metadata.Description;
        Version = metadata.Version;
        ReadOnly = metadata.ReadOnly;
        Aliases = metadata.Aliases;
        Author = metadata.Author;
        Company = metadata.Company;
        IsTool = metadata.Tool;
        // Without an Id in the attribute, renaming the class or moving its namespace changes the
        // Id.
        Id = metadata.Id ?? type.FullName ?? type.Name;
        Source = source;
        FilePath = filePath;
    }

    /// <summary>
    /// The attribute's Id, or the type's full name when the attribute doesn't give one. Set it in
    /// the attribute when the class may move.
    /// </summary>
    public string Id { get; }

    public string Name { get; }
    public string? Category { get; }
    public string? Description { get; }
    public string? Version { get; }

    public bool ReadOnly { get; }

    public string? Author { get; }
    public string? Company { get; }

    /// <summary>A tool rather than a script that changes the set.</summary>
    public bool IsTool { get; }

    public ScriptSource Source { get; }

    /// <summary>The file the script's source is in, when it came from one.</summary>
    public string? FilePath { get; }

    public Type Type { get; }

    /// <summary>Other names for the script, which the attribute gave.</summary>
    public IReadOnlyList<string> Aliases { get; } = [];

    /// <summary>
    /// Needs a public parameterless constructor; the cast throws when Type does not derive from
    /// Script.
    /// </summary>
    public Script Create() => (Script)Activator.CreateInstance(Type)!;

    /// <summary>True for a script derived from <see cref="FieldScript{T}"/>.</summary>
    public bool IsFieldScript
    {
        get
        {
            // Walks the whole base chain, so a script several classes below FieldScript<T> still
            // counts.
            for (var type = Type; type is not null; type = type.BaseType)
            {
                // The generic definition is compared because every FieldScript<T> with a different
                // T is a distinct closed type.
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(FieldScript<>))
                    return true;
            }
            return false;
        }
    }

    public override string ToString() => Name;
}

/// <summary>
/// A script file and the compile errors its source had.
/// </summary>
public sealed record ScriptLoadProblem(string? FilePath, IReadOnlyList<ScriptCompileError> Errors);
