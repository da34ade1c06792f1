using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Studio.Core;

namespace Studio.App;

public sealed record AppEvent(System.DateTime When, string Task, EventSeverity Severity, string? DocId, string Message, string Code = "")
{
	public string Time => When.ToString("h:mm:ss tt");
	public string Level => Severity == EventSeverity.Problem ? "Problem" : Severity == EventSeverity.Warning ? "Warning" : "Note";
}

/// <summary>
/// Every event in the program's working windows, not only the failures, kept in memory up to a
/// cap and appended to a file on disk. Each event carries a code made of its window's area and
/// the first letter of its severity, such as "IMG-W". The file on disk gets everything,
/// including notes.
/// </summary>
public static partial class AppEventLog
{
	const int Limit = 100_000;
	static readonly List<AppEvent> Items = new();
	static readonly object FileLock = new();
	public static event Action? Changed;
	/// <summary>How many warnings and problems have been recorded since the log was last marked
	/// seen.</summary>
	public static int Unseen { get; private set; }

	public static void MarkSeen() => Unseen = 0;


	/// <summary>Which window an event belongs to, as three letters, or "SCR" when nothing more
	/// specific is known.</summary>
	public static string Area(string task) => task switch
	{
		"Import" => "IMP",
		"Export" => "EXP",
		_ when task.StartsWith("Relativity", StringComparison.OrdinalIgnoreCase) => "REL",
		_ when task.StartsWith("Image", StringComparison.OrdinalIgnoreCase) => "IMG",
		_ => "SCR"
	};
	/// <summary>
	/// Hands back a copy, so callers can enumerate it while others add.
	/// </summary>
	public static IReadOnlyList<AppEvent> All { get { lock (Items) return Items.ToArray(); } }

	public static void Add(string task, EventSeverity severity, string? docId, string message) =>
		AddRange(new[] { new AppEvent(System.DateTime.Now, task, severity, string.IsNullOrWhiteSpace(docId) ? null : docId, message) });

	public static void AddRange(IEnumerable<AppEvent> events)
	{
		List<AppEvent> fresh;
		lock (Items)
		{
			// Only events without a code get one: "ImageResize" at Warning becomes "IMG-W". The
			// letter is the first of the severity's name.
			fresh = events.Select(e => e.Code.Length > 0 ? e : e with { Code = Area(e.Task) + "-" + e.Severity.ToString()[0] }).ToList();
			// Counts warnings and problems only; notes never raise the count.
			Unseen += fresh.Count(e => e.Severity != EventSeverity.Note);
			Items.AddRange(fresh);
			// Drops the oldest entries so no more than 100,000 stay; adding 10 to a full log
			// removes the first 10.
			if (Items.Count > Limit) Items.RemoveRange(0, Items.Count - Limit);
		}
		// Written outside the lock on Items; file writes are serialised by FileLock instead.
		WriteToFile(fresh);
		// Raised on the calling thread, with no lock held.
		Changed?.Invoke();
	}

	public static void Report(string task, IEnumerable<(EventSeverity severity, string docId, string message)> items)
	{
		// Every event in one call shares the same timestamp.
		var now = System.DateTime.Now;
		AddRange(items.Select(i => new AppEvent(now, task, i.severity, string.IsNullOrWhiteSpace(i.docId) ? null : i.docId, i.message)));
	}

	/// <summary>The folder the log file is written to.</summary>
	public static string? LogFolder { get; set; }

	/// <summary>Empties the in-memory log and resets the unseen count.</summary>
	public static void Clear()
	{
		// Unseen is reset outside the lock, so an Add running at the same moment can leave a count
		// for events that are no longer shown.
		lock (Items) Items.Clear();
		Unseen = 0;
		Changed?.Invoke();
	}
}
