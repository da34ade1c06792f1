using Studio.Core.Model;
using Studio.Scripting;
using System.ComponentModel;

namespace Studio.Imaging.Scripts;

/// <summary>
/// Saves each document's pages as a single PDF or multi-page TIFF (one file per document), or as
/// single-page TIFFs or JPEGs (one file per page), and points each document at the new files.
/// </summary>
[Script("Convert Images",
    Category = "Image Tools", Version = "1.0", Tool = true,
    Id = "Studio.Imaging.ConvertImages",
    Description = "Saves the pages as PDFs or multi-page TIFFs (one file per document), "
        + "or as single-page TIFFs or JPEGs (one file per page), and points the documents at the new files.")]
public sealed class ConvertImages : Script<ConvertImages.Options>
{
    /// <summary>
    /// The numeric values are fixed explicitly, so reordering the members doesn't change them.
    /// </summary>
    public enum Output
    {
        [Description("PDF, one file per document")]
        Pdf = 0,
        [Description("Multi-page TIFF, one file per document")]
        MultiTiff = 1,
        [Description("Single-page TIFFs, one file per page")]
        SingleTiff = 2,
        [Description("JPEGs, one file per page")]
        Jpeg = 3,
    }

    public sealed class Options : ImageScriptOptions
    {
        [Option("Save as", Order = 1)]
        public Output To { get; set; }

        [Option("Color", Order = 2,
            Help = "Automatic: for TIFFs, each page is checked; pages with color are saved as JPEGs and the rest as "
                + "black-and-white Group IV TIFFs, as Relativity requires. For PDFs, black-and-white pages stay black "
                + "and white and color pages stay in color. JPEGs are always color.")]
        public PageColour Colour { get; set; }

        [Option("Dots per inch for PDF pages", Order = 3,
            Help = "When a PDF page has to become a picture (for a TIFF or JPEG, or black and white), it's drawn at this resolution.")]
        public int PdfDpi { get; set; } = 300;

        public override IEnumerable<string> Check(ScriptContext context)
        {
            // Problems from the base options come first, ahead of the ones checked here.
            foreach (var problem in base.Check(context))
                yield return problem;

            // Both ends are inclusive, so 72 and 600 are accepted.
            if (PdfDpi < 72 || PdfDpi > 600)
                yield return "The dots per inch for PDF pages must be between 72 and 600.";

            // Only TIFF output is refused with forced colour; Automatic and Black and white pass,
            // and PDF and JPEG output accept any colour setting.
            if (To is Output.MultiTiff or Output.SingleTiff && Colour == PageColour.Colour)
                yield return "Relativity doesn't accept color TIFFs. Choose Automatic (color pages become JPEGs) or Black and white.";
        }
    }

    public ConvertImages()
    {

    }

    /// <summary>
    /// One document and the files its pages are saved to. Each file holds a group of pages; a group
    /// with per-page targets (single-page output) lists them besides its main target.
    /// </summary>
    private sealed record Job(
        ScriptDocument Document,
        List<(int[] Pages, PageSource[] Sources, string Target, string[] Targets)> Files);

    /// <summary>
    /// The file to save to: the target itself when nothing is there yet, otherwise the target's name
    /// with a random suffix added.
    /// </summary>
    internal static string rn(string target)
    {
        // A target that doesn't exist yet is used as given; the check and the later write are
        // separate steps.
        if (!File.Exists(target)) return target;
        // Appends eight hex characters of a new GUID after ".new-", so "a.tif" becomes something
        // like "a.tif.new-1f3c9a2b"; the original file stays in place and the result no longer
        // ends in the target's extension.
        return target + ".new-" + Guid.NewGuid().ToString("N")[..8];
    }

}
