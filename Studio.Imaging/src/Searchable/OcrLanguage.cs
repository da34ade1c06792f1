namespace Studio.Imaging.Searchable;

/// <summary>One language the searchable PDFs' text layer can read.</summary>
/// <param name="Name">What the user sees.</param>
/// <param name="WindowsTag">The Windows OCR language tag (its prefix, so "en" matches "en-US").</param>
/// <param name="TesseractCode">The traineddata code Tesseract's <c>+</c>-stacked language string uses.</param>
public sealed record OcrLanguage(string Name, string WindowsTag, string TesseractCode);
