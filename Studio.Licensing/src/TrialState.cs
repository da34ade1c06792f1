using System.Security.Cryptography;
using System.Text.Json;

namespace Studio.Licensing;

/// <summary>The seven-day trial, written down.</summary>
/// <remarks>
/// Split from the store so the part that matters, not letting a wound-back clock help, can be
/// tested with any date.
/// </remarks>
public sealed record TrialState
{
    /// <summary>
    /// Only properties go into the sealed payload. The seal covers exactly those bytes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = false };

    public required DateOnly Started { get; init; }

    /// <summary>The latest date this machine has seen. The clock only ever moves this forward</summary>
    public required DateOnly HighWater { get; init; }

    public required string MachineId { get; init; }

    /// <summary>A fresh trial starting today, bound to this machine.</summary>
    public static TrialState Begin(DateOnly today, string machineId) =>
        new() { Started = today, HighWater = today, MachineId = machineId };

    /// <summary>Note that this date has been seen. A date that goes backwards changes nothing</summary>
    public TrialState Touch(DateOnly today) =>
        today > HighWater ? this with { HighWater = today } : this;

    /// <summary>True when today is behind a date we have already seen, which is what a wound-back clock looks like</summary>
    public bool LooksRolledBack(DateOnly today) => today < HighWater;

    /// <summary>How many days have been used, at least one. Counting up to the later of today and the high-water mark is the whole defence.</summary>
    /// <remarks>
    /// Winding the clock back gives no days back, because the count runs to the latest date this
    /// machine has already seen.
    /// </remarks>
    public int DaysUsed(DateOnly today)
    {
        // For example, started on the 1st, high water the 5th, clock showing the 3rd: the count
        // runs to the 5th, so five days are used.
        var elapsedTo = today > HighWater ? today : HighWater;
        var used = elapsedTo.DayNumber - Started.DayNumber + 1;
        // A date before Started still counts as one day used, never zero or less.
        return used < 1 ? 1 : used;
    }

    public int DaysLeft(DateOnly today, int trialDays)
    {
        // With seven trial days, seven used leaves 0, so the seventh day itself is already ended.
        var left = trialDays - DaysUsed(today);
        return left < 0 ? 0 : left;
    }

    public bool HasEnded(DateOnly today, int trialDays) => DaysLeft(today, trialDays) <= 0;


    /// <summary>Write this state out with its signature, as a single line of text.</summary>
    public string Seal(byte[] hmacKey)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(this, Json);
        var mac = HMACSHA256.HashData(hmacKey, payload);
        // Standard base64 never contains '.', so Open can split at the first dot.
        return Convert.ToBase64String(payload) + "." + Convert.ToBase64String(mac);
    }

    /// <summary>Read a sealed state back. Null when it is missing, tampered with, or belongs to another machine</summary>
    public static TrialState Open(string @sealed, byte[] hmacKey, string machineId)
    {
        if (string.IsNullOrWhiteSpace(@sealed))
            return null;
        var dot = @sealed.IndexOf('.');
        if (dot <= 0 || dot == @sealed.Length - 1)
            return null;

        byte[] payload, mac;
        try
        {
            payload = Convert.FromBase64String(@sealed[..dot]);
            mac = Convert.FromBase64String(@sealed[(dot + 1)..]);
        }
        catch (FormatException)
        {
            return null;
        }

        var expected = HMACSHA256.HashData(hmacKey, payload);
        // Compares in fixed time. A MAC of the wrong length also fails.
        if (!CryptographicOperations.FixedTimeEquals(mac, expected))
            return null;

        TrialState state;
        try
        {
            state = JsonSerializer.Deserialize<TrialState>(payload, Json);
        }
        catch (JsonException)
        {
            return null;
        }

        if (state is null)
            return null;
        // A state that opens but names another machine is refused, ignoring case.
        if (!string.Equals(state.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
            return null;
        // A high water before the start cannot come from Begin and Touch, so such a state is
        // refused.
        if (state.HighWater < state.Started)
            return null;
        return state;
    }
}
