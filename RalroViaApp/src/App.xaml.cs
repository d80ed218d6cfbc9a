/*
 * Starts the app: a launch either hands its file arguments or a quit request to an instance
 * already running and exits, or loads fonts, settings and language, opens the main window and
 * listens for requests from later launches. Those requests are replayed on the UI queue captured
 * at launch.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using RalroVia.Core.Engine;

namespace RalroVia.App;

public partial class App : Application
{
    public static new App Current => (App)Application.Current;
    public static MainWindow Main { get; private set; } = null!;
    public static DispatcherQueue UiQueue { get; private set; } = null!;

    public App()
    {
        InitializeComponent();
        // Marking the exception handled keeps the app running; Main may still be null if this
        // fires before launch completes.
        UnhandledException += (_, e) => { Log.Error("unhandled: " + e.Exception); e.Handled = true; Main?.ShowError(e.Exception.Message); };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Captured so listener callbacks, which may run off the UI thread, can reach the window.
        UiQueue = DispatcherQueue.GetForCurrentThread();
        var argv = Environment.GetCommandLineArgs().Skip(1).ToList();
        // Arguments starting with "--" are flags; the rest are opened as files.
        var files = argv.Where(a => !a.StartsWith("--")).ToList();
        if (argv.Contains("--quit"))
        {
            SingleInstance.ForwardToRunning(["\u0005quit"]);
            Exit();
            return;
        }
        // True means a running instance took the files, so this one exits.
        if (SingleInstance.ForwardToRunning(files)) { Exit(); return; }
        RalroVia.Core.Engine.Fonts.EnsureResolver();
        Settings.Load();
        Localization.SetLanguage(Settings.Current.Language);
        Main = new MainWindow();
        Main.Activate();
        // Registered only after Main exists, since every callback uses it.
        SingleInstance.Listen(paths => UiQueue.TryEnqueue(() =>
        {
            if (paths.Contains("\u0005quit")) { Main.QuitForUpdate(); return; }
            Main.BringToFront();
            foreach (var f in paths) Main.SafeOpen(f);
        }));
        Main.StartUp(files);
    }
}
