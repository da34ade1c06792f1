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

        Studio.Imaging.Scripts.ImagingScripts.Register();
        Studio.Natives.Scripts.NativeScripts.Register();
        Studio.Media.MediaRedactor.Register();
        FileAssociation.Register();
        ClickFeedback.Register();

        Seats.Start();
        var window = new MainWindow();
        MainWindow = window;
        window.WatchSeats();
        window.Show();
        StartupTiming.Mark("main window shown");
        StartupSplash.Close();
        if (e.Args.Length > 0 && File.Exists(e.Args[0])) window.OpenProject(e.Args[0]);
        Warmup.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Seats.Stop();
        base.OnExit(e);
    }
}
