namespace Studio.Imaging;

/// <summary>Which pages a stamp is placed on.</summary>
public enum StampPages
{
    /// <summary>
    /// All is the first member and so the default value.
    /// </summary>
    All,
    FirstOnly,
    Odd,
    Even,
    Portrait,
    Landscape,
}
