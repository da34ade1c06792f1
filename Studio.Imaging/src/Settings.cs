namespace Studio.Imaging;

/// <summary>An RGB colour, for the footer/stamp bits — <c>System.Drawing</c> stays out of the settings.</summary>
public readonly record struct Rgb(byte R, byte G, byte B)
{
    public static Rgb Black => new(0, 0, 0);

    /// <summary>Roughly how luminous it is — doesn't need to be exact.</summary>
    public bool IsDark => 0.299 * R + 0.587 * G + 0.114 * B < 110;
}

/// <summary>Inches kept blank on each edge of the page.</summary>
public readonly record struct Edges(double Top, double Right, double Bottom, double Left)
{
    /// <summary>
    /// All four edges are zero.
    /// </summary>
    public static Edges None => default;
    public static Edges All(double inches) => new(inches, inches, inches, inches);
    /// <summary>
    /// Negative values count as zero here, so an edge set below zero leaves no margin.
    /// </summary>
    public bool IsZero => Top <= 0 && Right <= 0 && Bottom <= 0 && Left <= 0;
}
