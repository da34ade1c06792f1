using System.IO;

namespace Studio.App;

/// <summary>The file half of the event log: with detailed logging on, each event is also written as one line to a
/// file in <see cref="LogFolder"/>; with it off (no folder) nothing is written.</summary>
public static partial class AppEventLog
{
	static void WriteToFile(IReadOnlyList<AppEvent> events)
	{
		var folder = LogFolder;
		if (string.IsNullOrWhiteSpace(folder) || events.Count == 0) return;
		var lines = events.Select(e => string.Join("\t", e.When.ToString("yyyy-MM-dd HH:mm:ss"), e.Code, e.Task, e.Severity, e.DocId ?? "", e.Message));
		try
		{
			lock (FileLock)
			{
				Directory.CreateDirectory(folder);
				File.AppendAllLines(Path.Combine(folder, "Valvarex events.log"), lines);
			}
		}
		// A log that can't be written loses those lines; the events stay in the window.
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
	}
}
