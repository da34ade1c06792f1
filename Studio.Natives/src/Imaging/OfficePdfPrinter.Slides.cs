using System.Runtime.InteropServices;

namespace Studio.Natives.Imaging;

public sealed partial class OfficePdfPrinter
{
    /// <summary>Opens the presentation read-only without a window, exports it to PDF (with its notes and hidden
    /// slides as asked), and closes it unsaved.
    /// </summary>
    private void PrintSlides(dynamic app, string source, string target)
    {
        // PowerPoint takes the password after the name; the unused one makes a protected file fail.
        var presentation = app.Presentations.Open(
            FileName: source + "::" + NoPassword, ReadOnly: -1 /* msoTrue */, Untitled: 0, WithWindow: 0);

        try {
            presentation.ExportAsFixedFormat(
                Path: target, FixedFormatType: 2 /* ppFixedFormatTypePDF */, Intent: 2 /* ppFixedFormatIntentPrint */,
                FrameSlides: 0,
                OutputType: _print.SpeakerNotes ? 5 /* ppPrintOutputNotesPages */ : 1 /* ppPrintOutputSlides */,
                PrintHiddenSlides: _print.HiddenSlides ? -1 : 0, IncludeDocProperties: false, KeepIRMSettings: true,
                DocStructureTags: false, BitmapMissingFonts: true, UseISO19005_1: false);
        }
        finally {
            presentation.Close();
            Marshal.FinalReleaseComObject(presentation);
        }
    }
}
