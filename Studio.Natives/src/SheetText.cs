using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using Studio.Imaging;
using CompoundFile = Studio.Formats.Natives.CompoundFile;

namespace Studio.Natives;

internal static class SheetText
{
    static SheetText() =>
        Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance); // CP850 CSVs happen

    /// <summary>
    /// One worksheet as tab-separated lines: the rows a person would read, with the blank
    /// columns past the last written one left off so the line says only what is there.
    /// Dates and numbers print in one invariant form.
    /// </summary>
    public static string Read(Stream stream, string? password, bool sheetNames)
    {
        // A null password opens an unprotected file. LeaveOpen keeps the caller's stream open
        // after the reader is disposed. FallbackEncoding applies to files that name no code page.
        ExcelDataReader.ExcelReaderConfiguration configuration = new()
        {
            Password = password,
            FallbackEncoding = Encoding.GetEncoding(1252),
            LeaveOpen = true,
        };

        using var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream, configuration);
        var text = new StringBuilder();
        var cells = new List<string>();

        // Each result set is one worksheet, and NextResult moves to the next.
        do
        {
            if (sheetNames)
            {
                // A blank line separates sheets, but none comes before the first.
                if (text.Length > 0)
                {
                    text.Append('\n');
                }

                text.Append("[Sheet: ").Append(reader.Name).Append("]\n");
            }

            while (reader.Read())
            {
                cells.Clear();
                for (var column = 0; column < reader.FieldCount; column++)
                {
                    cells.Add(Cell(reader.GetValue(column)));
                }

                // Trailing blanks only: an interior gap keeps its column, since the column says what it holds.
                var last = cells.FindLastIndex(v => v.Length > 0);
                // A row with no written cell adds no line at all.
                if (last >= 0)
                {
                    text.AppendJoin('\t', cells.Take(last + 1)).Append('\n');
                }
            }
        }
        while (reader.NextResult());

        return text.ToString();
    }

    /// <summary>The value as text on one line, in the invariant culture.</summary>
    private static string Cell(object? value) => value switch
    {
        null => "",
        string text => text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\t', ' '),
        // Locale decimal separators shred mixed lists (1,23.45); G15 rounds binary floating-point error away.
        double number => number.ToString("G15", CultureInfo.InvariantCulture),
        bool flag => flag ? "TRUE" : "FALSE",
        DateTime date when date.Date <= new DateTime(1900, 1, 1) && date.TimeOfDay != default =>
            date.ToString("h:mm tt", CultureInfo.InvariantCulture),
        DateTime date when date.TimeOfDay == default => date.ToString("M/d/yyyy", CultureInfo.InvariantCulture),
        DateTime date => date.ToString("M/d/yyyy h:mm:ss tt", CultureInfo.InvariantCulture),
        TimeSpan span => span.ToString(),
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    /// <summary>
    /// What in a 97–2003 workbook changes between opening and printing: a NOW/TODAY formula
    /// and a date in a sheet's header or footer. <c>null</c> if the file holds no workbook
    /// stream or is password-protected.
    /// </summary>
    public static HashSet<string>? XlsDates(CompoundFile file)
    {
        // Each record is a two-byte type, a two-byte length, then the payload.
        var stream = file.Stream("Workbook") ?? file.Stream("Book");
        if (stream == null)
        {
            return null;
        }
        HashSet<string> found = new();

        var offset = 0;
        while (offset + 4 <= stream.Length)
        {
            var type = BinaryPrimitives.ReadUInt16LittleEndian(stream.AsSpan(offset));
            var length = BinaryPrimitives.ReadUInt16LittleEndian(stream.AsSpan(offset + 2));
            // A record that runs past the end of the stream stops the scan, and the dates found so
            // far are kept.
            if (offset + 4 + length > stream.Length)
            {
                break;
            }
            var payload = stream.AsSpan(offset + 4, length);
            offset += 4 + length;

            switch (type)
            {
                case 0x002F: // FilePass: a present-but-unreadable password must not read as "nothing found"
                    return null;
                // FORMULA: the parsed tokens start at byte 22
                case 0x0006 when length > 22:
                    if (HasNowOrToday(payload[22..]))
                    {
                        found.Add("NOW() or TODAY() formula");
                    }

                    break;
                // These records are searched from their first payload byte.
                case 0x0221 or 0x04BC when HasNowOrToday(payload):
                    found.Add("NOW() or TODAY() formula");
                    break;
                case 0x0014 or 0x0015 when length >= 3:
                    // A two-byte character count, then a flags byte whose low bit means UTF-16.
                    var characters = BinaryPrimitives.ReadUInt16LittleEndian(payload);
                    var wide = (payload[2] & 1) != 0;
                    // The count is capped at the payload length, so a count larger than the record
                    // cannot read past it.
                    var text = wide
                        ? Encoding.Unicode.GetString(payload[3..][..Math.Min(payload.Length - 3, characters * 2)])
                        : Encoding.Latin1.GetString(payload[3..][..Math.Min(payload.Length - 3, characters)]);
                    if (OpenXmlText.HeaderDate(text))
                    {
                        found.Add("date in a header or footer");
                    }

                    break;
            }
        }

        return found;
    }

    /// <summary>
    /// Every offset is tried. A match needs three bytes: the tag and a two-byte function number.
    /// </summary>
    private static bool HasNowOrToday(ReadOnlySpan<byte> tokens)
    {
        for (var at = 0; at + 2 < tokens.Length; at++)
        {
            // PtgFunc in its three classes: reference (0x21), value (0x41) and array (0x61)
            if (tokens[at] is 0x21 or 0x41 or 0x61 &&
                BinaryPrimitives.ReadUInt16LittleEndian(tokens[(at + 1)..]) is var function &&
                function is 0x004A or 0x00DD)
            {
                return true;
            }
        }

        return false;
    }
}
