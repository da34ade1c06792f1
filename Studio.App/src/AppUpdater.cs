/*
 * Checks an update feed, downloads and verifies the installer, and hands it to a batch script that
 * installs once the app has exited. One shared instance moves through the states None, Available,
 * Downloading, Ready and Failed, and raises Changed after each step so a view can redraw.
 * CheckAsync and DownloadAsync move the state forward. InstallIfReady saves the pending version in
 * settings before launching the script, and AfterStart on the next launch compares that version
 * with the running one and reads the exit code the script left behind. Policy calls
 * UpdatePolicy.Load on every use.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Studio.Core;

namespace Studio.App;

internal sealed class AppUpdater {
    public static AppUpdater Current { get; } = new();
    public static UpdatePolicy Policy => UpdatePolicy.Load(null);

    public string Folder { get; set; } = UpdateDownload.DefaultFolder;
    public UpdateInfo? Available { get; private set; }
    public UpdateState State { get; private set; } = UpdateState.None;
    public double Progress { get; private set; }
    public string? ReadyFile { get; private set; }
    public string LastResult { get; private set; } = "";
    public string? Problem { get; private set; }
    public string? ProblemDetails { get; private set; }
    public bool Checking { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// The badge stays up while a download is under way or finished, even for a skipped version;
    /// otherwise it shows only when the offered version differs from SkippedUpdate.
    /// </summary>
    public bool ShowBadge => Available is not null
        && (State is UpdateState.Downloading or UpdateState.Ready
            || AppSettings.Current.SkippedUpdate != Available.Version.ToString());

    public static Version CurrentVersion =>
        typeof(AppUpdater).Assembly.GetName().Version ?? new Version(0, 0);

    /// <summary>
    /// Returns false only when the feed can't be reached. A check already running, a download in
    /// progress or a feed turned off by policy all return true.
    /// </summary>
    public async Task<bool> CheckAsync() {
        if (Checking || State == UpdateState.Downloading) return true;
        var settings = AppSettings.Current;
        var policy = Policy;
        var at = policy.FeedFor(settings.UpdateFeed);
        // FeedFor gives null when policy blocks checks; the message still goes out through Changed
        // so it can be shown.
        if (at is null) {
            LastResult = "Your IT team has turned off update checks on this computer.";
            Changed?.Invoke();
            return true;
        }
        Checking = true;
        Changed?.Invoke();
        try {
            var found = await UpdateCheck.CheckAsync(at, CurrentVersion, default, null, policy.EarlyFor(settings.EarlyVersions));
            // The time is saved after any answer from the feed, found or not, but not after a
            // failed request.
            settings.LastUpdateCheck = DateTime.Now;
            settings.Save();
            if (found is null) {
                Available = null;
                // A download already under way keeps its state even if the feed no longer offers
                // an update.
                if (State != UpdateState.Downloading) State = UpdateState.None;
                LastResult = "You have the newest version.";
                return true;
            }
            // State is reset only when the feed offers a different version or hash, so a repeat
            // check for the same update keeps a Downloading or Ready state and its progress.
            if (Available?.Version != found.Version || Available.Sha256 != found.Sha256) {
                Available = found;
                State = UpdateState.Available;
                ReadyFile = null;
                Problem = ProblemDetails = null;
                // An installer already in Folder is reused if its hash and signature match, which
                // skips the download; an empty Sha256 always forces a fresh download.
                var waiting = Path.Combine(Folder, found.InstallerFileName);
                if (found.Sha256.Length > 0 && await UpdateDownload.MatchesAsync(waiting, found.Sha256)
                    && SignatureProblem(waiting, found) is null) {
                    ReadyFile = waiting;
                    State = UpdateState.Ready;
                }
            }
            LastResult = $"{"Valvarex"} {found.Version.ToString(3)} is available.";
            return true;
        } catch (IOException ex) {
            LastResult = "Couldn't check for updates. "
                + (policy.FeedLocked ? "Ask your IT team about the update location."
                    : "Check your internet connection, or the update location in File > Options.");
            ProblemDetails = $"{at}\n{ex.Message}";
            return false;
        } finally {
            Checking = false;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Returns true at once when a verified file is ready, and false when nothing is offered or a
    /// download is already running, so repeated clicks start only one download.
    /// </summary>
    public async Task<bool> DownloadAsync() {
        var update = Available;
        if (update is null) return false;
        if (State == UpdateState.Ready && ReadyFile is not null) return true;
        if (State == UpdateState.Downloading) return false;

        State = UpdateState.Downloading;
        Progress = 0;
        Problem = ProblemDetails = null;
        Changed?.Invoke();
        try {
            // Progress<T> posts to the synchronization context captured here, so progress updates
            // and Changed run on the caller's thread when it has one.
            var progress = new Progress<double>(p => {
                Progress = p;
                Changed?.Invoke();
            });
            var file = await Task.Run(()
                => UpdateDownload.DownloadAsync(update, Folder, CurrentVersion, progress));
            // The downloaded file must also pass the signature rules; a failing one is deleted and
            // the mismatch thrown so the catch below marks Failed with its own message.
            if (SignatureProblem(file, update) is { } bad) {
                TryDelete(file);
                throw new UpdateMismatchException(bad);
            }
            ReadyFile = file;
            State = UpdateState.Ready;
            return true;
        } catch (IOException ex) {
            State = UpdateState.Failed;
            Problem = ex is UpdateMismatchException
                ? "The downloaded file didn't pass the safety check, so it was thrown away. Nothing was installed."
                : "The update couldn't be downloaded. Check your internet connection and try again.";
            ProblemDetails = $"{update.Installer}\n{ex.Message}";
            return false;
        } finally {
            Changed?.Invoke();
        }
        }

        /// <summary>
        /// Returns null when the file is acceptable, or a message for the user. A publisher set by
        /// policy overrides the one named by the feed; when neither names a publisher and policy
        /// doesn't require a signature, no check is made. Otherwise the file needs a trusted
        /// signature and, if a publisher is expected, a matching signer.
        /// </summary>
        public static string? SignatureProblem(string file, UpdateInfo update) {
            var policy = Policy;
            var expected = !string.IsNullOrWhiteSpace(policy.Publisher)
                ? policy.Publisher.Trim() : update.Publisher;
            if (policy.RequireSignature != true && expected.Length == 0) return null;
            if (!CodeSignature.IsTrusted(file))
                return "The installer isn't signed with a valid code signing certificate.";
            if (expected.Length > 0) {
                var signer = CodeSignature.Signer(file) ?? "";
                // Exact match against the whole subject or its CN or O value, ignoring case.
                if (!SignerMatches(signer, expected))
                    return $"The installer is signed by \"{signer}\", not by {expected}.";
            }
            return null;
        }

        /// <summary>
        /// Example: signer "CN=Alpha, O=Beta" with expected "beta" fails the whole-subject test but
        /// matches on the O value. Multi-valued parts are not compared, and a subject that can't be
        /// parsed gives false.
        /// </summary>
        static bool SignerMatches(string signer, string expected) {
            if (string.Equals(signer.Trim(), expected, StringComparison.OrdinalIgnoreCase)) return true;
            // 2.5.4.3 is the CN attribute and 2.5.4.10 the O attribute.
            try {
                return new X500DistinguishedName(signer).EnumerateRelativeDistinguishedNames().Any(rdn =>
                    !rdn.HasMultipleElements && rdn.GetSingleElementType().Value is "2.5.4.3" or "2.5.4.10"
                    && string.Equals(rdn.GetSingleElementValue(), expected, StringComparison.OrdinalIgnoreCase));
            } catch (CryptographicException) { return false; }
        }

    /// <summary>
    /// Does nothing unless a verified file is Ready, and re-checks its hash just before launch,
    /// returning without installing if it no longer matches.
    /// </summary>
    public void InstallIfReady() {
        if (State != UpdateState.Ready || ReadyFile is null || Available is null) return;
        try {
            var file = ReadyFile;
            var sha = Available.Sha256;
            // The async hash check runs on the thread pool and is waited on, so this method stays
            // synchronous.
            if (!Task.Run(() => UpdateDownload.MatchesAsync(file, sha)).GetAwaiter().GetResult()) return;
            var settings = AppSettings.Current;
            // Saved before the script starts so AfterStart on the next launch knows an install was
            // attempted.
            settings.PendingUpdateVersion = Available.Version.ToString(3);
            settings.Save();
            var installForEveryone = InstalledForEveryone();
            var script = Path.Combine(Folder, "install-update.cmd");
            File.WriteAllText(script, HelperScript(ReadyFile, Environment.ProcessPath ?? "",
                Environment.ProcessId, installForEveryone, ResultFile));
            // The doubled quotes let cmd /c strip its outer pair and keep the script path quoted;
            // /d skips AutoRun commands. The process is not waited on, since the script waits for
            // this one to exit.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/d /c \"\"{script}\"\"") {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Folder
            });
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException) {
            // Failures are logged, not thrown; the app carries on without installing.
            ErrorLog.Write(ex, false);
        }
    }

    /// <summary>
    /// The helper script writes the installer's exit code here.
    /// </summary>
    string ResultFile => Path.Combine(Folder, "last-install.txt");

    /// <summary>
    /// Returns null when no install was pending or it succeeded, otherwise a message and details.
    /// Example: pending 2.4.0 while 2.3.1 runs is a failure, and a result file holding 1602 makes
    /// it a cancellation. Either way Folder is emptied and PendingUpdateVersion cleared, so the
    /// message shows once.
    /// </summary>
    public (string Problem, string? Details)? AfterStart() {
        var settings = AppSettings.Current;
        if (settings.PendingUpdateVersion is null) return null;
        (string Problem, string? Details)? result = null;
        var succeeded = Version.TryParse(settings.PendingUpdateVersion, out var pending)
            && UpdateCheck.Normalize(CurrentVersion) >= UpdateCheck.Normalize(pending);
        // The code is read before the folder is cleared, because clearing deletes this file too.
        var code = !succeeded && File.Exists(ResultFile)
            ? File.ReadAllText(ResultFile).Trim() : "";
        try {
            if (Directory.Exists(Folder))
                foreach (var file in Directory.GetFiles(Folder)) TryDelete(file);
        } catch (IOException) { }
        if (!succeeded) {
            // These two codes are reported as the user canceling rather than as a failed install.
            var canceled = code == "1602" || code == "1223";
            result = (canceled
                    ? $"The update to {"Valvarex"} {settings.PendingUpdateVersion} was canceled. You can install it from File > Updates."
                    : $"The update to {"Valvarex"} {settings.PendingUpdateVersion} didn't install. You can try again from File > Updates.",
                code.Length > 0 ? $"The installer finished with code {code}." : "The installer didn't report back.");
            TryDelete(ResultFile);
        }
        settings.PendingUpdateVersion = null;
        settings.Save();
        return result;
    }

    /// <summary>
    /// True when the running exe lies under the InstallFolder recorded under HKLM; a missing value
    /// or any registry error gives false, which leads to a per-user MSI install.
    /// </summary>
    static bool InstalledForEveryone() {
        try {
            using var key = Registry.LocalMachine.OpenSubKey(@"Software\Valvarex");
            var folder = key?.GetValue("InstallFolder") as string;
            var exe = Environment.ProcessPath ?? "";
            return !string.IsNullOrEmpty(folder) && exe.StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        } catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException) {
            return false;
        }
    }
    
    internal static string HelperScript(string installer, string exe, int pid,
        bool everyone, string resultFile) {
        // Doubling % keeps cmd from expanding variables inside paths.
        static string Q(string s) => "\"" + s.Replace("%", "%%") + "\"";
        var extension = Path.GetExtension(installer).ToLowerInvariant();
        // An MSI runs through msiexec with machine or per-user properties, a .cmd or .bat is
        // called so control returns to the script, and anything else is started and waited on.
        var install = extension switch {
            ".msi" => $"start \"\" /wait msiexec.exe /i {Q(installer)} /passive /norestart " +
                      (everyone ? "ALLUSERS=1" : "MSIINSTALLPERUSER=1 ALLUSERS=2"),
            ".cmd" or ".bat" => $"call {Q(installer)}",
            _ => $"start \"\" /wait {Q(installer)}"
        };
        // The script polls tasklist for pid, padded with spaces so a longer PID holding the same
        // digits doesn't match; each ping waits about a second, so after 120 tries it installs
        // anyway. It then records errorlevel in resultFile and restarts exe if it exists. The
        // empty last element ends the file with a line break.
        return string.Join("\r\n", new[] {
            "@echo off",
            "rem Installs a Valvarex update once the app has closed, then opens the app again. Written by Valvarex.",
            "set tries=0",
            ":wait",
            $"tasklist /fi \"PID eq {pid}\" /nh | find \" {pid} \" >nul || goto install",
            "set /a tries+=1",
            "if %tries% geq 120 goto install",
            "ping -n 2 127.0.0.1 >nul",
            "goto wait",
            ":install",
            install,
            $"echo %errorlevel%> {Q(resultFile)}",
            $"if exist {Q(exe)} start \"\" {Q(exe)}",
            ""
        });
    }

    /// <summary>
    /// Errors are swallowed so a leftover file never stops the caller.
    /// </summary>
    static void TryDelete(string path) {
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
