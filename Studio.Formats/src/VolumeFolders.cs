namespace Studio.Formats;

/// <summary>
/// The folder names *inside a volume folder* that hold load files, images, natives and
/// text — NATIVES/, IMAGES/ and TEXT/ by default, or whatever the user adds (NATIVE FILES
/// rather than NATIVES, say) — kept in one place instead of every importer guessing.
/// </summary>
public static class VolumeFolders
{
    public static readonly IReadOnlyList<string> DefaultData = ["DATA", "LOADFILES", "LOAD FILES", "LOAD_FILES", "LOADFILE"];
    public static readonly IReadOnlyList<string> DefaultImages = ["IMAGES", "IMAGE", "IMG", "TIFF", "TIFFS", "IMAGES001"];
    public static readonly IReadOnlyList<string> DefaultNatives = ["NATIVES", "NATIVE", "NATIVE FILES", "NATIVEFILES"];
    public static readonly IReadOnlyList<string> DefaultText = ["TEXT", "TXT", "FULLTEXT", "FULL TEXT", "OCR", "EXTRACTED TEXT"];

    /// <summary>
    /// Each list starts as a copy, so editing it or calling Reset never changes the Default lists.
    /// </summary>
    public static List<string> Data { get; set; } = [.. DefaultData];
    public static List<string> Images { get; set; } = [.. DefaultImages];
    public static List<string> Natives { get; set; } = [.. DefaultNatives];
    public static List<string> Text { get; set; } = [.. DefaultText];

    /// <summary>Where the lists are saved; when null they are neither loaded nor saved.</summary>
    public static string? SettingsFile { get; set; }

    public static void Load()
    {
        try
        {
            // With no path or no file the lists keep their current values, defaults unless
            // changed.
            if (SettingsFile is null || !File.Exists(SettingsFile))
            {
                return;
            }

            // A JSON null comes back as null and leaves the lists as they are; a missing property
            // reaches Clean as null and falls back.
            Saved? loaded = System.Text.Json.JsonSerializer.Deserialize<Saved>(File.ReadAllText(SettingsFile));
            if (loaded is null)
            {
                return;
            }

            // Never end up with an empty list; fall back to the default instead.
            Data = Clean(loaded.Data, DefaultData);
            Images = Clean(loaded.Images, DefaultImages);
            Natives = Clean(loaded.Natives, DefaultNatives);
            Text = Clean(loaded.Text, DefaultText);
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // Keep the defaults rather than crash the app on startup for a mangled settings file
        }
    }

    public static void Save()
    {
        if (SettingsFile is null)
        {
            return;
        }

        // The ! assumes SettingsFile includes a folder; a bare file name gives an empty or null
        // directory, which CreateDirectory throws on.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        // Saves the lists exactly as they stand; only Load trims, removes duplicates and swaps
        // empty lists for defaults.
        File.WriteAllText(SettingsFile, System.Text.Json.JsonSerializer.Serialize(new Saved(Data, Images, Natives, Text), new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    public static void Reset()
    {
        Data = [.. DefaultData];
        Images = [.. DefaultImages];
        Natives = [.. DefaultNatives];
        Text = [.. DefaultText];
    }

    /// <summary>One entry per line, semicolon, or comma, so either is what the user pastes.</summary>
    public static List<string> Parse(string text)
        => text.Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static List<string> Clean(List<string>? names, IReadOnlyList<string> fallback)
    {
        List<string> cleaned = [.. (names ?? []).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)];
        return cleaned.Count > 0 ? cleaned : [.. fallback];
    }

    /// <summary>
    /// The folders to search for load files, in search order -- the volume folder itself
    /// first, then its recognized data subfolders, since the same data file can live in
    /// either place (a loose DAT beside the volume, or under a LOADFILES/ subfolder).
    /// </summary>
    public static List<string> LoadFilePlaces(string volume)
    {
        // The volume folder itself always comes first and is kept even if it cannot be enumerated.
        var places = new List<string> { volume };
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(volume))
            {
                // Only direct children are matched, by folder name ignoring case; deeper folders
                // are never searched.
                if (Data.Contains(Path.GetFileName(dir), StringComparer.OrdinalIgnoreCase))
                {
                    places.Add(dir);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Just the DAT beside the volume
        }

        return places;
    }

    public static FolderKind? KindOf(string folder)
    {
        // Trims a trailing separator first, as "TEXT/" would otherwise give an empty name.
        string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
        // Checked in the order Images, Natives, Text; a name on more than one list gets the first
        // match.
        if (Images.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            return FolderKind.Images;
        }

        if (Natives.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            return FolderKind.Natives;
        }

        return Text.Contains(name, StringComparer.OrdinalIgnoreCase) ? FolderKind.Text : null;
    }

    /// <summary>The shape of the settings file.</summary>
    private sealed record Saved(List<string> Data, List<string> Images, List<string> Natives, List<string> Text);
}
