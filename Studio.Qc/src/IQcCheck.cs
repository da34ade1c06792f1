using System.Text.Json.Nodes;

namespace Studio.Qc;

/// <summary>What every QC check knows about itself.</summary>
public interface IQcCheck
{
    /// <summary>The check's name. Must be unique; it names the JSON element and the report section.</summary>
    string Id { get; }

    /// <summary>Human name in the QC window's list.</summary>
    string Name { get; }

    /// <summary>One plain sentence: what this check looks at and what sort of answer it gives.</summary>
    string Description { get; }

    /// <summary>The options object, typed per check. Plain data the editor binds to and the JSON template serializes.</summary>
    object Options { get; }

    /// <summary>The options as JSON (indented).</summary>
    JsonObject SaveOptions();

    /// <summary>Replaces the options from JSON. Missing members keep defaults.</summary>
    void LoadOptions(JsonObject json);

    /// <summary>
    /// Run this check on this project. Throws
    /// <see cref="System.OperationCanceledException"/> if asked to stop.
    /// </summary>
    QcCheckResult Run(QcContext context);

    /// <summary>Whether a new QC window starts with this check switched on.</summary>
    bool OnByDefault => true;
}
