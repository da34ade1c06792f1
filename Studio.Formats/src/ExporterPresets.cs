using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Formats;

public static partial class Exporter
{
    /// <summary>
    /// Commas and line breaks would break the comma-separated lines, so each becomes a space.
    /// </summary>
    private static string Clean(string s) => s.Replace(',', ' ').Replace('\r', ' ').Replace('\n', ' ');

    /// <summary>
    /// Removes a file written by an export that was stopped; a file that won't go stays.
    /// </summary>
    private static void TryDelete(string path) { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}
