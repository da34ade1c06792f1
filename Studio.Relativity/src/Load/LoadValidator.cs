/*
 * Builds a LoadPreview for a planned Relativity load by checking options, workspace fields and
 * every selected project document, collecting errors in Problems and notes in Warnings. CheckAsync
 * works in stages: local option checks, then workspace field checks, each returning early if
 * anything failed, so later stages always see a consistent setup. The document pass builds, in
 * step, a match key per document and preview rows for the first MaxPreviewRows documents, so index
 * i refers to the same document in keys, Exists and Rows. ExistingAsync then marks which keys the
 * workspace already holds, and the column list is built last from the validated mappings.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Studio.Core.Model;
using Studio.Core.Ops;
using Studio.Core.Storage;
using Studio.Formats;
using Studio.Relativity.Http;
using Studio.Relativity.Json;

namespace Studio.Relativity.Load;

/// <summary>Checks a planned Load File against the project and the chosen workspace.</summary>
internal static class LoadValidator
{
	/// <summary>
	/// Headers for columns that come from files or folders rather than a mapped project field; the
	/// column list at the end pairs them with NativePath, TextPath/TextContents or the folder
	/// field.
	/// </summary>
	internal const string NativeHeader = "Native File";
	internal const string TextHeader = "Extracted Text File";
	internal const string FolderHeader = "Folder Path";

	/// <summary>Rows kept for the preview; documents past this are counted but not listed.</summary>
	internal const int MaxPreviewRows = 2_000;

	/// <summary>
	/// Stages that need the network run only once cheaper checks pass; cancellation is honoured per
	/// document and per query chunk.
	/// </summary>
	public static async Task<LoadPreview> CheckAsync(RelativityClient client, Project project,
		LoadOptions options, IProgress<ImportProgress>? progress, CancellationToken cancel)
	{
		var preview = new LoadPreview();
		var problems = preview.Problems;

		if (options.WorkspaceId <= 0) problems.Add("Choose a workspace.");
		if (string.IsNullOrWhiteSpace(options.StagingFolder)) problems.Add("Choose the folder to write the load files to.");
		// Path.GetInvalidFileNameChars depends on the operating system, so the characters named in
		// the message are the usual set rather than an exact list.
		if (string.IsNullOrWhiteSpace(options.VolumeName) || options.VolumeName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
			problems.Add("The load file name can't be blank or contain \\ / : * ? \" < > |");

		// A borrowed folder field must name an existing project field; the next check also
		// requires a root folder whenever one is set.
		if (options.FolderPathField is { } borrowedFolder && project.Fields.Find(borrowedFolder) is null)
			problems.Add($"There is no field called “{borrowedFolder}” in the project.");

		if (options.FolderPathField is not null && options.RootFolderId is null)
			problems.Add("Choose the Relativity folder the documents' folders go under.");

		// Built-in columns such as DOCID are computed from the document, so only other sources
		// must exist as project fields.
		foreach (var mapping in options.Fields)
			if (!BuiltInColumns.IsBuiltIn(mapping.Source) && project.Fields.Find(mapping.Source) is null)
				problems.Add($"There is no field called “{mapping.Source}” in the project.");

		// Grouping on the target's ArtifactId catches two sources sent to one field, for example
		// two columns both mapped to field 1003, giving one message per duplicated target.
		foreach (var duplicate in options.Fields.GroupBy(m => m.Target.ArtifactId).Where(g => g.Count() > 1))
			problems.Add($"More than one column is set to go into “{duplicate.First().Target.Name}”. Choose one.");

		// When updating, a non-identifier match field is matched on its value, so some column must
		// fill it; the identifier needs none because it is filled from DocID.
		if (options.Mode != LoadMode.Append && options.OverlayKeyField is { IsIdentifier: false } overlayField
			&& options.Fields.All(m => m.Target.ArtifactId != overlayField.ArtifactId))
			problems.Add($"Documents are matched on “{overlayField.Name}”, so send a column into it too.");

		// Returning here avoids any workspace call while the options themselves are incomplete.
		if (problems.Count > 0) return preview;

		progress?.Report(new ImportProgress(0, null, "Checking the Relativity fields"));

		var documentFields = (await client.ListDocumentFieldsAsync(options.WorkspaceId, cancel))
			.ToDictionary(f => f.ArtifactId);

		// An explicitly chosen identifier must still exist by ArtifactId; otherwise the first
		// field flagged as identifier is used.
		var identifier = options.IdentifierField is { } chosen
			? documentFields.GetValueOrDefault(chosen.ArtifactId)
			: documentFields.Values.FirstOrDefault(f => f.IsIdentifier);
		if (identifier is null)
		{
			problems.Add(options.IdentifierField is null
				? "Couldn't tell which field is the workspace's identifier. Choose it."
				: $"“{options.IdentifierField.Name}” isn't a Document field in this workspace any more.");
			return preview;
		}
		preview.Identifier = identifier;

		var targets = new List<(LoadFieldMapping Mapping, RelativityField Field, FieldType Type)>();
		foreach (var mapping in options.Fields)
		{
			if (!documentFields.TryGetValue(mapping.Target.ArtifactId, out var target))
			{
				problems.Add($"“{mapping.Target.Name}” isn't a Document field in this workspace any more.");
				continue;
			}
			// The identifier column is always written from DocID, so a second mapping into it
			// would conflict.
			if (target.ArtifactId == identifier.ArtifactId)
			{
				problems.Add($"“{target.Name}” is filled in from each document's DocID; don't map another column to it.");
				continue;
			}

			// Built-in columns are treated as text; Get is reached only after the existence check
			// above has passed.
			var sourceType = BuiltInColumns.IsBuiltIn(mapping.Source) ? FieldType.Text : project.Fields.Get(mapping.Source).Type;
			// Only compatible mappings reach targets, so every later loop works with usable pairs
			// only.
			if (RelativityFieldTypes.Incompatibility(mapping.Source, sourceType, target) is { } incompatibility)
				problems.Add(incompatibility);
			else
				targets.Add((mapping, target, sourceType));
		}

		RelativityField? borrowed = null;
		if (options.ExtractedTextField is { } extracted)
		{
			if (!documentFields.TryGetValue(extracted.ArtifactId, out borrowed))
				problems.Add($"“{extracted.Name}” isn't a Document field in this workspace any more.");
			else if (borrowed.Type != RelativityFieldType.LongText)
				problems.Add($"Text files can only go into a long text field; “{borrowed.Name}” isn't one.");
		}

		RelativityField? groupField = null;
		// The workspace field is found by the name "Group Identifier" ignoring case; the source
		// may also be one of the extra built-in columns.
		if (options.GroupIdentifierSource is { Length: > 0 } groupSource)
		{
			groupField = documentFields.Values.FirstOrDefault(f => f.Name.Equals("Group Identifier", StringComparison.OrdinalIgnoreCase));
			if (groupField is null)
				problems.Add("This workspace has no Group Identifier field to fill in.");
			else if (targets.Any(t => t.Field.ArtifactId == groupField.ArtifactId))
				problems.Add("Group Identifier is set below and also in the field list. Choose one.");
			if (!BuiltInColumns.IsBuiltIn(groupSource) && !BuiltInColumns.IsExtra(groupSource) && project.Fields.Find(groupSource) is null)
				problems.Add($"There is no field called “{groupSource}” in the project.");
		}

		// Second early return: the document pass needs a resolved identifier and a clean target
		// list.
		if (problems.Count > 0) return preview;

		// Updates are matched on a field's value, not its ArtifactId, so the key is any Document field.
		var matchField = options.Mode == LoadMode.Append
			? identifier
			: (options.OverlayKeyField is { } overlayKey && documentFields.TryGetValue(overlayKey.ArtifactId, out var chosenKey)
				? chosenKey
				: identifier);
		// A null keySource means documents are matched on their DocID; otherwise the key is read
		// from the column mapped into the match field, and if none is found this also falls back
		// to DocID.
		var keySource = matchField.ArtifactId == identifier.ArtifactId
			? null
			: options.Fields.FirstOrDefault(m => m.Target.ArtifactId == matchField.ArtifactId)?.Source;

		var keys = new List<string?>();
		var choiceLists = new Dictionary<int, HashSet<string>?>();
		// A null choice list is stored when the workspace returns none, which later turns off the
		// new-choice check for that field.
		foreach (var target in targets.Where(t => t.Field.Type is RelativityFieldType.SingleChoice or RelativityFieldType.MultipleChoice))
		{
			var existing = await client.ListChoicesAsync(options.WorkspaceId, target.Field, cancel);
			choiceLists[target.Field.ArtifactId] = existing?.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
		}

		progress?.Report(new ImportProgress(0, null, "Checking the documents and files"));

		var overLength = new ProblemTally();
		var missingFiles = new ProblemTally();
		var newChoices = new Dictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
		var numberedBatesExamples = new List<string>();
		long numberedBatesFiles = 0;

		foreach (var doc in project.Documents.All(DocumentParts.FilesAndTags))
		{
			// Filtering before counting keeps Documents, keys and rows limited to the selected
			// DocIDs.
			if (options.OnlyDocIds is { } only && !only.Contains(doc.DocId)) continue;
			cancel.ThrowIfCancellationRequested();
			preview.Documents++;

			if (doc.DocId.Length > identifier.Length)
				overLength.Add($"“{identifier.Name}” holds at most {identifier.Length:N0} characters; some DocIDs are longer.", doc.DocId);

			// Keys are converted with the invariant culture so numbers match the workspace's
			// stored text regardless of the user's locale.
			var key = keySource is null
				? doc.DocId
				: (BuiltInColumns.IsBuiltIn(keySource) ? BuiltIn(keySource, doc) : doc[keySource]) switch
				{
					null => null,
					string text => text,
					var value => Convert.ToString(value, CultureInfo.InvariantCulture),
				};
			// Blank keys are stored as null, keeping the list aligned with documents; they never
			// count as already present.
			keys.Add(string.IsNullOrWhiteSpace(key) ? null : key.Trim());

			// Rows past the cap are still counted and checked; Action stays empty until the
			// existence check fills it.
			if (preview.Rows.Count < MaxPreviewRows)
			{
				// Actions are decided after the existence check, so every row starts the same way.
				var shown = targets.Take(3)
					.Select(t => (BuiltInColumns.IsBuiltIn(t.Mapping.Source) ? BuiltIn(t.Mapping.Source, doc) : doc[t.Mapping.Source]) switch
					{
						null => "", string text => text, string[] names => string.Join("; ", names),
						var value => Convert.ToString(value, CultureInfo.CurrentCulture) ?? "",
					})
					.Where(v => v.Length > 0);
				preview.Rows.Add(new(doc.DocId, "", options.FolderPathField is { } folder ? doc[folder]?.ToString() ?? "" : "",
					options.LoadNatives && doc.Native is not null,
					options.LoadImages ? doc.Pages.Count : 0,
					options.ExtractedTextField is not null && doc.TextFiles.Any(),
					string.Join(" · ", shown)));
			}

			foreach (var target in targets)
			{
				var value = BuiltInColumns.IsBuiltIn(target.Mapping.Source) ? BuiltIn(target.Mapping.Source, doc) : doc[target.Mapping.Source];
				// Null, empty strings and empty arrays are skipped, so no length, range or choice
				// check applies to them.
				if (value is null || value is string text0 && text0.Length == 0 || value is string[] empty0 && empty0.Length == 0) continue;

				// Multi-valued values are joined with ";" for the length check; non-text values
				// give null and skip it.
				var text = value switch { string s => s, string[] weights => string.Join(";", weights), _ => null };

				if (target.Field.Type == RelativityFieldType.FixedLengthText && target.Field.Length is { } max && text?.Length > max)
					overLength.Add($"Some values in “{target.Mapping.Source}” are longer than the {max:N0} characters “{target.Field.Name}” holds.", doc.DocId);

				// Whole-number fields are compared against int range, for example 3,000,000,000
				// exceeds 2,147,483,647 and is reported.
				if (target.Field.Type == RelativityFieldType.WholeNumber && value is long wide && (wide > int.MaxValue || wide < int.MinValue))
					overLength.Add($"Some values in “{target.Mapping.Source}” are too big for “{target.Field.Name}”, a whole number field.", doc.DocId);

				if (target.Field.Type is RelativityFieldType.SingleChoice or RelativityFieldType.MultipleChoice)
				{
					var names = value is string[] ws ? ws : [text ?? ""];
					if (target.Field.Type == RelativityFieldType.SingleChoice && names.Length > 1)
						overLength.Add($"Some documents have more than one value in “{target.Mapping.Source}”, but “{target.Field.Name}” takes only one choice.", doc.DocId);

					// The semicolon check applies only to multi-valued sources, since joined
					// choices are separated by ";".
					if (value is string[] && names.Any(n => n.Contains(';')))
						overLength.Add($"Some choices in “{target.Mapping.Source}” contain a semicolon, which the load file uses to separate choices.", doc.DocId);

					// Unknown names are gathered per field name in a case-insensitive sorted set,
					// so "Hot" and "hot" count as one new choice.
					if (choiceLists.GetValueOrDefault(target.Field.ArtifactId) is { } known)
						foreach (var name in names.Where(n => n.Length > 0 && !known.Contains(n)))
							(newChoices.TryGetValue(target.Field.Name, out var seen) ? seen : newChoices[target.Field.Name] = new(StringComparer.OrdinalIgnoreCase)).Add(name);
				}
			}

			if (options.LoadNatives && doc.Native is { } native)
			{
				if (File.Exists(native.Path)) preview.Natives++;
				else { preview.MissingFiles++; missingFiles.Add("native", doc.DocId); }
			}
			// Only a document's first text file is checked and counted.
			if (options.ExtractedTextField is not null && doc.TextFiles.FirstOrDefault() is { } textFile)
			{
				if (File.Exists(textFile.Path)) preview.TextFiles++;
				else { preview.MissingFiles++; missingFiles.Add("text", doc.DocId); }
			}
			if (options.LoadImages && doc.Pages.Count > 0)
			{
				// A page with no image path counts as missing, reported by its page identifier
				// rather than DocID.
				foreach (var page in doc.Pages)
					if (page.ImagePath is not null && File.Exists(page.ImagePath)) preview.Images++;
					else { preview.MissingFiles++; missingFiles.Add("image", page.Identifier); }

				// Documents whose first page identifier differs from DocID are counted, keeping at
				// most three DocIDs as examples.
				if (!string.Equals(doc.Pages[0].Identifier, doc.DocId, StringComparison.OrdinalIgnoreCase))
				{
					numberedBatesFiles++;
					if (numberedBatesExamples.Count < 3) numberedBatesExamples.Add(doc.DocId);
				}
			}
		}

		// Length keys are already full sentences and pass through unchanged; missing-file keys are
		// kinds turned into counted sentences.
		problems.AddRange(overLength.Sentences((sentence, _) => sentence));
		problems.AddRange(missingFiles.Sentences((kind, n) => kind switch
		{
			"native" => $"{Plural.Of(n, "native file")} couldn't be found.",
			"text" => $"{Plural.Of(n, "text file")} couldn't be found.",
			_ => $"{Plural.Of(n, "page image")} couldn't be found.",
		}));

		// At most ten new names are listed; for twelve, the first ten appear followed by ", …".
		foreach (var (field, names) in newChoices)
			preview.Warnings.Add($"{Plural.Of(names.Count, "new choice")} will be added to “{field}” in Relativity: " +
				string.Join(", ", names.Take(10)) + (names.Count > 10 ? ", …" : "") + ".");

		if (numberedBatesFiles > 0)
			preview.Warnings.Add($"Relativity matches images to documents by their first page. For {Plural.Of(numberedBatesFiles, "document")} the first page " +
				$"isn't the DocID (for example {string.Join(", ", numberedBatesExamples)}), so their images may not attach.");

		// Fixed-length fields with no reported length skipped the length check above, so the user
		// is told.
		foreach (var fixedText in targets.Where(t => t.Field.Type == RelativityFieldType.FixedLengthText && t.Field.Length is null))
			preview.Warnings.Add($"Relativity didn't say how long “{fixedText.Field.Name}” is, so value lengths couldn't be checked first.");

		// The existence query runs only on a clean result with at least one document, so Exists
		// stays empty otherwise.
		if (problems.Count == 0 && preview.Documents > 0)
		{
			progress?.Report(new ImportProgress(0, null, "Checking which documents are already in Relativity"));

			var existing = await ExistingAsync(client, options.WorkspaceId, matchField, keys, cancel);
			if (existing is null)
				preview.Warnings.Add("Couldn't check which documents are already in the workspace, so new and updated documents aren't counted separately.");
			else
			{
				// Exists gets one entry per key in document order; null keys count as not present.
				foreach (var key in keys)
					preview.Exists.Add(key is not null && existing.Contains(key));
				preview.AlreadyThere = preview.Exists.Count(e => e);
				// Rows are a prefix of the documents, so Exists[i] describes Rows[i]; the action
				// text depends on mode and presence.
				for (var i = 0; i < preview.Rows.Count; i++)
					preview.Rows[i] = preview.Rows[i] with
					{
						Action = preview.Exists[i]
							? (options.Mode == LoadMode.Append ? "Already there" : "Update")
							: (options.Mode == LoadMode.Overlay ? "Not there (skipped)" : "New"),
					};

				if (options.Mode == LoadMode.Append && preview.AlreadyThere > 0)
					preview.Warnings.Add($"{Plural.Of(preview.AlreadyThere!.Value, "document")} " +
						$"{(preview.AlreadyThere == 1 ? "is" : "are")} already in the workspace. Adding new documents only, " +
						$"Relativity turns these down. To change them, choose to update the ones already there.");
				if (options.Mode == LoadMode.Overlay && preview.New > 0)
					preview.Warnings.Add($"{Plural.Of(preview.New!.Value, "document")} " +
						$"{(preview.New == 1 ? "isn't" : "aren't")} in the workspace yet. Updating only, " +
						$"Relativity skips these. To add them too, choose to update the ones there and add the rest.");
			}
		}

		// Encoding order: inline text is always utf-8, then an explicit name, then the most common
		// detected encoding, then utf-8.
		if (options.ExtractedTextField is not null)
			preview.TextEncoding = options.TextInline ? "utf-8"
				: options.TextEncodingName is { Length: > 0 } encodingName ? encodingName : DetectTextEncoding(project, options) ?? "utf-8";

		// Each column is (header, source, target field name); the identifier column always comes
		// first and is filled from DocID.
		preview.Columns.Add((identifier.Name, "DocID", identifier.Name));
		foreach (var target in targets)
			preview.Columns.Add((target.Field.Name, target.Mapping.Source, target.Field.Name));
		if (groupField is not null)
			preview.Columns.Add((groupField.Name, options.GroupIdentifierSource!, groupField.Name));
		// The native and text columns appear only when at least one such file was found.
		if (options.LoadNatives && preview.Natives > 0)
			preview.Columns.Add((NativeHeader, "NativePath", null));
		if (options.ExtractedTextField is { } place && preview.TextFiles > 0)
			preview.Columns.Add((TextHeader, options.TextInline ? "TextContents" : "TextPath", place.Name));
		if (options.FolderPathField is not null)
			preview.Columns.Add((FolderHeader, options.FolderPathField, null));

		progress?.Report(new ImportProgress(preview.Documents, 1, "Checked"));
		return preview;
	}

	/// <summary>
	/// The keys already in this workspace, by the matched field's value. Null when the workspace
	/// couldn't be queried, so the caller can say so rather than failing.
	/// </summary>
	internal static async Task<HashSet<string>?> ExistingAsync(RelativityClient client, int workspaceId,
		RelativityField key, IReadOnlyList<string?> keys, CancellationToken cancel)
	{
		// Keys are deduplicated ignoring case and queried in IN lists of 500, so 1,234 distinct
		// keys take three queries of 500, 500 and 234.
		var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var wanted = keys.OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		try
		{
			foreach (var chunk in wanted.Chunk(500))
			{
				cancel.ThrowIfCancellationRequested();
				// Both the field name and each key are escaped and wrapped in single quotes for
				// the condition text.
				var condition = $"'{Quote(key.Name)}' IN [{string.Join(",", chunk.Select(k => "'" + Quote(k) + "'"))}]";
				foreach (var row in await client.QueryAllAsync(workspaceId, RelativityClient.TypeById(ArtifactType.Document),
					[RelativityClient.ById(key.ArtifactId)], condition, "check which documents are already in the workspace", cancel, 1_000))
					if (row.Value(0).String() is { Length: > 0 } text)
						found.Add(text.Trim());
			}
		}
		catch (RelativityException)
		{
			// Any RelativityException ends the whole check with null, discarding keys found in
			// earlier chunks.
			return null;
		}
		return found;
	}

	/// <summary>
	/// Backslashes are doubled before apostrophes are escaped, so O'Brien becomes O\'Brien and the
	/// added backslash isn't itself doubled.
	/// </summary>
	internal static string Quote(string text) => text.Replace("\\", "\\\\").Replace("'", "\\'");

	/// <summary>The encoding most of the project's text files are in, or null when none could be checked.</summary>
	private static string? DetectTextEncoding(Project project, LoadOptions options)
	{
		// Up to 25 selected documents with an existing first text file are sampled, and the
		// detected encoding seen most often wins.
		var tally = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		var sampled = 0;
		foreach (var doc in project.Documents.All(DocumentParts.Text))
		{
			if (options.OnlyDocIds is { } only && !only.Contains(doc.DocId)) continue;
			if (doc.TextFiles.FirstOrDefault() is not { } text || !File.Exists(text.Path)) continue;
			var name = TextEncodings.Detect(text.Path).WebName;
			tally[name] = tally.GetValueOrDefault(name) + 1;
			if (++sampled >= 25) break;
		}
		return tally.Count == 0 ? null : tally.MaxBy(kv => kv.Value).Key;
	}

	/// <summary>
	/// Names are matched ignoring case; Bates numbers fall back to DocID, PAGECOUNT is a long so
	/// the whole-number range check applies, and unknown names give null.
	/// </summary>
	private static object? BuiltIn(string source, Document doc) => source.ToUpperInvariant() switch
	{
		"DOCID" => doc.DocId,
		"BEGBATES" => doc.BegBates ?? doc.DocId,
		"ENDBATES" => doc.EndBates ?? doc.DocId,
		"PARENTDOCID" => doc.ParentDocId,
		"PAGECOUNT" => (long)doc.Pages.Count,
		_ => null,
	};
}
