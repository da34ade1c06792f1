using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Studio.Licensing;

/// <summary>
/// The trial, kept in two places and read back from whichever one the user left behind, so
/// deleting the file is not a way out
/// </summary>
/// <remarks>
/// Nothing here is a secret worth anything, because this app has no server to ask about one.
/// The seal stops somebody editing the number of days by hand, the registry copy stops the
/// obvious escape of deleting a file, and the high-water date keeps the escape which is left,
/// winding the clock back, from working.
/// </remarks>
public sealed class TrialStore
{
    public const int Days = 7;
    private readonly string _file;
    private readonly string _registryKey;
    private readonly string _machine;
    private readonly byte[] _seal;

    public TrialStore(string file, string registryKey, string machine, string user)
    {
        _file = file;
        _registryKey = registryKey;
        _machine = machine;
        // The seal key comes from the machine and the upper-cased user, so a state sealed for
        // another machine or user does not open here.
        _seal = SHA256.HashData(Encoding.UTF8.GetBytes(
            "Valvarex trial seal v1|" + machine + "|" + user.ToUpperInvariant()));
    }

    /// <summary>The store the app uses: a file in the licence folder, a registry key, this machine and the current user.</summary>
    public static TrialStore Default => new(
        Path.Combine(LicenseCheck.DefaultFolder, "trial.dat"),
        "Software\\Valvarex",
        MachineCode.Current,
        Environment.UserName);

    /// <summary>Whether the trial is enforced. Always true.</summary>
    public static bool Enforced => true;

    /// <summary>Work out the trial, starting it if this machine has never had one, and save whatever has moved on since.</summary>
    public Result Check(DateOnly today)
    {
        var fromFile = ReadFile();
        var fromRegistry = ReadRegistry();
        var file = TrialState.Open(fromFile, _seal, _machine);
        var reg = TrialState.Open(fromRegistry, _seal, _machine);

        TrialState state;
        if (file == null && reg == null)
        {
            // Nothing at all means a first run. Text that is there but does not open, because it
            // was edited or sealed elsewhere, still counts as a run having happened and ends the
            // trial, otherwise editing it would start the trial again.
            var hadSomething = !string.IsNullOrWhiteSpace(fromFile) || !string.IsNullOrWhiteSpace(fromRegistry);
            // Begun Days days ago and touched today, this uses eight days of seven, leaving 0 and
            // ending the trial at once.
            state = hadSomething ? TrialState.Begin(today.AddDays(-Days), _machine).Touch(today) : TrialState.Begin(today, _machine);
        }
        else if (file != null && reg != null)
        {
            // When both copies open, this takes the earliest start and the latest high water.
            // Restoring an older copy of either one gives no days back.
            state = file with { Started = Min(file.Started, reg.Started), HighWater = Max(file.HighWater, reg.HighWater) };
        }
        else
        {
            // Only one copy opened. The writes below put it back in the other place.
            state = file ?? reg;
        }

        state = state.Touch(today);
        var sealed_ = state.Seal(_seal);
        // Each copy is rewritten only when its text differs from the new seal, so an unchanged
        // trial causes no writes.
        if (sealed_ != fromFile)
            WriteFile(sealed_);
        if (sealed_ != fromRegistry)
            WriteRegistry(sealed_);

        return new Result(state.DaysLeft(today, Days), state.HasEnded(today, Days));
    }

    /// <summary>The earlier of the two dates</summary>
    private static DateOnly Min(DateOnly x, DateOnly y) => x < y ? x : y;

    /// <summary>The later of the two dates</summary>
    private static DateOnly Max(DateOnly x, DateOnly y) => x > y ? x : y;

    private string ReadFile()
    {
        try
        {
            // Trimmed so a trailing newline does not make the text differ from the seal and force
            // a rewrite on every check.
            return File.Exists(_file) ? File.ReadAllText(_file).Trim() : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void WriteFile(string text)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            File.WriteAllText(_file, text);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Registry copy still holds, so this is not fatal.
        }
    }

    private string ReadRegistry()
    {
        // Off Windows, or with no key name, there is no registry copy and the file stands alone.
        if (_registryKey is null || !OperatingSystem.IsWindows())
            return null;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_registryKey);
            return key?.GetValue("Trial") as string;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private void WriteRegistry(string text)
    {
        if (_registryKey is null || !OperatingSystem.IsWindows())
            return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(_registryKey);
            // Failures are swallowed, as in WriteFile, so a blocked registry never stops the
            // check.
            key.SetValue("Trial", text);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
        }
    }

    /// <summary>
    /// DaysLeft is never negative, and Ended is true exactly when DaysLeft is 0.
    /// </summary>
    public sealed record Result(int DaysLeft, bool Ended);
}
