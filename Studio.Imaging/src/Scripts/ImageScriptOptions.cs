using Studio.Core.Model;
using Studio.Scripting;

namespace Studio.Imaging.Scripts;

/// <summary>Options for a script that writes changed images: where they go, or whether the
/// originals are replaced. Shared so every image script asks the same questions the same way.</summary>
public abstract class ImageScriptOptions : ScriptOptions
{
    [Option("Save the new images in", Order = 100, Group = "Where to save", Help = "A new or empty folder. The images keep their folder layout inside it, the documents are pointed at the new images, and the original images aren't changed."), FolderPicker]
    public string OutputFolder { get; set; } = "";

    /// <summary>
    /// Order 99 puts this choice ahead of the folder (100) in the group.
    /// </summary>
    [Option("Replace the original images", Order = 99, Group = "Where to save",
        Help = "Changes the images where they are, so no copies are made. The originals can't be got back, and Undo can't change them back.")]
    public bool ReplaceOriginals { get; set; }

    public override IEnumerable<string> Check(ScriptContext context)
    {
        foreach (var problem in base.Check(context)) yield return problem;
        // A folder is required only when the originals aren't being replaced; with replacing on,
        // the folder is ignored by this check.
        if (!ReplaceOriginals && string.IsNullOrWhiteSpace(OutputFolder))
            yield return "Choose a folder to save the changed images in, or choose to replace the originals.";
    }
}
