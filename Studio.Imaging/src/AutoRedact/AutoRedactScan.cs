using System.Globalization;
using System.IO;
using Studio.Core.Model;
using Studio.Core.Pii;
using Studio.Imaging.Scripts;

namespace Studio.Imaging.AutoRedact;

/// <summary>One suggested secret, in either of the places the library keeps a document's text:
/// <para>
/// a <b>page</b>, with the OCR boxes that cover the spot (this is what lets a hit be drawn as a
/// rectangle), or
/// </para>
/// <para>
/// a <b>text file</b>: an ASR transcript, a saved OCR result, any converter output (no pixel
/// position exists for those, and <see cref="Page"/> is -1).
/// </para>
/// <para>
/// <see cref="InText"/> says whether the value was also found in the document's text files.
/// <see cref="TextValues"/> holds every distinct spelling of the value that was found.
/// </para></summary>
public sealed record AutoRedactHit(long RowId, string DocId, int Page, string Rule,
	string Before, string Value, string After, IReadOnlyList<OcrWordBox> Boxes,
	IReadOnlyList<string> TextValues, bool InText)
{
	/// <summary>"Page 3 and text", or "Text only"; for an image-less document, the one cannot exist.</summary>
	public string Where =>
		Page < 0
			? "Text only"
			: $"Page {Page + 1}" + (InText ? " and text" : "");
}

/// <summary>What to look for, and where. Page search and text search can each be switched off.</summary>
public sealed record AutoRedactScanOptions
{
	public bool Pages { get; init; } = true;
	public bool Text { get; init; } = true;
	public string OcrLanguage { get; init; } = "";
}

/// <summary>An auto-redact scan's work, kept apart from its progress window so the scan is as
/// testable as any other function here.</summary>
public sealed class AutoRedactScanResult
{
	public List<AutoRedactHit> Hits { get; } = new();

	/// <summary>Things that could not be examined, stated where they happen.</summary>
	public List<string> Notes { get; } = new();

	public long Documents { get; set; }
	public long PagesFromText { get; set; }
	public long PagesFromOcr { get; set; }
	public long PagesUnread { get; set; }
	public long TextFiles { get; set; }
	public bool Cancelled { get; set; }
}

public static class AutoRedactScan
{
	/// <summary>Every page image the document has, as <see cref="ImagePaths"/> lists them.</summary>
	public static IReadOnlyList<PageSource> PageSources(Document doc) => ImagePaths.Sources(doc);

	/// <summary>Scans the given documents: page reads and pattern matching only.</summary>
	public static AutoRedactScanResult Run(IEnumerable<Document> documents, RedactionFinder finder,
		AutoRedactScanOptions options,
		IProgress<(long Done, string DocId)>? progress = null, CancellationToken cancel = default)
	{
		var result = new AutoRedactScanResult();
		using var reader = new PageWordReader(options.OcrLanguage);
		long done = 0;
		foreach (var doc in documents)
		{
			if (cancel.IsCancellationRequested) { result.Cancelled = true; break; }
			// Reports the count done before this document, so the first report is 0.
			progress?.Report((done, doc.DocId));
			ScanDocument(doc, finder, options, reader, result, cancel);
			if (cancel.IsCancellationRequested) { result.Cancelled = true; break; }
			result.Documents++;
			done++;
		}
		// One OCR problem is reported once for the whole run, after all documents, rather than per
		// page.
		string? problem = reader.OcrProblem;
		if (problem != null) result.Notes.Add(problem);
		return result;
	}

	private static void ScanDocument(Document doc, RedactionFinder finder, AutoRedactScanOptions options,
		PageWordReader words, AutoRedactScanResult result, CancellationToken cancel)
	{
		var thisDoc = new List<AutoRedactHit>();
		if (options.Pages && doc.Pages.Count > 0)
			foreach (var (source, pageIndex) in PageSources(doc).Select((source, pageIndex) => (source, pageIndex)))
			{
				// Returning here drops this document's collected hits; Run then marks the whole
				// result cancelled on its next check.
				if (cancel.IsCancellationRequested) return;
				// A missing image counts as unread rather than failing the scan.
				if (source == null || !File.Exists(source.Path)) { result.PagesUnread++; continue; }
				PageWords page;
				try { page = words.Read(source); }
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
					or ArgumentException or OutOfMemoryException or InvalidOperationException
					or NotSupportedException or System.Runtime.InteropServices.ExternalException
					or UglyToad.PdfPig.Core.PdfDocumentFormatException)
				{
					result.PagesUnread++;
					// Notes are capped at 50 so a library of broken pages cannot flood the list;
					// the count still grows.
					if (result.Notes.Count < 50) result.Notes.Add($"{doc.DocId} page {pageIndex + 1} couldn't be read: {ex.Message}");
					continue;
				}
				if (page.FromOcr) result.PagesFromOcr++; else result.PagesFromText++;
				// A page that was read but yielded no lines is counted both by its read kind and
				// as unread.
				if (page.Lines == null) { result.PagesUnread++; continue; }
				foreach (var hit in FindOnPage(page.Lines, finder))
					thisDoc.Add(new AutoRedactHit(doc.RowId, doc.DocId, pageIndex, hit.Rule, hit.Before, hit.Value, hit.After, hit.Boxes,
						[hit.Value], InText: false));
			}

		var textHits = new List<AutoRedactHit>();
		if (options.Text)
			foreach (var tf in doc.TextFiles)
			{
				if (cancel.IsCancellationRequested) return;
				string text;
				// A text file that vanished or cannot be opened is skipped silently and not
				// counted.
				try { if (!File.Exists(tf.Path)) continue; text = File.ReadAllText(tf.Path); }
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
				result.TextFiles++;
				foreach (var f in finder.Find(text))
				{
					var (before, value, after) = RedactionFinder.Snippet(text, f.Index, f.Length);
					textHits.Add(new AutoRedactHit(doc.RowId, doc.DocId, -1, f.Rule, before, value, after,
						Array.Empty<OcrWordBox>(), [text.Substring(f.Index, f.Length)], InText: true));
				}
			}
		// A value found on a page also takes every spot the text files had of it; a value only the
		// text had becomes one row holding all its spots
		var textByKey = textHits.GroupBy(h => RedactionFinder.Key(h.Value)).ToDictionary(g => g.Key, g => g.ToList());
		// Keys already merged into a page hit; their text hits must not be added again as
		// text-only rows.
		var usedKeys = new HashSet<string>();
		foreach (var hit in thisDoc)
		{
			string key = RedactionFinder.Key(hit.Value);
			if (textByKey.TryGetValue(key, out var textHitsForKey))
			{
				usedKeys.Add(key);
				// The page hit keeps its own boxes and page and gains every text spelling of the
				// same key, de-duplicated, so one step redacts both places.
				result.Hits.Add(hit with { InText = true, TextValues = hit.TextValues.Concat(textHitsForKey.SelectMany(s => s.TextValues)).Distinct().ToList() });
			}
			else result.Hits.Add(hit);
		}
		// Text-only values become one row per key; the first hit supplies rule and context, and
		// all spellings of the key are merged into it.
		foreach (var group in textHits.GroupBy(h => RedactionFinder.Key(h.Value)).Where(g => !usedKeys.Contains(g.Key)))
			result.Hits.Add(group.First() with { TextValues = group.SelectMany(g => g.TextValues).Distinct().ToList() });
	}

	/// <summary>Everywhere, on a page, that a find's value is: for each of <paramref name="finder"/>'s
	/// matches, the boxes of the words its range touches. A find can span more than one word (a
	/// five-word name), so each hit names several boxes; a find that touches no word box is left out.
	/// </summary>
	public static IReadOnlyList<PageHit> FindOnPage(IReadOnlyList<IReadOnlyList<OcrWordBox>> lines, RedactionFinder finder)
	{
		var starts = new List<int>();
		var builder = new System.Text.StringBuilder();
		foreach (var line in lines)
		{
			// Lines are joined with '\n' and words with single spaces; starts records each line's
			// offset in the joined text for mapping finds back to lines.
			if (builder.Length > 0) builder.Append('\n');
			starts.Add(builder.Length);
			builder.Append(string.Join(' ', line.Select(w => w.Text)));
		}
		string joined = builder.ToString();
		var found = finder.Find(joined);
		var boxes = found.Select(_ => new List<OcrWordBox>()).ToList();
		for (int l = 0; l < lines.Count; l++)
		{
			int from = starts[l];
			// The next line starts one character after the separator, so ending the range at
			// starts[l+1]-1 keeps the '\n' out of every line; a find crossing a line break is
			// clipped to each line's part.
			int to = l + 1 < starts.Count ? starts[l + 1] - 1 : joined.Length;   // the '\n' belongs to neither
			var mine = new List<(string Key, int Start, int Length)>();
			for (int i = 0; i < found.Count; i++)
			{
				// Clips the find to this line; e.g. a find at 8..20 on a line spanning 10..15
				// becomes offset 0, length 5 within the line.
				int start = Math.Max(found[i].Index, from), end = Math.Min(found[i].Index + found[i].Length, to);
				// The find's index goes through OcrFind.Boxes as a string key and is parsed back
				// below, so each returned box lands in the list of the find that produced it.
				if (end > start) mine.Add((i.ToString(CultureInfo.InvariantCulture), start - from, end - start));
			}
			if (mine.Count == 0) continue;
			foreach (var (key, box, _)
				in OcrFind.Boxes([lines[l]], _ => mine))
				boxes[int.Parse(key, CultureInfo.InvariantCulture)].Add(box);
		}
		// A find whose range touches no word box, such as one made only of joining spaces, has
		// nothing to draw and is dropped here.
		return found.Select((f, i) => new { f, words = boxes[i] }).Where(x => x.words.Count > 0).Select(x =>
		{
			var (before, value, after) = RedactionFinder.Snippet(joined, x.f.Index, x.f.Length);
			return new PageHit(x.f.Rule, value, before, after, x.words);
		}).ToList();
	}

	/// <summary>One page's result, before it is grouped into the document's own list.</summary>
	public sealed record PageHit(string Rule, string Value, string Before, string After,
		IReadOnlyList<OcrWordBox> Boxes);
}
