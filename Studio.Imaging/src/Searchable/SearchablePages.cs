namespace Studio.Imaging.Searchable;

/// <summary>A page of the finished PDF plus the words OCR found on it.</summary>
public abstract record SearchablePage(OcrPage? Words);

/// <summary>A page picture drawn at <paramref name="DpiX"/>/<paramref name="DpiY"/>.</summary>
public sealed record ImagePage(PageImage Image, float DpiX, float DpiY, OcrPage? Words) : SearchablePage(Words);
