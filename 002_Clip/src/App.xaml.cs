using System.Runtime.InteropServices;
using System.Windows;
using Clip.Ai;
using Clip.Library;
using Clip.Ui;
using Microsoft.Win32;

namespace Clip;

/// The program: one library, one capture service and its two windows, joined once. The tray keeps it running
/// (ShutdownMode OnExplicitShutdown; the windows hide when closed).
public partial class App : Application
{
    /// The running service, for windows opened without one (Dialogs.Settings(owner)).
    internal static CaptureService? Service { get; private set; }

    LibraryWindow? _library;
    CaptureWindow? _capture;
    /// Held while Prap runs, so the wake task's --background start (Dialogs.SetStartup) leaves a running Prap alone.
    static Mutex? _running;

    /// src/App.xaml builds as a page, so the entry point is written here.
    [STAThread]
    public static void Main()
    {
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        if (args.Contains("--register-search")) { Shutdown(RegisterSearch() ? 0 : 1); return; }
        L.Install();

        if (Array.IndexOf(args, "--selftest") is >= 0 and var at)
        {
            Prompt.Testing = true;
            int code = 1;
            try { var (ok, notes) = await SelfTestAll.Run(at + 1 < args.Length ? args[at + 1] : Environment.CurrentDirectory); Say(notes); code = ok ? 0 : 1; }
            catch (Exception ex) { Say(ex.ToString()); }
            Shutdown(code);
            return;
        }

        _running = new Mutex(true, @"Local\Prap.Running", out var first);
        if (!first && args.Contains("--background")) { Shutdown(0); return; }
        AppPaths.PictureFormat = AiSettings.Load().PictureFormat == "jpg" ? "jpg" : "png";   // the saved file type, not only after a Settings save
        var service = Service = new CaptureService(new ClipLibrary());
        service.Gate = Setup.AccountWindow.EnsureAllowed;
        service.Updates = new Setup.AutoUpdater(service);
        service.ShowLibrary = () => Bring(_library ??= Forget(new LibraryWindow(service), () => _library = null));
        service.ShowCapture = () => Bring(_capture ??= Forget(new CaptureWindow(service), () => _capture = null));

        service.CreateTray();
        if (service.HotkeyFailures.Count > 0) Toast.Show("These shortcuts are taken by another app: " + string.Join(", ", service.HotkeyFailures));
        service.WatchLibraryFolder();
        service.WatchPrinter();            // after WatchLibraryFolder, which drops the printer's watcher
        service.WatchFeedback();
        service.StartQuickCapture();
        _ = service.EnsureMediaThumbsAsync();
        // Hotkeys, the mouse hook and the tray icon can be lost while the PC sleeps or the session is locked.
        SystemEvents.SessionSwitch += (_, x) => { if (x.Reason == SessionSwitchReason.SessionUnlock) Dispatcher.InvokeAsync(service.Revive); };
        SystemEvents.PowerModeChanged += (_, x) => { if (x.Mode == PowerModes.Resume) Dispatcher.InvokeAsync(service.Revive); };

        // A sign-in stays verified for 14 days through these checks with the account server; a staged update goes in at a quiet moment.
        Every(TimeSpan.FromHours(6), () => _ = Setup.Account.RefreshAsync());
        Every(TimeSpan.FromMinutes(5), () => service.Updates.ApplyIfIdle());

        if (args.Contains("--capture")) await service.RunSetupAsync(AiSettings.Load().Capture);
        else if (args.Contains("--show-bar")) service.ShowCapture();
        else if (!args.Contains("--background")) service.ShowLibrary();
        await service.CheckUpdatesAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Service?.Dispose();
        base.OnExit(e);
    }

    static void Every(TimeSpan period, Action run)
    {
        run();
        new System.Windows.Threading.DispatcherTimer(period, System.Windows.Threading.DispatcherPriority.Background, (_, _) => run(), Current.Dispatcher).Start();
    }

    static T Forget<T>(T w, Action closed) where T : Window { w.Closed += (_, _) => closed(); return w; }

    /// On screen, restored if minimised, and in front.
    static T Bring<T>(T w) where T : Window
    {
        w.Show();
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Activate();
        return w;
    }

    /// Registers 001_ClipShell (ClipShell.comhost.dll beside Prap.exe) for .clip machine-wide: its thumbnail provider
    /// for Explorer and its property handler for Explorer's columns and Windows Search. Needs administrator rights.
    static bool RegisterSearch()
    {
        const string Thumbs = "{6D3A3F6E-2C1B-4C55-9B2E-6E3F2B7C1C11}", Props = "{6D3A3F6E-2C1B-4C55-9B2E-6E3F2B7C1C12}";
        var dll = Path.Combine(AppContext.BaseDirectory, "ClipShell.comhost.dll");
        if (!File.Exists(dll)) return false;
        try
        {
            var hklm = Registry.LocalMachine;
            foreach (var (clsid, name) in new[] { (Thumbs, "Prap .clip thumbnails"), (Props, "Prap .clip properties") })
            {
                using (var c = hklm.CreateSubKey(@"Software\Classes\CLSID\" + clsid)) c.SetValue("", name);
                using (var s = hklm.CreateSubKey(@"Software\Classes\CLSID\" + clsid + @"\InprocServer32")) { s.SetValue("", dll); s.SetValue("ThreadingModel", "Both"); }
                using (var a = hklm.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved")) a.SetValue(clsid, name);
            }
            using (var t = hklm.CreateSubKey(@"Software\Classes\.clip\ShellEx\{e357fccd-a995-4576-b01f-234630154e96}")) t.SetValue("", Thumbs);
            using (var p = hklm.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\PropertySystem\PropertyHandlers\.clip")) p.SetValue("", Props);
            SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0, 0, 0);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { return false; }
    }

    /// Prap is a windows program: its notes go to the console it was started from, or to redirected output.
    static void Say(string text)
    {
        AttachConsole(-1);
        Console.WriteLine(text);
    }

    [DllImport("kernel32.dll")] static extern bool AttachConsole(int processId);
    [DllImport("shell32.dll")] static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);
}
