using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Imaging.Scripts;

namespace Studio.Imaging;

/// <summary>
/// The sticker a run's exhibit mark puts on a document's pages.
/// </summary>
public static class ExhibitMarks
{
    /// <summary>The sticker a document's exhibit carries on <paramref name="pageIndex"/>, or null.</summary>
    /// <remarks>
    /// A value the document can't give by that name draws nothing rather than failing the building of a bundle.
    /// </remarks>
    public static Sticker? StickerFor(ExhibitMark mark, Document doc, int pageIndex) =>
        StickerFor(mark, pageIndex, name =>
        {
            // Only these two failures are turned into an empty band; any other still stops the
            // bundle.
            try { return ExportImages.Value(doc, pageIndex, name); }
            catch (ArgumentException) { return null; }
            catch (KeyNotFoundException) { return null; }
        });

    /// <summary>
    /// The sticker an exhibit's copy carries on <paramref name="pageIndex"/>, given the document's own words for a band.
    /// This overload is the test seam: a sticker from a page without opening one.
    /// </summary>
    public static Sticker? StickerFor(ExhibitMark mark, int pageIndex, Func<string, string?> value)
    {
        var style = ExhibitMarkStyle.FromJson(mark.Style);
        // Negative pages never get a sticker, and first-page designs skip every other page.
        if (pageIndex < 0 || style.Design.Pages == ExhibitPages.FirstPage && pageIndex != 0) return null;

        // The words typed with the run win over the document's own; a band the run left empty
        // takes the document's value.
        var sticker = ExhibitStamps.StickerFor(style.Design, mark.Label, name =>
            (name.ToUpperInvariant() switch
            {
                "CASE" => style.Case,
                "WITNESS" => style.Witness,
                "DATE" => style.Date,
                "REPORTER" => style.Reporter,
                _ => null,
            }) is var written && !string.IsNullOrWhiteSpace(written) ? written : value(name));

        // A sticker with nothing to draw is given as null so callers add no edit.
        return sticker.IsEmpty ? null : sticker;
    }

    /// <summary>Burns a run's sticker into the pages of an image file, and saves it in place.</summary>
    /// <remarks>
    /// <paramref name="pageIndexes"/> gives each frame's page in the document; a frame without a sticker is left as it is.
    /// </remarks>
    public static int BurnInto(string file, ExhibitMark mark, Document doc, IReadOnlyList<int> pageIndexes) =>
        ImageEditor.ProcessInPlace(file, f =>
        {
            // Frames past the list's end are left alone rather than failing.
            if (f >= pageIndexes.Count || StickerFor(mark, doc, pageIndexes[f]) is not { } sticker) return null;
            return new PageEdit { Stickers = [sticker] };
        });

    /// <summary>Whether a run's sticker is printed in colour.</summary>
    public static bool InColour(ExhibitMark mark) => ExhibitMarkStyle.FromJson(mark.Style).Design.HasColour;
}
