/*
 * Asks Windows whether a file carries a valid Authenticode signature, and reads the subject of the
 * certificate that signed it. IsTrusted builds the WinVerifyTrust structures by hand; Signer uses
 * the .NET certificate loader.
 */
using System.Runtime.InteropServices;

namespace Studio.App;

static class CodeSignature {
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WinTrustData data);

    /// <summary>
    /// The file-info struct is copied into unmanaged memory because WinTrustData holds only a
    /// pointer to it; finally frees it even if the call throws. Only a zero return counts as
    /// trusted.
    /// </summary>
    public static bool IsTrusted(string path) {
        var info = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path };
        var infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try {
            Marshal.StructureToPtr(info, infoPtr, false);
            var data = new WinTrustData {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2u, fdwRevocationChecks = 0u, dwUnionChoice = 1u, pFile = infoPtr,
                dwStateAction = 0u, dwProvFlags = 0u
            };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            return WinVerifyTrust(nint.Zero, ref action, ref data) == 0;
        } finally {
            Marshal.FreeHGlobal(infoPtr);
        }
    }

    /// <summary>
    /// Returns the signing certificate's subject, or null when no signature can be read from the
    /// file.
    /// </summary>
    public static string? Signer(string path) {
        try {
            using var cert = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path);
            return cert.Subject;
        } catch (System.Security.Cryptography.CryptographicException) {
            return null;
        }
    }

    /// <summary>
    /// Field order and sizes must match the native structure, and cbStruct carries the managed size
    /// for the native side to check.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WinTrustData {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WinTrustFileInfo {
        public uint cbStruct;
        public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }
}
