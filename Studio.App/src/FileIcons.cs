/*
 * Maps a file extension to a pair of an icon glyph and a brush, for showing file types. Make
 * builds each static brush once, when the class is first used, and every call of For shares those
 * brushes. For cleans up the extension and then picks a pair through a single switch over
 * lower-case names. An extension that is empty or not listed gets a generic page glyph in gray.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Studio.App;

/// <summary>One icon and colour per file type, keyed by extension. Word processing is blue,
/// spreadsheets green, slide decks orange; the glyphs are Segoe MDL2 Assets code points.</summary>
public static class FileIcons
{
    private const string MailGlyph = "\uE715";
    private const string DocGlyph = "\uF000";
    private const string TableGlyph = "\uE80A";
    private const string SlidesGlyph = "\uE786";
    private const string PdfGlyph = "\uEA90";
    private const string PictureGlyph = "\uEB9F";
    private const string PageGlyph = "\uE7C3";
    private const string AudioGlyph = "\uE8D6";
    private const string VideoGlyph = "\uE714";
    private const string ArchiveGlyph = "\uE7B8";
    private const string CodeGlyph = "\uE943";
    private const string WebGlyph = "\uE774";
    private const string CalendarGlyph = "\uE787";
    private const string ContactGlyph = "\uE77B";
    private const string NotebookGlyph = "\uE82D";
    private const string DiagramGlyph = "\uE9F9";
    private const string DatabaseGlyph = "\uE8F1";
    private const string ModelGlyph = "\uF158";
    private const string ProgramGlyph = "\uE756";
    private const string FontGlyph = "\uE8D2";
    /// <summary>
    /// TextGlyph holds the same code point as DocGlyph, so plain text files and word-processing
    /// files share an icon and differ only by colour, gray against blue.
    /// </summary>
    private const string TextGlyph = "\uF000";

    /// <summary>
    /// Make parses the "#RRGGBB" string through ColorConverter, which throws on a string it can't
    /// parse. Because the brushes are static readonly fields, such a failure would appear as a type
    /// initializer error on the first use of FileIcons.
    /// </summary>
    private static Brush Make(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes the shared brush read-only, so any thread can use it and no caller can
        // change it for everyone else. Setting a property on a frozen brush throws instead.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The same brush can serve several types: Slate goes to XPS, e-books, models, programs, fonts
    /// and code, and Gray goes to text and to the fallback.
    /// </summary>
    private static readonly Brush Blue = Make("#185ABD");
    private static readonly Brush Green = Make("#217346");
    private static readonly Brush Orange = Make("#C43E1C");
    private static readonly Brush Red = Make("#D13438");
    private static readonly Brush Purple = Make("#7A4BA0");
    private static readonly Brush Gray = Make("#7A7A7A");
    private static readonly Brush Slate = Make("#4A5361");
    private static readonly Brush Mail = Make("#0F6CBD");
    private static readonly Brush Teal = Make("#00838F");
    private static readonly Brush Magenta = Make("#B4135E");
    private static readonly Brush Brown = Make("#8A6D3B");
    private static readonly Brush Web = Make("#0078D4");
    private static readonly Brush Pink = Make("#C239B3");
    private static readonly Brush Note = Make("#7719AA");
    private static readonly Brush Visio = Make("#3955A3");
    private static readonly Brush Access = Make("#A4373A");
    private static readonly Brush Publisher = Make("#077568");

    /// <summary>The glyph and colour for an extension, with or without its leading dot.</summary>
    public static (string Glyph, Brush Colour) For(string? extension)
    {
        // Null becomes empty, spaces are trimmed, every leading dot is removed and the rest is
        // lower-cased. For example, " .PDF " becomes "pdf", which gives (PdfGlyph, Red). Only one
        // extension is matched: "tar.gz" passed whole matches no arm and gets the default, while
        // "gz" gets the archive pair. "ts" appears only in the video arm, so it gets the video
        // icon, whereas "tsx" falls under code.
        return (extension ?? "").Trim().TrimStart('.').ToLowerInvariant() switch
        {
            "msg" or "eml" or "emlx" or "mbox" or "mbx" or "pst" or "ost" or "nsf" or "oft" => (MailGlyph, Mail),
            "doc" or "docx" or "docm" or "dot" or "dotx" or "dotm" or "odt" or "ott" or "rtf" or "wpd" or "wps" or "pages" or "hwp" => (DocGlyph, Blue),
            "xls" or "xlsx" or "xlsm" or "xlsb" or "xlt" or "xltx" or "xltm" or "csv" or "tsv" or "ods" or "ots" or "numbers" or "wk1" or "wk3" or "wk4" or "123" or "qpw" => (TableGlyph, Green),
            "ppt" or "pptx" or "pptm" or "pps" or "ppsx" or "ppsm" or "pot" or "potx" or "odp" or "otp" or "key" => (SlidesGlyph, Orange),
            "pdf" => (PdfGlyph, Red),
            "xps" or "oxps" => (PdfGlyph, Slate),
            "jpg" or "jpeg" or "jpe" or "jfif" or "png" or "gif" or "bmp" or "dib" or "tif" or "tiff" or "webp" or "heic" or "heif" or "svg" or "ico" or "emf" or "wmf" or "psd" or "ai" or "eps" or "raw" or "cr2" or "nef" or "arw" or "dng" or "jp2" or "avif" => (PictureGlyph, Purple),
            "mp3" or "wav" or "m4a" or "aac" or "wma" or "ogg" or "oga" or "flac" or "amr" or "aif" or "aiff" or "opus" or "mid" or "midi" => (AudioGlyph, Teal),
            "mp4" or "m4v" or "mov" or "avi" or "wmv" or "mkv" or "webm" or "flv" or "3gp" or "mpg" or "mpeg" or "ts" or "mts" or "m2ts" or "vob" => (VideoGlyph, Magenta),
            "zip" or "7z" or "rar" or "tar" or "gz" or "tgz" or "bz2" or "xz" or "cab" or "iso" or "zipx" or "lzh" => (ArchiveGlyph, Brown),
            "htm" or "html" or "xhtml" or "mht" or "mhtml" or "url" or "webarchive" => (WebGlyph, Web),
            "ics" or "vcs" => (CalendarGlyph, Pink),
            "vcf" => (ContactGlyph, Pink),
            "one" or "onepkg" => (NotebookGlyph, Note),
            "epub" or "mobi" or "azw" or "azw3" => (NotebookGlyph, Slate),
            "vsd" or "vsdx" or "vsdm" or "vdx" or "odg" => (DiagramGlyph, Visio),
            "pub" => (DocGlyph, Publisher),
            "mdb" or "accdb" or "db" or "sqlite" or "sqlite3" or "dbf" or "sdf" => (DatabaseGlyph, Access),
            "dwg" or "dxf" or "dwf" or "stl" or "obj" or "step" or "stp" or "igs" or "iges" or "skp" => (ModelGlyph, Slate),
            "exe" or "dll" or "msi" or "com" or "sys" or "apk" or "dmg" or "jar" => (ProgramGlyph, Slate),
            "ttf" or "otf" or "woff" or "woff2" or "fon" => (FontGlyph, Slate),
            "cs" or "js" or "mjs" or "jsx" or "tsx" or "py" or "java" or "c" or "cpp" or "cc" or "h" or "hpp" or "ps1" or "psm1" or "bat" or "cmd" or "sh" or "css" or "scss" or "less" or "json" or "xml" or "yaml" or "yml" or "toml" or "sql" or "php" or "rb" or "go" or "rs" or "vb" or "vbs" or "swift" or "kt" or "pl" or "r" or "m" or "lua" or "ini" or "cfg" or "conf" or "reg" or "properties" or "xsl" or "xslt" or "config" => (CodeGlyph, Slate),
            "txt" or "text" or "log" or "md" or "nfo" or "dat" or "lst" => (TextGlyph, Gray),
            _ => (PageGlyph, Gray),
        };
    }
}
