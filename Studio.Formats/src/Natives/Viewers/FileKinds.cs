using System.Text;

namespace Studio.Formats.Natives.Viewers;

/// <summary>What a file is called by its kind, and the page shown for a file no viewer can show.</summary>
internal static class FileKinds
{
    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = "PDF document", [".doc"] = "Word 97-2003 document", [".docx"] = "Word document", [".docm"] = "Word document with macros",
        [".rtf"] = "Rich Text document", [".txt"] = "Text file", [".xls"] = "Excel 97-2003 workbook", [".xlsx"] = "Excel workbook",
        [".xlsm"] = "Excel workbook with macros", [".csv"] = "Comma-separated values", [".ppt"] = "PowerPoint 97-2003 presentation",
        [".pptx"] = "PowerPoint presentation", [".msg"] = "Outlook message", [".eml"] = "E-mail message", [".mbox"] = "Mailbox",
        [".pst"] = "Outlook data file", [".ost"] = "Outlook offline data file", [".htm"] = "Web page", [".html"] = "Web page",
        [".xml"] = "XML document", [".json"] = "JSON data", [".zip"] = "Zip archive", [".7z"] = "7-Zip archive", [".rar"] = "RAR archive",
        [".tif"] = "TIFF image", [".tiff"] = "TIFF image", [".jpg"] = "JPEG image", [".jpeg"] = "JPEG image", [".png"] = "PNG image",
        [".gif"] = "GIF image", [".bmp"] = "Bitmap image", [".mp3"] = "MP3 audio", [".wav"] = "WAV audio", [".mp4"] = "MP4 video",
        [".mov"] = "QuickTime movie", [".one"] = "OneNote section", [".pub"] = "Publisher document", [".vsd"] = "Visio drawing",
        [".vsdx"] = "Visio drawing", [".mpp"] = "Project plan", [".accdb"] = "Access database", [".mdb"] = "Access database",
        [".exe"] = "Program", [".dll"] = "Program library", [".msi"] = "Program installer", [".lnk"] = "Windows shortcut",
        [".ics"] = "Calendar", [".vcf"] = "Contact card", [".odt"] = "OpenDocument text", [".ods"] = "OpenDocument spreadsheet",
        [".odp"] = "OpenDocument presentation", [".pages"] = "Pages document", [".numbers"] = "Numbers spreadsheet", [".key"] = "Keynote presentation",
    };

    /// <summary>A file's kind as a reader would say it: "Word document", or "ABC file" for a kind not listed.</summary>
    public static string Describe(string path)
    {
        var ext = Path.GetExtension(path);
        return Names.TryGetValue(ext, out var name) ? name : ext.Length > 1 ? ext[1..].ToUpperInvariant() + " file" : "File";
    }

    /// <summary>A file no viewer shows: why, its facts, and its first bytes as hex.</summary>
    public static NativeRendering Unknown(string path, string? why = null)
    {
        why ??= "This kind of file can't be shown here. Use the open button above to see it in its own program.";
        string? hex = null;
        if (File.Exists(path))
        {
            var head = ViewerKit.Head(path, 512);
            var dump = new StringBuilder();
            for (var at = 0; at < head.Length; at += 16)
            {
                var row = head.AsSpan(at, Math.Min(16, head.Length - at));
                dump.Append($"{at:X4}  ").Append(string.Join(' ', row.ToArray().Select(b => b.ToString("X2"))).PadRight(48))
                    .Append("  ").Append(new string(row.ToArray().Select(b => b is >= 0x20 and < 0x7F ? (char)b : '.').ToArray())).Append('\n');
            }
            if (dump.Length > 0) hex = "<pre class='hex'>" + ViewerKit.E(dump.ToString()) + "</pre>";
        }
        return ViewerKit.Info(path, why, hex);
    }
}
