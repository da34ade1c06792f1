namespace Studio.App;

/// <summary>How a document's own numbers tie it to other objects (a production's number range).</summary>
internal static class ObjectLinks
{
    /// <summary>Whether <paramref name="number"/> lies within a range from <paramref name="first"/> to
    /// <paramref name="last"/>, in natural order (PROD0009 before PROD0010); false when any of them is blank.</summary>
    public static bool InRange(string? number, string first, string last)
    {
        if (string.IsNullOrWhiteSpace(number) || first.Trim().Length == 0 || last.Trim().Length == 0) return false;
        var order = Studio.Core.NaturalOrder.Instance;
        return order.Compare(number.Trim(), first.Trim()) >= 0 && order.Compare(number.Trim(), last.Trim()) <= 0;
    }
}
