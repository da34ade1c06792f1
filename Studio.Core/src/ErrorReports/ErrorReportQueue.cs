using System.Text.Json;

namespace Studio.Core.ErrorReports;

/// <summary>Reports waiting to be sent: one JSON file each in a folder, kept until the sender delivers them.</summary>
public sealed class ErrorReportQueue(string folder)
{
    /// <summary>The program's own folder for local data (on Linux, ~/.local/share/Valvarex).</summary>
    internal static string ProgramFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Valvarex");

    public static string DefaultFolder => Path.Combine(ProgramFolder, "ErrorReports");

    public string Folder { get; } = folder;

    /// <summary>Writes the report down; false when it couldn't be.</summary>
    public bool Add(ErrorReport report)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var file = Path.Combine(Folder, report.Id + ".json");
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(report, ErrorReport.Json));
            File.Move(file + ".tmp", file, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>The waiting reports' files, oldest first.</summary>
    public IReadOnlyList<string> Pending()
    {
        try
        {
            return Directory.Exists(Folder)
                ? Directory.GetFiles(Folder, "*.json").OrderBy(File.GetLastWriteTimeUtc).ToList()
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>Throws away every waiting report.</summary>
    public void Clear()
    {
        foreach (var file in Pending())
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
