using System.IO;
using System.Net.Http;
using Studio.Core.Storage;
using Studio.Licensing;

namespace Studio.App;

/// <summary>
/// Owns this machine's one <see cref="SeatKeeper"/> for the life of the process. Every path that
/// ends this process's hold on the seat, closing or a new key, goes through <see cref="Stop"/>,
/// which releases the seat.
/// </summary>
internal static class Seats
{
    public static event System.Action<SeatSnapshot>? Changed;

    private static SeatKeeper? _keeper;
    private static SeatSnapshot _current = new(SeatState.Starting, null, 0, System.Array.Empty<SeatHolder>(), null);

    /// <summary>What the seat says — for the title bar and the chip.</summary>
    public static SeatSnapshot Current => _current;

    /// <summary>True when this machine is the editor — and always true for a licence without seats.</summary>
    public static bool CanEdit => _current.CanEdit;

    // Start, without waiting. The title bar needs an answer before this returns, so it starts as
    // "without a seat" — which is the truth until the server says otherwise, because nothing has
    // been taken off it yet.
    public static void Start()
    {
        // Whether a seat is needed at all is decided from the saved licence each time, so a
        // Restart after a new key can move between the seat and no-seat paths.
        LicenseStatus status = LicenseCheck.Current();
        if (!SeatKeeper.Needs(status))
        {
            // No seat to behave in. A licence without seats never contacts the server, so the
            // anonymous trial count — which only matters for a machine that has not put a
            // Valvarex key in at all — is asked once, here, and nowhere else.
            TrialStore.Result? trial = null;
            // Only a machine with no licence at all is counted against the trial, and only when
            // trial counting is enforced.
            if (status.License is null && TrialStore.Enforced)
                trial = TrialStore.Default.Check(System.DateOnly.FromDateTime(System.DateTime.Now));
            Set(SeatKeeper.WithoutSeat(status, trial));

            return;
        }

        // A missing saved key becomes an empty key here rather than null.
        SeatIdentity identity = new(
            Key: LicenseCheck.ReadSaved() ?? "",
            Machine: MachineCode.Current,
            User: System.Environment.UserName,
            Computer: System.Environment.MachineName,
            Session: WorkspaceLock.ProcessSession,
            Version: AppUpdater.CurrentVersion.ToString())
        { KeyId = status.License.Id };

        var client = new SeatClient(LicenseServer.Url, LicenseServer.LeasePublicKey,
                                    timeout: System.TimeSpan.FromSeconds(15));
        var keeper = new SeatKeeper(client, identity, LicenseCheck.DefaultFolder,
                                    LicenseServer.LeasePublicKey, SaveFreshKey, idleMinutes: Idle.Minutes);
        // The keeper's changes arrive off the UI thread and go through Post; the snapshot taken
        // just below is set directly because Start runs on the caller's thread.
        keeper.Changed += s => Post(() => Set(s));
        _keeper = keeper;
        // Set before Start, so the title bar shows the keeper's opening state before any server
        // answer can replace it.
        Set(keeper.Current);
        keeper.Start();
    }

    /// <summary>After a new key is saved — the keeper holds identity by value, so rebuild it.</summary>
    public static void Restart()
    {
        Stop();
        Start();
    }

    /// <summary>
    /// The one exit every teardown path goes through. Awaiting the check-in here, instead of
    /// firing it and hoping, is what makes "Sign out" and "Close" release the seat before this
    /// process gives way to the next one.
    /// </summary>
    public static void Stop()
    {
        // The field is cleared before the check-in, so a second Stop that arrives during it finds
        // nothing and returns at once.
        SeatKeeper? keeper = _keeper;
        _keeper = null;
        if (keeper is null) return;

        // Another copy of this program in the same session still holds the seat, so closing
        // this one must not release it.
        if (!OtherCopyRunning())
            keeper.CheckinOnClose(System.TimeSpan.FromSeconds(3));

        keeper.Dispose();
    }

    /// <summary>"Check again" — the admin has often just freed the place one of these takes.</summary>
    public static async Task<SeatSnapshot> TryAgainAsync()
    {
        // With no keeper (no seat needed, or already stopped), each action returns the current
        // snapshot unchanged and never contacts the server.
        if (_keeper is null) return _current;
        SeatSnapshot snapshot = await _keeper.TryAgainAsync();
        Set(snapshot);
        return snapshot;
    }

    /// <summary>Click a row in the chip's list to move the seat to that person.</summary>
    public static async Task<SeatSnapshot> TakeSeatAsync(SeatHolder holder)
    {
        if (_keeper is null) return _current;
        SeatSnapshot snapshot = await _keeper.TakeSeatAsync(holder);
        Set(snapshot);
        return snapshot;
    }

    public static async Task<SeatSnapshot> BorrowAsync(int days)
    {
        if (_keeper is null) return _current;
        SeatSnapshot snapshot = await _keeper.BorrowAsync(days);
        Set(snapshot);
        return snapshot;
    }

    public static async Task<SeatSnapshot> ReturnBorrowedAsync()
    {
        if (_keeper is null) return _current;
        SeatSnapshot snapshot = await _keeper.ReturnBorrowedAsync();
        Set(snapshot);
        return snapshot;
    }

    private static void Set(SeatSnapshot s)
    {
        // An unchanged snapshot raises no Changed, so listeners only redraw on a real change.
        if (s == _current) return;
        _current = s;
        Changed?.Invoke(s);
    }

    /// <summary>
    /// The keeper speaks from a timer thread; the title bar is WPF, so the change is handed to
    /// the application's dispatcher.
    /// </summary>
    private static void Post(System.Action a)
    {
        System.Windows.Threading.Dispatcher? d = System.Windows.Application.Current?.Dispatcher;
        // With no WPF application, or when already on the dispatcher thread, the change runs at
        // once; otherwise it is queued and Set runs later.
        if (d is null || d.CheckAccess()) a();
        else d.BeginInvoke(a);
    }

    /// <summary>
    /// What the keeper calls when the server hands over a fresh key. A file that cannot be
    /// written gives no status.
    /// </summary>
    private static LicenseStatus SaveFreshKey(string key)
    {
        try { return LicenseCheck.Save(key); }
        catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException)
        { return null!; }
    }

    /// <summary>
    /// Another copy of this exact program in the same session: this one's close must stand down
    /// rather than release a seat the other one holds.
    /// </summary>
    private static bool OtherCopyRunning()
    {
        try
        {
            using var me = System.Diagnostics.Process.GetCurrentProcess();
            System.Diagnostics.Process[] sessions0 = System.Diagnostics.Process.GetProcessesByName(me.ProcessName);
            try
            {
                // Only copies in this login session count: the same program run by another user on
                // this machine does not stop the release.
                return sessions0.Any(p => p.Id != me.Id && p.SessionId == me.SessionId);
            }
            finally
            {
                // Every process handle returned is disposed, including the ones that matched.
                foreach (System.Diagnostics.Process p in sessions0)
                    p.Dispose();
            }
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException or System.ComponentModel.Win32Exception)
        { return false; }
    }
}
