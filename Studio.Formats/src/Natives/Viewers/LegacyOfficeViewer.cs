using System.Text;

namespace Studio.Formats.Natives.Viewers;

/// <summary>Word and PowerPoint 97-2003 files, shown as their text: paragraphs, or slide by slide.</summary>
internal static class LegacyOfficeViewer
{
    public static NativeRendering Word(string path)
    {
        var text = LegacyWordReader.Read(File.ReadAllBytes(path));
        if (text.Encrypted)
            return FileKinds.Unknown(path, "This document is protected with a password, so it can't be shown here. Use the open button above to open it in Word.");
        var body = new StringBuilder(ViewerKit.Facts(path)).Append("<div class='odt'>");
        foreach (var paragraph in text.Paragraphs) body.Append("<p>").Append(ViewerKit.E(paragraph)).Append("</p>");
        return ViewerKit.Html(Path.GetFileName(path), body.Append("</div>").ToString(), "Text from the Word 97-2003 document; formatting isn't shown.");
    }

    public static NativeRendering PowerPoint(string path)
    {
        var slides = LegacyPowerPointReader.Read(File.ReadAllBytes(path));
        var body = new StringBuilder(ViewerKit.Facts(path, [("Slides", slides.Count.ToString(System.Globalization.CultureInfo.InvariantCulture))]));
        for (var i = 0; i < slides.Count; i++)
        {
            body.Append($"<div class='msg'><h2>Slide {i + 1}</h2>");
            foreach (var line in slides[i]) body.Append("<p>").Append(ViewerKit.E(line)).Append("</p>");
            body.Append("</div>");
        }
        return ViewerKit.Html(Path.GetFileName(path), body.ToString(), "Text from the PowerPoint 97-2003 slides; pictures and layout aren't shown.");
    }
}
