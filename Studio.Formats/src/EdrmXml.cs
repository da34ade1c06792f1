/*
 * Reads and writes EDRM XML load files using forward-only XmlReader and XmlWriter passes, so a
 * file is never loaded whole into memory. Looks sniffs the first few elements, ReadImages turns
 * Image files into scan jobs, and Open returns a Reader that presents each Document as a row in a
 * fixed column grid. Reader reads the file twice: once in its constructor to learn every column
 * and parent link, then lazily one Document per Read call. Writer emits an Update batch whose
 * shape those readers accept, including the '#' tag prefix that TagName strips and Relationships
 * that become the parent column.
 */
using System.Text;
using System.Xml;
using Studio.Core.Model;

namespace Studio.Formats;

/// <summary>EDRM XML load files: read one <c>&lt;Document&gt;</c> element at a time as a grid of
/// records, and written as an Update batch.</summary>
public static class EdrmXml
{
    /// <summary>
    /// The first four constants are the Reader's fixed leading columns, at indices 0 to 3, which
    /// Read and ReadDocument address by position.
    /// </summary>
    public const string DocIdColumn = "DocID";
    public const string ParentColumn = "ParentDocID";
    public const string NativeColumn = "NativePath";
    public const string TextColumn = "TextPath";
    public const string InlineTextColumn = "Text (in the XML)";
    public const string CustodianColumn = "Custodian";

    /// <summary>
    /// DTDs are prohibited and whitespace and comments skipped, so every node the loops below see
    /// is an element, end tag or text.
    /// </summary>
    private static XmlReader Xml(string path) => XmlReader.Create(path, new XmlReaderSettings
    {
        DtdProcessing = DtdProcessing.Prohibit, IgnoreWhitespace = true, IgnoreComments = true
    });

    public static IRecordReader Open(string path) => new Reader(path);

    /// <summary>
    /// True when one of the first six elements is named Batch, Documents or Document; malformed XML
    /// counts as not matching rather than throwing.
    /// </summary>
    public static bool Looks(string path)
    {
        try
        {
            using var xml = Xml(path);
            // The loop has no increment: seen only counts elements, so leading declarations and
            // text do not use up the six-element budget.
            for (var seen = 0; xml.Read() && seen < 6; )
            {
                if (xml.NodeType != XmlNodeType.Element)
                    continue;
                seen++;
                if (xml.LocalName is "Batch" or "Documents" or "Document")
                    return true;
            }
        }
        catch (XmlException) { }
        return false;
    }

    /// <summary>Every <c>&lt;Document&gt;</c> in the file that has an image, as scan jobs, each with
    /// the line number it starts on.</summary>
    public static IEnumerable<ImageDocument> ReadImages(string path)
    {
        using var xml = Xml(path);
        // The XmlReader from XmlReader.Create implements IXmlLineInfo, which gives each job the
        // line its Document start tag is on.
        var line = (IXmlLineInfo)xml;

        // EDRM has several <File>s per Document (Native, Text, Image).
        string? docId = null;
        long number = 0;
        List<Page>? pages = null;
        // Set while the cursor is inside a File whose FileType is Image, so only that File's
        // ExternalFile children become pages.
        var inImage = false;

        while (xml.Read())
        {
            if (xml.NodeType != XmlNodeType.Element)
            {
                if (inImage && xml.NodeType == XmlNodeType.EndElement && xml.LocalName == "File")
                    inImage = false;

                else if (xml.NodeType == XmlNodeType.EndElement && xml.LocalName == "Document" && docId is not null)
                {
                    // docId is non-null only after a Document start tag, which also created pages,
                    // so the list exists here; documents without image pages are not yielded.
                    if (pages!.Count > 0)
                        yield return new ImageDocument(docId, pages, number);
                    docId = null;
                }
            }

            else if (xml.LocalName == "Document")
            {
                docId = Attr(xml, DocIdColumn);
                number = line.LineNumber;
                pages = [];
                // A self-closing Document has no end tag to reset docId, so it is cleared at once
                // and its children-less state cannot leak into the next document.
                if (xml.IsEmptyElement)
                    docId = null;
            }
            else if (xml.LocalName == "File")
                inImage = string.Equals(Attr(xml, "FileType"), "Image", StringComparison.OrdinalIgnoreCase)
                          && !xml.IsEmptyElement;
            else if (inImage && xml.LocalName == "ExternalFile" && docId is not null)
            {
                var path2 = FilePath(xml);
                if (path2 is null)
                    continue;
                // A missing, unparsable or sub-2 PageCount gives one page; PageCount="3" gives
                // three pages that all share the same ImagePath.
                int count = int.TryParse(Attr(xml, "PageCount"), out var n) && n > 1 ? n : 1;
                for (var page = 0; page < count; page++)
                {
                    // The first page takes the file name without extension; each later page's
                    // identifier comes from Next(1) on the previous page's Number.
                    var identifier = page == 0 ? Path.GetFileNameWithoutExtension(path2) : pages![^1].Number.Next(1).ToString();
                    if (identifier.Length == 0)
                        identifier = docId;
                    pages!.Add(new Page
                    {
                        Identifier = identifier,
                        ImagePath = path2
                    });
                }
            }
        }
    }

    /// <summary>The attribute's value, matched by its exact name first and then ignoring case.</summary>
    private static string? Attr(XmlReader r, string name)
    {
        // GetAttribute matches the name exactly; the scan below is the slower fallback for names
        // that differ only in case.
        if (r.GetAttribute(name) is { } value)
            return value;
        if (!r.MoveToFirstAttribute())
            return null;
        try
        {
            do
                if (r.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return r.Value;
            while (r.MoveToNextAttribute());
            return null;
        }
        finally
        {
            // Returns the cursor from the attribute to its element whichever way the scan exits,
            // so callers can still read IsEmptyElement, Depth and further attributes.
            r.MoveToElement();
        }
    }

    private static string? FilePath(XmlReader r)
    {
        // A blank or missing FileName yields no path at all, even when FilePath is set.
        if (string.IsNullOrWhiteSpace(Attr(r, "FileName")))
            return null;
        var dir = Attr(r, "FilePath") ?? "";
        // Trailing separators are trimmed before joining: FilePath "IMG\001\" with FileName
        // "a.tif" gives "IMG\001" plus the platform separator plus "a.tif".
        return dir.Length == 0 ? Attr(r, "FileName")! : dir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar + Attr(r, "FileName");
    }

    /// <summary>
    /// Strips the '#' prefix that Writer adds and surrounding spaces, so "#Author " and "Author"
    /// name the same column.
    /// </summary>
    private static string TagName(string raw) => raw.TrimStart('#').Trim();

    /// <summary>An EDRM XML file read one Document element at a time, exposed as the same kind of grid as CSV.
    ///
    /// A first pass over the file collects every tag the file defines, and the parent of each
    /// child document from its Relationships; a second reads tags, files and custodians as the
    /// cursor passes over them.</summary>
    private sealed class Reader : IRecordReader
    {
        private readonly string _path;
        private readonly List<string> _columns;
        /// <summary>
        /// Maps a column name to its index without regard to case; Add consults it, so two tags
        /// differing only in case share one column.
        /// </summary>
        private readonly Dictionary<string, int> _index = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Child DocID to parent DocID, filled by Scan; the first Relationship naming a child wins.
        /// </summary>
        private readonly Dictionary<string, string> _parents = new(StringComparer.OrdinalIgnoreCase);
        private readonly FileStream _stream;
        private readonly XmlReader _xml;
        /// <summary>
        /// Set by Scan when any InlineContent or Custodian element appears anywhere in the file, so
        /// those columns exist only if some document uses them.
        /// </summary>
        private bool _inline, _custodian;

        public Reader(string path)
        {
            _columns = [DocIdColumn, ParentColumn, NativeColumn, TextColumn];
            _path = path;
            // Scan must finish before the stream opens, because the column count it produces sizes
            // every row that Read builds.
            Scan();
            _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
            _xml = XmlReader.Create(_stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit, IgnoreWhitespace = true, IgnoreComments = true
            });
        }

        /// <summary>
        /// The position counts bytes the XmlReader has pulled from the stream, which can run ahead
        /// of the Document the cursor is on.
        /// </summary>
        public long? BytePosition => _stream.Position;

        private void Scan()
        {
            // Seeds the index with the four fixed columns so tags with the same names reuse them
            // instead of adding duplicates.
            for (var i = 0; i < _columns.Count; i++)
                _index[_columns[i]] = i;

            using var xml = EdrmXml.Xml(_path);
            while (xml.Read())
            {
                if (xml.NodeType != XmlNodeType.Element)
                    continue;
                switch (xml.LocalName)
                {
                    case "Tag":
                        if (Attr(xml, "TagName") is { Length: > 0 } nm)
                            Add(TagName(nm));
                        break;
                    case "InlineContent": _inline = true; break;
                    // The element named Custodian, as Writer nests it inside Locations, marks that
                    // a Custodian column is needed.
                    case CustodianColumn: _custodian = true; break;
                    case "Relationship":
                        if (Attr(xml, ParentColumn) is { } cp && Attr(xml, "ChildDocID") is { } cc
                            && !string.IsNullOrWhiteSpace(cp) && !string.IsNullOrWhiteSpace(cc))
                            _parents.TryAdd(cc.Trim(), cp.Trim());
                        break;
                }
            }
            // Inline text and Custodian columns go after every tag column, in that order.
            if (_inline) Add(InlineTextColumn);
            if (_custodian) Add(CustodianColumn);
        }

        /// <summary>
        /// Blank names are ignored and a name already present keeps its first index, so column
        /// order follows first appearance in the file.
        /// </summary>
        private void Add(string name)
        {
            if (name.Length > 0 && !_index.ContainsKey(name))
            {
                _index[name] = _columns.Count;
                _columns.Add(name);
            }
        }

        public string[] ReadHeader() => [.. _columns];

        public DelimitedRecord? Read()
        {
            var line = (IXmlLineInfo)_xml;
            while (_xml.Read())
            {
                if (_xml.NodeType != XmlNodeType.Element || _xml.LocalName != "Document")
                    continue;

                // Every column starts as "" so a document lacking a tag yields an empty cell, not
                // null.
                var values = new string[_columns.Count];
                Array.Fill(values, "");
                var number = line.LineNumber;
                var id = (Attr(_xml, DocIdColumn) ?? "").Trim();
                values[0] = id;
                if (_parents.TryGetValue(id, out var parent))
                    values[1] = parent;             // from the Relationships read in the scan

                // An empty Document has no children and no end tag; calling ReadDocument would
                // walk into the following sibling.
                if (!_xml.IsEmptyElement)
                    ReadDocument(values);
                // The cursor is left on the Document's end tag, so the next call's first Read
                // moves past it.
                return new DelimitedRecord(number, values);
            }
            return null;
        }

        /// <summary>Walks a Document's children, leaving the cursor on its closing tag.  The first
        /// Native and the first Text path each fill their column.</summary>
        private void ReadDocument(string[] values)
        {
            // The loop stops at the end tag at this depth, the Document's own closing tag, not any
            // nested one.
            var depth = _xml.Depth;
            // Holds the FileType of the most recent File so its ExternalFile children know whether
            // they are Native or Text; Image and other types fill nothing.
            string? type = null;
            _xml.Read();                                        // past the Document start tag
            while (!_xml.EOF && (_xml.NodeType != XmlNodeType.EndElement || _xml.Depth != depth))
            {
                if (_xml.NodeType == XmlNodeType.Element)
                    switch (_xml.LocalName)
                    {
                        case "Tag":
                            // A tag absent from the index cannot occur after a full Scan, but a
                            // tag whose name matches a fixed column fills that column.
                            if (Attr(_xml, "TagName") is { } nm && _index.TryGetValue(TagName(nm), out var column))
                                values[column] = Attr(_xml, "TagValue") ?? "";
                            break;
                        case "File":
                            type = Attr(_xml, "FileType");
                            break;
                        case "ExternalFile":
                            if (FilePath(_xml) is not { } path)
                                break;
                            // Only the first Native and first Text path fill their column; later
                            // ones in the same document are ignored.
                            if (string.Equals(type, "Native", StringComparison.OrdinalIgnoreCase) && values[2].Length == 0)
                                values[2] = path;
                            else if (string.Equals(type, "Text", StringComparison.OrdinalIgnoreCase) && values[3].Length == 0)
                                values[3] = path;
                            break;
                        case "InlineContent":
                            if (_index.TryGetValue(InlineTextColumn, out var ic))
                            {
                                values[ic] = _xml.ReadElementContentAsString();
                                // Skipping the Read at the loop's end matters here: it would
                                // otherwise step over the node after the InlineContent element.
                                continue;               // ReadElementContentAsString already moves past the end tag
                            }
                            break;
                        case CustodianColumn:
                            if (_index.TryGetValue(CustodianColumn, out var cc))
                            {
                                var name = _xml.ReadElementContentAsString().Trim();
                                if (values[cc].Length == 0)    // the first custodian a document has is kept
                                    values[cc] = name;
                                continue;
                            }
                            break;
                    }
                // Advances one node for every case that did not consume its element.
                _xml.Read();
            }
        }

        public void Dispose()
        {
            // XmlReader created over a Stream does not close it by default, so the stream is
            // disposed separately.
            _xml.Dispose();
            _stream.Dispose();
        }
    }

    /// <summary>Writes an EDRM XML Update load file.</summary>
    public sealed class Writer : IDisposable
    {
        private readonly XmlWriter _xml;
        private readonly EdrmOptions _options;
        /// <summary>
        /// Parent and child pairs gathered by Write and emitted only in Dispose, after all
        /// Documents, inside the Relationships element.
        /// </summary>
        private readonly List<(string Parent, string Child)> _links = [];

        public Writer(string path, string batchName, EdrmOptions? options = null)
        {
            _options = options ?? new EdrmOptions();
            // A non-empty BatchName option overrides the batchName argument.
            if (_options.BatchName.Length > 0)
                batchName = _options.BatchName;
            // UTF-8 without a byte-order mark; character checking is off because Clean removes
            // invalid characters, and Entitize writes line breaks as character references so they
            // survive a read back.
            _xml = XmlWriter.Create(path, new XmlWriterSettings
            {
                Indent = true,
                Encoding = new UTF8Encoding(false),
                CheckCharacters = false,
                NewLineHandling = NewLineHandling.Entitize
            });
            // Root, Batch and Documents stay open until Dispose closes them, so Write is only
            // valid between construction and disposal.
            _xml.WriteStartDocument();
            _xml.WriteStartElement("Root");
            _xml.WriteAttributeString("DataInterchangeType", "Update");
            _xml.WriteStartElement("Batch");
            _xml.WriteAttributeString("name", batchName);
            _xml.WriteStartElement("Documents");
        }

        public void Write(Document doc, IEnumerable<(string Tag, FieldType? Type, string Value)> tags, string? native, string? text, IReadOnlyList<Page> pages)
        {
            // Disabled parts are blanked before writing, so their File elements are simply
            // omitted.
            if (!_options.IncludeNatives) native = null;
            if (!_options.IncludeText) text = null;
            if (!_options.IncludeImages) pages = [];
            _xml.WriteStartElement("Document");
            _xml.WriteAttributeString(DocIdColumn, Clean(doc.DocId));
            // DocType and MimeType are written only when the option names a field and that field
            // has a non-empty value.
            var docType = Field(_options.DocTypeField);
            if (docType is { Length: > 0 })
                _xml.WriteAttributeString("DocType", docType);
            var mime = Field(_options.MimeTypeField);
            if (mime is { Length: > 0 })
                _xml.WriteAttributeString("MimeType", mime);

            _xml.WriteStartElement("Tags");
            foreach (var (tag, type, value) in tags)
                if (value.Length > 0)
                {
                    _xml.WriteStartElement("Tag");
                    _xml.WriteAttributeString("TagName", "#" + Clean(tag));      // one convention for every tag
                    _xml.WriteAttributeString("TagDataType", TagType(type));
                    _xml.WriteAttributeString("TagValue", Clean(value));
                    _xml.WriteEndElement();
                }
            _xml.WriteEndElement();

            _xml.WriteStartElement("Files");
            if (native is not null)
                WriteFile("Native", [(native, null)]);
            if (text is not null)
                WriteFile("Text", [(text, null)]);
            // Pages are grouped by image path ignoring case: three pages sharing "IMG\0001.tif"
            // become one ExternalFile with PageCount 3, and pages without an image path are
            // skipped.
            var images = pages.Where(p => p.ImagePath is not null).GroupBy(p => p.ImagePath!, StringComparer.OrdinalIgnoreCase)
                              .Select(g => (g.Key, (int?)g.Count())).ToList();
            if (images.Count > 0)
                WriteFile("Image", images);
            _xml.WriteEndElement();

            if (_options.HasLocation)
            {
                var custodian = Field(_options.CustodianField);
                var location = Field(_options.LocationField);
                // A Location is written only if at least one of custodian and location is
                // non-empty.
                if (custodian.Length > 0 || location.Length > 0)
                {
                    _xml.WriteStartElement("Locations");
                    _xml.WriteStartElement("Location");
                    if (custodian.Length > 0)
                        _xml.WriteElementString(CustodianColumn, custodian);
                    if (location.Length > 0)
                        _xml.WriteElementString("LocationURI", location);
                    _xml.WriteEndElement();
                    _xml.WriteEndElement();
                }
            }
            _xml.WriteEndElement();                                         // Document

            if (_options.IncludeFamilies && doc.ParentDocId is { } parent)
                _links.Add((parent, doc.DocId));                            // written as Relationships when the batch closes

            // Reads a named field of the document as cleaned, trimmed text; an empty field name or
            // a null value gives "".
            string Field(string name)
            {
                if (name.Length == 0)
                    return "";
                return doc[name] is { } value ? Clean(value.ToString() ?? "").Trim() : "";
            }
        }

        private void WriteFile(string kind, IEnumerable<(string Path, int? Pages)> files)
        {
            _xml.WriteStartElement("File");
            _xml.WriteAttributeString("FileType", kind);
            foreach (var (path, pages) in files)
            {
                _xml.WriteStartElement("ExternalFile");
                // Split at the last separator of either kind: a load file's paths are Windows paths.
                var cut = path.LastIndexOfAny(['\\', '/']);
                _xml.WriteAttributeString("FilePath", Clean(cut < 0 ? "" : path[..cut]));
                _xml.WriteAttributeString("FileName", Clean(path[(cut + 1)..]));
                // PageCount is omitted for one page, which ReadImages reads back as one.
                if (pages is > 1)
                    _xml.WriteAttributeString("PageCount", pages.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                _xml.WriteEndElement();
            }
            _xml.WriteEndElement();
        }

        /// <summary>
        /// Null and any unlisted field type fall back to Text; Date, Time and DateTime all map to
        /// DateTime.
        /// </summary>
        private static string TagType(FieldType? type) => type switch
        {
            FieldType.LongText => "LongText",
            FieldType.Integer => "Integer",
            FieldType.Float => "Decimal",
            FieldType.Boolean => "Boolean",
            FieldType.Date or FieldType.Time or FieldType.DateTime => "DateTime",
            _ => "Text"
        };

        /// <summary>An XML 1.0 document can hold no C0 control but tab, line feed and carriage return,
        /// and no unpaired surrogate.  Such characters are dropped; a well-formed surrogate pair is
        /// kept.</summary>
        internal static string Clean(string s)
        {
            // Fast path: a string with only valid characters is returned unchanged without
            // allocating.
            if (s.All(XmlConvert.IsXmlChar))
                return s;
            var sb = new StringBuilder(s.Length);
            for (var i = 0; i < s.Length; i++)
            {
                if (XmlConvert.IsXmlChar(s[i]))
                    sb.Append(s[i]);
                else if (i + 1 < s.Length && XmlConvert.IsXmlSurrogatePair(s[i + 1], s[i]))
                {
                    sb.Append(s[i]).Append(s[i + 1]);
                    i++;
                }
            }
            return sb.ToString();
        }

        public void Dispose()
        {
            // Closes Documents opened in the constructor; Relationships must come after it and
            // before Batch closes.
            _xml.WriteEndElement();                                         // Documents
            if (_links.Count > 0)
            {
                _xml.WriteStartElement("Relationships");
                foreach (var (parent, child) in _links)
                {
                    _xml.WriteStartElement("Relationship");
                    // Every family link is written with Type Attachment.
                    _xml.WriteAttributeString("Type", "Attachment");
                    _xml.WriteAttributeString(ParentColumn, Clean(parent));
                    _xml.WriteAttributeString("ChildDocID", Clean(child));
                    _xml.WriteEndElement();
                }
                _xml.WriteEndElement();
            }
            _xml.WriteEndElement();                                         // Batch
            _xml.WriteEndElement();                                         // Root
            _xml.WriteEndDocument();
            _xml.Dispose();
        }
    }
}
