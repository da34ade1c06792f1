using System.Text.Json;
using System.Text.Json.Serialization;

namespace Studio.Processing.Helpers;

/// <summary>One extracted value, saved alongside its kind so the number type is not lost in JSON.</summary>
internal sealed record SavedValue(string Name, string Kind, string Text);

/// <summary>One file of a unit handed to a helper computer, with what the job knew of it.</summary>
internal sealed record UnitFile(string SourcePath, string Custodian, string VirtualPath, string FileName,
    DateTime? CreatedUtc, DateTime? ModifiedUtc, DateTime? AccessedUtc, FileAttributes? Attributes);
