namespace Studio.Licensing;

/// <summary>What a license key says, once its signature has been checked.</summary>
public sealed record License
{
    /// <summary>The number on the license, which the seat server knows the key by.</summary>
    public required string Id { get; init; }

    /// <summary>The firm or person it is licensed to.</summary>
    public string Licensee { get; init; } = "";

    public LicenseKind Kind { get; init; }

    /// <summary>How many people may work at a time.</summary>
    public int Seats { get; init; }

    /// <summary>The last day it works; null when it does not end.</summary>
    public DateOnly? Expires { get; init; }

    /// <summary>The machine code of the one computer an offline key works on; empty for a key that floats between computers.</summary>
    public string Machine { get; init; } = "";
}
