using Studio.Core.Storage;
using Studio.Formats;
using Studio.Relativity.Connections;
using System.Text;

namespace Studio.Relativity.Load;

/// <summary>
/// Relativity Server: build a ready-to-load load package. The app checks the
/// load against the workspace, writes a DAT and OPT (with the natives, images
/// and text beside them), and shows the person loading how to bring them in
/// with the Desktop Client.
/// </summary>
public sealed class ServerLoadFileLoader : IRelativityLoader
{
    private readonly RelativityClient client;

    public ServerLoadFileLoader(RelativityClient client) => this.client = client;

    public RelativityPlatform Platform => RelativityPlatform.Server;

    public bool LoadsDirectly => false;

    public string Description =>
        "Relativity Server loads documents through Relativity's own import tools. "
        + "The app checks the load against the workspace, then writes a ready-to-load "
        + "DAT and OPT with the natives, images and text beside them. Load them with "
        + "the Relativity Desktop Client using the settings shown when it's done.";

    public Task<LoadPreview> PreviewAsync(Project project, LoadOptions options,
        IProgress<ImportProgress>? progress = null, CancellationToken cancel = default)
        => LoadValidator.CheckAsync(client, project, options, progress, cancel);

    /// <summary>
    /// Checks the load against the workspace, then writes the load files. A load
    /// that preflight rejects is not written: the reasons come back as an exception
    /// rather than files that would fail to load.
    /// </summary>
    public async Task<LoadResult> LoadAsync(Project project, LoadOptions options,
        IProgress<ImportProgress>? progress = null, CancellationToken cancel = default)
    {
        LoadPreview preview = await PreviewAsync(project, options, progress, cancel);
        if (!preview.CanLoad)
        {
            // A failed preflight throws instead of writing, listing each problem on its own line,
            // or the summary when the preview gave no problems but still refused the load.
            throw new InvalidOperationException(
                preview.Problems.Count > 0
                    ? string.Join(Environment.NewLine, preview.Problems)
                    : preview.Summary);
        }

        LoadResult result = new();
        LoadFileSet.Written written;
        try
        {
            // The counter starts at zero before writing; the phase label is the only progress
            // until LoadFileSet.Write reports its own.
            progress?.Report(new ImportProgress(0, default, "Writing the load files"));
            written = LoadFileSet.Write(project, options, preview, progress, cancel);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            result.Cancelled = true;
            result.Message = "Writing the load files was canceled.";
            return result;
        }

        result.DataFile = written.DataFile;
        result.ImageFile = written.ImageFile;
        result.LoadFiles.Add(written.DataFile);
        // The image file is null when no image load file was written, so only the DAT is listed
        // and no image step is shown.
        if (written.ImageFile is not null)
        {
            result.LoadFiles.Add(written.ImageFile);
        }
        result.Message =
            $"The load files for {Plural.Of(written.Export.Documents, "document")} are ready in {written.Folder}. "
            + "Load them into Relativity with the Relativity Desktop Client, using the settings below.";
        result.DesktopClientSteps = DesktopClientSteps(options, preview, written);
        return result;
    }

    /// <summary>
    /// The exact steps for the Relativity Desktop Client: where the load file is,
    /// which options to choose and how each column maps to a workspace field, so
    /// the load can be checked before it runs.
    /// </summary>
    internal static string DesktopClientSteps(LoadOptions options, LoadPreview preview, LoadFileSet.Written files)
    {
        StringBuilder steps = new StringBuilder();
        LoadMode mode = options.Mode;
        // Any mode other than Overlay or AppendOverlay is presented as Append Only.
        string overlay = mode switch
        {
            LoadMode.Overlay => "Overlay Only",
            LoadMode.AppendOverlay => "Append/Overlay",
            _ => "Append Only"
        };
        // Where to choose the load: the folder named in the plan, otherwise the workspace.
        string whereToLoad = options.RootFolderName is { Length: > 0 } root
            ? $"select the folder “{root}”"
            : "";
        steps.AppendLine(
            $"1. In the Relativity Desktop Client, open the workspace{(string.IsNullOrEmpty(whereToLoad) ? "" : ", " + whereToLoad)} "
            + $"and choose Tools > Import > Document Load File.");
        steps.AppendLine($"2. Load file: {files.ServerPath(files.DataFile)}");
        steps.AppendLine("   Encoding: Unicode (UTF-8). First line contains column names: Yes.");
        // These delimiters must match the ones the DAT was written with, or the wizard will split
        // columns and values wrongly.
        steps.AppendLine(
            "   Column: ASCII 020. Quote: ASCII 254 (þ). Newline: ASCII 174 (®). "
            + "Multi-value: ASCII 059 (;). Nested value: ASCII 092 (\\).");
        // Append needs no match key; the overlay modes name the chosen overlay key field, falling
        // back to the workspace identifier from the preview.
        steps.AppendLine(
            $"3. Overwrite: {overlay}"
            + (mode == LoadMode.Append
                ? "."
                : $", matched on {options.OverlayKeyField?.Name ?? preview.Identifier.Name}."));
        steps.AppendLine("4. Field map (load file column → workspace field):");
        // Unmapped columns are skipped, and the extracted text column is left out here because it
        // gets its own line below, with the text settings.
        foreach ((string column, _, string? field) in preview.Columns)
        {
            if (field is null || column == "Extracted Text File")
            {
                continue;
            }
            steps.AppendLine($"   {column} → {field}");
        }
        if (preview.Columns.Any(c => c.Column == "Native File"))
        {
            // When files are not copied, the workspace reads them from where they were written, so
            // moving them after the load would break the natives.
            steps.AppendLine(
                $"5. Native file behavior: Load native files, from the column “{"Native File"}”. "
                + (options.CopyFilesToRepository
                    ? "Copy files to document repository: Yes."
                    : "Copy files to document repository: No (the files stay where they are, so keep them there)."));
        }
        // The Columns elements are value tuples, so FirstOrDefault yields a default tuple with a
        // null Field when there is no text column, and the text line is skipped.
        string? textField = preview.Columns.FirstOrDefault(c => c.Column == "Extracted Text File").Field;
        if (textField is not null)
        {
            // Inline text sits in the DAT cell; otherwise the cell holds a path and the wizard
            // must know the text files' encoding.
            steps.AppendLine(options.TextInline
                ? $"   Extracted text: map “{"Extracted Text File"}” to {textField}. "
                  + "The text is in the load file itself, so leave “Cell contains file location” unticked."
                : $"   Extracted text: map “{"Extracted Text File"}” to {textField}, "
                  + $"tick “Cell contains file location” and set the text encoding to {EncodingNames.Label(preview.TextEncoding)}.");
        }
        if (options.GroupIdentifierSource is { Length: > 0 } groupName)
        {
            steps.AppendLine(
                $"   Group Identifier: comes from “{groupName}”, in the column “Group Identifier”.");
        }
        if (preview.Columns.Any(c => c.Column == "Folder Path"))
        {
            steps.AppendLine($"   Folder information column: “Folder Path”.");
        }
        // Images are loaded second, as an overlay onto documents that must already exist from the
        // document load.
        if (files.ImageFile is not null)
        {
            steps.AppendLine(
                $"6. When the documents have loaded, choose Tools > Import > Image Load File"
                + (options.ProductionId.HasValue ? " (Production load file)" : "") + ".");
            steps.AppendLine($"   Load file: {files.ServerPath(files.ImageFile)}. Overwrite: Overlay Only. "
                + $"Numbering: use load file page IDs."
                + (options.CopyFilesToRepository ? "" : " Copy files to document repository: No."));
        }
        // Trimming drops the newline that follows the last step.
        return steps.ToString().TrimEnd();
    }
}

/// <summary>
/// Workspace encoding names as Relativity's load file wizard labels them.
/// </summary>
internal static class EncodingNames
{
    /// <summary>
    /// Matching ignores case; an unlisted name is shown as given, so a label is always returned.
    /// </summary>
    public static string Label(string webName) => webName.ToLowerInvariant() switch
    {
        "utf-8" => "Unicode (UTF-8)",
        "utf-16" or "utf-16le" => "Unicode (UTF-16)",
        "utf-16be" => "Unicode (Big-Endian)",
        "windows-1252" => "Western European (Windows)",
        "us-ascii" => "US-ASCII",
        "iso-8859-1" => "Western European (ISO)",
        _ => webName
    };
}
