/*
 * Gathers and normalizes document text and metadata for analytics. Read joins a document's text
 * files up to a character cap. WordSpans and WordHashes split text into runs of letters or digits,
 * returned as positions or as case-insensitive hashes. Value, Show and Sent turn loosely named
 * metadata fields into trimmed strings or a send time, using the candidate name lists in
 * EmailFieldNames.
 */
using System.Globalization;
using System.Text;
using Studio.Core.Model;

namespace Studio.Search.Analytics;

public static class AnalyticsText
{
	/// <summary>
	/// Upper bound on the combined text length: Read stops adding files once it is reached and cuts
	/// the result to exactly this many characters.
	/// </summary>
	public const int MaxChars = 4000000;

	public static string Read(Document doc)
	{
		return Read(doc.TextFiles.Select(f => f.Path));
	}

	public static string Read(IEnumerable<string> paths)
	{
		var text = new StringBuilder();
		foreach (var path in paths)
		{
			// Blank or missing paths are skipped silently, so an empty sequence or a set of
			// missing files yields an empty string.
			if (String.IsNullOrWhiteSpace(path) || !File.Exists(path))
			{
				continue;
			}
			try
			{
				// The file is read before the separator is appended, so a file that throws adds
				// nothing, not even a stray blank line.
				var one = TextFiles.Read(path);
				if (text.Length > 0)
				{
					text.Append("\n\n");
				}
				text.Append(one);
				if (text.Length >= MaxChars)
				{
					break;
				}
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}
		// The last file added may overshoot the cap, and this cut counts characters only, so it
		// can fall mid-word or mid-separator.
		return text.Length <= MaxChars ? text.ToString() : text.ToString(0, MaxChars);
	}

	/// <summary>
	/// Returns the start and length of each maximal run of letters or digits; for "a-bc 12" it
	/// gives (0,1), (2,2), (5,2).
	/// </summary>
	public static List<(int Start, int Length)> WordSpans(string text)
	{
		var words = new List<(int, int)>();
		int i = 0;
		while (i < text.Length)
		{
			while (i < text.Length && !char.IsLetterOrDigit(text[i])) { i++; }
			if (i >= text.Length)
			{
				break;
			}
			int start = i;
			while (i < text.Length && char.IsLetterOrDigit(text[i])) { i++; }
			words.Add((start, i - start));
		}
		return words;
	}

	/// <summary>
	/// Splits words the same way WordSpans does and hashes each one with 32-bit FNV-1a over
	/// lowercased UTF-16 chars, so "Word" and "word" match; max caps how many words are hashed.
	/// </summary>
	public static uint[] WordHashes(string text, int max = Int32.MaxValue)
	{
		// Preallocates about one slot per five characters, capped at 2^20 entries, so very long
		// texts don't reserve a huge list up front.
		var words = new List<uint>(Math.Min(text.Length / 5 + 4, 1 << 20));
		var span = text.AsSpan();
		int i = 0;
		while (i < span.Length && words.Count < max)
		{
			while (i < span.Length && !char.IsLetterOrDigit(span[i])) { i++; }
			if (i >= span.Length)
			{
				break;
			}
			uint hash = 2166136261;
			while (i < span.Length && char.IsLetterOrDigit(span[i]))
			{
				hash = (hash ^ char.ToLowerInvariant(span[i])) * 16777619;
				i++;
			}
			words.Add(hash);
		}
		return words.ToArray();
	}

	/// <summary>
	/// Tries the names in order and returns the first value whose rendered form is not blank,
	/// trimmed; null or blank values fall through to the next name, and null means none matched.
	/// </summary>
	public static string? Value(Document doc, IReadOnlyList<string> names)
	{
		for (var i = 0; i < names.Count; i++)
		{
			if (doc[names[i]] is { } value && Show(value) is { } s && !String.IsNullOrWhiteSpace(s))
			{
				return s.Trim();
			}
		}
		return null;
	}

	/// <summary>
	/// Renders values with the invariant culture: string arrays are joined with "; ", dates and
	/// times use fixed patterns, and booleans become Yes or No.
	/// </summary>
	internal static string Show(object value)
	{
		return value switch
		{
			string s => s,
			string[] all => String.Join("; ", all),
			DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
			DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
			TimeOnly t => t.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
			bool b => b ? "Yes" : "No",
			IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
			_ => value.ToString() ?? "",
		};
	}

	/// <summary>
	/// Takes the first Sent field that holds a DateTime, a DateOnly or a parseable string; if that
	/// value sits exactly on midnight, a separate time field, when present, supplies the clock
	/// time.
	/// </summary>
	public static DateTime? Sent(Document doc)
	{
		DateTime? date = null;
		foreach (var name in EmailFieldNames.Sent)
		{
			var value = doc[name];
			if (value is DateTime t)
			{
				date = t;
			}
			else if (value is DateOnly d)
			{
				date = d.ToDateTime(TimeOnly.MinValue);
			}
			else if (value is string s && ParseDate(s) is { } parsed)
			{
				date = parsed;
			}
			if (date is not null)
			{
				break;
			}
		}
		if (date is not { } moment)
		{
			return null;
		}
		// A send that really happened at midnight also reaches this lookup; a time field whose
		// value matches none of the cases below falls through to the next name.
		if (moment.TimeOfDay == TimeSpan.Zero)
		{
			foreach (var name in EmailFieldNames.SentTime)
			{
				switch (doc[name])
				{
				case TimeOnly o:
					return moment.Date + o.ToTimeSpan();
				case DateTime t:
					return moment.Date + t.TimeOfDay;
				// A plain time string counts only if it is under one day; longer spans such as
				// 1.02:00 go on to the DateTime parse below.
				case string s when TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out var ts) && ts < TimeSpan.FromDays(1):
					return moment.Date + ts;
				case string s when DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var tm):
					return moment.Date + tm.TimeOfDay;
				}
			}
		}
		return moment;
	}

	/// <summary>
	/// Tries an offset-aware invariant parse, then US month/day order, then a retry with everything
	/// from the first '(' removed; offset results keep the clock time as written instead of being
	/// converted.
	/// </summary>
	static DateTime? ParseDate(string s)
	{
		s = s.Trim();
		if (s.Length == 0)
		{
			return null;
		}
		if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var offset))
		{
			return offset.DateTime;
		}
		if (DateTime.TryParse(s, CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.AllowWhiteSpaces, out var plain))
		{
			return plain;
		}
		var comment = s.IndexOf('(');
		if (comment > 0 && DateTimeOffset.TryParse(s[..comment].Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var trimmed))
		{
			return trimmed.DateTime;
		}
		return null;
	}
}
