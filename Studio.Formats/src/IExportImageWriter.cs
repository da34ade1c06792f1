/*
 * Declares an extension, a one-per-document flag, Describe, and Write, which also takes a
 * two-string callback.
 */
using Studio.Core.Model;

namespace Studio.Formats;

public interface IExportImageWriter
{
    string Extension { get; }

    bool OnePerDocument { get; }

    string Describe();

    void Write(IReadOnlyList<(string, int)> pages, string target, Document doc, IReadOnlyList<int> pageIndexes, Action<string, string> process);
}
