using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>
/// Makes the workspace extensions open in Begdocs, and takes off the load-file links an
/// earlier version made.
/// </summary>
internal static class FileAssociation
{
    private const string ProgId = "Begdocs.Workspace";
    private const string OldProgId = "AldaRio.Project";
    private const string LoadFileProgId = "AldaRio.LoadFile";

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, int flags, nint item1, nint item2);

    /// <summary>
    /// Registers the shell association for the path this copy was started from.
    /// </summary>
    public static void Register()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (exe == null) return;
            // The executable and the opened file are both quoted so paths with spaces reach the
            // program as single arguments.
            var command = $"\"{exe}\" \"%1\"";

            // Under the current user's classes, so no administrator rights are needed and other
            // users are untouched.
            using var classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes");

            // A copy from the old name leaves a second entry under "Open with", pointing at
            // a program that is not this one.
            if (classes.OpenSubKey(OldProgId) != null) classes.DeleteSubKeyTree(OldProgId, false);

            // Writing these keys notifies the shell even when they already hold the same
            // values, so only write when something is actually wrong. Every extension is
            // checked, not just the first.
            using (var existing = classes.OpenSubKey($@"{ProgId}\shell\open\command"))
            {
                if (existing?.GetValue(null) is string current && current == command
                    && Project.FileExtensions.All(e => classes.OpenSubKey(e)?.GetValue(null) as string == ProgId))
                    return;
            }

            // Each extension's default value points at the ProgId; the command and icon are
            // written once below.
            foreach (var extension in Project.FileExtensions)
            {
                using var key = classes.CreateSubKey(extension);
                key.SetValue(null, ProgId);

                // This is what gives Begdocs a place in the list; it changes no other
                // program's associations.
                using (var withProgids = key.CreateSubKey("OpenWithProgids"))
                    withProgids.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);
            }

            // The ProgId is written after the extensions point at it, and the command string must
            // equal the one checked above or the early return never fires.
            using (var key = classes.CreateSubKey(ProgId))
            {
                key.SetValue(null, "Begdocs workspace");

                using (var icon = key.CreateSubKey("DefaultIcon"))
                    icon.SetValue(null, $"\"{exe}\",0");

                using (var shell = key.CreateSubKey(@"shell\open\command"))
                    shell.SetValue(null, command);
            }

            // Tells the shell that associations changed so icons and Open with refresh without a
            // sign-out.
            SHChangeNotify(0x08000000, 0, 0, 0);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // Losing the association does not stop the app from running.
        }
    }

    /// <summary>The load-file extensions an earlier version linked to itself.</summary>
    private static readonly string[] LoadFileExtensions =
        { ".dat", ".opt", ".lfp", ".dii", ".csv" };

    /// <summary>
    /// Takes off the load-file links an earlier version made.
    /// </summary>
    public static void RemoveLoadFileLinks()
    {
        try
        {
            using var classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);
            if (classes == null) return;

            bool changed = false;
            foreach (var extension in LoadFileExtensions)
            {
                using var key = classes.OpenSubKey($@"{extension}\OpenWithProgids", true);
                // Only extensions that actually hold the old ProgId are touched, so other
                // programs' entries on these common extensions remain.
                if (key == null || !key.GetValueNames().Contains(LoadFileProgId)) continue;
                key.DeleteValue(LoadFileProgId, false);
                changed = true;
            }

            if (classes.OpenSubKey(LoadFileProgId) != null)
            {
                classes.DeleteSubKeyTree(LoadFileProgId, false);
                changed = true;
            }

            // The shell is notified only when something was removed, so an ordinary start causes
            // no refresh.
            if (changed) SHChangeNotify(0x08000000, 0, 0, 0);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
        }
    }
}
