/*
 * Three image download choices; None is zero, so it is the default.
 */
namespace Studio.Relativity.Export;

public enum ImageDownload
{
    None,
    Original,
    Produced,
}
