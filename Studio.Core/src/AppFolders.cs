namespace Studio.Core;

/// <summary>Folders the program keeps its own files in.</summary>
public static class AppFolders
{
    /// <summary>The user's roaming settings folder (on Linux, ~/.config).</summary>
    public static string Roaming
    {
        get
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return folder.Length > 0 ? folder : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        }
    }
}
