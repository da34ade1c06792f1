namespace Studio.Licensing;

/// <summary>What a licence is for, which changes what an expiry date means</summary>
public enum LicenseKind
{
    /// <summary>paid for, runs on past its maintenance date</summary>
    Perpetual,

    /// <summary>rent</summary>
    Subscription,

    /// <summary>Trial, expires in any case</summary>
    Evaluation,

    /// <summary>Not for sale</summary>
    Internal,
}
