/*
 * Three kinds, numbered 0 to 2; Delimited is zero and so the default.
 */
namespace Studio.Formats;

public enum DataFileKind
{
    Delimited,
    Excel,
    EdrmXml,
}
