using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Studio.Licensing;

/// <summary>
/// This computer's code: what an offline key and the trial are bound to, and what a person reads
/// out to get an offline key. The same every time on the same machine.
/// </summary>
public static class MachineCode
{
    public static string Current { get; } = Compute();

    private static string Compute()
    {
        string? id = null;
        try
        {
            // Windows keeps one id per installation in the registry; elsewhere systemd keeps it in
            // /etc/machine-id.
            if (OperatingSystem.IsWindows())
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                id = key?.GetValue("MachineGuid") as string;
            }
            else if (File.Exists("/etc/machine-id"))
                id = File.ReadAllText("/etc/machine-id").Trim();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        if (string.IsNullOrWhiteSpace(id))
            id = Environment.MachineName;

        // Hashed, so the code says nothing about the id, and cut to four groups of four to be read out.
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("Valvarex machine|" + id.ToUpperInvariant())), 0, 8);
        return string.Join("-", hex.Chunk(4).Select(c => new string(c)));
    }
}
