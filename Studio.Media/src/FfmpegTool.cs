using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Studio.Media;

/// <summary>
/// FFmpeg, the media engine behind conversion, probing, redaction and subtitled videos: the copy fetched into the
/// user's tools folder, or one installed on the computer (on the PATH, as Debian's ffmpeg is).
/// </summary>
public static class FfmpegTool
{
    /// <summary>Where a fetched copy lives.</summary>
    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Valvarex", "Tools", "ffmpeg");

    private static string ExeName => OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

    private static IReadOnlySet<string>? _encoders;

    /// <summary>Whether FFmpeg can be run here.</summary>
    public static bool IsInstalled => Find() is not null;

    /// <summary>
    /// Runs FFmpeg with the arguments, in <paramref name="workingDirectory"/> when one is given, and gives back its exit
    /// code and everything it printed. With the media's <paramref name="length"/>, progress runs 0..1 from the times
    /// FFmpeg reports. Cancelling stops FFmpeg.
    /// </summary>
    public static async Task<(int ExitCode, string Output)> RunAsync(IEnumerable<string> arguments, string? workingDirectory,
        TimeSpan? length, IProgress<double>? progress, CancellationToken cancel)
    {
        var exe = Find() ?? throw new InvalidOperationException("FFmpeg isn't on this computer.");
        var start = new ProcessStartInfo(exe) { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        if (workingDirectory is not null) start.WorkingDirectory = workingDirectory;
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var run = Process.Start(start) ?? throw new InvalidOperationException("FFmpeg couldn't be started.");
        var output = new StringBuilder();
        void Heard(string? line)
        {
            if (line is null) return;
            lock (output) output.AppendLine(line);
            if (progress is not null && length is { TotalSeconds: > 0 } total
                && Regex.Match(line, @"time=(\d+):(\d+):(\d+(?:\.\d+)?)") is { Success: true } m)
            {
                var at = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 3600 + int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * 60
                    + double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                progress.Report(Math.Clamp(at / total.TotalSeconds, 0, 1));
            }
        }
        run.ErrorDataReceived += (_, e) => Heard(e.Data);
        run.OutputDataReceived += (_, e) => Heard(e.Data);
        run.BeginErrorReadLine();
        run.BeginOutputReadLine();
        try { await run.WaitForExitAsync(cancel); }
        catch (OperationCanceledException)
        {
            try { run.Kill(true); } catch (InvalidOperationException) { }
            throw;
        }
        run.WaitForExit();
        lock (output) return (run.ExitCode, output.ToString());
    }

    /// <summary>The names of the encoders this FFmpeg offers (libmp3lame, libopenh264, h264_mf …).</summary>
    public static async Task<IReadOnlySet<string>> EncodersAsync(CancellationToken cancel = default)
    {
        if (_encoders is not null) return _encoders;
        var (_, output) = await RunAsync(["-hide_banner", "-encoders"], null, null, null, cancel);
        // Each encoder line is its flags ("V....D") and its name.
        return _encoders = output.Split('\n')
            .Select(l => Regex.Match(l, @"^\s*[VAS][A-Z.]{5}\s+(\S+)"))
            .Where(m => m.Success).Select(m => m.Groups[1].Value).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>Fetches the LGPL build of FFmpeg (the builds linked from ffmpeg.org) into the tools folder. The ready-to-run
    /// build fetched is for Windows; elsewhere FFmpeg comes from the system's packages.</summary>
    public static async Task DownloadAsync(IProgress<double>? progress, CancellationToken cancel = default)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Install FFmpeg with this computer's package manager (for example: apt-get install ffmpeg).");
        using var http = new HttpClient();
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Valvarex");
        var zip = Path.GetTempFileName();
        try
        {
            using (var response = await http.GetAsync("https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-lgpl.zip",
                HttpCompletionOption.ResponseHeadersRead, cancel))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength ?? 80_000_000L;
                await using var file = File.Create(zip);
                await using var body = await response.Content.ReadAsStreamAsync(cancel);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await body.ReadAsync(buffer, cancel)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancel);
                    done += read;
                    progress?.Report(Math.Min(1, (double)done / total));
                }
            }
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            ZipFile.ExtractToDirectory(zip, Folder);
        }
        finally
        {
            File.Delete(zip);
        }
        if (Find() is null) throw new IOException("The fetched FFmpeg has no " + ExeName + ".");
    }

    /// <summary>The fetched copy, else the one on the PATH, or null.</summary>
    private static string? Find()
    {
        if (Directory.Exists(Folder) && Directory.EnumerateFiles(Folder, ExeName, SearchOption.AllDirectories).FirstOrDefault() is { } fetched)
            return fetched;
        return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, ExeName)).FirstOrDefault(File.Exists);
    }
}
