namespace Studio.Core.Storage;

/// <summary>
/// An untitled project: one made to bring documents in before the person has named it or picked where it is
/// kept. It lives in an "Untitled" folder under the folder it is made in, and stays untitled until it is
/// saved somewhere (a saved copy is marked with <see cref="MarkSaved"/>).
/// </summary>
public sealed partial class Project
{
    private const string UntitledKey = "untitled";
    private bool? _untitled;

    /// <summary>Not saved anywhere yet: made by <see cref="CreateUntitled"/> and not marked saved since.</summary>
    public bool IsUntitled => _untitled ??= GetMeta(UntitledKey) == "1";

    /// <summary>Makes an untitled project called <paramref name="name"/> in <paramref name="folder"/>/Untitled.</summary>
    public static Project CreateUntitled(string folder, string name)
    {
        name = string.IsNullOrWhiteSpace(name) ? "Untitled" : name.Trim();
        var safe = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var place = Path.Combine(folder, "Untitled");
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var path = Path.Combine(place, $"{safe} {stamp}{FileExtensions[0]}");
        for (var n = 2; File.Exists(path); n++) path = Path.Combine(place, $"{safe} {stamp} ({n}){FileExtensions[0]}");
        var project = Create(path, name);
        project.SetMeta(UntitledKey, "1");
        project._untitled = true;
        return project;
    }

    /// <summary>This copy has a place of its own now: it is no longer untitled.</summary>
    public void MarkSaved()
    {
        SetMeta(UntitledKey, null);
        _untitled = false;
    }
}
