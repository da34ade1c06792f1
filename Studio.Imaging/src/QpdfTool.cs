using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;

namespace Studio.Imaging;

/// <summary>
/// The qpdf program, which lays PDFs out for fast web view: the copy fetched into the user's tools
/// folder, or one installed on the computer (on the PATH, as Debian's qpdf is).
/// </summary>
public static class QpdfTool
{
    /// <summary>Where a fetched copy lives.</summary>
    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvarex", "Tools", "qpdf");

    private static string ExeName => OperatingSystem.IsWindows() ? "qpdf.exe" : "qpdf";

    /// <summary>Whether qpdf can be run here.</summary>
    public static bool IsInstalled => Find() is not null;

    /// <summary>Writes a linearized (fast web view) copy of <paramref name="source"/> to <paramref name="target"/>.</summary>
    public static void Linearize(string source, string target)
    {
        var exe = Find() ?? throw new InvalidOperationException("qpdf isn't on this computer.");
        var start = new ProcessStartInfo(exe) { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        start.ArgumentList.Add("--linearize");
        start.ArgumentList.Add(source);
        start.ArgumentList.Add(target);
        using var run = Process.Start(start) ?? throw new InvalidOperationException("qpdf couldn't be started.");
        var errors = run.StandardError.ReadToEndAsync();
        run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        // Exit code 3 is qpdf's "done, with warnings".
        if (run.ExitCode is not (0 or 3))
            throw new IOException($"qpdf couldn't lay out {Path.GetFileName(source)} for fast web view: {errors.Result.Trim()}");
    }

    /// <summary>Fetches qpdf from the qpdf project's own releases into the tools folder. The project
    /// publishes a ready-to-run build for Windows; elsewhere qpdf comes from the system's packages.</summary>
    public static async Task DownloadAsync(CancellationToken cancel = default)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Install qpdf with this computer's package manager (for example: apt-get install qpdf).");
        using var http = new HttpClient();
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Valvarex");
        using var release = JsonDocument.Parse(await http.GetStringAsync("https://api.github.com/repos/qpdf/qpdf/releases/latest", cancel));
        var asset = release.RootElement.GetProperty("assets").EnumerateArray()
            .Select(a => (Name: a.GetProperty("name").GetString() ?? "", Url: a.GetProperty("browser_download_url").GetString() ?? ""))
            .FirstOrDefault(a => a.Name.EndsWith("-msvc64.zip", StringComparison.OrdinalIgnoreCase));
        if (asset.Url.Length == 0) throw new IOException("The qpdf release has no Windows build to fetch.");
        var zip = Path.GetTempFileName();
        try
        {
            await using (var file = File.Create(zip))
            await using (var body = await http.GetStreamAsync(asset.Url, cancel))
                await body.CopyToAsync(file, cancel);
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            ZipFile.ExtractToDirectory(zip, Folder);
        }
        finally
        {
            File.Delete(zip);
        }
        if (Find() is null) throw new IOException("The fetched qpdf has no " + ExeName + ".");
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
