using System.IO;
using System.Text.Json;
using Studio.Core;

namespace Studio.Imaging;

/// <summary>
/// The sticker styles: the built-ins plus the saved files kept in a folder of the roaming profile.
/// </summary>
/// <remarks>
/// <see cref="Folder"/> can be set to another folder, such as a shared one.
/// </remarks>
public static class ExhibitPresets
{
    /// <summary>The styles on offer, built-ins first, then the saved ones by name.</summary>
    public static List<ExhibitDesign> All()
    {
        // Copies, so a caller changing a style can't alter the shared built-ins.
        var all = ExhibitDesign.BuiltIn.Select(d => d.Copy()).ToList();
        // Saved files using a built-in name are hidden; the built-in always wins.
        all.AddRange(Saved().Where(s => !ExhibitDesign.IsBuiltIn(s.Name)).OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase));
        return all;
    }

    /// <summary>The styles the user saved, in file order, the first of two with a name winning.</summary>
    public static List<ExhibitDesign> Saved()
    {
        var read = new List<ExhibitDesign>();
        if (!Directory.Exists(Folder)) return read;
        foreach (var file in Directory.EnumerateFiles(Folder, "*" + Extension))
        {
            // A file that can't be read or isn't a style is skipped so one bad file doesn't hide
            // the rest.
            try { read.Add(ExhibitDesign.FromJson(File.ReadAllText(file))); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
        }
        // Names match without case; the first file read wins.
        return read.GroupBy(d => d.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
    }

    /// <summary>A style by name or by the path of its file. Null when neither matches one.</summary>
    public static ExhibitDesign? Find(string nameOrPath)
    {
        var name = nameOrPath.Trim();
        // Only an existing .json path is read as a file; otherwise the text is a style name.
        if (name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase) && File.Exists(name))
            return ExhibitDesign.FromJson(File.ReadAllText(name));
        return All().FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Writes a style to its file, replacing the one it had. Returns where it went.</summary>
    public static string Save(ExhibitDesign design)
    {
        var name = design.Name.Trim();
        if (name.Length == 0) throw new ArgumentException("Give the style a name.");
        if (ExhibitDesign.IsBuiltIn(name))
            throw new ArgumentException($"“{name}” is a built-in style. Give yours another name.");
        Directory.CreateDirectory(Folder);
        // Removed by the name inside each file, not the file name, so an older file under another
        // file name isn't left as a duplicate.
        Delete(name);
        var path = FileFor(name);
        var copy = design.Copy();
        copy.Name = name;
        // The trimmed name is written so the file matches what Delete and Find compare.
        File.WriteAllText(path, copy.ToJson());
        return path;
    }

    /// <summary>Removes a saved style by name. False when there was nothing of that name to remove.</summary>
    public static bool Delete(string name)
    {
        if (!Directory.Exists(Folder)) return false;
        var gone = false;
        // Listed first so deleting while walking the folder is safe.
        foreach (var file in Directory.EnumerateFiles(Folder, "*" + Extension).ToList())
        {
            try
            {
                if (!string.Equals(ExhibitDesign.FromJson(File.ReadAllText(file)).Name, name.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                File.Delete(file);
                gone = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
        }
        return gone;
    }

    /// <summary>Copies a style's file to somewhere else, as it is.</summary>
    public static void Export(ExhibitDesign design, string path) => File.WriteAllText(path, design.ToJson());

    /// <summary>
    /// Brings a style file in, under its own name, taking another of that name as
    /// <c>name (2)</c> rather than losing one of the pair.
    /// </summary>
    public static ExhibitDesign Import(string path)
    {
        var design = ExhibitDesign.FromJson(File.ReadAllText(path));
        var taken = All().Select(d => d.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var name = design.Name;
        // "Name", then "Name (2)", "Name (3)" until free; a built-in name also counts as taken.
        for (var n = 2; taken.Contains(name); n++) name = $"{design.Name} ({n})";
        design.Name = name;
        Save(design);
        return design;
    }

    static string FileFor(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Trailing dots are dropped because Windows strips them; a name of only dots or bad
        // characters becomes "Style".
        var simple = new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return Path.Combine(Folder, (simple.Length == 0 ? "Style" : simple) + Extension);
    }

    /// <summary>Where the styles are kept, roaming between a person's machines. Replaceable so a managed profile can share one folder.</summary>
    public static string Folder { get; set; } = Path.Combine(AppFolders.Roaming, "Begdocs", "Exhibit stamps");

    /// <summary>
    /// Style files are plain JSON, found by this ending.
    /// </summary>
    public const string Extension = ".json";
}
