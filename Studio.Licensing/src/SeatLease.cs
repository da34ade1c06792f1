using System.Security.Cryptography;
using System.Text.Json;

namespace Studio.Licensing;

/// <summary>
/// A signed promise from the licence server that one seat belongs to a named machine for a
/// named user until a date. The machine itself holds it.
/// </summary>
/// <remarks>
/// The server holds the count of seats and is the only thing that can add to it, so a copied
/// licence number buys nothing. The machine holds one signed proof of its own seat. That proof
/// is verified against a public key, so losing the connection for a while costs nothing.
/// Everything here is pure: no network, no files.
/// </remarks>
public sealed record SeatLease
{
    /// <summary>
    /// Property names are matched ignoring case, so a payload with any casing of the names still
    /// fills the record.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    public const string Prefix = "BDL1-";

    /// <summary>Which seat this is. The number on the licence. </summary>
    public required string KeyId { get; init; }

    /// <summary>The seat belongs to this machine and to nothing else. </summary>
    public required string Machine { get; init; }

    /// <summary>And only to the person who took it. </summary>
    public required string User { get; init; }

    public DateTimeOffset Issued { get; init; }

    public DateTimeOffset Expires { get; init; }

    /// <summary>True for a seat that was lent rather than kept.</summary>
    public bool Borrowed { get; init; }

    /// <summary>A borrowed seat whose lease runs for more than an hour, so it lives on the machine for a while.</summary>
    public bool KeptOffline => Borrowed && Expires - Issued > TimeSpan.FromHours(1);

    /// <summary>The seat still covers a machine at this moment. Past the end date the lease is void rather than degraded. </summary>
    public bool Covers(DateTimeOffset now) => now < Expires;

    /// <summary>
    /// All three must match, each ignoring case. A lease for the same machine but another user does
    /// not count.
    /// </summary>
    public bool IsFor(string keyId, string machine, string user) =>
        string.Equals(KeyId, keyId, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Machine, machine, StringComparison.OrdinalIgnoreCase)
        && string.Equals(User, user, StringComparison.OrdinalIgnoreCase);


    /// <summary>Read a lease and check its signature. Null when the text is not a lease, does not verify, or lacks a key, machine or user.</summary>
    public static SeatLease Read(string text, string publicKeyPem)
    {
        // All whitespace is dropped first, so a lease pasted across several lines or with stray
        // spaces still reads.
        var compact = new string((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (!compact.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            return null;

        // After the prefix there must be exactly one dot: payload, then signature. Base64url never
        // produces a dot, so the split is unambiguous.
        var parts = compact[Prefix.Length..].Split('.');
        if (parts.Length != 2)
            return null;

        try
        {
            var payload = FromBase64Url(parts[0]);
            var sig = FromBase64Url(parts[1]);

            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            // The signature is checked over the raw payload bytes before any parsing, so unsigned
            // JSON is never deserialized.
            if (!key.VerifyData(payload, sig, HashAlgorithmName.SHA256))
                return null;

            var lease = JsonSerializer.Deserialize<SeatLease>(payload, Json);
            // Required members do not stop empty strings, so a lease with an empty key, machine or
            // user is refused here.
            return lease is { KeyId.Length: > 0, Machine.Length: > 0, User.Length: > 0 } ? lease : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or CryptographicException or ArgumentException)
        {
            // Bad base64, a bad PEM, a malformed signature or bad JSON all become null rather than
            // throwing.
            return null;
        }
    }

    /// <summary>Write one, signed with the private key.</summary>
    internal static string Create(SeatLease lease, string privateKeyPem)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(privateKeyPem);
        // These exact bytes are signed, and Read verifies the same bytes, so nothing is
        // re-serialized before checking.
        var payload = JsonSerializer.SerializeToUtf8Bytes(lease);
        var sig = key.SignData(payload, HashAlgorithmName.SHA256);
        return Prefix + Base64Url(payload) + "." + Base64Url(sig);
    }

    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string text)
    {
        var padded = text.Replace('-', '+').Replace('_', '/');
        // Restores the padding Base64Url dropped. For example, length 10 gets two '=' to make 12,
        // and length 8 gets none.
        padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
        return Convert.FromBase64String(padded);
    }
}
