using System.Globalization;

namespace Studio.Licensing;

/// <summary>
/// What the seat keeper last learned, in the exact words a person reads.
///
/// Screens never look at machines, ids or tokens: they show <see cref="Headline"/>,
/// <see cref="BarText"/> and the lines from <see cref="HolderLines"/>, so the wording
/// lives in one place.
/// </summary>
public sealed record SeatSnapshot(SeatState State, SeatLease? Lease, int Seats, IReadOnlyList<SeatHolder> Holders, string? Message)
{
	/// <summary>Days left in the free trial, when one is running. Only with <see cref="SeatState.NotNeeded"/>.</summary>
	public int? TrialDaysLeft { get; init; }

	/// <summary>
	/// Whether changes may be written: while no seat is needed, while one is being got, and while
	/// one is held, borrowed or still covered by its lease.
	/// </summary>
	public bool CanEdit => State is SeatState.NotNeeded or SeatState.Starting or SeatState.Held or SeatState.Borrowed or SeatState.Unreachable;

	/// <summary>Whether the license floats between computers at all. Not when no seat is needed
	/// or the trial has ended.</summary>
	public bool IsFloating => State is not (SeatState.NotNeeded or SeatState.TrialEnded);

	/// <summary>What is in the way, in a sentence, or null when there is no problem to say.</summary>
	public string? Headline => State switch
	{
		// "All 0 seats are in use." reads as a fault; "all 1 seats" reads as an oversight.
		// So say the one-seat case as the one-seat case.
		SeatState.Full => Seats == 1 ? "Your firm's only seat is in use right now."
		                : Seats > 0 ? $"All {Seats} seats are in use right now."
		                : "All seats are in use right now.",
		SeatState.Ended => "Your Valvarex license has ended.",
		SeatState.Refused => "This license key is no longer active.",
		SeatState.NoConnection => "Valvarex can't reach valvarex.example to get a seat.",
		SeatState.Unreachable => "Valvarex can't reach valvarex.example right now.",
		SeatState.Taken => Message ?? "Your seat was given to someone else while you were away.",
		SeatState.TrialEnded => "Your free trial has ended.",
		_ => null,
	};

	/// <summary>
	/// The yellow bar at the top of the window, or null when there is nothing to say.
	///
	/// The wording follows <see cref="State"/> alone and is sentence-cased like every other line
	/// in the product.
	/// </summary>
	public string? BarText(TimeZoneInfo? zone = null) => State switch
	{
		SeatState.Full => Headline + " You can look at workspaces but not change them until a seat is free. Valvarex keeps checking.",
		SeatState.Ended => "Your Valvarex license has ended. You can look at workspaces but not change them. Renew at valvarex.example/account.",
		SeatState.Refused => "This license key is no longer active. You can look at workspaces but not change them. Enter your current key under File > License.",
		SeatState.NoConnection => "Valvarex can't reach valvarex.example to get a seat. You can look at workspaces but not change them. Check your internet connection.",
		SeatState.Unreachable when Lease is { } l => $"Valvarex can't reach valvarex.example right now. You can keep working until {Clock(l.Expires, zone)}.",
		SeatState.Taken => Headline + " You can look at workspaces but not change them. Valvarex gets you a seat as soon as one is free.",
		SeatState.TrialEnded => "Your free trial has ended. You can look at workspaces but not change them. Enter a license key under File > License.",
		_ => null,
	};

	/// <summary>
	/// The people holding seats, one line each. No bullet, so the caller supplies the one
	/// appropriate to its label.
	/// </summary>
	public IEnumerable<string> HolderLines(TimeZoneInfo? zone = null, DateTimeOffset? now = null) =>
		Holders.Select(h =>
		{
			// A holder with no computer name shows only the user, so the line never reads "on "
			// with nothing after it.
			var line = string.IsNullOrEmpty(h.Computer) ? h.User : $"{h.User} on {h.Computer}";
			if (h.Borrowed && h.Until is { } until) line += ", working offline until " + Day(until, zone);
			else if (h.Since is { } since) line += ", since " + Clock(since, zone);
			// Idleness is shown only for seats in use here and only from thirty minutes on; a
			// borrowed seat is offline, so its idle count says nothing. The clock is read once per
			// line when no "now" is given.
			if (!h.Borrowed && h.IdleMinutes(now ?? DateTimeOffset.UtcNow) is >= 30 and var idle)
				line += ", away " + Away(idle);
			return line;
		});

	/// <summary>
	/// A stretch of idleness as a person reads it back: minutes below ninety, then rounded
	/// hours, then "more than a day".
	/// </summary>
	public static string Away(int minutes) => minutes >= 90
		? minutes >= 24 * 60 ? "more than a day" : $"{(minutes + 30) / 60} hours"
		: $"{minutes} minutes";

	/// <summary>
	/// Today's times show the hour alone, other days add the month and day; "today" is taken in the
	/// same zone as the time, so 11:30 PM UTC the day before can still read as today in a zone
	/// ahead of UTC.
	/// </summary>
	internal static string Clock(DateTimeOffset at, TimeZoneInfo? zone)
	{
		var local = TimeZoneInfo.ConvertTime(at, zone ?? TimeZoneInfo.Local);
		var today = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone ?? TimeZoneInfo.Local).Date;
		return local.Date == today
			? local.ToString("h:mm tt", CultureInfo.InvariantCulture)
			: local.ToString("MMM d, h:mm tt", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Invariant culture keeps day and month names in English whatever the machine's locale,
	/// matching the rest of the wording.
	/// </summary>
	internal static string Day(DateTimeOffset at, TimeZoneInfo? zone) =>
		TimeZoneInfo.ConvertTime(at, zone ?? TimeZoneInfo.Local).ToString("dddd, MMMM d", CultureInfo.InvariantCulture);
}
