namespace Studio.Imaging.Searchable;

/// <summary>One benchmark result — a setting's recognition scores on a page or set of pages, and its speed.</summary>
public sealed record BenchmarkRow(
    string Setting, string Page, int Pages, double CharacterErrors, double WordErrors, double WordsFound, double Seconds, double PagesPerSecond);
