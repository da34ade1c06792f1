using System.Text.Json;

namespace Studio.Processing;

/// <summary>
/// A saved, named set of processing settings — "Standard", "Litigation hold",
/// "Weekend lab", whatever. Chosen on the processing screen; the chosen set
/// behaves like the built-in defaults, and most can be changed for that run
/// without touching the profile itself.
/// </summary>
public sealed class ProcessingProfile
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";

    // How things are numbered.
    public string DocIdPrefix { get; set; } = "DOC";
    public int DocIdDigits { get; set; } = 7;
    public AttachmentNumbering AttachmentNumbers { get; set; } = AttachmentNumbering.NextNumber;
    public string SuffixSeparator { get; set; } = ".";
    public int SuffixDigits { get; set; } = 4;

    // What ends up on the review set, and what doesn't.
    public bool DeNist { get; set; }
    public bool KeepFamiliesWhole { get; set; } = true;
    public List<string> OnlyTypes { get; set; } = new();
    public List<string> ExcludeTypes { get; set; } = new();

    // How times are written.
    public string TimeZone { get; set; } = "UTC";
    public bool Ocr { get; set; } = true;
    public string OcrLanguage { get; set; } = "";
    public bool SkipInlineImages { get; set; } = true;

    // How deep into the evidence to go.
    public int MaxDepth { get; set; } = 10;
    public bool OpenArchives { get; set; } = true;
    public bool ExtractEmbeddedFiles { get; set; } = true;
    public bool ExtractEmbeddedPictures { get; set; }

    // How duplicates are found.
    public DedupeScope Dedupe { get; set; } = DedupeScope.Global;
    public bool DedupeIncludeBcc { get; set; } = true;
    public bool DedupeAgainstWorkspace { get; set; } = true;

    // How a duplicate reads when exported.
    public bool FillDuplicateFields { get; set; } = true;

    // How the exported files are foldered on disk.
    public bool FolderPerCustodian { get; set; }
    public bool KeepSourceFolders { get; set; }

    /// <summary>What's wrong with the profile, in words; empty when it can be saved.</summary>
    public List<string> Problems()
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(Name)) problems.Add("Give the profile a name.");
        if (DocIdPrefix.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || DocIdPrefix.Contains('\\'))
            problems.Add("The DocID prefix can't hold characters a file name can't.");
        if (DocIdDigits is < 1 or > 12) problems.Add("DocIDs take 1 to 12 digits.");
        if (SuffixDigits is < 1 or > 6) problems.Add("Suffixes take 1 to 6 digits.");
        if (!TimeZoneInfo.TryFindSystemTimeZoneById(TimeZone, out _)) problems.Add($"There's no time zone {TimeZone}.");
        if (MaxDepth < 0) problems.Add("The depth can't be below 0.");
        return problems;
    }

    /// <summary>This profile's settings, as the processing settings it stands for.</summary>
    public void ApplyTo(ProcessingSettings s)
    {
        s.ProfileName = Name;
        s.DocIdPrefix = DocIdPrefix;
        s.DocIdDigits = DocIdDigits;
        s.AttachmentNumbers = AttachmentNumbers;
        s.SuffixSeparator = SuffixSeparator;
        s.SuffixDigits = SuffixDigits;
        s.DeNist = DeNist;
        s.KeepFamiliesWhole = KeepFamiliesWhole;
        // The lists are copied so that changing a run's types doesn't change the profile.
        s.OnlyTypes = OnlyTypes.ToList();
        s.ExcludeTypes = ExcludeTypes.ToList();
        s.TimeZone = TimeZone;
        s.Ocr = Ocr;
        s.OcrLanguage = OcrLanguage;
        s.SkipInlineImages = SkipInlineImages;
        s.MaxDepth = MaxDepth;
        s.OpenArchives = OpenArchives;
        s.ExtractEmbeddedFiles = ExtractEmbeddedFiles;
        s.ExtractEmbeddedPictures = ExtractEmbeddedPictures;
        s.Dedupe = Dedupe;
        s.DedupeIncludeBcc = DedupeIncludeBcc;
        s.DedupeAgainstWorkspace = DedupeAgainstWorkspace;
        s.FillDuplicateFields = FillDuplicateFields;
        s.FolderPerCustodian = FolderPerCustodian;
        s.KeepSourceFolders = KeepSourceFolders;
    }

    /// <summary>Settings as this profile holds them, for saving.</summary>
    public static ProcessingProfile From(ProcessingSettings s, string name, string description = "") => new()
    {
        Name = name,
        Description = description,
        DocIdPrefix = s.DocIdPrefix,
        DocIdDigits = s.DocIdDigits,
        AttachmentNumbers = s.AttachmentNumbers,
        SuffixSeparator = s.SuffixSeparator,
        SuffixDigits = s.SuffixDigits,
        DeNist = s.DeNist,
        KeepFamiliesWhole = s.KeepFamiliesWhole,
        OnlyTypes = s.OnlyTypes.ToList(),
        ExcludeTypes = s.ExcludeTypes.ToList(),
        TimeZone = s.TimeZone,
        Ocr = s.Ocr,
        OcrLanguage = s.OcrLanguage,
        SkipInlineImages = s.SkipInlineImages,
        MaxDepth = s.MaxDepth,
        OpenArchives = s.OpenArchives,
        ExtractEmbeddedFiles = s.ExtractEmbeddedFiles,
        ExtractEmbeddedPictures = s.ExtractEmbeddedPictures,
        Dedupe = s.Dedupe,
        DedupeIncludeBcc = s.DedupeIncludeBcc,
        DedupeAgainstWorkspace = s.DedupeAgainstWorkspace,
        FillDuplicateFields = s.FillDuplicateFields,
        FolderPerCustodian = s.FolderPerCustodian,
        KeepSourceFolders = s.KeepSourceFolders,
    };

    /// <summary>A profile with every setting of this one, under a new name or its own.</summary>
    public ProcessingProfile Copy(string? name = null)
    {
        var s = new ProcessingSettings();
        ApplyTo(s);
        // Going through ProcessingSettings reuses the one field list in ApplyTo and From, so the
        // copy's lists are fresh; a setting left out of both is left out of copies too.
        return From(s, name ?? Name, Description);
    }
}

/// <summary>
/// The saved profiles — <c>processing-profiles.json</c> under this user's
/// roaming data folder — and which one a new run starts from.
/// </summary>
public static class ProcessingProfiles
{
    /// <summary>"Standard" — the default profile's name, and it can't be deleted.</summary>
    public const string StandardName = "Standard";

    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    // Read, changed and written back as a whole, under one lock.
    static readonly object Gate = new();

    static string? _path;

    /// <summary>Where the profiles are kept; setting it replaces the default location.</summary>
    public static string FilePath
    {
        // The roaming location is used only until FilePath is set; setting it to null brings it
        // back.
        get => _path ?? System.IO.Path.Combine(
            Studio.Core.AppFolders.Roaming, "Begdocs", "processing-profiles.json");
        set => _path = value;
    }

    /// <summary>Standard processing, as a defensible starting point. Written out, as
    /// every profile is.</summary>
    public static ProcessingProfile Standard() => new()
    {
        Name = StandardName,
        Description = "Numbers attachments straight after their email, keeps one copy of each "
                    + "duplicate across all custodians, and reads text in pictures.",
        TimeZone = TimeZoneInfo.Local.Id,
    };

    /// <summary>
    /// Every profile, Standard first, then the others by name. The file holding them
    /// is read afresh each time, so another process's changes are picked up.
    /// </summary>
    public static List<ProcessingProfile> All() =>
        Load().Profiles.OrderBy(p => !IsStandard(p.Name))
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>
    /// Blank or null names find nothing; otherwise the name is trimmed and compared ignoring case.
    /// </summary>
    public static ProcessingProfile? Find(string? name) => string.IsNullOrWhiteSpace(name) ? null
        : All().FirstOrDefault(p => p.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The profile a new run starts from.</summary>
    public static ProcessingProfile Default()
    {
        var saved = Load();
        // A Default naming a profile that is no longer in the file falls back to Standard instead
        // of failing.
        return saved.Profiles.FirstOrDefault(p => p.Name.Equals(saved.Default, StringComparison.OrdinalIgnoreCase))
            ?? saved.Profiles.First(p => IsStandard(p.Name));
    }

    /// <summary>
    /// Reads the file afresh, like Default.
    /// </summary>
    public static string DefaultName => Default().Name;

    public static bool IsStandard(string name) => name.Equals(StandardName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Saves a profile, under its existing name or a new one. The Standard profile
    /// keeps its name — copy it to get another. Throws when the name is taken by a
    /// different profile or left blank.
    /// </summary>
    public static void Save(ProcessingProfile profile, string? oldName = null)
    {
        // Trimmed before checking and comparing, so " Standard " and "Standard" count as one name.
        profile.Name = profile.Name.Trim();

        var problems = profile.Problems();
        if (problems is { Count: > 0 }) throw new InvalidOperationException(string.Join(" ", problems));

        // The lock covers this process only; the load-change-write is not guarded against another
        // process writing in between.
        lock (Gate)
        {
            var saved = Load(forChange: true);
            // Renaming Standard away is refused, but saving it under its own name, in any letter
            // case, is allowed.
            if (oldName is not null && IsStandard(oldName) && !IsStandard(profile.Name))
                throw new InvalidOperationException("The Standard profile keeps its name. Copy it to make one with another name.");
            // The name may match only the profile being replaced; with no oldName any match is a
            // clash. Saving "Weekend lab" with oldName "weekend LAB" passes.
            if (saved.Profiles.Any(p => p.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase)
                && (oldName is null || !p.Name.Equals(oldName, StringComparison.OrdinalIgnoreCase))))
                throw new InvalidOperationException($"There's already a profile called {profile.Name}.");

            if (oldName is not null)
            {
                saved.Profiles.RemoveAll(p => p.Name.Equals(oldName, StringComparison.OrdinalIgnoreCase));
                // The default follows a rename, so renaming the default profile keeps it the
                // default.
                if (saved.Default.Equals(oldName, StringComparison.OrdinalIgnoreCase)) saved.Default = profile.Name;
            }
            // A copy is stored, so later changes to the caller's object don't reach the saved list
            // before the next Save.
            saved.Profiles.Add(profile.Copy());
            Write(saved);
        }
    }

    /// <summary>Deletes a profile. Standard can't be deleted.</summary>
    public static void Delete(string name)
    {
        if (IsStandard(name)) throw new InvalidOperationException("The Standard profile can't be deleted.");
        lock (Gate)
        {
            var saved = Load(forChange: true);
            saved.Profiles.RemoveAll(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // Deleting the default hands the default back to Standard; deleting a name that isn't
            // there still rewrites the file unchanged.
            if (saved.Default.Equals(name, StringComparison.OrdinalIgnoreCase)) saved.Default = StandardName;
            Write(saved);
        }
    }

    /// <summary>Which profile a new run starts from.</summary>
    public static void SetDefault(string name)
    {
        lock (Gate)
        {
            var saved = Load(forChange: true);
            var found = saved.Profiles.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"There's no profile called {name}.");
            // The stored name takes the profile's own casing, not the caller's.
            saved.Default = found.Name;
            Write(saved);
        }
    }

    /// <summary>A free name off a base, not one of the existing profiles — for a copy
    /// of a profile, made before it has a name.</summary>
    public static string FreeName(string start)
    {
        // Names compare ignoring case, as everywhere else here: with "Copy" and "copy 2" taken,
        // FreeName("Copy") returns "Copy 3".
        var taken = All().Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(start)) return start;
        // Always ends, since the taken set is finite.
        for (var n = 2; ; n++)
            if (!taken.Contains($"{start} {n}")) return $"{start} {n}";
    }

    // When loading for a change, a locked or unreadable file throws instead of reading as empty,
    // so the change doesn't write an empty list over the saved profiles.
    static Saved Load(bool forChange = false)
    {
        Saved saved;
        try { saved = File.Exists(FilePath) ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath), Json) ?? new Saved() : new Saved(); }
        catch (System.Text.Json.JsonException) { saved = new Saved(); }      // a bad file reads as no file, not as an endless crash
        catch (IOException) when (!forChange) { saved = new Saved(); }
        catch (UnauthorizedAccessException) when (!forChange) { saved = new Saved(); }
        // A profile with a blank name could never be found, saved over or deleted by name, so it
        // is dropped on every read rather than carried back into the file.
        saved.Profiles.RemoveAll(p => string.IsNullOrWhiteSpace(p.Name));
        // Standard is put back whenever the file lacks it, so Default() can fall back to it with
        // First() and never finds the list without it, even for an empty, missing or unreadable
        // file.
        if (!saved.Profiles.Any(p => IsStandard(p.Name))) saved.Profiles.Insert(0, Standard());
        return saved;
    }

    static void Write(Saved saved)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
        // Writing to a side file and then moving it over the real one means a failed write leaves
        // the old profiles whole rather than a half-written file that Load would read as empty.
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(saved, Json));
        File.Move(temp, FilePath, overwrite: true);
    }

    private sealed class Saved
    {
        /// <summary>
        /// A file without a Default starts new runs from Standard.
        /// </summary>
        public string Default { get; set; } = StandardName;
        public List<ProcessingProfile> Profiles { get; set; } = new();
    }
}
