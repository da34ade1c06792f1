using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Studio.Relativity.Connections;

/// <summary>
/// Protects secrets with Data Protection, so only the same Windows account on the same machine can read them again.
/// </summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    // Entropy keeps the protected text from being read by other programs running under the same account.
    private static readonly byte[] Entropy = "Contoso Review / Case Workbench / Relativity connections"u8.ToArray();

    /// <summary>
    /// Protects a secret for the same Windows account on the same machine.
    /// </summary>
    public string Protect(string secret)
    {
        // Base64 makes the protected bytes safe to store as a JSON string.
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Reads back a secret protected by <see cref="Protect"/>.
    /// </summary>
    public string Unprotect(string protectedSecret)
    {
        byte[] bytes;
        // Text that isn't Base64 is reported as a CryptographicException, so TryUnprotect treats
        // it like any other secret it can't unlock.
        try { bytes = Convert.FromBase64String(protectedSecret); }
        catch (FormatException ex) { throw new CryptographicException("The saved secret is damaged.", ex); }

        return Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser));
    }
}

/// <summary>
/// Saves and reads the connections for this machine and sign-in.
/// </summary>
/// <remarks>
/// The connections are saved as JSON under the roaming application folder, with their secrets protected by the <see cref="ISecretProtector"/>.
/// </remarks>
public sealed class ConnectionStore
{
    /// <summary>
    /// Where the connections are saved by default.
    /// </summary>
    public static string DefaultPath => Path.Combine(Studio.Core.AppFolders.Roaming, "Begdocs", "connections.json");

    /// <summary>
    /// The JSON file this store reads and writes.
    /// </summary>
    public string FilePath { get; }

    private readonly ISecretProtector _protector;

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public ConnectionStore(string? path = null, ISecretProtector? protector = null)
    {
        // A null path falls back to the roaming file, and a null protector falls back to DPAPI,
        // which works only on Windows.
        FilePath = path ?? DefaultPath;
        _protector = protector ?? new DpapiSecretProtector();
    }

    private sealed class StoreFile
    {
        public int Version { get; set; } = 1;

        public List<StoredConnection> Connections { get; set; } = [];
    }

    private sealed class StoredConnection
    {
        public string Name { get; set; } = "";

        public string Host { get; set; } = "";

        public RelativityPlatform Platform { get; set; }

        public RelativityAuthKind Auth { get; set; }

        public string? ClientId { get; set; }

        public string? UserName { get; set; }

        public string? ProtectedClientSecret { get; set; }

        public string? ProtectedPassword { get; set; }

        public string? ApiAddress { get; set; }

        public string? SignInAddress { get; set; }
    }

    /// <summary>
    /// Every saved connection, by name, with the secrets that could be read back.
    /// </summary>
    public IReadOnlyList<ConnectionProfile> List() =>
        ReadFile().Connections.Select(ToProfile).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// The saved connection with this name, with the secrets that could be read back.
    /// </summary>
    public ConnectionProfile? Find(string name) =>
        List().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Saves a connection, with its secrets protected.
    /// </summary>
    /// <remarks>
    /// Replaced in place when <paramref name="previousName"/> names an existing one, so renaming a connection keeps the order of the list.
    /// </remarks>
    public void Save(ConnectionProfile profile, string? previousName = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (string.IsNullOrWhiteSpace(profile.Name)) throw new ArgumentException("Give the connection a name.");

        StoreFile file = ReadFile();
        // With no previous name, the lookup is by the new name, so saving an existing connection
        // again replaces it rather than failing as a duplicate.
        string lookup = previousName ?? profile.Name;
        StoredConnection? existing = file.Connections.FirstOrDefault(c => string.Equals(c.Name, lookup, StringComparison.OrdinalIgnoreCase));
        StoredConnection? nameTaken = file.Connections.FirstOrDefault(c => string.Equals(c.Name, profile.Name, StringComparison.OrdinalIgnoreCase));
        // A duplicate is allowed only when the matching entry is the one being replaced, as in
        // renaming one connection to a different case of its own name.
        if (nameTaken is not null && !ReferenceEquals(nameTaken, existing))
            throw new InvalidOperationException("A connection called “" + profile.Name + "” already exists.");

        var replacement = new StoredConnection
        {
            Name = profile.Name.Trim(),
            Host = profile.Host.Trim(),
            Platform = profile.Platform,
            Auth = profile.Auth,
            ClientId = profile.ClientId.Trim(),
            UserName = string.IsNullOrWhiteSpace(profile.UserName) ? null : profile.UserName.Trim(),
            ApiAddress = string.IsNullOrWhiteSpace(profile.ApiAddress) ? null : profile.ApiAddress.Trim(),
            SignInAddress = string.IsNullOrWhiteSpace(profile.SignInAddress) ? null : profile.SignInAddress.Trim(),

            // A blank secret keeps whatever is already saved, so editing the host doesn't ask for a password again.
            ProtectedClientSecret = string.IsNullOrEmpty(profile.ClientSecret) ? existing?.ProtectedClientSecret : _protector.Protect(profile.ClientSecret),
            ProtectedPassword = string.IsNullOrEmpty(profile.Password) ? existing?.ProtectedPassword : _protector.Protect(profile.Password)
        };

        // IndexOf finds the exact object from this read, so the replacement keeps its place in the
        // list.
        if (existing is not null) file.Connections[file.Connections.IndexOf(existing)] = replacement;
        else file.Connections.Add(replacement);
        WriteFile(file);
    }

    private ConnectionProfile ToProfile(StoredConnection c)
    {
        var profile = new ConnectionProfile
        {
            Name = c.Name,
            Host = c.Host,
            Platform = c.Platform,
            Auth = c.Auth,
            ClientId = c.ClientId ?? "",
            UserName = c.UserName,
            ApiAddress = c.ApiAddress,
            SignInAddress = c.SignInAddress
        };
        // Each secret is read back on its own. A failure on either one sets SecretNeedsReentry,
        // and the other may still come back.
        profile.ClientSecret = TryUnprotect(c.ProtectedClientSecret, profile);
        profile.Password = TryUnprotect(c.ProtectedPassword, profile);
        return profile;
    }

    /// <summary>
    /// Reads back a protected secret, or gives null and marks the profile when it can't be unlocked here.
    /// </summary>
    private string? TryUnprotect(string? value, ConnectionProfile? profile)
    {
        // A secret that was never saved is null without marking the profile, so only a saved
        // secret that can't be read asks for it again.
        if (string.IsNullOrEmpty(value)) return null;
        try { return _protector.Unprotect(value); }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
        {
            if (profile is not null) profile.SecretNeedsReentry = true;
            return null;
        }
    }

    /// <summary>
    /// Removes a connection and its protected secrets.
    /// </summary>
    /// <returns>True when something was removed.</returns>
    public bool Delete(string name)
    {
        StoreFile file = ReadFile();
        // Every entry whose name matches without regard to case is removed, not just the first.
        bool removed = file.Connections.RemoveAll(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) > 0;
        if (removed) WriteFile(file);
        return removed;
    }

    private StoreFile ReadFile()
    {
        // A missing file reads as an empty list. Nothing is written until the first save or
        // delete.
        if (!File.Exists(FilePath)) return new StoreFile();
        try
        {
            using FileStream stream = File.OpenRead(FilePath);
            // A file holding JSON null reads as empty. Errors other than JsonException, such as
            // I/O errors, pass out unchanged.
            return JsonSerializer.Deserialize<StoreFile>(stream, Json) ?? new StoreFile();
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The saved Relativity connections file is damaged (" + FilePath + "). Rename or delete it to start again.", ex);
        }
    }

    private void WriteFile(StoreFile file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The data is written to a side file first and then moved over the old one, so a failure
        // part way through leaves the previous file whole.
        string temp = FilePath + ".tmp";
        // The file is written without a byte-order mark.
        File.WriteAllText(temp, JsonSerializer.Serialize(file, Json), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        File.Move(temp, FilePath, overwrite: true);
    }
}
