using System.IO;
using System.Windows;
using Microsoft.Win32;
using Studio.Core.Clawbacks;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>What the clawbacks page does with a clawback beyond setting one up.</summary>
internal static class ClawbackActions
{
    /// <summary>Copies the clawback's replacement volume to a folder picked, and notes the copy in its history.</summary>
    public static void CopyVolume(Window owner, Project project, Clawback clawback)
    {
        if (!Directory.Exists(clawback.VolumeFolder))
        {
            IdDialog.Show(owner, IdDialogKind.Information, "No volume to copy",
                "This clawback has no replacement volume on disk yet. Run it first.", "OK");
            return;
        }
        var dialog = new OpenFolderDialog { Title = "Copy the volume " + clawback.Volume + " to" };
        if (dialog.ShowDialog(owner) != true) return;
        var target = Path.Combine(dialog.FolderName, Path.GetFileName(clawback.VolumeFolder.TrimEnd(Path.DirectorySeparatorChar)));
        try
        {
            if (Directory.Exists(target)) throw new IOException($"There's already a folder {target}.");
            foreach (var file in Directory.EnumerateFiles(clawback.VolumeFolder, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(target, Path.GetRelativePath(clawback.VolumeFolder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(file, to);
            }
            new ClawbackStore(project).Save(clawback, "Copied the volume to " + target);
            IdDialog.Show(owner, IdDialogKind.Information, "Volume copied", "The volume " + clawback.Volume + " is now also in " + target + ".", "OK");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            IdDialog.Show(owner, IdDialogKind.Problem, "The volume wasn't copied", ex.Message, "OK");
        }
    }
}
