namespace Studio.Imaging;

/// <summary>Which pages a rotation applies to.</summary>
public enum RotateWhich
{
    /// <summary>
    /// All is the first member and so the default value.
    /// </summary>
    All,
    Landscape,
    Portrait,
}
