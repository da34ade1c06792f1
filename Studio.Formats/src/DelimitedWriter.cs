using System.Text;

namespace Studio.Formats;

/// <summary>
/// Writes records in a delimited format; a value that can't be written as it is gets altered and counted.
/// </summary>
public sealed class DelimitedWriter : IDisposable
{
    private readonly TextWriter _writer;
    private readonly DelimitedFormat _format;
    private readonly StringBuilder _line = new(1024);

    public DelimitedWriter(TextWriter writer, DelimitedFormat format)
    {
        _writer = writer;
        _format = format;
    }

    /// <summary>Values that had to be altered to be written.</summary>
    public long Altered { get; private set; }

    /// <summary>Creates or overwrites the file at <paramref name="path"/>.</summary>
    public static DelimitedWriter Create(string path, DelimitedFormat format) =>
        new(new StreamWriter(path, append: false, TextEncodings.ForWriting(format.Encoding),
            bufferSize: 64 * 1024), format);

    public void Write(IEnumerable<string> values)
    {
        _line.Clear();
        bool first = true;
        foreach (string v in values)
        {
            if (!first) _line.Append(_format.Delimiter);
            first = false;
            // A null value is written as an empty one.
            Append(v ?? "");
        }
        _line.Append(_format.LineEnding);
        _writer.Write(_line);
    }

    private void Append(string value)
    {
        bool altered = false;
        if (value.Contains('\n') || value.Contains('\r'))
        {
            if (_format.NewlineInValue is { } kept)
                value = value.Replace("\r\n", kept.ToString()).Replace('\n', kept).Replace('\r', kept);
            else if (_format.Quote is null)
            {
                value = value.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
                altered = true;
            }
        }

        if (_format.Quote is { } quote)
        {
            _line.Append(quote);
            foreach (char c in value)
            {
                if (c == quote)
                {
                    // Remove drops the quote and counts the value; otherwise it is doubled, so a"b
                    // becomes "a""b".
                    if (_format.QuoteInValue == QuoteInValue.Remove)
                    {
                        altered = true;
                        continue;
                    }
                    _line.Append(quote);
                }
                _line.Append(c);
            }
            _line.Append(quote);
        }
        else if (value.Contains(_format.Delimiter))
        {
            // With no quote a delimiter can't be escaped, so it becomes a space.
            _line.Append(value.Replace(_format.Delimiter, ' '));
            altered = true;
        }
        else
            _line.Append(value);

        // Counts values, not characters: a value changed several ways adds one.
        if (altered) Altered++;
    }

    public void Dispose() => _writer.Dispose();
}
