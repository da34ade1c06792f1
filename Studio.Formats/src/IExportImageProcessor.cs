using Studio.Core.Model;

namespace Studio.Formats;

/// <summary>
/// What an export does to each page image as it is copied (stamps, redactions, clean-up). The
/// caller hands one in through <see cref="ExportSettings.ImageProcessor"/>.
/// </summary>
public interface IExportImageProcessor
{
    /// <summary>Whether this page is to be written as a JPEG in place of its own image.</summary>
    bool PageAsJpeg(string source, int frame, Document doc, int pageIndex);

    /// <summary>Writes one page, with its changes, as a JPEG at <paramref name="target"/>.</summary>
    void WritePageJpeg(string source, int frame, string target, Document doc, int pageIndex);

    /// <summary>Copies <paramref name="source"/> to <paramref name="target"/> with the changes made to
    /// the document's pages it holds, given by their indexes.</summary>
    void Process(string source, string target, Document doc, IReadOnlyList<int> pageIndexes);
}
