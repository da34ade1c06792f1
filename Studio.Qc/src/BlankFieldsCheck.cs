/*
 * Picks documents by the value of an optional select field. For those documents, it reports each
 * must-be-blank field that holds a value, each linked native and each text file containing letters
 * or digits, as the options ask. Execute resolves all field names once before the document loop,
 * and loads file details only when a text or native setting is on. It counts findings per field
 * for a summary of parts joined by semicolons. HasWords streams a text file and stops at the first
 * letter or digit.
 */
using System.ComponentModel;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats;

namespace Studio.Qc;

/// <summary>Options for <see cref="BlankFieldsCheck"/>.</summary>
public sealed class BlankFieldsCheckOptions
{
    [DisplayName("Which documents: field")]
    [Description(
        "The field that marks the documents to check, such as a privilege or withheld field. Leave empty to check every document.")]
    public string SelectField { get; set; } = "";

    [DisplayName("…holding one of these values")]
    [Description(
        "One value per line, such as Withheld or Slip sheet. Leave empty to check every document where that field has any value.")]
    public List<string> SelectValues { get; set; } = new();

    [DisplayName("Fields that must be blank")]
    [Description("For those documents, each of these fields must be empty.")]
    public List<string> BlankFields { get; set; } = new();

    [DisplayName("Their text must be empty too")]
    [Description("Also report those documents when their text file has words in it.")]
    public bool TextMustBeEmpty { get; set; }

    [DisplayName("Their natives must be left out too")]
    [Description("Also report those documents when a native file is linked.")]
    public bool NoNative { get; set; }
}

/// <summary>
/// Checks that fields which should be blank for certain documents really are: the
/// "privilege fields must be blank on a withheld document" and "no text or native on a
/// withheld document" checks you would otherwise do with a filter and a report.
/// </summary>
public sealed class BlankFieldsCheck : QcCheck<BlankFieldsCheckOptions>
{
    public override string Id => "blank-fields";
    public override string Name => "Fields that must be blank";

    public override string Description =>
        "For the documents you pick (for example, those marked Withheld), checks that the fields that should have been cleared are empty, and can check that no text or native goes out with them.";

    /// <summary>
    /// The check stays off until someone chooses the documents and fields for it.
    /// </summary>
    public override bool OnByDefault => false;

    protected override string Execute(QcContext context, QcFindingSink findings)
    {
        BlankFieldsCheckOptions options = Options;
        Project project = context.Project;

        // A blank or whitespace-only name means every document is selected.
        Field? selectField = string.IsNullOrWhiteSpace(options.SelectField)
            ? null
            : QcHelpers.FindField(project, options.SelectField);

        // Blank lines are dropped after trimming. An empty set then means any non-blank value in
        // the select field selects the document.
        var values = new HashSet<string>(options.SelectValues.Select(v => v.Trim()).Where(v => v.Length > 0),
            StringComparer.OrdinalIgnoreCase);

        // Duplicate names are removed ignoring case, so no field is reported twice for one
        // document.
        List<Field> blankFields = options.BlankFields.Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(f => QcHelpers.FindField(project, f)).ToList();

        // With nothing to check, the run fails with a setup error instead of returning an empty
        // summary.
        if (blankFields.Count == 0 && !options.TextMustBeEmpty && !options.NoNative)
            throw new QcSetupException(
                "Choose the fields that must be blank (or tick the text or native settings).");

        long selected = 0, filled = 0, withText = 0, withNative = 0;
        var filledCounts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        long documentsRead = 0, toRead = context.DocumentCount;

        // The 0 leaves Files out of the flags, so file details are read only for the text and
        // native settings.
        DocumentParts parts = DocumentParts.Metadata |
                              ((options.TextMustBeEmpty || options.NoNative) ? DocumentParts.Files : 0);

        foreach (Document document in project.Documents.All(parts))
        {
            context.Tick(++documentsRead, toRead, "Checking documents");

            if (selectField != null)
            {
                string chosen = QcHelpers.Text(document[selectField.Name]);
                if (string.IsNullOrWhiteSpace(chosen)) continue;
                // The field value is split on semicolons and each part is trimmed. "Withheld;
                // Redacted" is selected by a values list holding "withheld".
                if (values.Count > 0 && !chosen.Split(';').Any(v => values.Contains(v.Trim()))) continue;
            }

            selected++;

            bool anyFilled = false;
            foreach (Field field in blankFields)
            {
                string value = QcHelpers.Text(document[field.Name]);
                if (string.IsNullOrWhiteSpace(value)) continue;

                anyFilled = true;
                // Counts are kept per field for the summary. filled counts documents, however many
                // of their fields hold values.
                filledCounts[field.Name] = filledCounts.GetValueOrDefault(field.Name) + 1;
                findings.Problem($"{field.Name} should be blank, but has a value.",
                    document.DocId, null, QcHelpers.Clip(value));
            }

            if (anyFilled) filled++;

            if (options.NoNative && document.Native is { } native)
            {
                withNative++;
                findings.Problem("A native is linked, but this document's native should be left out.",
                    document.DocId, null, native.Path);
            }

            // Only the first text file with words is reported, so each document gets at most one
            // text finding.
            if (options.TextMustBeEmpty &&
                document.TextFiles.FirstOrDefault(t => HasWords(t.Path)) is { } text)
            {
                withText++;
                findings.Problem("The text file has words in it, but this document's text should be empty.",
                    document.DocId, null, text.Path);
            }
        }

        string scope = selectField == null ? "documents" : $"documents picked by {selectField.Name}";

        var parts2 = new List<string> { $"{QcHelpers.Plural(selected, "document")} checked ({scope})" };

        if (blankFields.Count > 0)
        {
            parts2.Add(filled == 0
                ? "every field that must be blank is blank"
                : $"{QcHelpers.Plural(filled, "document")} with values that should be blank ({string.Join(", ", filledCounts.Select(f => $"{f.Key} {f.Value:N0}"))})");
        }

        if (options.TextMustBeEmpty) parts2.Add($"{QcHelpers.Plural(withText, "document")} with text");
        if (options.NoNative) parts2.Add($"{QcHelpers.Plural(withNative, "document")} with a native");
        // Says which values were looked for when the select field picked nothing, so a misspelt
        // value shows up.
        if (selectField != null && selected == 0)
            parts2.Add($"no document has {(values.Count > 0 ? string.Join(" or ", values) : "a value")} in {selectField.Name}");

        return string.Join("; ", parts2) + ".";
    }

    /// <summary>True if a text file contains any letters or digits (empty or blank text doesn't count).</summary>
    private static bool HasWords(string path)
    {
        // A path that doesn't exist after normalising counts as having no words and isn't
        // reported.
        string localPath = QcHelpers.NormalisePath(path);
        if (!File.Exists(localPath)) return false;

        try
        {
            // The encoding comes from TextEncodings.Detect, and the true argument lets a byte
            // order mark override it.
            using var reader = new StreamReader(localPath, TextEncodings.Detect(localPath), true);
            // Reading in 16K-character blocks means the loop can stop at the first letter or digit
            // without loading the whole file.
            var buffer = new char[16 * 1024];
            int count;
            while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (char.IsLetterOrDigit(buffer[i])) return true;
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }

        // Reached for an empty file, a file of only punctuation or whitespace, or a file that
        // couldn't be read.
        return false;
    }
}
