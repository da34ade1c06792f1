using System.ComponentModel;

namespace Studio.Qc;

/// <summary>Options for <see cref="DuplicateDocumentsCheck"/>.</summary>
public sealed class DuplicateDocumentsCheckOptions
{
    /// <summary>Where each document's hash comes from.</summary>
    [DisplayName("Compare using")]
    [Description("A hash field, the native files, or automatic (a hash field if there is one, otherwise the native files).")]
    public HashSource Source { get; set; }

    /// <summary>The field holding hashes when <see cref="Source"/> is <see cref="HashSource.Field"/>.</summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DisplayName("Hash field")]
    [Description("Field holding each document's hash, such as MD5Hash. Leave blank to find it automatically.")]
    public string HashField { get; set; } = "";

    /// <summary>Skip attachments, comparing only parents and stand-alone documents.</summary>
    [DisplayName("Only compare top-level documents")]
    [Description("Skip attachments, so only parents and stand-alone documents are compared.")]
    public bool TopLevelOnly { get; set; }
}
