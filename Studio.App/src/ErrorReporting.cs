using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using Studio.Core;
using Studio.Core.ErrorReports;

namespace Studio.App;

/// <summary>
/// The app's wiring for the field-error pipeline. Capturing an error writes it to the queue on
/// disk; sending is the sender's job, and a report that cannot be sent stays in the queue.
/// </summary>
internal static class ErrorReporting
{
	/// <summary>Where reports go by default. You can point a source tree at your own instance with
	/// the VALVAREX_ERROR_ENDPOINT environment variable.</summary>
	public const string DefaultEndpoint = "https://reports.example/api/errors";

	private static readonly ErrorReportQueue Queue = new(ErrorReportQueue.DefaultFolder);

	/// <summary>Workspace names we have seen this run, handed to the scrubber so that they are
	/// taken out of reports.</summary>
	private static readonly ConcurrentDictionary<string, byte> Workspaces = new(StringComparer.OrdinalIgnoreCase);

	private static ErrorReportSender? _sender;
	private static ErrorReportContext? _context;
	private static UpdatePolicy? _policy;

	/// <summary>The folder the console shows when asked to open the queue.</summary>
	public static string Folder => Queue.Folder;

	/// <summary>True when the organisation's policy switches reporting off for managed installs.
	/// Always wins over the individual's own preference.</summary>
	public static bool BlockedByPolicy => (_policy ??= UpdatePolicy.Load()).SendErrorReports == false;

	/// <summary>
	/// Policy is read once and cached, while the user's setting is read on every call.
	/// </summary>
	public static bool Automatic => !BlockedByPolicy && AppSettings.Current.SendErrorReports;

	/// <summary>Where reports go. An environment variable rather than a model property, because it
	/// is a property of the machine you are testing on, not of the library.</summary>
	public static Uri Endpoint
	{
		get
		{
			var configured = Environment.GetEnvironmentVariable("VALVAREX_ERROR_ENDPOINT");
			// Only an absolute HTTPS address or a loopback one is taken; anything else, including
			// an unset variable, falls back to the default.
			return Uri.TryCreate(configured, UriKind.Absolute, out var u)
				&& (u.Scheme == Uri.UriSchemeHttps || u.IsLoopback)
				? u
				: new Uri(DefaultEndpoint);
		}
	}

	public static void Start()
	{
		try
		{
			// Starting the app with reporting off clears anything left in the queue from an
			// earlier run.
			if (Automatic) Sender.Start();
			else Queue.Clear();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
	}

	/// <summary>The setting changed in the dialog. Turning it off throws away whatever is waiting.</summary>
	public static void SettingChanged()
	{
		if (Automatic) { Sender.Start(); Sender.Nudge(); }
		else Queue.Clear();
	}

	/// <summary>Record that this workspace is in use, so that its name can be scrubbed from
	/// reports.</summary>
	public static void NoteWorkspace(params string[] names)
	{
		// Names are trimmed and compared ignoring case, so " Work " and "work" count as one entry.
		foreach (var name in names)
			if (!string.IsNullOrWhiteSpace(name)) Workspaces.TryAdd(name.Trim(), 0);
	}

	/// <summary>Write an error down and, if that is allowed, send it.</summary>
	///
	/// A null return means no report was built, which happens when reporting is blocked by policy
	/// or building the report failed.
	public static ErrorReport? Capture(Exception ex, bool crash)
	{
		try
		{
			// Policy is checked before building, so nothing is scrubbed or written when reporting
			// is blocked.
			if (BlockedByPolicy) return null;

			var scrubber = ErrorScrubber.ForThisComputer(Workspaces.Keys);
			var report = ErrorReportBuilder.Build(ex, Context, scrubber, crash: crash);

			// A crash report is only written down, not nudged, so the attempt to send it happens
			// when the sender next runs.
			if (AppSettings.Current.SendErrorReports && Queue.Add(report) && !crash) Sender.Nudge();
			return report;
		}
		catch (Exception error) when (error is not OutOfMemoryException) { return null; }
	}

	/// <summary>A report somebody asked for by hand. Sending it is what they asked for, regardless
	/// of the setting they have been using.</summary>
	///
	/// Returns false when reporting is blocked by policy or the report cannot be queued.
	public static bool SendByHand(ErrorReport report, string note)
	{
		if (BlockedByPolicy) return false;

		// The note has not passed through the builder's scrubber hook, so it is cleaned here.
		var boxed = report with { UserSent = true, Note = ErrorScrubber.ForThisComputer(Workspaces.Keys).Scrub(note) };
		// Nothing is started or nudged when the report could not be written to the queue.
		if (!Queue.Add(boxed)) return false;

		Sender.Start();
		Sender.Nudge();
		return true;
	}

	private static ErrorReportContext Context
	{
		get
		{
			// Built once per run and reused; two threads racing here may each build one, and the
			// last assignment wins.
			if (_context is not null) return _context;
			var (version, build) = ErrorReportContext.VersionOf(typeof(ErrorReporting).Assembly);
			return _context = new ErrorReportContext(InstallId.Get(), version, build);
		}
	}

	private static ErrorReportSender Sender => _sender ??= new ErrorReportSender(
		Queue, Endpoint,
		shouldSend: () => !BlockedByPolicy && (AppSettings.Current.SendErrorReports || Queue.Pending().Any(IsSentByHand)),
		userAgent: UpdateCheck.UserAgent(AppUpdater.CurrentVersion));

	/// <summary>Whether a queued report was asked for by hand. Searches the file's text rather
	/// than parsing it.</summary>
	private static bool IsSentByHand(string file)
	{
		// Matches the exact compact form with no space after the colon, so a file written with
		// different spacing is not counted as sent by hand.
		try { return File.ReadAllText(file).Contains("\"userSent\":true", StringComparison.Ordinal); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
	}
}
