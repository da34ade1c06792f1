namespace Studio.Processing.Unpack;

/// <summary>The broad cause of an item not being unpacked.</summary>
public enum FailureKind
{
    /// <summary>Encrypted and no password worked.</summary>
    PasswordProtected,
    /// <summary>Cannot be opened or listed.</summary>
    Corrupt,
    /// <summary>A structure that is not supported.</summary>
    Unsupported
}
