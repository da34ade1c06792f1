namespace Studio.Imaging.Production;

/// <summary>How each copy of a production set gets its Bates range.</summary>
public enum NumberingMode
{
    /// <summary>
    /// Members are listed without explicit values, so reordering them changes their numbers.
    /// </summary>
    PageLevel,
    DocumentLevel,
    Original,
    FromField,
}
