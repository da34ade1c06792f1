namespace Studio.Natives;

/// <summary>How reading a native file's words went.</summary>
public enum NativeTextStatus
{
    Read,
    NoText,
    NeedsOcr,
    PasswordProtected,
    Damaged,
    NotSupported,
    Missing,
}
