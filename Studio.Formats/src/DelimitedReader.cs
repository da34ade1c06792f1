using System.Runtime.CompilerServices;
using System.Text;

namespace Studio.Formats;

/// <summary>
/// Reads records from delimited text, one value at a time, honouring the format's quote and its stand-in
/// for a line break inside a value.
/// </summary>
public sealed class DelimitedReader : IRecordReader
{
    private readonly TextReader _reader;
    private readonly DelimitedFormat _format;
    /// <summary>
    /// Peek refills this buffer whenever it is used up.
    /// </summary>
    private readonly char[] _buffer = new char[64 * 1024];
    private int _length;
    private int _pos;
    /// <summary>
    /// This counts from 1 and includes line breaks inside quoted values.
    /// </summary>
    private long _line = 1;
    private readonly StringBuilder _value = new(256);
    private readonly List<string> _values = new(64);

    public DelimitedReader(TextReader reader, DelimitedFormat format)
    {
        _reader = reader;
        _format = format;
    }

    /// <summary>The position in the underlying stream, or <c>null</c> where it can't seek.</summary>
    public long? BytePosition =>
        _reader is StreamReader { BaseStream: { CanSeek: true } stream } ? stream.Position : null;

    public static DelimitedReader Open(string path, DelimitedFormat format) =>
        new(new StreamReader(path, format.Encoding, detectEncodingFromByteOrderMarks: true, bufferSize: 64 * 1024),
            format);

    /// <summary>Reads the header record with its names trimmed: <c>null</c> if the format has none or at end of file.</summary>
    public string[]? ReadHeader()
    {
        if (!_format.HasHeader) return null;
        DelimitedRecord? header = Read();
        // Only header names are trimmed; data values keep their spaces.
        return header?.Values.Select(v => v.Trim()).ToArray();
    }

    /// <summary>Reads the next record, or <c>null</c> at end of file.</summary>
    public DelimitedRecord? Read()
    {
        long startLine;
        do
        {
            if (Peek() < 0) return null;
            startLine = _line;
            // startLine is taken after any skipped blank lines, so it is the line the record
            // actually starts on.
            _values.Clear();

            // A record that is a single empty value counts as a blank line and is skipped. This
            // also skips an empty row in a one-column file.
            bool endOfRecord = false;
            while (!endOfRecord)
            {
                endOfRecord = ReadValue(out string value);
                _values.Add(value);
            }
        }
        while (_values.Count == 1 && _values[0].Length == 0); // skip blank lines

        // The copy is needed because _values is reused for the next record.
        return new DelimitedRecord(startLine, _values.ToArray());
    }

    /// <summary>Enumerates every record.</summary>
    public IEnumerable<DelimitedRecord> ReadAll()
    {
        DelimitedRecord? record;
        while ((record = Read()) is not null)
            yield return record;
    }

    /// <summary>Reads one value; <c>true</c> if it ended the record.</summary>
    private bool ReadValue(out string value)
    {
        _value.Clear();
        char delimiter = _format.Delimiter;

        // Only a quote at the very start of a value opens quoting; a quote later in the value is
        // kept as text.
        if (_format.Quote is { } quote && Peek() == quote)
        {
            Next();
            for (;;)
            {
                int c = Next();
                // An unclosed quote at end of file ends the record with what was read.
                if (c < 0)
                {
                    value = Finish();
                    return true;
                }
                if (c == quote)
                {
                    // Anything after the closing quote is added up to the next separator, so
                    // "ab"cd becomes abcd.
                    if (Peek() != quote) break; // the quote closes the value
                    Next();                     // a doubled quote is a literal quote
                    _value.Append(quote);
                    continue;
                }
                // A raw line break inside quotes is kept in the value as it is.
                if (c == '\n') _line++;
                _value.Append((char)c);
            }
        }

        for (;;)
        {
            int c = Peek();
            if (c < 0)
            {
                value = Finish();
                return true;
            }
            if (c == delimiter)
            {
                Next();
                value = Finish();
                return false;
            }
            if (c is '\n' or '\r')
            {
                // A CRLF, a lone \r or a lone \n each end the record.
                EndLine();
                value = Finish();
                return true;
            }

            _value.Append((char)Next());
        }
    }

    /// <summary>The value read so far, with the format's stand-in turned back into line breaks.</summary>
    private string Finish()
    {
        string value = _value.ToString();
        if (_format.NewlineInValue is { } kept)
            value = value.Replace(kept.ToString(), "\r\n");
        return value;
    }

    private void EndLine()
    {
        // A CRLF counts as one line.
        if (Next() == '\r' && Peek() == '\n') Next();
        _line++;
    }

    /// <summary>-1 at end of file.</summary>
    private int Peek()
    {
        if (_pos >= _length)
        {
            _length = _reader.Read(_buffer, 0, _buffer.Length);
            _pos = 0;
            // At end of file every later Peek reads again and returns -1.
            if (_length <= 0) return -1;
        }
        return _buffer[_pos];
    }

    private int Next()
    {
        int c = Peek();
        if (c >= 0) _pos++;
        return c;
    }

    public void Dispose() => _reader.Dispose();
}
