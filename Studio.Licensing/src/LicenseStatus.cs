namespace Studio.Licensing;

/// <summary>The verdict on the key saved on this computer, or on one just entered.</summary>
public sealed class LicenseStatus
{
    /// <summary>The license the key holds, or null when there is no key or it was refused.</summary>
    public License? License { get; init; }

    public EntitlementState State { get; init; }

    /// <summary>A key bound to this one computer, which never asks the seat server.</summary>
    public bool IsOffline => License?.Machine is { Length: > 0 };

    /// <summary>What is wrong with the key, in a sentence; null when nothing is.</summary>
    public string? Problem { get; init; }

    /// <summary>What the license is, in a sentence.</summary>
    public string Summary { get; init; } = "";
}
