using System.Linq;
using System.Windows;
using Studio.Core.Workspaces;

namespace Studio.App;

/// <summary>
/// Where archive files may be written: inside a storage location, and nowhere else.
/// </summary>
internal static class StorageGuard
{
    /// <param name="path">The file or directory about to be written. Null or empty is no write at all.</param>
    /// <param name="what">What it is, for the message: "A recording", "Restoring".</param>
    public static bool Allow(Window owner, string? path, string what)
    {
        // A blank path means nothing will be written, so it passes without a check or a warning.
        if (string.IsNullOrWhiteSpace(path) || StorageLocations.IsInside(path)) return true;

        // Lists each active location as name and path, so the warning shows where writing is
        // allowed.
        var onfile = string.Join(", ", StorageLocations.Active().Select(l => $"{l.Name} ({l.Path})"));
        IdDialog.Show(owner, IdDialogKind.Warning, $"{what} must go in a storage location",
            $"{path} isn't inside any of your storage locations, so nothing was written. Pick a folder inside one of these: {onfile}.");
        // False tells the caller not to write; the user has already been warned.
        return false;
    }
}
