using System.Data.Common;
using Microsoft.Data.Sqlite;
using Studio.Core.Storage;

namespace Studio.Formats.Transcripts;

/// <summary>Counts from importing one designation database.</summary>
public sealed record DesignationImportResult(
    int Designations, int Counters, int Objections, int Rulings, IReadOnlyList<string> Notes);
