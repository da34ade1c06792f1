using System.Globalization;
using System.Text.Json.Nodes;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats;
using Studio.Relativity.Json;
namespace Studio.Relativity.Overlay;
/// Writes project values onto the Documents already in a Relativity workspace.
///
/// 
/// Documents are matched on a field their project and their Relativity workspace both
/// have, or by an artifact id the project already holds. Key values are looked up in
/// batches and the match is made locally; a key that finds no Document, or more than one,
/// leaves its document out.
/// 
public sealed class CodingOverlay
{
    RelativityClient client;
    public CodingOverlay(RelativityClient client) { this.client = client; }
    /// Works out what a writeback would do, writing nothing to Relativity.
    /// 
    /// Everything that would make a run fail for reasons the project can settle in
    /// advance is reported here instead: a missing field, a field of the wrong type, or a
    /// value Relativity would not accept.
    /// 
    public async Task<OverlayPreview> PreviewAsync(Project project, OverlayOptions options,
        IProgress<ImportProgress>? progress = null, CancellationToken cancel = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(options);
        var preview = new OverlayPreview(options);
        var problems = preview.Problems;
        if (options.Fields.Count == 0) problems.Add("Choose at least one field to write to Relativity.");
        if (options.ProjectKeyField is { } keyName && project.Fields.Find(keyName) is null)
            problems.Add($"There is no field called “{keyName}” in the project.");
        if (options.ArtifactIdField is { } idName && project.Fields.Find(idName) is null)
            problems.Add($"There is no field called “{idName}” in the project.");
        foreach (var mapping in options.Fields.Where(m => project.Fields.Find(m.ProjectField) is null))
            problems.Add($"There is no field called “{mapping.ProjectField}” in the project.");
        foreach (var duplicates in options.Fields.GroupBy(m => m.Target.ArtifactId).Where(g => g.Count() > 1))
            problems.Add($"More than one project field is set to go into “{duplicates.First().Target.Name}”. Choose one.");
        // Relativity is not queried until the project side is sound, so problems come in stages:
        // project fields, then workspace fields, then values.
        if (problems.Count > 0) return preview;
        progress?.Report(new ImportProgress(0, null, "Checking the Relativity fields"));
        var workspaceFields = (await client.ListDocumentFieldsAsync(options.WorkspaceId, cancel))
            .ToDictionary(f => f.ArtifactId, f => f);
        if (!workspaceFields.TryGetValue(options.KeyField.ArtifactId, out var key))
            problems.Add($"“{options.KeyField.Name}” isn't a Document field in this workspace any more.");
        else if (key.Type is not (RelativityFieldType.FixedLengthText or RelativityFieldType.LongText or RelativityFieldType.WholeNumber))
            problems.Add($"Documents can only be found by a text or number field; “{key.Name}” is {RelativityFieldTypes.DisplayName(key.Type).ToLowerInvariant()}.");
        // choices[artifactId][name] = choice artifact id, for the fields that take choices.
        var choices = new Dictionary<int, Dictionary<string, int>>();
        foreach (var mapping in options.Fields)
        {
            if (!workspaceFields.TryGetValue(mapping.Target.ArtifactId, out var target))
                problems.Add($"“{mapping.Target.Name}” isn't a Document field in this workspace any more.");
            else
            {
                var source = project.Fields.Get(mapping.ProjectField);
                if (RelativityFieldTypes.Incompatibility(source.Name, source.Type, target) is { } blockingProblem)
                {
                    problems.Add(blockingProblem);
                    continue;
                }
                preview.Targets.Add(target);
                if (target.Type == RelativityFieldType.FixedLengthText && target.Length is null) preview.Warnings.Add($"Relativity didn't say how long “{target.Name}” is, so value lengths couldn't be checked first.");
                // Choices are fetched once per field, even when two mappings target the same
                // field.
                if (target.Type is RelativityFieldType.SingleChoice or RelativityFieldType.MultipleChoice && !choices.ContainsKey(target.ArtifactId))
                {
                    var list = await client.ListChoicesAsync(options.WorkspaceId, target, cancel);
                    // A null entry means the choices couldn't be listed, so ToRelativity writes
                    // choices by name for this field.
                    choices[target.ArtifactId] = list is null
                        ? null! // Choice ids could not be checked; update bodies use choice names.
                        : list.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                              .ToDictionary(g => g.Key, g => g.First().ArtifactId, StringComparer.OrdinalIgnoreCase);
                    if (list is null) preview.Warnings.Add($"Relativity wouldn't list the choices of “{target.Name}”, so they couldn't be checked first. Values are sent by name; any that aren't choices will be turned down by Relativity.");
                }
            }
        }
        if (problems.Count > 0) return preview;
        progress?.Report(new ImportProgress(0, null, "Checking the values"));
        // Every field's values are read in one pass over the documents. A value that can't be
        // written is tallied by field and kind of problem, so each problem becomes one sentence.
        var tally = new ProblemTally();
        // Targets line up with options.Fields by index; this holds only because every mapping
        // reached preview.Targets above, as any mapping that failed returned early with a problem.
        var targets = options.Fields.Select((m, i) => (field: project.Fields.Get(m.ProjectField), target: preview.Targets[i])).ToList();
        var pending = new List<(string DocId, string Name, JsonNode?[] Values, bool[] Present)>();
        var direct = new List<(string DocId, int ArtifactId, JsonNode?[] Values, bool[] Present)>();
        foreach (var document in project.Documents.All())
        {
            if (options.OnlyDocIds is not null && !options.OnlyDocIds.Contains(document.DocId)) continue;
            cancel.ThrowIfCancellationRequested();
            preview.Documents++;
            var nodes = new JsonNode?[targets.Count];
            var present = new bool[targets.Count];
            for (var i = 0; i < targets.Count; i++)
            {
                var (field, target) = targets[i];
                var value = document[field.Name];
                {
                    if (IsBlank(value))
                    {
                        // A blank is written, as a clear, only under BlankValueAction.Clear;
                        // otherwise its column stays unfilled and the field is left as it is in
                        // Relativity.
                        present[i] = options.Blanks == BlankValueAction.Clear;
                    }
                    else
                    {
                        var (node, bad) = ToRelativity(value, target, choices.GetValueOrDefault(target.ArtifactId));
                        if (bad is not null)
                        {
                            // The tally key joins project field, Relativity field and problem kind
                            // with a unit separator (U+001F), which DescribeValueProblem splits
                            // on; a name holding that character would shift the parts.
                            tally.Add($"{field.Name}\u001F{target.Name}\u001F{bad}", document.DocId);
                        }
                        else
                        {
                            nodes[i] = node!;
                            present[i] = true;
                        }
                    }
                }
            }
            if (!present.Any(p => p)) { preview.NothingToWrite++; continue; }
            // A usable stored artifact id wins over key lookup, and such a document skips the
            // Relativity query altogether; an id of zero, a negative id or one that doesn't fit an
            // int falls back to the key.
            if (options.ArtifactIdField is { } idField && ArtifactIdOf(document[idField]) is { } artifactId)
                direct.Add((document.DocId, artifactId, nodes, present));
            else
            {
                // With no project key field, the DocId itself is the key.
                var keyText = options.ProjectKeyField is { } keyField ? KeyText(document[keyField]) : document.DocId;
                if (string.IsNullOrWhiteSpace(keyText)) tally.Add("\u001F\u001Fnokey", document.DocId);
                else
                {
                    pending.Add((document.DocId, keyText.Trim(), nodes, present));
                }
            }
        }
        // One sentence per problem, with its count.
        foreach (var sentence in tally.Sentences(DescribeValueProblem)) problems.Add(sentence);
        // Key lookup happens only when every value can be written, so a preview with problems
        // never queries the Documents.
        if (problems.Count > 0) return preview;
        var found = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        // Keys are compared ignoring case, both here and in the found dictionary, so "ABC1" and
        // "abc1" are looked up once and match the same Documents.
        var keys = pending.Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        for (var start = 0; start < keys.Count; start += options.LookupBatchSize)
        {
            cancel.ThrowIfCancellationRequested();
            var names = keys.Skip(start).Take(options.LookupBatchSize).ToList();
            progress?.Report(new ImportProgress(start, keys.Count == 0 ? null : (double)start / keys.Count, "Finding the documents in Relativity"));
            foreach (var row in await client.QueryAllAsync(options.WorkspaceId, RelativityClient.TypeById(10), [RelativityClient.ById(key.ArtifactId)],
                Conditions.TextIn(key.Name, names), "find the documents in Relativity", cancel,
                Math.Max(names.Count, 1) * 2))
            {
                // Blank key values coming back are skipped, as a pending key is never blank after
                // trimming.
                if (ObjectValues.String(row.Value(0))?.Trim() is { Length: > 0 } keyValue)
                    (found.TryGetValue(keyValue, out var ids) ? ids : found[keyValue] = []).Add(row.ArtifactId);
            }
        }
        var notFound = new List<string>();
        var tooMany = new List<string>();
        foreach (var (docId, name, nodes, present) in pending)
        {
            // Only the first five DocIds are kept for each warning's examples; the counts include
            // them all.
            if (!found.TryGetValue(name, out var artifacts)) { preview.NotFound++; if (notFound.Count < 5) notFound.Add(docId); }
            else if (artifacts.Count > 1) { preview.Ambiguous++; if (tooMany.Count < 5) tooMany.Add(docId); }
            else preview.Updates.Add(new(docId, artifacts[0], nodes, present));
        }
        foreach (var (docId, artifactId, nodes, present) in direct)
            preview.Updates.Add(new(docId, artifactId, nodes, present));
        // Matched counts both the key matches and the direct artifact-id updates.
        preview.Matched = preview.Updates.Count;
        if (preview.NotFound > 0) preview.Warnings.Add($"{Plural.Of(preview.NotFound, "document")} couldn't be found in Relativity by “{key.Name}” and will be left out. " +
            $"For example: {string.Join(", ", notFound)}.");
        if (preview.Ambiguous > 0) preview.Warnings.Add($"{Plural.Of(preview.Ambiguous, "document")} matched more than one Relativity document by “{key.Name}” and will be left out. " +
            $"For example: {string.Join(", ", tooMany)}.");
        if (preview.NothingToWrite > 0) preview.Warnings.Add($"{Plural.Of(preview.NothingToWrite, "document")} {(preview.NothingToWrite == 1 ? "has" : "have")} no values to write, so {(preview.NothingToWrite == 1 ? "it" : "they")} will be left alone.");
        progress?.Report(new ImportProgress(preview.Documents, 1, "Checked"));
        return preview;
    }
    /// Writes the values that were checked.
    /// 
    /// Updates that fill the same columns go together, in mass-update calls of
    /// <see cref="OverlayOptions.UpdateBatchSize"/> documents. A batch Relativity turns
    /// down becomes a warning and the rest go on.
    /// 
    public async Task<OverlayResult> RunAsync(OverlayPreview preview,
        IProgress<ImportProgress>? progress = null, CancellationToken cancel = default)
    {
        ArgumentNullException.ThrowIfNull(preview);
        // Running a preview that has problems would write values that were never checked, so the
        // problems are thrown as one message.
        if (preview.Problems.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, preview.Problems));
        var options = preview.Options;
        var result = new OverlayResult();
        var total = preview.Updates.Count;
        long sent = 0;
        try
        {
        // Group by the filled-column signature, so each mass update writes the same columns.
        var groups = preview.Updates.GroupBy(u => new string(u.Present.Select(p => p ? '1' : '0').ToArray()));
        foreach (var group in groups)
        {
            // Every update in a group has the same Present pattern, so the first one stands for
            // the whole group.
            var columns = Enumerable.Range(0, preview.Targets.Count)
                .Where(i => group.First().Present[i])
                .ToList();
            var fieldIds = columns.Select(i => preview.Targets[i].ArtifactId).ToList();
            foreach (var chunk in group.Chunk(Math.Max(1, options.UpdateBatchSize)))
            {
                cancel.ThrowIfCancellationRequested();
                var updates = chunk.Select(u => (u.ArtifactId,
                    new JsonArray([.. columns.Select(i => u.Values[i]?.DeepClone())])))
                    .ToList();
                var outcome = await client.MassUpdateAsync(options.WorkspaceId, fieldIds, updates, options.MergeMultipleChoices, cancel);
                if (!outcome.Success)
                    result.Warnings.Add($"Relativity didn't update {Plural.Of(chunk.Length, "document")} (for example {chunk[0].DocId})" +
                        (string.IsNullOrWhiteSpace(outcome.Message) ? "." : $": {outcome.Message}"));
                else
                    result.Updated += outcome.Updated > 0 ? outcome.Updated : chunk.Length;
                sent += chunk.Length;
                progress?.Report(new ImportProgress(sent, total == 0 ? null : (double)sent / total, "Updating documents in Relativity"));
            }
        }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { result.Cancelled = true; }
        return result;
    }
    static bool IsBlank(object? value) => value switch
    {
        null => true, string text => string.IsNullOrWhiteSpace(text), string[] codes => codes.Length == 0, _ => false,
    };
    static string? KeyText(object? value) => value switch
    {
        null => null, string text => text, IFormattable shown => shown.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };
    static int? ArtifactIdOf(object? value) => value switch
    {
        long id when id is > 0 and <= int.MaxValue => (int)id,
        decimal id when id is > 0 and <= int.MaxValue && id == decimal.Truncate(id) => (int)id,
        string text when int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && id > 0 => id,
        _ => null,
    };
    /// 
    /// One document's value for one Relativity field, in the field's own wire format, or the
    /// kind of problem that keeps it from being written.
    /// 
    /// 
    /// When <paramref name="choices"/> is not <c>null</c>, a choice is written by the artifact
    /// id of the matching choice and a name that isn't one of them is refused; otherwise
    /// choices are written by name.
    /// 
    /// 
    /// Decimal is written as a number. Currency is written as an en-US amount with two
    /// decimals.
    /// 
    internal static (JsonNode? value, string? problem) ToRelativity(object value, RelativityField target,
        Dictionary<string, int>? choices)
    {
        switch (target.Type)
        {
            // Fixed-Length Text is checked against the field's own length when Relativity gave one.
            case RelativityFieldType.FixedLengthText or RelativityFieldType.LongText:
                var text = AsText(value);
                if (target.Type == RelativityFieldType.FixedLengthText && target.Length is { } maxLength && text.Length > maxLength)
                    return (null, "toolong");
                return (JsonValue.Create(text), null);
            case RelativityFieldType.WholeNumber:
                // Project whole numbers arrive as long; anything outside int range, or not a long,
                // counts as out of range.
                return value is long amount && amount is >= int.MinValue and <= int.MaxValue
                    ? (JsonValue.Create((int)amount), null) : (null, "range");
            case RelativityFieldType.Decimal:
                return (JsonValue.Create(Convert.ToDecimal(value, CultureInfo.InvariantCulture)), null);
            case RelativityFieldType.Currency:
                // For example, 1234.5 goes out as "1,234.50".
                return (JsonValue.Create(Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString("N2", CultureInfo.GetCultureInfo("en-US"))), null);
            case RelativityFieldType.Date:
            {
                return value switch
                {
                    DateOnly date => (JsonValue.Create(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T00:00:00"), null),
                    DateTime at => (JsonValue.Create(at.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)), null),
                    _ => (null, "type"),
                };
            }
            case RelativityFieldType.YesNo: return value is bool flag ? (JsonValue.Create(flag), null) : (null, "type");
            case RelativityFieldType.SingleChoice:
            {
                var name = value switch
                {
                    string one => one.Trim(),
                    string[] { Length: 1 } one => one[0],
                    _ => null,
                };
                if (name is null) return (null, "onechoice");
                var node = ChoiceRef(name, choices);
                return node is not null ? (node, null) : (null, $"choice:{name}");
            }
            case RelativityFieldType.MultipleChoice:
            {
                var names = value switch
                {
                    string[] several => several,
                    string joined => joined.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                    _ => [],
                };
                var refs = new JsonArray();
                foreach (var name in names)
                {
                    var node = ChoiceRef(name, choices);
                    // One unknown name refuses the whole value, so no partial list is written.
                    if (node is null) return (null, $"choice:{name}");
                    refs.Add(node);
                }
                return (refs, null);
            }
            default: return (null, "type");
        }
    }
    // A choice by its artifact id when the field's choices are known, by name when they
    // couldn't be listed; null for a name that isn't one of the known choices.
    static JsonObject? ChoiceRef(string name, Dictionary<string, int>? choices) => choices is null
        ? new JsonObject { ["Name"] = name }
        : choices.TryGetValue(name, out var id) ? new JsonObject { ["ArtifactID"] = id } : null;
    static string AsText(object value) => value switch
    {
        string text => text, string[] several => string.Join("; ", several),
        bool flag => flag ? "Yes" : "No",
        DateOnly date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        TimeOnly time => time.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
        DateTime at => at.TimeOfDay == TimeSpan.Zero ? at.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : at.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        IFormattable shown => shown.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };
    /// The sentence for one kind of value this overlay would write and the Relativity field refuses.
    /// 
    /// It names the project field and the Relativity field, and says how many values are
    /// behind it; a missing key is counted in documents.
    /// 
    static string DescribeValueProblem(string key, long count)
    {
        var parts = key.Split('\u001F');
        // The nokey key has empty field and target parts, so it still splits into three.
        string field = parts[0], target = parts[1], kind = parts[2], targets = target;
        var values = Plural.Of(count, "value");
        if (kind == "nokey") return $"{Plural.Of(count, "document")} {(count == 1 ? "has" : "have")} no value to find {(count == 1 ? "it" : "them")} by in Relativity.";
        // The choice name follows the 7-character "choice:" prefix.
        if (kind.StartsWith("choice:", StringComparison.Ordinal)) return $"“{kind[7..]}” in “{field}” isn't a choice of “{targets}” in Relativity ({values}). Add the choice in Relativity, or change the values.";
        return kind == "toolong" ? $"{values} in “{field}” {(count == 1 ? "is" : "are")} longer than “{targets}” holds in Relativity." :
            kind == "range" ? $"{values} in “{field}” {(count == 1 ? "is" : "are")} too big for “{targets}”, a whole number field in Relativity." :
            kind == "onechoice" ? $"{values} in “{field}” {(count == 1 ? "has" : "have")} more than one choice, but “{targets}” takes only one." :
            $"{values} in “{field}” can't be written to “{targets}”.";
    }
}
