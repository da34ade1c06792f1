namespace Studio.Licensing;

/// <summary>
/// Keeps this computer holding the firm's seat, and keeps saying so.
///
/// A seat is a signed lease from the license server, good while it is being renewed. This
/// class checks out when the workbench opens, renews every few minutes for as long as it
/// stays open, asks again after a connection has been missing, and returns the seat when the
/// window closes. The lease is written beside the key, so it survives a plain restart.
/// </summary>
public sealed class SeatKeeper : IDisposable
{
	/// <summary>How often a held or borrowed seat is renewed.</summary>
	public static readonly TimeSpan RenewEvery = TimeSpan.FromMinutes(5);

	/// <summary>For a connection that isn't there yet or a seat that isn't free: check again shortly.</summary>
	public static readonly TimeSpan RetryEvery = TimeSpan.FromMinutes(1);

	/// <summary>
	/// For a refusal: still asking, because a renewed license lets this computer in again and
	/// nothing else would go looking, but not often.
	/// </summary>
	public static readonly TimeSpan EndedRetryEvery = TimeSpan.FromMinutes(15);

	/// <summary>
	/// Every call to the server and every change to _now happens under _gate, except CheckinOnClose
	/// and the constructor.
	/// </summary>
	private readonly SeatClient _client;
	private readonly string _folder;
	private readonly TimeProvider _clock;
	private readonly Func<string, LicenseStatus> _saveKey;
	private readonly string _leasePublicKey;
	private readonly Func<int> _idle;
	/// <summary>
	/// Not readonly: Apply swaps in a new key and key id when the server sends a different key that
	/// validates here.
	/// </summary>
	private SeatIdentity _who;
	private readonly SemaphoreSlim _gate = new(1, 1);
	private readonly CancellationTokenSource _stop = new();
	private SeatSnapshot _now;
	private Task? _loop;
	/// <summary>
	/// Completing this ends the loop's current wait early; RunAsync replaces it after each early
	/// wake so it fires once per replacement.
	/// </summary>
	private TaskCompletionSource _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);

	public event Action<SeatSnapshot>? Changed;

	/// <param name="folder">Where the lease is stored, beside the key.</param>
	/// <param name="leasePublicKey">The key the lease is checked against; pinned, not fetched.</param>
	/// <param name="saveKey">Saves a pasted key, validates it, returns the verdict.</param>
	/// <param name="clock">The clock leases and the schedule are read from; the system clock when null.</param>
	/// <param name="idleMinutes">How many minutes this person has been away, sent with each renewal. Zero when null.</param>
	public SeatKeeper(SeatClient client, SeatIdentity who, string folder, string leasePublicKey,
		Func<string, LicenseStatus> saveKey, TimeProvider? clock = null, Func<int>? idleMinutes = null)
	{
		_client = client;
		_who = who;
		_folder = folder;
		_clock = clock ?? TimeProvider.System;
		_idle = idleMinutes ?? (() => 0);
		_saveKey = saveKey;
		_leasePublicKey = leasePublicKey;
		_now = new SeatSnapshot(SeatState.Starting, null, 0, [], null);
		// A saved lease is used only if its signature checks against the pinned key, it names this
		// key, machine and user, and it still covers now; otherwise the keeper starts with no
		// lease.
		if (ReadSavedLease() is { } saved) _now = _now with { State = saved.KeptOffline ? SeatState.Borrowed : SeatState.Held, Lease = saved };
	}

	/// <summary>
	/// Whether a keeper has anything to do for <paramref name="status"/>: a license that is
	/// online, not an evaluation, and in one of the states that hold seats.
	/// </summary>
	public static bool Needs(LicenseStatus status) =>
		status.License is { } l
		&& !status.IsOffline
		&& l.Kind != LicenseKind.Evaluation
		&& status.State is EntitlementState.Licensed or EntitlementState.Expired;

	/// <summary>
	/// What to show when no seat is asked for, per <see cref="EntitlementState"/>.
	/// </summary>
	public static SeatSnapshot WithoutSeat(LicenseStatus status, TrialStore.Result? trial = null) => status.State switch
	{
		// No key and the trial has run out.
		EntitlementState.None when status.License is null && trial is { Ended: true } => new(SeatState.TrialEnded, null, 0, [], null),
		// No key and a trial still running.
		EntitlementState.None when status.License is null && trial is not null => new SeatSnapshot(SeatState.NotNeeded, null, 0, [], null) { TrialDaysLeft = trial.DaysLeft },
		EntitlementState.Expired => new(SeatState.Ended, null, 0, [], status.Problem),
		EntitlementState.WrongMachine => new(SeatState.Refused, null, 0, [], status.Problem),
		_ => new(SeatState.NotNeeded, null, 0, [], null),
	};

	/// <summary>
	/// A plain read of the last snapshot; records are immutable, so a caller never sees one
	/// half-written.
	/// </summary>
	public SeatSnapshot Current => _now;

	/// <summary>Where the lease is kept, beside the key.</summary>
	public static string LeasePath(string folder) => Path.Combine(folder, "seat.lease");

	/// <summary>Begin checking out in the background. Safe to call once; a second call is ignored.</summary>
	public void Start() => _loop ??= Task.Run(RunAsync);

	/// <summary>
	/// Ask again now, and get the answer back: the "Try again" button.
	/// Serialized with the background loop, so neither can overwrite the other's answer.
	/// </summary>
	public Task<SeatSnapshot> TryAgainAsync() => StepAsync();

	/// <summary>
	/// Take <paramref name="holder"/>'s seat for this computer.
	/// </summary>
	/// <remarks>
	/// The holder's seat may have ended between the listing that was shown and this request;
	/// then this computer checks out as usual instead.
	/// </remarks>
	public async Task<SeatSnapshot> TakeSeatAsync(SeatHolder holder)
	{
		// Without the holder's id there is nothing to ask for.
		if (string.IsNullOrEmpty(holder.Id)) return _now;
		await _gate.WaitAsync().ConfigureAwait(false);
		try
		{
			// The holder id was checked non-empty above, so the null-forgiving use is sound here.
			var answer = await _client.TakeoverAsync(_who, holder.Id!, _stop.Token).ConfigureAwait(false);
			// The seat is gone already: check out as usual.
			if (answer.Problem == SeatProblem.Gone)
				answer = await _client.CheckoutAsync(_who, _stop.Token).ConfigureAwait(false);
			return Apply(answer);
		}
		catch (OperationCanceledException) { return _now; }
		finally { _gate.Release(); }
	}

	/// <summary>
	/// How long this person has been away. A failing reader is "unknown" (zero), not an error.
	/// </summary>
	private int SafeIdle() { try { return Math.Max(0, _idle()); } catch (Exception ex) when (ex is not OutOfMemoryException) { return 0; } }

	/// <summary>
	/// Borrow the seat for <paramref name="days"/> so this computer can work offline.
	/// </summary>
	public async Task<SeatSnapshot> BorrowAsync(int days)
	{
		await _gate.WaitAsync().ConfigureAwait(false);
		try { return Apply(await _client.BorrowAsync(_who, days, _stop.Token).ConfigureAwait(false)); }
		finally { _gate.Release(); }
	}

	/// <summary>
	/// Take the borrow back: hand the seat back, delete the lease, and check out as usual. A
	/// failed give-back is applied as answered and the borrowed seat stays held.
	/// </summary>
	public async Task<SeatSnapshot> ReturnBorrowedAsync()
	{
		await _gate.WaitAsync().ConfigureAwait(false);
		try
		{
			// The seat is handed back before the lease is deleted, so a failed hand-back leaves
			// the borrowed lease on disk and still valid.
			var gave = await _client.CheckinAsync(_who, _stop.Token).ConfigureAwait(false);
			if (!gave.Ok) return Apply(gave);
			DeleteSavedLease();
			// Starting is shown between the hand-back and the new checkout, so editing stays
			// allowed through the gap.
			Set(_now with { Lease = null, State = SeatState.Starting });
			return Apply(await _client.CheckoutAsync(_who, _stop.Token).ConfigureAwait(false));
		}
		finally { _gate.Release(); }
	}

	/// <summary>
	/// Give the floating seat back before the application closes, waiting at most
	/// <paramref name="wait"/>. The seat expires on its own if the give-back never arrives.
	/// </summary>
	public void CheckinOnClose(TimeSpan wait)
	{
		// Cancelling first stops the loop and any renewal in flight, so nothing writes a fresh
		// lease after the one below is deleted.
		_stop.Cancel();
		// A borrowed seat stays with this computer while it is closed.
		if (_now.State is SeatState.Borrowed || _now.Lease is { KeptOffline: true })
			return;
		// Only a seat being got, held, or still covered by its lease is given back.
		if (_now.State is not (SeatState.Starting or SeatState.Held or SeatState.Unreachable)) return;
		DeleteSavedLease();
		// The check-in is sent without the stop token, which is already cancelled. Wait gives up
		// after the given time; the seat then lapses on the server.
		try { Task.Run(() => _client.CheckinAsync(_who)).Wait(wait); }
		catch (AggregateException) { /* best effort: the seat expires on its own */ }
	}

	/// <summary>One renewal, right now. The background task re-runs it on a timer; this is the step it takes.</summary>
	public async Task<SeatSnapshot> StepAsync()
	{
		await _gate.WaitAsync().ConfigureAwait(false);
		try
		{
			// Holding a seat: renew it. Otherwise: check one out.
			SeatAnswer answer = _now.Lease is not null
				&& _now.State is SeatState.Held or SeatState.Borrowed or SeatState.Unreachable
				? await _client.HeartbeatAsync(_who, SafeIdle(), _stop.Token).ConfigureAwait(false)
				: await _client.CheckoutAsync(_who, _stop.Token).ConfigureAwait(false);
			return Apply(answer);
		}
		catch (OperationCanceledException) { return _now; }
		finally { _gate.Release(); }
	}

	/// <summary>
	/// How long until the next attempt: the renewal schedule while a seat is held, slowly
	/// after a refusal, shortly otherwise.
	/// </summary>
	public TimeSpan NextStepIn() => _now.State switch
	{
		SeatState.Held or SeatState.Borrowed => RenewEvery,
		SeatState.Refused or SeatState.TrialEnded => EndedRetryEvery,
		_ => RetryEvery,
	};

	/// <remarks>
	/// Asking again on a timer is what notices that the problem has been handled -- a seat
	/// freeing up, a connection coming back -- rather than making the person press anything.
	/// While the server can't be reached, the loop also asks just after the held lease runs out,
	/// when that comes before the next scheduled moment.
	/// </remarks>
	private async Task RunAsync()
	{
		while (!_stop.IsCancellationRequested)
		{
			await StepAsync().ConfigureAwait(false);
			var wake = _wake.Task;
			var wait = NextStepIn();
			// The lease lapses before the next scheduled step: ask just after it does.
			if (_now.Lease is { } held && _now.State == SeatState.Unreachable)
			{
				// Worked example: retry is 1 minute, lease ends in 40 seconds, so the loop waits
				// 41 seconds and sees the lapse at once.
				var until = held.Expires - _clock.GetUtcNow();
				if (until > TimeSpan.Zero && until < wait) wait = until + TimeSpan.FromSeconds(1);
			}
			// Delay uses the injected clock, so tests can move time forward. Cancellation ends the
			// loop; a wake only shortens this wait.
			try { await Task.WhenAny(Task.Delay(wait, _clock, _stop.Token), wake).ConfigureAwait(false); }
			catch (OperationCanceledException) { return; }
			// Woken early: start counting the normal schedule from now.
			if (wake.IsCompleted) _wake = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		}
	}

	private void Wake() => _wake.TrySetResult();

	/// <summary>Fold one answer into <see cref="Current"/>.</summary>
	private SeatSnapshot Apply(SeatAnswer answer)
	{
		var now = _clock.GetUtcNow();

		// A different key came with the answer: validate it locally and use it if it holds.
		if (answer.Key is { } pasted && !SameKey(pasted, _who.Key))
			if (_saveKey(pasted)?.License is { } license) _who = _who with { Key = pasted, KeyId = license.Id };

		// A fresh lease is the good case: save it and show it.
		if (answer.Ok && answer.Lease is { } cur)
		{
			// An Ok answer with a lease always carries its text; the file holds the signed text so
			// ReadSavedLease can check it again on the next start.
			SaveLease(answer.LeaseText!);
			return Set(new SeatSnapshot(cur.KeptOffline ? SeatState.Borrowed : SeatState.Held, cur, answer.Seats, answer.Holders, null));
		}

		// Ok without a lease leaves the lease and state as they were; only the count and holders
		// change.
		if (answer.Ok) // Still held, but there is no new lease to show or save.
			// Keep the known seat count when the answer carries none.
			return Set(_now with { Seats = answer.Seats > 0 ? answer.Seats : _now.Seats, Holders = answer.Holders });

		switch (answer.Problem)
		{
			case SeatProblem.Full:
				DeleteSavedLease();
				return Set(new SeatSnapshot(SeatState.Full, null, answer.Seats, answer.Holders, answer.Message));
			case SeatProblem.Taken:
				// Somebody took the seat from this computer.
				DeleteSavedLease();
				return Set(new SeatSnapshot(SeatState.Taken, null, answer.Seats, answer.Holders, answer.Message));
			// The holder whose seat was asked for is working again; shown as Full, with the listing.
			case SeatProblem.NotIdle:
				// No lease is deleted here: a refused takeover says nothing about this computer's
				// own seat.
				return Set(new SeatSnapshot(SeatState.Full, null, answer.Seats > 0 ? answer.Seats : _now.Seats, answer.Holders,
					answer.Message ?? "They're working in Valvarex again, so their seat can't be taken."));
			case SeatProblem.Expired:
				DeleteSavedLease();
				return Set(new SeatSnapshot(SeatState.Ended, null, answer.Seats, answer.Holders, answer.Message));
			case SeatProblem.Invalid:
			case SeatProblem.Unknown: // this key does not let this workstation in.
				DeleteSavedLease();
				// Seat count and holders are cleared because a refused key gets no listing.
				return Set(new SeatSnapshot(SeatState.Refused, null, 0, [], answer.Message));
		}

		// Nothing definitive. Work on while the lease says we may; only when it has run out, stop.
		if (_now.Lease is { } l && l.Covers(now))
			return Set(_now with { State = l.KeptOffline ? SeatState.Borrowed : SeatState.Unreachable });

		// No definite answer and no lease still in force: the file is removed so a restart does
		// not pick up a lease that has lapsed.
		DeleteSavedLease();
		return Set(_now with { State = SeatState.NoConnection, Lease = null });
	}

	private SeatSnapshot Set(SeatSnapshot next)
	{
		// Record equality compares Holders by reference, so a fresh listing counts as a change
		// even when its contents match.
		var changed = next != _now;
		_now = next;
		if (changed) Changed?.Invoke(next);
		return next;
	}

	private static bool SameKey(string a, string b) =>
		string.Equals(Squash(LicenseCheck.Extract(a)), Squash(LicenseCheck.Extract(b)), StringComparison.Ordinal);

	/// <summary>
	/// Keys are compared with all whitespace removed, so a key pasted with line breaks or spaces
	/// counts as the same key.
	/// </summary>
	private static string Squash(string s) => new(s.Where(c => !char.IsWhiteSpace(c)).ToArray());

	private SeatLease? ReadSavedLease()
	{
		try
		{
			var path = LeasePath(_folder);
			if (!File.Exists(path)) return null;
			var lease = SeatLease.Read(File.ReadAllText(path), _leasePublicKey);
			// The clock read here is the injected one, so tests control whether a saved lease
			// still counts.
			return lease is not null && lease.IsFor(_who.KeyId, _who.Machine, _who.User) && lease.Covers(_clock.GetUtcNow()) ? lease : null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
	}

	/// <summary>Write the lease atomically (tmp, then rename).</summary>
	private void SaveLease(string text)
	{
		try
		{
			Directory.CreateDirectory(_folder);
			var path = LeasePath(_folder);
			// Writing to a side file then moving it over means a crash mid-write never leaves a
			// half lease at the real path.
			File.WriteAllText(path + ".new", text);
			File.Move(path + ".new", path, overwrite: true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* the lease already in hand is still good */ }
	}

	private void DeleteSavedLease()
	{
		// Deleting a file that is already gone is not an error, so this can run on every path.
		try { File.Delete(LeasePath(_folder)); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
	}

	public void Dispose()
	{
		// The loop sees the cancel and ends; the client is disposed right away, so a call in
		// flight may end with an error.
		_stop.Cancel();
		_client.Dispose();
	}
}
