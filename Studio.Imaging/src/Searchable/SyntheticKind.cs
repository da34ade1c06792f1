namespace Studio.Imaging.Searchable;

/// <summary>Kinds of generated test pages.</summary>
public enum SyntheticKind
{
    /// <summary>
    /// Clean300 is the first member and so the default value.
    /// </summary>
    Clean300,
    Clean200,
    Skewed,
    NoisyScan,
    SmallPrint,
    Table,
    Fax,
}
