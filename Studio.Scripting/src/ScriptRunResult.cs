using System.Diagnostics.CodeAnalysis;
using Studio.Core.Model;

namespace Studio.Scripting;

/// <summary>
/// What running a script did to a project.
/// </summary>
public sealed record ScriptRunResult
{
    /// <summary>The name of the script, as used in the results and the backup.</summary>
    public required string ScriptName { get; init; }

    /// <summary>The finding counts this produced, if it reviewed anything.</summary>
    public required ScriptReport? Report { get; init; }

    /// <summary>
    /// Everything it wrote, in the order it said it.
    /// </summary>
    public required IReadOnlyList<ScriptMessage> Messages { get; init; }

    /// <summary>Documents that now hold something they did not.</summary>
    public long DocumentsChanged { get; init; }

    /// <summary>Documents that did not exist.</summary>
    public long DocumentsAdded { get; init; }

    /// <summary>Documents that do not any longer.</summary>
    public long DocumentsRemoved { get; init; }

    /// <summary>The fields it made.</summary>
    public IReadOnlyList<string> FieldsAdded { get; init; } = [];

    /// <summary>The fields it removed.</summary>
    public IReadOnlyList<string> FieldsRemoved { get; init; } = [];

    /// <summary>
    /// What was backed up before it ran. <c>null</c> if there was nothing to
    /// undo - a script that only reviews changes no file.
    /// </summary>
    public string? BackupPath { get; init; }

    /// <summary>True if anything in the project is different for it.</summary>
    public bool ChangedAnything =>
        DocumentsChanged + DocumentsAdded + DocumentsRemoved > 0 || FieldsAdded.Count + FieldsRemoved.Count > 0;

    /// <summary>What it did, in one sentence.</summary>
    public string Describe()
    {
        // Only counts above zero appear, so an unchanged result gives the fixed sentence below.
        List<string> parts = [];
        if (DocumentsChanged > 0) parts.Add($"{DocumentsChanged:N0} document{S(DocumentsChanged)} changed");
        if (DocumentsAdded > 0) parts.Add($"{DocumentsAdded:N0} added");
        if (DocumentsRemoved > 0) parts.Add($"{DocumentsRemoved:N0} removed");
        if (FieldsAdded.Count > 0) parts.Add($"field{S(FieldsAdded.Count)} added: {string.Join(", ", FieldsAdded)}");
        if (FieldsRemoved.Count > 0) parts.Add($"field{S(FieldsRemoved.Count)} removed: {string.Join(", ", FieldsRemoved)}");

        // Only the first letter of the joined text is upper-cased, for example "3 documents
        // changed, 1 added."
        return parts.Count == 0
            ? "Nothing in the project changed."
            : char.ToUpperInvariant(parts[0][0]) + string.Join(", ", parts)[1..] + ".";
    }

    /// <summary>
    /// Gives the plural "s" for every count but 1, including 0.
    /// </summary>
    private static string S(long n) => n == 1 ? "" : "s";
}

/// <summary>A script could not be run to the end.</summary>
public sealed class ScriptFailedException : Exception
{
    /// <summary>
    /// The inner exception is kept so the original cause and stack survive the rewording.
    /// </summary>
    public ScriptFailedException(string message, Exception? inner = null) : base(message, inner) { }
}
