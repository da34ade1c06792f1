using System.IO.Compression;
using System.Security;
using System.Text;
using Studio.Core.Reporting;

namespace Studio.Formats;

/// <summary>
/// Writes an OfficeOpenXml workbook row by row, the way <see cref="ExcelReader"/> reads one: the zip
/// and XML by hand. Each sheet streams straight into its zip entry, so a sheet of any size takes
/// little memory; <see cref="AddSheet"/> finishes the current sheet and starts the next. Every cell
/// is text. The workbook is complete once the writer is disposed.
/// </summary>
public sealed class ExcelWriter : IDisposable
{
    private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    /// <summary>The most characters an Excel cell holds.</summary>
    private const int CellLimit = 32767;

    private readonly ZipArchive _zip;
    private readonly List<string> _sheets = [];
    private StreamWriter? _sheet;
    private int _row;

    public ExcelWriter(string path, string sheet)
    {
        _zip = new ZipArchive(new FileStream(path, FileMode.Create, FileAccess.Write), ZipArchiveMode.Create);
        AddSheet(sheet);
    }

    /// <summary>How many values were longer than a cell holds and were cut short.</summary>
    public long Shortened { get; private set; }

    /// <summary>Finishes the current sheet and starts a new one, which the rows after this go into.</summary>
    public void AddSheet(string name)
    {
        EndSheet();
        // Excel refuses a sheet name over 31 characters or holding any of / \ ? * [ ] :
        var clean = new string(name.Where(c => c is not ('/' or '\\' or '?' or '*' or '[' or ']' or ':')).ToArray()).Trim();
        clean = clean.Length == 0 ? "Sheet" + (_sheets.Count + 1) : clean.Length > 31 ? clean[..31] : clean;
        _sheets.Add(clean);
        _sheet = new StreamWriter(_zip.CreateEntry($"xl/worksheets/sheet{_sheets.Count}.xml").Open(), new UTF8Encoding(false));
        _sheet.Write($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"{Main}\"><sheetData>");
        _row = 0;
    }

    /// <summary>The firm's name and contact line, the report's title and its details, above the table.</summary>
    public void Brand(ReportBranding? branding, ReportContext context)
    {
        branding ??= ReportBranding.None;
        if (branding.HasFirm) Row(Bold, branding.FirmName.Trim());
        if (branding.ContactLines.Count > 0) Row(Plain, string.Join("  ·  ", branding.ContactLines));
        Row(Bold, context.Title);
        foreach (var line in context.DetailLines) Row(Plain, line);
        Write();
    }

    /// <summary>A header row, in bold.</summary>
    public void WriteHeader(params IEnumerable<string> cells) => Row(Bold, cells);

    /// <summary>One row; no cells gives a blank row.</summary>
    public void Write(params IEnumerable<string> cells) => Row(Plain, cells);

    private const int Plain = 0, Bold = 1;

    private void Row(int style, params IEnumerable<string?> cells)
    {
        var w = _sheet!;
        _row++;
        w.Write($"<row r=\"{_row}\">");
        var column = 0;
        foreach (var cell in cells)
        {
            var reference = Column(column++) + _row;
            if (string.IsNullOrEmpty(cell)) continue;
            var text = cell;
            if (text.Length > CellLimit)
            {
                text = text[..CellLimit];
                Shortened++;
            }
            w.Write($"<c r=\"{reference}\" t=\"inlineStr\"{(style == Bold ? " s=\"1\"" : "")}><is><t xml:space=\"preserve\">");
            w.Write(SecurityElement.Escape(Clean(text)));
            w.Write("</t></is></c>");
        }
        w.Write("</row>");
    }

    /// <summary>A, B, ... Z, AA, AB ... for a zero-based column number.</summary>
    private static string Column(int n)
    {
        var s = "";
        for (n++; n > 0; n = (n - 1) / 26) s = (char)('A' + (n - 1) % 26) + s;
        return s;
    }

    /// <summary>Drops the control characters XML can't hold, keeping tabs and line breaks.</summary>
    private static string Clean(string text) =>
        text.Any(c => c < ' ' && c is not ('\t' or '\n' or '\r'))
            ? new string(text.Where(c => c >= ' ' || c is '\t' or '\n' or '\r').ToArray())
            : text;

    private void EndSheet()
    {
        if (_sheet is null) return;
        _sheet.Write("</sheetData></worksheet>");
        _sheet.Dispose();
        _sheet = null;
    }

    private void Part(string name, string xml)
    {
        using var w = new StreamWriter(_zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
        w.Write(xml);
    }

    public void Dispose()
    {
        // A second Dispose does nothing: the sheet is closed and the parts written once.
        if (_sheet is null) return;
        EndSheet();
        const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        const string pkg = "http://schemas.openxmlformats.org/package/2006/relationships";
        const string ct = "application/vnd.openxmlformats-officedocument.spreadsheetml";
        var n = Enumerable.Range(1, _sheets.Count).ToList();
        Part("[Content_Types].xml",
            "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
            "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
            $"<Override PartName=\"/xl/workbook.xml\" ContentType=\"{ct}.sheet.main+xml\"/>" +
            $"<Override PartName=\"/xl/styles.xml\" ContentType=\"{ct}.styles+xml\"/>" +
            string.Concat(n.Select(i => $"<Override PartName=\"/xl/worksheets/sheet{i}.xml\" ContentType=\"{ct}.worksheet+xml\"/>")) +
            "</Types>");
        Part("_rels/.rels",
            $"<Relationships xmlns=\"{pkg}\"><Relationship Id=\"rId1\" Type=\"{rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Part("xl/workbook.xml",
            $"<workbook xmlns=\"{Main}\" xmlns:r=\"{rel}\"><sheets>" +
            string.Concat(n.Select(i => $"<sheet name=\"{SecurityElement.Escape(_sheets[i - 1])}\" sheetId=\"{i}\" r:id=\"rId{i}\"/>")) +
            "</sheets></workbook>");
        Part("xl/_rels/workbook.xml.rels",
            $"<Relationships xmlns=\"{pkg}\">" +
            string.Concat(n.Select(i => $"<Relationship Id=\"rId{i}\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet{i}.xml\"/>")) +
            $"<Relationship Id=\"rId{_sheets.Count + 1}\" Type=\"{rel}/styles\" Target=\"styles.xml\"/></Relationships>");
        Part("xl/styles.xml",
            $"<styleSheet xmlns=\"{Main}\"><fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font>" +
            "<font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>" +
            "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>" +
            "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>" +
            "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>" +
            "<cellXfs count=\"2\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>" +
            "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/></cellXfs></styleSheet>");
        _zip.Dispose();
    }
}
