using Studio.Core.Model;

namespace Studio.Formats;

public static class DataFiles
{
    /// <summary>
    /// Any extension not listed, including none, is treated as delimited text.
    /// </summary>
    public static DataFileKind KindFromExtension(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".xlsx" or ".xlsm" or ".xls" => DataFileKind.Excel,
            ".xml" => DataFileKind.EdrmXml,
            _ => DataFileKind.Delimited
        };

    /// <summary>
    /// An Excel file, or an EDRM XML, or a flat delimited export.
    /// </summary>
    public static IRecordReader Open(string path, DataFileKind kind, DelimitedFormat format,
        string? sheet = null) => kind switch
        {
            DataFileKind.Excel => XlsReader.IsXls(path) ? XlsReader.Open(path, sheet) : ExcelReader.Open(path, sheet),
            DataFileKind.EdrmXml => EdrmXml.Open(path),
            _ => DelimitedReader.Open(path, format)
        };

    public static string Describe(DataFileKind kind) => kind switch
    {
        DataFileKind.Excel => "Excel workbook",
        DataFileKind.EdrmXml => "EDRM XML",
        _ => "Delimited text"
    };

    /// <summary>
    /// Excel always suggests .xlsx and delimited always .dat, whatever extension the file was
    /// opened with.
    /// </summary>
    public static string Extension(DataFileKind kind) => kind switch
    {
        DataFileKind.Excel => ".xlsx",
        DataFileKind.EdrmXml => ".xml",
        _ => ".dat"
    };
}

/// <summary>
/// A date format as the user sees it, and as it goes into the file.
/// </summary>
public sealed record DateFormatChoice(string Label, string Pattern, bool HasTime = false)
{
    /// <summary>
    /// Returns the label so a list or combo box shows it and not the pattern.
    /// </summary>
    public override string ToString() => Label;
}
