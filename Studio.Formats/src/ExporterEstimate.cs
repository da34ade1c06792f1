using System.Globalization;
using System.Linq;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Formats;

public static partial class Exporter
{
    /// <summary>
    /// One document's text, read off its source file.
    /// </summary>
    private static string ReadText(string? path)
    {
        // A text file that is missing or can't be read gives an empty value, not an error.
        if (path is null || !File.Exists(path)) return "";
        try
        {
            using var reader = new StreamReader(path, TextEncodings.Detect(path), true);
            return reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>
    /// A column's value for one document, or for one of its pages when <paramref name="page" /> is given.
    /// </summary>
    private static string Value(string source, Document doc, RowFiles r, int? page, Dictionary<string, FamilyInfo>? families,
        Dictionary<string, Field> fields, ExportSettings s)
    {
        string YesNo(bool o) => o ? s.YesText : s.NoText;
        var pages = r.Pages;
        var family = families?.GetValueOrDefault(doc.DocId);

        // These columns come first, so a field with one of these names never overrides them.
        switch (source.ToUpperInvariant())
        {
            case "DOCID": return doc.DocId;
            case "BEGBATES": return pages.Count > 0 ? pages[0].Identifier : doc.DocId;
            case "ENDBATES": return pages.Count > 0 ? pages[^1].Identifier : doc.DocId;
            case "PAGECOUNT": return pages.Count.ToString(CultureInfo.InvariantCulture);
            case "TEXTPATH": return r.Text ?? "";
            case "BEGATTACH": return family?.Beg ?? "";
            case "ENDATTACH": return family?.End ?? "";
            case "PARENTDOCID": return doc.ParentDocId ?? "";
            case "NATIVEPATH": return r.Native ?? "";
        }

        // The column names a field exactly ("First Name", say).
        if (fields.TryGetValue(source, out var field))
        {
            return Format(doc[field.Name], s, s.FieldMasks.GetValueOrDefault(field.Name));
        }

        switch (source.ToUpperInvariant())
        {
            // The family's first page; for a document with no family, its own.
            case "GROUPID": return family?.Beg ?? (pages.Count > 0 ? pages[0].Identifier : doc.DocId);
            case "ATTACHRANGE":
                // A document with a family of one gets no range.
                if (family is null || family.Members <= 1) return "";
                return family.Beg + " - " + family.End;
            case "ATTACHIDS":
                return family is null ? "" : string.Join(s.DataFormat.MultiValueSeparator, family.Children);
            case "NUMATTACH":
                return (family?.Children.Count ?? 0).ToString(CultureInfo.InvariantCulture);
            // A document counts as an attachment whenever it has a parent id, even if that parent
            // isn't in the project.
            case "ISATTACH": return YesNo(doc.ParentDocId != null);
            case "ISPARENT": return YesNo(family?.Children is { Count: > 0 });
            case "PAGEFILENAMES":
                // A single page row lists only its own page's file; otherwise every distinct file
                // name is listed once, in page order.
                return string.Join(s.DataFormat.MultiValueSeparator, pages
                    .Skip(page ?? 0).Take(page is null ? pages.Count : 1)
                    .Select(p => p.ImagePath is null ? "" : Path.GetFileName(p.ImagePath)).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
            case "HASNATIVE": return YesNo(r.NativeSource != null);
            case "FILENAME": return r.NativeSource is null ? "" : Path.GetFileName(r.NativeSource);
            case "FILEEXT": return r.NativeSource is null ? "" : (r.NativeExtension ?? Path.GetExtension(r.NativeSource)).TrimStart('.').ToUpperInvariant();
            // The redacted copy's, where there is one, since that's the file the export copies.
            case "FILESIZE": return SizeOf(r.RedactedNative ?? r.NativeSource);
            case "NATIVEMD5": return Md5(r.RedactedNative ?? r.NativeSource);
            case "NATIVEREDACTED": return YesNo(r.NativeRedacted);
            case "HASTEXT": return YesNo(r.TextSource != null);
            case "TEXTSIZE": return SizeOf(r.TextSource);
            // What the text file holds.
            case "TEXTCONTENTS": return ReadText(r.TextSource);
            case "TEXTMD5": return Md5(r.TextSource);
            case "HASIMAGES": return YesNo(pages.Count > 0);
            case "PAGEID":
                // A page index past the end falls back to the first page.
                return pages.Count == 0 ? doc.DocId : (page is { } q && q < pages.Count ? pages[q] : pages[0]).Identifier;
            // Page numbers start at one, and a document row is page 1.
            case "PAGENUMBER": return ((page ?? 0) + 1).ToString(CultureInfo.InvariantCulture);
            case "LOADORDER": return doc.LoadOrder.ToString(CultureInfo.InvariantCulture);
            default: return "";
        }
    }

    /// <summary>
    /// A file's size in bytes, or nothing when it isn't there; the column is blank for a file the
    /// database names but the disk doesn't have.
    /// </summary>
    private static string SizeOf(string? path)
    {
        if (path is null) return "";
        try
        {
            var f = new FileInfo(path);
            return f.Exists ? f.Length.ToString(CultureInfo.InvariantCulture) : "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return ""; }
    }

    /// <summary>
    /// A file's MD5, uppercase hex with no separators, or nothing when it isn't there.
    /// </summary>
    private static string Md5(string? path)
    {
        if (path is null || !File.Exists(path)) return "";
        try
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(System.Security.Cryptography.MD5.HashData(stream));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>
    /// The names EDRM's XML file has elements of its own for; anything else is put in its MetaData part.
    /// </summary>
    private static bool IsEdrmBuiltIn(string source)
    {
        // Matched without regard to case, the same way Value matches its column names.
        var upper = source.ToUpperInvariant();
        return upper is "DOCID" or "PARENTDOCID" or "NATIVEPATH" or "TEXTPATH";
    }

    /// <summary>
    /// A field's value for the EDRM file: a date as an ISO date, a number as its digits, a yes/no
    /// as true or false, a list joined with semicolons.
    /// </summary>
    private static string EdrmValue(object? value) => value switch
    {
        null => "",
        string t => t,
        string[] ss => string.Join("; ", ss),
        bool b => b ? "true" : "false",
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        TimeOnly t => t.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
        DateTime d => d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };
}
