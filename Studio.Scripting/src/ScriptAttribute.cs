namespace Studio.Scripting;

/// <summary>What turns a class into an entry in the Scripts menu.</summary>
/// <param name="Name">The name someone reads.</param>
/// <remarks>
/// The class has to derive from <see cref="Script{T}"/> — which is what actually parses what's
/// given and runs it; this is only the label a list shows while it's doing that.
/// </remarks>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ScriptAttribute(string name) : Attribute
{
    /// <summary>For <c>[Script(Name = …)]</c>.</summary>
    public ScriptAttribute() : this("") { }

    public string Name { get; init; } = name;
    /// <summary>
    /// A script with no category set is listed under Other Tools.
    /// </summary>
    public string Category { get; init; } = "Other Tools";
    /// <summary>What it does, in a line or two — the panel and the catalog show this.</summary>
    public string Description { get; init; } = "";
    /// <summary>The version of this script, because someone runs the one they were sent and not the one in the menu.</summary>
    public string Version { get; init; } = "1.0";
    /// <summary>What a project calls a script it first heard of under someone else's name.</summary>
    public string? Id { get; init; }
    /// <summary>The names the script had before it was renamed.</summary>
    public string[] Aliases { get; init; } = [];
    public bool ReadOnly { get; init; }
    /// <summary>Who wrote it, for a script someone else ships.</summary>
    public string Author { get; init; } = "";
    public string Company { get; init; } = "";
    /// <summary>True when the class deriving from <see cref="Script{T}"/> isn't a script to run but the base a plugin's scripts share.</summary>
    public bool Tool { get; init; }
}
