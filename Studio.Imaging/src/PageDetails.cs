namespace Studio.Imaging;

// <summary>
// Information about a single page - <c>PageDetails</c>. This is returned
// by <see cref="PageReader.Describe" /> for one page of a single-page or multi-page file.
//
// <para><c>Bits</c> is the number of bits per pixel - so 1 for bitonal, 8 for greyscale,
// and 24 for full colour. It is empty for a PDF page.</para>
//
// <para><c>Compression</c> comes from the TIFF compression tag (property 259) where it exists,
// and otherwise from the format for JPEG and PNG. It is left empty when neither tells.</para>
// </summary>
public sealed record PageDetails(string Format, int Width, int Height, int Dpi, int? Bits, string? Compression);
