using System.IO;

namespace Studio.App;

/// <summary>
/// The app's own error log: one text file under the user's local app data, written line by line. An error written
/// here is also handed to <see cref="ErrorReporting"/>, which decides whether it becomes a report.
/// </summary>
internal static class ErrorLog
{
    internal static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvarex", "errors.log");

    internal static void Note(string text) => Append(text);

    internal static void Write(Exception ex, bool crash)
    {
        Append((crash ? "Crash: " : "Error: ") + ex);
        ErrorReporting.Capture(ex, crash);
    }

    static void Append(string text)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{text}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
