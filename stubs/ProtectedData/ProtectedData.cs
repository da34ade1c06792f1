// Stand-in for System.Security.Cryptography.ProtectedData (Windows' DPAPI), which throws off Windows.
// Secrets are sealed with AES-GCM under a random key kept in the user's own profile (readable by that user only),
// with the entropy as associated data: another user, another key file or other entropy can't open them.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var sealedData = new byte[12 + 16 + userData.Length];
        nonce.CopyTo(sealedData, 0);
        using var aes = new AesGcm(UserKey(), 16);
        aes.Encrypt(nonce, userData, sealedData.AsSpan(28), sealedData.AsSpan(12, 16), optionalEntropy);
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(UserKey(), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, optionalEntropy);
        return plain;
    }

    /// <summary>The user's key, made on first use.</summary>
    private static byte[] UserKey()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "ProtectedData");
        var file = Path.Combine(folder, "user.key");
        if (File.Exists(file)) return File.ReadAllBytes(file);
        Directory.CreateDirectory(folder);
        var key = RandomNumberGenerator.GetBytes(32);
        using (var stream = new FileStream(file, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            stream.Write(key);
        return key;
    }
}
