using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

using Studio.Core.Model;
using Studio.Core.Reporting;
using Studio.Core.Storage;
using Studio.Formats;
using Studio.Relativity.Json;

namespace Studio.Relativity.Production;

/// <summary>
/// What one production run holds for a matter, set against what Studio knows about it.
/// </summary>
public sealed class ProductionCheckResult
{
	/// <summary>The production's name, as Relativity has it.</summary>
	public string ProductionName { get; internal set; } = "";
	/// <summary>Every document Relativity produced, with its Bates range and whatever the check was asked to read.</summary>
	public List<ProducedDocument> Documents { get; } = new();
	/// <summary>How many documents the production holds.</summary>
	public long Produced { get; internal set; }
	/// <summary>How many of those the project has.</summary>
	public long Matched { get; internal set; }
	/// <summary>The produced documents Studio has no record of — the case is missing documents, or the wrong production was checked.</summary>
	public List<ProducedDocument> NotInProject { get; } = new();
	/// <summary>The Studio documents the production doesn't contain.</summary>
	public List<string> NotInProduction { get; } = new();
	/// <summary>Documents produced under a different Bates number than Studio has them.</summary>
	public List<BatesMismatch> BatesMismatches { get; } = new();
	/// <summary>The produced documents the check found carrying one of the withheld values.</summary>
	public List<PrivilegedProduction> PrivilegedProduced { get; } = new();
	/// <summary>Whether there is anything to look at.</summary>
	public bool Clean => NotInProject.Count == 0 && NotInProduction.Count == 0
		&& BatesMismatches.Count == 0 && PrivilegedProduced.Count == 0;
	/// <summary>What the check found, plainly put — what is on page one of the report.</summary>
	public List<string> Findings { get; } = new();
	/// <summary>What the check could not read.</summary>
	public NoteList Warnings { get; } = new(100);
}

/// <summary>
/// What a matter's productions hold, set against what the project knows.
/// </summary>
public sealed class ProductionCheck
{
	internal const string ProductionInformation = "Production Information";
	RelativityClient client;
	public ProductionCheck(RelativityClient client)
	{
		this.client = client;
	}
	/// <summary>
	/// Reads one production's produced documents, every coding value the check reads from them, and sets that
	/// against <paramref name="project"/>: what was produced that the case doesn't have, what the case has that
	/// wasn't produced, which Bates numbers don't match, and what privilege found that it let through.
	/// </summary>
	public async Task<ProductionCheckResult> RunAsync(Project project, ProductionCheckOptions options,
		IProgress<ImportProgress>? progress = null, CancellationToken cancel = default)
	{
		ArgumentNullException.ThrowIfNull(project);
		ArgumentNullException.ThrowIfNull(options);
		// The key field is checked before any Relativity call, so a wrong field name fails quickly
		// without reading the production.
		if (options.ProjectKeyField is { } keyField && project.Fields.Find(keyField) is null)
			throw new InvalidOperationException($"There is no field called “{keyField}” in the project.");
		ProductionCheckResult result = new();
		IReadOnlyList<RelativityProduction> productions = await client.ListProductionsAsync(options.WorkspaceId, cancel);
		// When the production ID is not in the workspace's list, its number stands in for the name
		// in the report.
		result.ProductionName = productions.FirstOrDefault(p => p.ArtifactId == options.ProductionId)?.Name
			?? $"production {options.ProductionId}";
		RelativityField identifier = options.IdentifierField
			?? (await client.ListDocumentFieldsAsync(options.WorkspaceId, cancel)).FirstOrDefault(f => f.IsIdentifier)
			?? throw new InvalidOperationException("Couldn't tell which field is the workspace's identifier. Choose it.");

		progress?.Report(new ImportProgress(0, null, "Reading the production from Relativity"));
		List<(int ArtifactId, string? BeginBates, string? EndBates, bool HasRedactions)> letters = new();
		RelativityClient.ExportRun letterRun = await client.InitializeExportAsync(options.WorkspaceId,
			RelativityClient.TypeByName(ProductionInformation),
			new[] { RelativityClient.ByName("Document"), RelativityClient.ByName("Begin Bates"),
				RelativityClient.ByName("End Bates"), RelativityClient.ByName("Has Redactions") },
			$"'ProductionSet' == OBJECT {options.ProductionId}", "read the production's documents", cancel);
		while (true)
		{
			// A batch size of zero or less is raised to 1, so the loop always asks for at least
			// one row; a null block ends the export.
			List<RelativityClient.QueryRow>? block = await letterRun.NextBlockAsync(Math.Max(1, options.BatchSize), cancel);
			if (block is null) break;
			foreach (RelativityClient.QueryRow row in block)
				if (ObjectValues.ArtifactId(row.Value(0)) is { } artifactId)
					letters.Add((artifactId, ObjectValues.String(row.Value(1)), ObjectValues.String(row.Value(2)),
						ObjectValues.Bool(row.Value(3)) == true));
			// Reading the production takes the first half of the progress bar, e.g. 500 of 2,000
			// rows reports 0.125; with no known count the fraction is left null.
			progress?.Report(new ImportProgress(letters.Count, letterRun.RecordCount > 0 ? 0.5 * letters.Count / letterRun.RecordCount : null,
				"Reading the production from Relativity"));
		}
		result.Produced = letters.Count;

		// The produced documents' own fields, read in batches by artifact ID.
		List<RelativityField> docFields = new() { identifier };
		RelativityField? privilege = options.PrivilegeField;
		if (privilege is not null && docFields.All(f => f.ArtifactId != privilege.ArtifactId)) docFields.Add(privilege);
		foreach (RelativityField field in options.CodingFields.Where(f => docFields.All(d => d.ArtifactId != f.ArtifactId)))
			docFields.Add(field);
		Dictionary<int, RelativityClient.QueryRow> values = new();
		// Distinct guards against the same artifact ID appearing twice in the production rows;
		// each document's coding is still read once, but every row in the production stays in
		// Documents and counts toward Produced.
		List<int> ids = letters.Select(l => l.ArtifactId).Distinct().ToList();
		for (int start = 0; start < ids.Count; start += Math.Max(1, options.BatchSize))
		{
			cancel.ThrowIfCancellationRequested();
			List<int> batch = ids.Skip(start).Take(Math.Max(1, options.BatchSize)).ToList();
			foreach (RelativityClient.QueryRow row in await client.QueryAllAsync(options.WorkspaceId, RelativityClient.TypeById(10),
				docFields.Select(f => RelativityClient.ById(f.ArtifactId)).ToList(),
				Json.Conditions.ArtifactIdIn(batch), "read the produced documents' coding", cancel, batch.Count))
				values[row.ArtifactId] = row;
			// Reading coding fills 0.5 to 0.9, and the project comparison then reports 0.95.
			progress?.Report(new ImportProgress(start + batch.Count, 0.5 + 0.4 * (start + batch.Count) / ids.Count,
				"Reading the produced documents' coding"));
		}

		// The privilege field sits at index 1 or later, because docFields starts with the
		// identifier, so the later test "> 0" fails both when no privilege field was given and
		// when the privilege field is the identifier itself.
		int privilegeIndex = options.PrivilegeField is null ? -1 : docFields.FindIndex(f => f.ArtifactId == options.PrivilegeField.ArtifactId);
		foreach ((int artifactId, string? beginBates, string? endBates, bool hasRedactions) in letters)
		{
			values.TryGetValue(artifactId, out RelativityClient.QueryRow? row);
			Dictionary<string, string?> coding = new(StringComparer.OrdinalIgnoreCase);
			// Index 0 is always the identifier field, so coding starts at 1; a document missing
			// from the query result gets null in every coding column rather than being dropped.
			for (int i = 1; i < docFields.Count; i++) coding[docFields[i].Name] = ObjectValues.String(row?.Value(i));
			result.Documents.Add(new ProducedDocument(artifactId, ObjectValues.String(row?.Value(0))?.Trim(),
				beginBates?.Trim(), endBates?.Trim(), hasRedactions, coding));
		}

		// What the case has, keyed the way this production is.
		progress?.Report(new ImportProgress(result.Produced, 0.95, "Checking against the project"));
		Dictionary<string, (string DocId, string BegBates, string EndBates)> inProject = new(StringComparer.OrdinalIgnoreCase);
		foreach (Document document in project.Documents.All(DocumentParts.Core))
		{
			// Under BeginBates matching, a project document with no begin Bates falls back to its
			// DocId, so a production whose Bates numbers equal DocIds still matches; under
			// identifier matching, the chosen project field replaces DocId.
			string? key = options.MatchBy == ProductionMatch.BeginBates ? document.BegBates ?? document.DocId
				: options.ProjectKeyField is { } field ? document[field]?.ToString() : document.DocId;
			// TryAdd keeps the first project document for a duplicate key; later ones never reach
			// NotInProduction, because only the surviving record is listed.
			if (!string.IsNullOrWhiteSpace(key)) inProject.TryAdd(key.Trim(), (document.DocId, document.BegBates, document.EndBates));
		}
		HashSet<string> produced = new(StringComparer.OrdinalIgnoreCase);
		foreach (ProducedDocument document in result.Documents)
		{
			string? key = options.MatchBy == ProductionMatch.BeginBates ? document.BeginBates : document.Identifier;
			// A produced document with no key, or a key the project lacks, is counted as not in
			// the project; keys compare case-insensitively but are not trimmed here, since
			// ProducedDocument values were already trimmed when built.
			if (key is null || !inProject.TryGetValue(key, out (string DocId, string BegBates, string EndBates) record))
			{
				result.NotInProject.Add(document);
				continue;
			}
			result.Matched++;
			// Only matched keys go into this set, and the project side is keyed the same way, so
			// every inProject entry left out of it ends up in NotInProduction.
			produced.Add(key);
			// When the production is matched by the project's own key, check the Bates range Studio has against
			// the one Relativity produced it under; when it is matched by the first Bates number, only the end
			// of the range can differ.
			if (options.MatchBy == ProductionMatch.Identifier && record.BegBates is not null
				&& (!SameBates(document.BeginBates, record.BegBates) || !SameBates(document.EndBates, record.EndBates)))
			{
				result.BatesMismatches.Add(new BatesMismatch(record.DocId, document.BeginBates, document.EndBates, record.BegBates, record.EndBates));
				// The continue keeps one mismatch per document; the BeginBates check below cannot
				// run for this match mode anyway.
				continue;
			}
			if (options.MatchBy == ProductionMatch.BeginBates && !SameBates(document.EndBates, record.EndBates))
				result.BatesMismatches.Add(new BatesMismatch(record.DocId, document.BeginBates, document.EndBates, record.BegBates, record.EndBates));
		}
		foreach ((string key, (string DocId, string BegBates, string EndBates) record) in inProject)
			if (!produced.Contains(key)) result.NotInProduction.Add(record.DocId);

		// Privilege, tested against the coding Relativity handed back.
		if (privilegeIndex > 0)
		{
			// Blank withheld entries are dropped, so a list made only of blanks behaves like no
			// list at all and falls back to the any-populated-value rule.
			HashSet<string> withheld = options.WithheldValues.Select(v => v.Trim()).Where(v => v.Length > 0)
				.ToHashSet(StringComparer.OrdinalIgnoreCase);
			foreach (ProducedDocument document in result.Documents)
			{
				string? value = document.Coding.GetValueOrDefault(options.PrivilegeField!.Name);
				if (!IsWithheld(value, options.PrivilegeField.Type, withheld)) continue;
				// With AllowRedacted, a privileged document produced with redactions is treated as
				// properly handled; without it, redactions do not excuse the document.
				if (options.AllowRedacted && document.HasRedactions) continue;
				result.PrivilegedProduced.Add(new PrivilegedProduction(document, value));
			}
		}

		Describe(result, options, identifier);
		progress?.Report(new ImportProgress(result.Produced, 1.0, "Done"));
		return result;
	}
	// What counts as a privilege call: with no values named, any populated value (only "Yes" on a yes/no
	// field); otherwise any of the named values.
	static bool IsWithheld(string? value, RelativityFieldType type, HashSet<string> withheld)
	{
		if (string.IsNullOrWhiteSpace(value)) return false;
		// Example: with no values named, "No" on a yes/no field is not withheld, but "No" on a
		// text field is, since any text counts.
		if (withheld.Count == 0) return type != RelativityFieldType.YesNo || value.Equals("Yes", StringComparison.OrdinalIgnoreCase);
		// Multi-choice values come back joined by semicolons, so "Attorney Client; Work Product"
		// is withheld if either part is named.
		return value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Any(withheld.Contains);
	}
	static bool SameBates(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
	// The findings as plain sentences, for the report's first page.
	static void Describe(ProductionCheckResult result, ProductionCheckOptions options, RelativityField identifier)
	{
		List<string> findings = result.Findings;
		findings.Add($"{result.ProductionName} has {Plural.Of(result.Produced, "produced document")}; " +
			$"{result.Matched:N0} of them {(result.Matched == 1 ? "is" : "are")} in the project.");
		if (result.Produced == 0) findings.Add("Relativity returned no produced documents. The production may not have been run yet.");
		string keyName = options.MatchBy == ProductionMatch.BeginBates ? "first Bates number" : identifier.Name;
		if (result.NotInProject.Count > 0)
			findings.Add($"{Plural.Of(result.NotInProject.Count, "produced document")} {(result.NotInProject.Count == 1 ? "isn't" : "aren't")} in the project (matched by {keyName}), " +
				$"for example {string.Join(", ", result.NotInProject.Take(3).Select(d => d.BeginBates ?? d.Identifier ?? d.ArtifactId.ToString(CultureInfo.InvariantCulture)))}.");
		if (result.NotInProduction.Count > 0)
			findings.Add($"{Plural.Of(result.NotInProduction.Count, "project document")} {(result.NotInProduction.Count == 1 ? "isn't" : "aren't")} in the production, " +
				$"for example {string.Join(", ", result.NotInProduction.Take(3))}.");
		if (result.BatesMismatches.Count > 0)
			findings.Add($"{Plural.Of(result.BatesMismatches.Count, "document")} {(result.BatesMismatches.Count == 1 ? "has" : "have")} different Bates numbers in Relativity and in the project, " +
				$"for example {result.BatesMismatches[0].DocId} ({result.BatesMismatches[0].ProducedBegin}–{result.BatesMismatches[0].ProducedEnd} in Relativity, " +
				$"{result.BatesMismatches[0].ProjectBegin}–{result.BatesMismatches[0].ProjectEnd} in the project).");
		if (options.PrivilegeField is { } privilege)
			findings.Add(result.PrivilegedProduced.Count > 0
				? $"{Plural.Of(result.PrivilegedProduced.Count, "produced document")} {(result.PrivilegedProduced.Count == 1 ? "is" : "are")} coded privileged in “{privilege.Name}”" +
					$"{(options.AllowRedacted ? " and produced without redactions" : "")}, for example " +
					$"{string.Join(", ", result.PrivilegedProduced.Take(3).Select(p => p.Document.BeginBates ?? p.Document.Identifier))}."
				: $"No produced document is coded privileged in “{privilege.Name}”" +
					$"{(options.AllowRedacted ? " without redactions" : "")}.");
		// The all-clear is never given for an empty production, where a clean result only means
		// there was nothing to compare.
		if (result.Clean && result.Produced > 0) findings.Add("Nothing needs looking at.");
	}
}

/// <summary>
/// Lays out what <see cref="ProductionCheck"/> found — in a workbook, a page of findings and the documents
/// themselves, or in a CSV file of the findings.
/// </summary>
public static class ProductionCheckReport
{
	/// <summary>The report's file dialog filter: one workbook, or a CSV of the findings.</summary>
	public const string SaveFilter = "Excel workbook (*.xlsx)|*.xlsx|CSV file (*.csv)|*.csv";
	/// <summary>The produced documents and their coding.</summary>
	const string SheetDocuments = "Produced documents";

	/// <summary>The headings of the record sheets and of a CSV.</summary>
	const string HeaderFinding = "Finding", HeaderDocument = "Document";
	const string HeaderBegin = "Begin Bates", HeaderEnd = "End Bates", HeaderDetail = "Detail";

	/// <summary>The finding names on the record sheets.</summary>
	public const string NotInProject = "Produced, not in the project", NotInProduction = "In the project, not produced",
		BatesDiffer = "Bates numbers differ", Privileged = "Privileged but produced";

	/// <summary>
	/// Collects every finding from <paramref name="result"/> onto one flat record sheet, ready to write.
	/// </summary>
	public static List<ProductionFindingRow> Rows(ProductionCheckResult result)
	{
		ArgumentNullException.ThrowIfNull(result);
		List<ProductionFindingRow> rows = new();
		// Privileged rows come first so they head the findings sheet and CSV, ahead of the count
		// differences.
		foreach (PrivilegedProduction item in result.PrivilegedProduced)
			rows.Add(new ProductionFindingRow(Privileged, item.Document.Identifier ?? "", null, item.Document.BeginBates ?? "", item.Document.EndBates ?? "",
				(item.Value is null ? "" : "Coded " + item.Value) + (item.Document.HasRedactions ? (item.Value is null ? "" : "; ") + "produced with redactions" : "")));
		foreach (ProducedDocument document in result.NotInProject)
			rows.Add(new ProductionFindingRow(NotInProject, document.Identifier ?? "", null, document.BeginBates ?? "", document.EndBates ?? "", ""));
		foreach (BatesMismatch mismatch in result.BatesMismatches)
			rows.Add(new ProductionFindingRow(BatesDiffer, mismatch.DocId, mismatch.DocId, mismatch.ProducedBegin ?? "", mismatch.ProducedEnd ?? "",
				"The project has " + Range(mismatch.ProjectBegin, mismatch.ProjectEnd)));
		foreach (string docId in result.NotInProduction)
			rows.Add(new ProductionFindingRow(NotInProduction, docId, docId, "", "", ""));
		return rows;
	}
	/// <summary>
	/// A range whose end is missing or equal to its start is shown as the single number; no begin
	/// number at all reads as "no page numbers".
	/// </summary>
	static string Range(string? begin, string? end) => !string.IsNullOrEmpty(begin)
		? (!string.IsNullOrEmpty(end) && end != begin ? begin + "–" + end : begin) : "no page numbers";
	/// <summary>
	/// Writes <paramref name="result"/> to <paramref name="path"/> — an Excel workbook when the file ends in
	/// <c>.xlsx</c>, otherwise one CSV of the findings. The workbook holds the summary, the findings, and the
	/// produced documents and their coding.
	/// </summary>
	public static void Write(ProductionCheckResult result, string path, ReportBranding? branding = null, ReportContext? context = null)
	{
		ArgumentNullException.ThrowIfNull(result);
		List<ProductionFindingRow> rows = Rows(result);
		// Coding columns are the union over all documents, case-insensitively, so a document
		// lacking a column gets an empty cell.
		List<string> codingColumns = result.Documents.SelectMany(d => d.Coding.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		string[] record = new[] { HeaderFinding, HeaderDocument, HeaderBegin, HeaderEnd, HeaderDetail };
		// Anything other than .xlsx, regardless of case, is written as CSV, which holds only the
		// findings rows and not the summary or documents.
		if (string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase))
		{
			using ExcelWriter workbook = new(path, "Summary");
			workbook.Brand(branding, context ?? new ReportContext { Title = "Production check: " + result.ProductionName });
			workbook.WriteHeader(new[] { "Summary" });
			foreach (string finding in result.Findings) workbook.Write(new[] { finding });
			foreach (string note in result.Warnings.Items) workbook.Write(new[] { note });
			workbook.AddSheet("Findings");
			workbook.WriteHeader(record);
			foreach (ProductionFindingRow row in rows) workbook.Write(new[] { row.Finding, row.Document, row.BeginBates, row.EndBates, row.Detail });
			workbook.AddSheet(SheetDocuments);
			List<string> header = new() { "Identifier", HeaderBegin, HeaderEnd, "Has redactions" };
			header.AddRange(codingColumns);
			workbook.WriteHeader(header);
			foreach (ProducedDocument document in result.Documents)
			{
				List<string> cells = new() { document.Identifier ?? "", document.BeginBates ?? "", document.EndBates ?? "", document.HasRedactions ? "Yes" : "No" };
				cells.AddRange(codingColumns.Select(name => document.Coding.GetValueOrDefault(name) ?? ""));
				workbook.Write(cells);
			}
			return;
		}
		StringBuilder sb = new();
		Line(sb, record);
		foreach (ProductionFindingRow row in rows) Line(sb, new[] { row.Finding, row.Document, row.BeginBates, row.EndBates, row.Detail });
		// The UTF-8 byte order mark lets Excel open the CSV with non-ASCII names read correctly.
		File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
	}
	static void Line(StringBuilder sb, IEnumerable<string> values) => sb.AppendJoin(',', values.Select(Csv)).Append("\r\n");
	/// <summary>
	/// Only values containing a comma, quote or line break are quoted, with inner quotes doubled,
	/// e.g. a"b becomes "a""b".
	/// </summary>
	static string Csv(string value) => value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
		? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"" : value;
}
/// <param name="Finding">Which finding it is — one of the names on <see cref="ProductionCheckReport"/>.</param>
/// <param name="Document">The document's identifier, or its project document ID.</param>
/// <param name="ProjectDocId">The project's document ID, when the finding is about a project document.</param>
/// <param name="BeginBates">The produced document's Bates number, when there is one.</param>
/// <param name="EndBates">The end of the produced range, when there is one.</param>
/// <param name="Detail">What the finding says about the document beyond its identity — the project's Bates range, the privilege coding.</param>
public sealed record ProductionFindingRow(string Finding, string Document, string? ProjectDocId,
	string BeginBates, string EndBates, string Detail);
