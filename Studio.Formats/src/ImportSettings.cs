using System.IO.Compression;
using System.Text.RegularExpressions;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Formats;

/// <summary>Everything the import window collects, gathered as one value that the importer understands.</summary>
public sealed class ImportSettings
{
    // --- WHAT TO BRING IN ---
    public string? DataFile { get; set; }
    public DataFileKind DataKind { get; set; }
    public string? Sheet { get; set; }
    public string? ImagesFolder { get; set; }
    public string? NativesFolder { get; set; }
    public string? TextFolder { get; set; }
    public string? ImageFile { get; set; }
    public ImageFileKind ImageKind { get; set; }

    /// <summary>How to read the data file: Concordance, DAT, CSV/TSV, or another delimiter.</summary>
    public DelimitedFormat DataFormat { get; set; } = DelimitedFormat.Concordance;

    /// <summary>Learned old-to-new folder path swaps applied to the files' links.</summary>
    public List<PathRemap> PathRemaps { get; set; } = [];

    /// <summary>What role each column of the delimited file plays, and the field it feeds.</summary>
    public List<ColumnMapping> Columns { get; set; } = [];

    /// <summary>How to read the image file.</summary>
    public ImageReadOptions ImageRead { get; set; } = new();

    // --- HOW TO TREAT IT ---
    public ImportMode Mode { get; set; }
    public DateOrder DateOrder { get; set; }

    /// <summary>
    /// The field that identifies a document already in the project when its DocID doesn't match — or BegBates, for the first page.
    /// Null matches on DocID alone.
    /// </summary>
    public string? MatchField { get; set; }

    public bool DuplicatesLastWins { get; set; }

    public bool PageIdFromImageName { get; set; }

    public bool PagesFromBatesRange { get; set; } = true;

    /// <summary>Field names whose values are joined with <see cref="AppendSeparator"/> rather than overwritten when a document's new data is merged in.</summary>
    public List<string> AppendFields { get; set; } = [];

    /// <summary>What the above fields' values are joined with.</summary>
    public string AppendSeparator { get; set; } = "; ";

    public long? FolderId { get; set; }

    public string? SubfolderField { get; set; }

    public bool LinkImages { get; set; } = true;
    public bool LinkNatives { get; set; } = true;
    public bool LinkText { get; set; } = true;

    /// <summary>The <see cref="MatchField"/> value that finds documents by their first page.</summary>
    public const string MatchOnBegBates = "BegBates";

    /// <summary>Returns everything that's wrong with the settings (empty when they're usable).</summary>
    public List<string> Validate(Project? project = null)
    {
        List<string> problems = [];

        if (DataFile is null && ImageFile is null)
            problems.Add("Choose a data file or an image file to bring in.");

        if (DataFile is not null && !File.Exists(DataFile))
            problems.Add($"The data file can't be found: {DataFile}");

        if (ImageFile is not null && !File.Exists(ImageFile))
            problems.Add($"The image file can't be found: {ImageFile}");

        if (DataFile is not null)
        {
            // Only an update of existing documents found by another field can do without a key column.
            if (MatchField is null || Mode != ImportMode.Overlay)
            {
                // Unless another field finds the documents in an update, each record needs a DocID
                // or BegBates column to be identified by; either one is enough.
                if (!Columns.Any(c => c.Role is ColumnRole.DocId or ColumnRole.BegBates))
                    problems.Add("Choose which column holds the DocID (or the first page number).");
            }

            // Only one column can play each of these roles.
            ColumnRole[] pathRoles = [ColumnRole.DocId, ColumnRole.BegBates, ColumnRole.EndBates,
                ColumnRole.ParentDocId, ColumnRole.BegAttach, ColumnRole.EndAttach, ColumnRole.GroupId,
                ColumnRole.NativePath, ColumnRole.TextPath];
            // Each role is checked on its own, so every role with two or more columns adds its own
            // message naming all of them.
            foreach (ColumnRole role in pathRoles)
            {
                List<ColumnMapping> pathsInRole = Columns.Where(c => c.Role == role).ToList();
                if (pathsInRole.Count > 1)
                    problems.Add($"Only one column can be the {Describe(role)} ({string.Join(", ", pathsInRole.Select(c => c.SourceName))}).");
            }
            // Field names are trimmed and compared without case, so "Custodian " and "custodian"
            // count as the same field; a blank name groups under the empty key.
            foreach (var group in Columns.Where(c => c.SavedAsField)
                .GroupBy(c => c.FieldName.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                // A blank name is reported once however many columns have one, and a blank group
                // skips the duplicate and built-in checks.
                if (group.Key.Length == 0)
                    problems.Add("Every column brought in as a field needs a field name.");
                else if (group.Count() > 1)
                    problems.Add($"Two columns are going into the same field “{group.Key}”.");
                else if (FieldStore.ReservedNames.Contains(group.Key) || BuiltInColumns.IsBuiltIn(group.Key))
                    problems.Add($"“{group.Key}” is a built-in column; choose it as the {group.Key} role or give the field another name.");
            }

            if (MatchField is not null)
            {
                // In Append mode nothing already in the project is looked up, so a match field has
                // no use there.
                if (Mode == ImportMode.Append)
                    problems.Add("Finding documents by another field only applies when updating documents already in the project.");
                else if (MatchColumn() is null)
                    problems.Add(MatchField.Equals(MatchOnBegBates, StringComparison.OrdinalIgnoreCase)
                        ? "To find documents by their first page, choose which column holds BegBates."
                        : $"To find documents by {MatchField}, bring a column in as the {MatchField} field.");
                else if (project is not null && !MatchField.Equals(MatchOnBegBates, StringComparison.OrdinalIgnoreCase)
                    && project.Fields.Find(MatchField) is null)
                    problems.Add($"There's no {MatchField} field in the project yet, so no document can be found by it.");
            }

            // Each appended field must be one a column actually feeds, compared the same trimmed,
            // case-blind way as the field names above.
            foreach (string name in AppendFields)
                if (!Columns.Any(c => c.SavedAsField && c.FieldName.Trim().Equals(name, StringComparison.OrdinalIgnoreCase)))
                    problems.Add($"“{name}” is set to be added to, but no column is brought in as that field.");

            // A field that already exists takes its type from the project: new values carry no type of their own, and a date
            // has to be stored in the project's date format or it won't display and sort properly from then on.
            if (project is not null)
            {
                // This step changes the columns' types in place, so calling Validate with a
                // project edits the settings as well as checking them.
                foreach (ColumnMapping column in Columns.Where(c => c.SavedAsField))
                {
                    Field? existing = project.Fields.Find(column.FieldName);
                    if (existing is not null && existing.Type != column.FieldType)
                        column.FieldType = existing.Type;
                }
            }
        }

        return problems;
    }

    /// <summary>The column whose values are compared with what's already in the project (null when the settings compare by DocID).</summary>
    public ColumnMapping? MatchColumn()
    {
        // No match field means documents are matched by DocID, so no column is compared.
        if (MatchField is null) return null;
        // "BegBates" picks out the BegBates role column; any other name picks out the first column
        // saved under that field name.
        return MatchField.Equals(MatchOnBegBates, StringComparison.OrdinalIgnoreCase)
            ? Columns.FirstOrDefault(c => c.Role == ColumnRole.BegBates)
            : Columns.FirstOrDefault(c => c.SavedAsField && c.FieldName.Trim().Equals(MatchField, StringComparison.OrdinalIgnoreCase));
    }

    public static string Describe(ColumnRole role) => role switch
    {
        ColumnRole.Field => "Field",
        ColumnRole.DocId => "DocID",
        ColumnRole.BegBates => "First page (BegBates)",
        ColumnRole.EndBates => "Last page (EndBates)",
        ColumnRole.ParentDocId => "Parent DocID",
        ColumnRole.BegAttach => "Family start (BegAttach)",
        ColumnRole.EndAttach => "Family end (EndAttach)",
        ColumnRole.GroupId => "Family group (GroupID)",
        ColumnRole.NativePath => "Native file path",
        ColumnRole.TextPath => "Text file path",
        _ => "Don't bring in",
    };

    public static string Describe(ImportMode mode) => mode switch
    {
        ImportMode.Append => "Add new documents only",
        ImportMode.Overlay => "Update existing documents only",
        _ => "Update existing and add new",
    };

    /// <summary>The header names known to mean each role, best match first.</summary>
    static readonly (ColumnRole Role, string[] Headers)[] KnownNames =
    [
        (ColumnRole.DocId,
        [
            "DocID", "Doc ID", "Document ID", "DocumentID", "Control Number", "ControlNumber",
            "Control No", "Ctrl Number",
        ]),
        (ColumnRole.BegBates,
        [
            "BegBates", "Beg Bates", "BegDoc", "Beg Doc", "BegNo", "Bates Begin", "BatesBegin",
            "Begin Bates", "BeginBates", "Prod Beg", "ProdBeg", "ProdBegBates", "Production Begin",
            "Start Bates", "FirstBates", "Control Start", "Bates Start", "Beg Production Number",
            "Beginning Bates Number", "Beginning Bates", "Beg Bates Number",
        ]),
        (ColumnRole.EndBates,
        [
            "EndBates", "End Bates", "EndDoc", "End Doc", "EndNo", "Bates End", "BatesEnd",
            "Prod End", "ProdEnd", "ProdEndBates", "Production End", "LastBates",
            "Control Stop", "Control End", "Bates Stop", "End Production Number",
            "Ending Bates Number", "Ending Bates", "End Bates Number",
        ]),
        (ColumnRole.ParentDocId,
        [
            "ParentDocID", "Parent DocID", "Parent Doc ID", "ParentID", "Parent ID",
            "Parent Document ID", "ParentBates", "Parent Bates", "Parent Control Number",
        ]),
        (ColumnRole.BegAttach,
        [
            "BegAttach", "Beg Attach", "BegAtt", "Beg Attachment", "BegFamily", "Beg Family",
            "Family Begin", "Attach Begin", "ProdBegAttach", "BegBatesAttach", "Control Attach Start",
            "Attach Start", "Beg Attach Production Number",
        ]),
        (ColumnRole.EndAttach,
        [
            "EndAttach", "End Attach", "EndAtt", "End Attachment", "EndFamily", "End Family",
            "Family End", "Attach End", "ProdEndAttach", "EndBatesAttach", "Control Attach Stop",
            "Control Attach End", "Attach Stop", "End Attach Production Number",
        ]),
        (ColumnRole.GroupId,
        [
            "GroupID", "Group ID", "Group Identifier", "GroupIdentifier",
            "FamilyID", "Family ID", "Family Group", "FamilyGroup", "Family Identifier",
        ]),
        (ColumnRole.NativePath,
        [
            "NativePath", "Native Path", "NativeLink", "Native Link", "Native File Path",
            "Native File", "NativeFile", "Native File Link", "NativeFileLink",
            "DocLink", "Doc Link", "Natives", "Native", "Link", "FilePath", "File Path",
        ]),
        (ColumnRole.TextPath,
        [
            "TextPath", "Text Path", "TextLink", "Text Link", "Text File Path",
            "Extracted Text", "ExtractedText", "Text File", "TextFile",
            "OCRPath", "OCR Path", "OCR Link", "OCRLink", "Full Text", "FullText", "TEXT",
        ]),
    ];

    /// <summary>Extra headers to treat as this role, ranked after the standard list's own names.</summary>
    public static Dictionary<ColumnRole, List<string>> ExtraNames { get; } = [];

    /// <summary>
    /// Returns the header's position in the standard list, or the list's length plus its position
    /// among the extras, or -1. For example, with 21 standard BegBates names, the second extra name
    /// ranks 22.
    /// </summary>
    static int Rank(ColumnRole role, string squashedName)
    {
        string[] names = KnownNames.First(k => k.Role == role).Headers;
        // The known names are squashed too, so "Beg Bates" in the list matches a header like
        // "BEG_BATES".
        int rank = Array.FindIndex(names, n => Squash(n) == squashedName);
        if (rank < 0 && ExtraNames.TryGetValue(role, out List<string>? extras))
        {
            int extraRank = extras.FindIndex(n => Squash(n) == squashedName);
            if (extraRank >= 0)
                return names.Length + extraRank;
        }
        return rank;
    }

    /// <summary>The identification that doesn't depend on case, spaces, or punctuation, so "Doc Begin" and "DOCBEGIN" are the same header.</summary>
    static string Squash(string s) => new([.. s.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant)]);

    /// <summary>A first guess for every column of a load file: a role for the ones whose names are known conventions, and the field to feed otherwise, with a type taken from the project's field of that name or guessed from the sample rows.</summary>
    public static List<ColumnMapping> SuggestColumns(IReadOnlyList<string> header, IReadOnlyList<string[]> samples,
        DateOrder order, Project? project = null, bool guessTypes = true)
    {
        List<ColumnMapping> columns = [];
        // A blank header becomes "Column N", counting from 1, so every column has a name to show
        // and match on.
        List<string> columnNames = header.Select((h, i) => h.Length == 0 ? $"Column {i + 1}" : h).ToList();
        Dictionary<int, ColumnRole> roleOf = new();
        // Go role by role through the known names rather than column by column, so that when two columns both look like
        // what a role is (BegBates and ProdBegBates, or DocID and EventID) the one whose name matches better comes first.
        foreach ((ColumnRole role, _) in KnownNames)
        {
            // Columns that already took an earlier role are skipped, so no column gets two roles;
            // ties in rank go to the leftmost column.
            List<(int Column, int Rank)> hits = columnNames.Select((n, i) => (Column: i, Rank: Rank(role, Squash(n))))
                .Where(c => c.Rank >= 0 && !roleOf.ContainsKey(c.Column))
                .OrderBy(c => c.Rank).ThenBy(c => c.Column).ToList();
            if (hits.Count > 0)
                roleOf[hits[0].Column] = role;
        }
        for (int i = 0; i < header.Count; i++)
        {
            string name = columnNames[i];
            ColumnMapping column = new() { Index = i, SourceName = name, FieldName = name };
            if (roleOf.TryGetValue(i, out ColumnRole role))
            {
                column.Role = role;
                // GroupID keeps its name as a field name while the other roles clear it, so its
                // value can be kept as a field too.
                if (role != ColumnRole.GroupId)
                    column.FieldName = "";
            }
            else
            {
                Field? existing = project?.Fields.Find(name);
                // The project's field type wins over a guess. Sample rows shorter than the header
                // give an empty value for the missing column.
                column.FieldType = existing?.Type
                    ?? (guessTypes ? ValueParser.GuessType(samples.Select(r => i < r.Length ? r[i] : ""), order) : FieldType.Text);
                // A name clashing with a reserved or built-in column gets " (loaded)" added, so
                // Validate doesn't reject it as built-in.
                if (FieldStore.ReservedNames.Contains(name) || BuiltInColumns.IsBuiltIn(name))
                    column.FieldName = name + " (loaded)";
            }
            columns.Add(column);
        }
        return columns;
    }
}
