using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Studio.Core.ErrorReports;

/// <summary>
/// One error as it is sent: the kind of error and where in the program it happened, with the
/// user's own data (paths, names, document numbers) already taken out by an <see cref="ErrorScrubber"/>.
/// </summary>
public sealed record ErrorReport
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public DateTime When { get; init; } = DateTime.UtcNow;
    public string Install { get; init; } = "";
    public string Version { get; init; } = "";
    public string Build { get; init; } = "";
    public string System { get; init; } = "";
    public bool Crash { get; init; }
    /// <summary>The exception's type, and those of its inner exceptions, outermost first.</summary>
    public string Kind { get; init; } = "";
    public string Message { get; init; } = "";
    /// <summary>The stack, method by method.</summary>
    public string Where { get; init; } = "";
    /// <summary>Sent because someone asked to, not by the automatic setting.</summary>
    public bool UserSent { get; init; }
    public string? Note { get; init; }

    /// <summary>Compact camel-case JSON: the form the queue keeps and the endpoint takes.</summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>What every report from this install carries.</summary>
public sealed class ErrorReportContext(string install, string version, string build)
{
    public string Install { get; } = install;
    public string Version { get; } = version;
    public string Build { get; } = build;

    /// <summary>The assembly's three-part version, and its informational version as the build.</summary>
    public static (string Version, string Build) VersionOf(Assembly assembly)
    {
        var version = assembly.GetName().Version ?? new Version(0, 0);
        var build = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? version.ToString();
        return (version.ToString(3), build);
    }
}

/// <summary>A random id for this install, made once and kept, so reports from one computer can be told apart without naming it.</summary>
public static class InstallId
{
    public static string Get()
    {
        var file = Path.Combine(ErrorReportQueue.ProgramFolder, "install-id");
        try
        {
            if (File.Exists(file) && File.ReadAllText(file).Trim() is { Length: 32 } saved) return saved;
            var id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, id);
            return id;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "unknown";
        }
    }
}

/// <summary>Builds a report from an exception.</summary>
public static class ErrorReportBuilder
{
    public static ErrorReport Build(Exception error, ErrorReportContext context, ErrorScrubber scrubber, bool crash)
    {
        var kinds = new List<string>();
        for (var e = error; e is not null; e = e.InnerException) kinds.Add(e.GetType().FullName ?? e.GetType().Name);
        return new ErrorReport
        {
            Install = context.Install,
            Version = context.Version,
            Build = context.Build,
            System = Environment.OSVersion.VersionString,
            Crash = crash,
            Kind = string.Join(" > ", kinds),
            Message = scrubber.Scrub(error.Message),
            Where = scrubber.Scrub(error.StackTrace),
        };
    }
}
