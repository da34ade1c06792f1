/*
 * Copies Office document properties into a dictionary keyed by field name, from either of two
 * sources. ReadOpenXml opens a zip package, reads its core, app and custom property parts, and
 * scans part names and bodies for comments, tracked changes, hidden content, notes and embeddings.
 * ReadCompound takes a compound file's two summary property set streams and decodes each one with
 * PropertySet. Property values go through Put and PutDate, which skip blank text, non-positive
 * numbers and unset dates, so a value already in the dictionary is not overwritten by an empty
 * one.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Studio.Formats.Natives;

namespace Studio.Formats.Metadata;

/// <summary>
/// The document properties Office keeps: docProps/core.xml, app.xml and custom.xml in a Word,
/// Excel or PowerPoint package, and the SummaryInformation property sets in an older compound file.
/// </summary>
internal static class OfficeProperties
{
    /// <summary>Puts a value under its field name, trimmed, when there is one.</summary>
    public static void Put(IDictionary<string, object> into, string name, string? value)
    {
        // Blank or whitespace-only text is skipped, which leaves any earlier value under that name
        // in place; otherwise the trimmed text replaces it.
        if (!string.IsNullOrWhiteSpace(value)) into[name] = value.Trim();
    }

    private static void Put(IDictionary<string, object> into, string name, long? value)
    {
        // Only positive numbers are stored; null, zero and negative values leave the dictionary as
        // it was.
        if (value is > 0) into[name] = value.Value;
    }

    /// <summary>
    /// The test for a year above 1601 drops null and every date in 1601 itself, including the zero
    /// point of a file time.
    /// </summary>
    private static void PutDate(IDictionary<string, object> into, string name, DateTime? utc)
    {
        // Office writes a date it never set as the start of its calendar.
        if (utc is { Year: > 1601 } d) into[name] = MetadataFields.FormatDate(d);
    }

    public static void ReadOpenXml(string path, IDictionary<string, object> values, bool utcDates)
    {
        // Every local helper below reads from this open archive, so all of them must run before it
        // is disposed when the method returns.
        using var zip = ZipFile.OpenRead(path);
        // A missing part gives a null root, and each reader below passes null through, so a
        // package without docProps/app.xml adds none of those fields.
        XElement? Part(string name) => zip.GetEntry(name) is { } e ? XDocument.Load(e.Open()).Root : null;
        string? Text(XElement? root, string name) => root?.Elements().FirstOrDefault(x => x.Name.LocalName == name)?.Value;
        // A stamp with no zone is taken as UTC and one with a zone is converted to UTC; for
        // example, 2020-05-01T10:00:00+02:00 becomes 08:00 UTC. Text that doesn't parse gives
        // null.
        DateTime? Date(XElement? root, string name) =>
            DateTime.TryParse(Text(root, name), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;
        long? Number(XElement? root, string name) => long.TryParse(Text(root, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;

        var core = Part("docProps/core.xml");
        Put(values, MetadataFields.Title, Text(core, "title"));
        Put(values, MetadataFields.Subject, Text(core, "subject"));
        Put(values, MetadataFields.Author, Text(core, "creator"));
        Put(values, MetadataFields.LastAuthor, Text(core, "lastModifiedBy"));
        Put(values, MetadataFields.Revision, Text(core, "revision"));
        Put(values, MetadataFields.Keywords, Text(core, "keywords"));
        Put(values, MetadataFields.Category, Text(core, "category"));
        Put(values, MetadataFields.Comments, Text(core, "description"));
        PutDate(values, MetadataFields.DocDateCreated, Date(core, "created"));
        PutDate(values, MetadataFields.DocDateLastSaved, Date(core, "modified"));
        PutDate(values, MetadataFields.DocDateLastPrinted, Date(core, "lastPrinted"));

        var app = Part("docProps/app.xml");
        Put(values, MetadataFields.Company, Text(app, "Company"));
        Put(values, MetadataFields.Manager, Text(app, "Manager"));
        Put(values, MetadataFields.Template, Text(app, "Template"));
        Put(values, MetadataFields.Creator, Text(app, "Application"));
        // Slides is used only where there is no parsable Pages value.
        Put(values, MetadataFields.PageCount, Number(app, "Pages") ?? Number(app, "Slides"));
        Put(values, MetadataFields.WordCount, Number(app, "Words"));
        Put(values, MetadataFields.EditMinutes, Number(app, "TotalTime"));

        // Custom properties: each one's name and the text of its single typed value.
        var custom = Part("docProps/custom.xml")?.Elements().Select(p => (string?)p.Attribute("name") + ": " + p.Value).ToList();
        // A property without a name attribute still appears, as ": value"; the entries are joined
        // as "a: 1; b: 2".
        if (custom is { Count: > 0 }) Put(values, MetadataFields.CustomProperties, string.Join("; ", custom));

        // What the package holds besides its text, told by the parts it has.
        var names = zip.Entries.Select(e => e.FullName).ToList();
        bool Has(Func<string, bool> test) => names.Any(test);
        // Part bodies are searched as raw text, not parsed as XML.
        string? Body(string name) => zip.GetEntry(name) is { } e ? new StreamReader(e.Open()).ReadToEnd() : null;
        var word = Body("word/document.xml");
        // This field is always set, to Yes or No, for any package.
        values[MetadataFields.HasComments] = Has(n => n is "word/comments.xml" || n.StartsWith("xl/comments", StringComparison.Ordinal)
            || n.StartsWith("ppt/comments/", StringComparison.Ordinal)) ? "Yes" : "No";
        // Tracked changes are reported only for packages that have a Word document part or any xl/
        // part; for other packages the field is left unset.
        if (word != null || Has(n => n.StartsWith("xl/", StringComparison.Ordinal)))
            values[MetadataFields.HasTrackedChanges] = word is not null && (word.Contains("<w:ins ", StringComparison.Ordinal) || word.Contains("<w:del ", StringComparison.Ordinal))
                || Has(n => n.StartsWith("xl/revisions/", StringComparison.Ordinal)) ? "Yes" : "No";
        // Because || and Any stop at the first hit, a slide's body is read only while no earlier
        // check has answered Yes. Slide names come from the entry list, so their entries exist.
        values[MetadataFields.HiddenContent] = word?.Contains("<w:vanish/>", StringComparison.Ordinal) == true
            || Body("xl/workbook.xml")?.Contains("state=\"hidden\"", StringComparison.Ordinal) == true
            || Has(n => n.StartsWith("ppt/slides/slide", StringComparison.Ordinal) && Body(n)!.Contains("show=\"0\"", StringComparison.Ordinal)) ? "Yes" : "No";
        // Speaker notes are reported only for packages that have ppt/ parts.
        if (Has(n => n.StartsWith("ppt/", StringComparison.Ordinal)))
            values[MetadataFields.HasSpeakerNotes] = Has(n => n.StartsWith("ppt/notesSlides/", StringComparison.Ordinal)) ? "Yes" : "No";
        // Counts the file entries under an embeddings folder, leaving out directory entries that
        // end in '/'. The count is stored as a long, even when it is zero.
        values[MetadataFields.EmbeddedFiles] = (long)names.Count(n => n.Contains("/embeddings/", StringComparison.Ordinal) && !n.EndsWith('/'));
    }

    /// <summary>The \u0005SummaryInformation and \u0005DocumentSummaryInformation property sets of a Word, Excel or PowerPoint 97–2003 file.</summary>
    public static void ReadCompound(CompoundFile file, IDictionary<string, object> values)
    {
        // Either stream may be missing, and each is read only if it is present. The two sets write
        // different fields.
        if (file.TopStream("\u0005SummaryInformation") is { } summary)
        {
            var p = PropertySet(summary);
            // A value of a type other than the one asked for, such as a number where text is
            // expected, is dropped by the as cast.
            Put(values, MetadataFields.Title, p.GetValueOrDefault(2) as string);
            Put(values, MetadataFields.Subject, p.GetValueOrDefault(3) as string);
            Put(values, MetadataFields.Author, p.GetValueOrDefault(4) as string);
            Put(values, MetadataFields.Keywords, p.GetValueOrDefault(5) as string);
            Put(values, MetadataFields.Comments, p.GetValueOrDefault(6) as string);
            Put(values, MetadataFields.Template, p.GetValueOrDefault(7) as string);
            Put(values, MetadataFields.LastAuthor, p.GetValueOrDefault(8) as string);
            Put(values, MetadataFields.Revision, p.GetValueOrDefault(9) as string);
            // The editing time is a duration kept as a file time: ticks of 100 nanoseconds.
            if (p.GetValueOrDefault(10) is long edit) Put(values, MetadataFields.EditMinutes, edit / TimeSpan.TicksPerMinute);
            PutDate(values, MetadataFields.DocDateLastPrinted, Date(p.GetValueOrDefault(11)));
            PutDate(values, MetadataFields.DocDateCreated, Date(p.GetValueOrDefault(12)));
            PutDate(values, MetadataFields.DocDateLastSaved, Date(p.GetValueOrDefault(13)));
            Put(values, MetadataFields.PageCount, p.GetValueOrDefault(14) as long?);
            Put(values, MetadataFields.WordCount, p.GetValueOrDefault(15) as long?);
            Put(values, MetadataFields.Creator, p.GetValueOrDefault(18) as string);
        }
        if (file.TopStream("\u0005DocumentSummaryInformation") is { } document)
        {
            var p = PropertySet(document);
            Put(values, MetadataFields.Category, p.GetValueOrDefault(2) as string);
            Put(values, MetadataFields.Manager, p.GetValueOrDefault(14) as string);
            Put(values, MetadataFields.Company, p.GetValueOrDefault(15) as string);
        }
    }

    /// <summary>
    /// Only positive file times below the largest DateTime are converted; zero, negative and
    /// out-of-range values give null instead of throwing.
    /// </summary>
    private static DateTime? Date(object? fileTime) =>
        fileTime is long t && t > 0 && t < DateTime.MaxValue.ToFileTimeUtc() ? DateTime.FromFileTimeUtc(t) : null;

    /// <summary>The first section of a property set stream: strings, numbers and file times by property id.</summary>
    private static Dictionary<int, object> PropertySet(byte[] s)
    {
        var found = new Dictionary<int, object>();
        // The first 48 bytes cover the stream header, the first section's format id and that
        // section's offset, which is read from byte 44.
        if (s.Length < 48) return found;
        var section = (int)BinaryPrimitives.ReadUInt32LittleEndian(s.AsSpan(44));
        // An offset of 2^31 or more turns negative in the cast and is rejected here, as is an
        // offset that leaves no room for the section's size and count.
        if (section < 0 || section + 8 > s.Length) return found;
        var count = BinaryPrimitives.ReadUInt32LittleEndian(s.AsSpan(section + 4));
        var entries = new List<(int Id, int At)>();
        // Reads the id and offset pairs that follow the section's size and count. It stops at the
        // declared count or at the first pair that would run past the stream. Offsets are relative
        // to the start of the section.
        for (var i = 0; i < count && section + 16 + i * 8 <= s.Length; i++)
            entries.Add(((int)BinaryPrimitives.ReadUInt32LittleEndian(s.AsSpan(section + 8 + i * 8)),
                section + (int)BinaryPrimitives.ReadUInt32LittleEndian(s.AsSpan(section + 12 + i * 8))));
        // Property 1 names the code page the 8-bit strings are in.
        var codePage = 1252;
        // A later id-1 entry overrides an earlier one; the code page is the 16-bit value after the
        // 4-byte type field.
        foreach (var (id, at) in entries.Where(e => e.Id == 1 && e.At + 6 <= s.Length))
            codePage = BinaryPrimitives.ReadUInt16LittleEndian(s.AsSpan(at + 4));
        Encoding ansi;
        // Code page 1200 is read as UTF-16. A code page the runtime can't supply falls back to
        // Latin-1 instead of failing the whole set.
        try { ansi = codePage == 1200 ? Encoding.Unicode : Encoding.GetEncoding(codePage); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException) { ansi = Encoding.Latin1; }
        foreach (var (id, at) in entries)
        {
            // Ids 0 and 1 are skipped, as is any entry without room for its 4-byte type and the 4
            // bytes after it.
            if (id < 2 || at + 8 > s.Length) continue;
            var type = BinaryPrimitives.ReadUInt16LittleEndian(s.AsSpan(at));
            // The declared length is capped at the bytes left after the 8-byte header: a string at
            // offset 100 that claims 40 bytes in a 120-byte stream reads 12.
            var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(s.AsSpan(at + 4)), (uint)(s.Length - at - 8));
            // Type 2 is read as a 16-bit integer, type 3 as a 32-bit integer, 0x1E as a
            // length-prefixed 8-bit string, and 0x1F as a string counted in UTF-16 units, hence
            // the doubling. Type 0x40 is a 64-bit file time. Trailing NULs are trimmed, and any
            // other type yields null.
            object? value = type switch
            {
                2 => (long)BinaryPrimitives.ReadInt16LittleEndian(s.AsSpan(at + 4)),
                3 => (long)BinaryPrimitives.ReadInt32LittleEndian(s.AsSpan(at + 4)),
                0x1E => ansi.GetString(s, at + 8, size).TrimEnd('\0'),
                0x1F => Encoding.Unicode.GetString(s, at + 8, Math.Min(size * 2, s.Length - at - 8)).TrimEnd('\0'),
                0x40 when at + 12 <= s.Length => BinaryPrimitives.ReadInt64LittleEndian(s.AsSpan(at + 4)),
                _ => null,
            };
            // If an id repeats, its last value is kept.
            if (value != null) found[id] = value;
        }
        return found;
    }
}
