namespace Studio.Core.Pii;

/// <summary>A kind of personal or health detail the scanner can find.</summary>
public enum PiiKind
{
    Ssn,
    CreditCard,
    BankAccount,
    Phone,
    Email,
    DateOfBirth,
    DriversLicense,
    Passport,
    Medicare,
    MedicalRecord,
    ProviderNumber,
    Diagnosis,
}

/// <summary>One detail found in a text: its kind, the text as written, where it stands, and a masked form for reports.</summary>
public sealed record PiiHit(PiiKind Kind, string Value, int Index, int Length)
{
    /// <summary>The value with all but its last four letters and digits starred out (an email keeps its first letter and its domain).</summary>
    public string Masked => PiiScanner.Mask(Kind, Value);
}
