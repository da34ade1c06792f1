/*
 * Three formats, numbered 0 to 2; Xlsx is zero and so the default.
 */
namespace Studio.Formats.PrivilegeLogs;

public enum LogFormat
{
    Xlsx,
    Pdf,
    Csv,
}
