/*
 * Disposable reader giving a header, records and a byte position that may be null.
 */
namespace Studio.Formats;

public interface IRecordReader : IDisposable
{
    string[] ReadHeader();

    DelimitedRecord Read();

    long? BytePosition { get; }
}
