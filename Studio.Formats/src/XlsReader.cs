using System.Data;
using System.Text;
using ExcelDataReader;

namespace Studio.Formats;

/// <summary>
/// Reading one sheet of a <c>.xls</c> workbook, for the importer. .xlsx workbooks aren't
/// handled here.
///
/// Returns rows in the same shape as <see cref="DelimitedReader"/>, so nothing downstream cares
/// which file type it was.
/// </summary>
public sealed class XlsReader : IRecordReader
{
    // ExcelDataReader needs the legacy code pages to read .xls files.
    static XlsReader() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private readonly FileStream _stream;
    private readonly IExcelDataReader _reader;
    private long _row;
    private int _width;

    private XlsReader(FileStream stream, IExcelDataReader reader) { _stream = stream; _reader = reader; }

    /// <summary>
    /// A workbook is read as a whole, so there is no byte offset to report.
    /// </summary>
    public long? BytePosition => null;

    public static bool IsXls(string path) => Path.GetExtension(path).Equals(".xls", StringComparison.OrdinalIgnoreCase);

    public static XlsReader Open(string path, string? sheet = null)
    {
        var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        try
        {
            var reader = ExcelReaderFactory.CreateBinaryReader(stream);
            if (sheet != null)
            {
                do
                {
                    // Sheet names compare without regard to case; the first match wins and the
                    // reader stays on that sheet.
                    if (reader.Name.Equals(sheet, StringComparison.OrdinalIgnoreCase)) return new XlsReader(stream, reader);
                } while (reader.NextResult());
                // The reader is disposed here, and the catch-all below disposes the stream.
                reader.Dispose();
                throw new InvalidDataException($"The workbook has no sheet called “{sheet}”.");
            }
            return new XlsReader(stream, reader);
        }
        catch (Exception ex) when (ex is ExcelDataReader.Exceptions.ExcelReaderException or NotSupportedException)
        {
            stream.Dispose();
            // Excel reader errors and unsupported formats both surface as InvalidDataException, so
            // callers catch one type.
            throw new InvalidDataException("This isn't an Excel 97–2003 workbook (.xls), or it's damaged or password protected.", ex);
        }
        catch { stream.Dispose(); throw; }
    }

    public static List<string> SheetNames(string path)
    {
        using var reader = Open(path);
        var names = new List<string>();
        // ExcelDataReader lists the sheets as you walk the result sets.
        do names.Add(reader._reader.Name); while (reader._reader.NextResult());
        return names;
    }

    public string[]? ReadHeader()
    {
        var record = Read();
        if (record == null) return null;
        var names = record.Values.Select(v => v.Trim()).ToList();
        while (names.Count > 0 && names[^1].Length == 0) names.RemoveAt(names.Count - 1);
        // The header's width, without trailing blank names, sets how wide each later row is at the
        // least.
        _width = names.Count;
        return names.ToArray();
    }

    public DelimitedRecord? Read()
    {
        while (_reader.Read())
        {
            // The row number counts skipped blank rows too, so it matches the sheet's own row.
            _row++;
            // A blank cell is null, not empty. Dates become yyyy-MM-dd, whole numbers stay whole,
            // and rows with nothing in them are skipped.
            var values = new string[Math.Max(_width, _reader.FieldCount)];
            var any = false;
            for (int i = 0; i < _reader.FieldCount; i++)
            {
                values[i] = Text(_reader.GetValue(i));
                if (values[i].Length > 0) any = true;
            }
            for (int i = _reader.FieldCount; i < values.Length; i++) values[i] = "";
            if (!any) continue;
            // Empty cells past the header's last column don't add columns of their own.
            if (_width > 0 && values.Length > _width && values[_width..].All(v => v.Length == 0))
                values = values[.._width];
            return new DelimitedRecord(_row, values);
        }
        return null;
    }

    private static string Text(object? value) => value switch
    {
        null or DBNull => "",
        DateTime d => d.TimeOfDay == TimeSpan.Zero
            ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            // A bare time of day comes back on Excel's 1899-12-30 epoch; show it as a time.
            : d.Date == new DateTime(1899, 12, 31) || d.Date == new DateTime(1899, 12, 30)
                ? d.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                : d.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
        double n => n.ToString("0.###############", System.Globalization.CultureInfo.InvariantCulture),
        bool b => b ? "TRUE" : "FALSE",
        _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "",
    };

    /// <summary>
    /// The reader goes first, then the stream it reads from.
    /// </summary>
    public void Dispose() { _reader.Dispose(); _stream.Dispose(); }
}
