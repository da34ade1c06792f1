using System;

namespace Studio.App;

/// <summary>Applies a change to an item and returns it, so an initialiser can configure and return in one
/// expression.</summary>
internal static class FluentExtensions
{
    /// <summary>
    /// Runs change on item and returns that same instance, so the result can be assigned or
    /// returned at once.
    /// </summary>
    public static T With<T>(this T item, Action<T> change) { change(item); return item; }
}
