/*
 * Three load modes; Append is zero, so it is the default value.
 */
namespace Studio.Relativity.Load;

public enum LoadMode
{
    Append,
    Overlay,
    AppendOverlay,
}
