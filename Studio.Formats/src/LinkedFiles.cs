using System;
using System.IO;
using System.Linq;

namespace Studio.Formats;

/// <summary>
/// Builds one <see cref="PathResolver"/> per linked kind from the import settings.
/// <para>
/// Only the order of the base folders differs. Images look beside the image file first and
/// beside the data file second. Natives and extracted text look beside the data file first and
/// beside the image file second.
/// </para>
/// </summary>
internal sealed class LinkedFiles
{
    public required PathResolver Images { get; init; }
    public required PathResolver Natives { get; init; }
    public required PathResolver Text { get; init; }

    /// <summary>Paths that are still unresolved, summed over all three kinds.</summary>
    public long Missing => Images.Missing + Natives.Missing + Text.Missing;

    public PathResolver this[LinkedKind kind] => kind switch
    {
        LinkedKind.Images => Images,
        LinkedKind.Natives => Natives,
        _ => Text,
    };

    /// <summary>
    /// Applies the settings' path remaps first. The folder the user chose for a kind becomes a
    /// chosen root, and the folders of the data file and the image file become bases.
    /// </summary>
    public static LinkedFiles For(ImportSettings s) => new()
    {
        Images = Make(s, s.ImagesFolder, imageFileFirst: true),
        Natives = Make(s, s.NativesFolder, imageFileFirst: false),
        Text = Make(s, s.TextFolder, imageFileFirst: false),
    };

    /// <summary>
    /// The chosen folder is added before the bases, so it is searched ahead of every base and
    /// ancestor by Find.
    /// </summary>
    private static PathResolver Make(ImportSettings s, string folder, bool imageFileFirst)
    {
        var r = new PathResolver(s.PathRemaps);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            r.AddChosen(folder.Trim());
        }

        var dat = Dir(s.DataFile);
        var img = Dir(s.ImageFile);
        // A null folder, from a missing data or image file setting, is skipped below, so a
        // resolver may end up with one base or none.
        var (first, second) = imageFileFirst ? (img, dat) : (dat, img);
        if (first != null)
        {
            r.AddBase(first);
        }
        if (second != null)
        {
            r.AddBase(second);
        }

        return r;
    }

    /// <summary>
    /// GetFullPath makes a relative setting absolute against the process's current directory before
    /// the folder is taken.
    /// </summary>
    internal static string? Dir(string? f) =>
        f == null ? null : Path.GetDirectoryName(Path.GetFullPath(f));
}
