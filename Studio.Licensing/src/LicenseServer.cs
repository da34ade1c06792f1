namespace Studio.Licensing;

/// <summary>Where the seat server is, and the key its leases are checked against.</summary>
public static class LicenseServer
{
    public static readonly Uri Url = new("https://valvarex.example/");

    /// <summary>Pinned, not fetched. Its private half is not on this computer, so no lease made here verifies.</summary>
    public const string LeasePublicKey = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEfzmyVdQTAD1GFY6Hp99BR/5g002+
        Z1cIQpDQDdH2/WhAgrihFWy7rDHnZ38QM3awFJKLlSrs2KUd0hE5eQeu9g==
        -----END PUBLIC KEY-----
        """;
}
