using System.IO;
using System.Windows;

namespace Studio.App;

/// <summary>
/// The start: the timing, the opening card, error reports, the warm-up and the file link, the scripts the other
/// parts offer, the seat (the licence gate stays in force: a window without a seat only looks), then the main
/// window, with a project named on the command line (the file link hands it as the first argument) opened in it.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        StartupTiming.Begin();
        StartupSplash.Show();
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) => ErrorLog.Write(args.Exception, true);
        ErrorReporting.Start();
        // The saved settings take effect (shared scripts, threads, the log, the working folder, ...).
        AppSettings.Current.Apply();

        Studio.Imaging.Scripts.ImagingScripts.Register();
        Studio.Natives.Scripts.NativeScripts.Register();
        Studio.Media.MediaRedactor.Register();
        FileAssociation.Register();
        // The folder names a volume's load files, images, natives and text are looked for under, as the
        // person last set them (Load file › Folder names), kept beside the settings.
        Studio.Formats.VolumeFolders.SettingsFile = Path.Combine(Path.GetDirectoryName(AppSettings.FilePath)!, "volume-folders.json");
        Studio.Formats.VolumeFolders.Load();
        ClickFeedback.Register();
        // The Relativity window's two browser sign-ins (its login page, and OAuth2 in a browser page).
        WebLoginWindow.Register(this);
        BrowserSignInWindow.Register(this);

        // Processing jobs run on their own in the command line's worker ("valvarex-cli job-run"), which is
        // installed beside the app; this program has no job-run of its own.
        Studio.Processing.BackgroundJobs.WorkerPath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "valvarex-cli.exe" : "valvarex-cli");

        Seats.Start();
        var window = new MainWindow();
        MainWindow = window;
        window.WatchSeats();
        window.Show();
        StartupTiming.Mark("main window shown");
        StartupSplash.Close();
        // A path handed to the program (the file link's "%1"): a workspace opens, a load file or folder is brought in.
        if (e.Args.Length > 0) window.OpenPath(e.Args[0]);
        Warmup.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Seats.Stop();
        base.OnExit(e);
    }
}
