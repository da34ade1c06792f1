using System.Text.Json;
using System.Text.Json.Serialization;

namespace Studio.Processing.Helpers;

/// <summary>One extracted value, saved alongside its kind so the number type is not lost in JSON.</summary>
internal sealed record SavedValue(string Name, string Kind, string Text);
