namespace Studio.Formats;

/// <summary>
/// A report on how far an import has got. The Fraction is null when how far
/// is not known, so the progress bar can go indeterminate rather than
/// pretending to a percentage.
/// </summary>
public readonly record struct ImportProgress(long Records, double? Fraction, string Stage);
