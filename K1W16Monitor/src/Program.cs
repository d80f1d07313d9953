using System.IO.Ports;
using System.Runtime.InteropServices;
using K1W16Monitor.UI;

namespace K1W16Monitor;
static class Program
{
    const string InstanceName = "Evtenex.K1W16Monitor";

    [STAThread]
    static void Main(string[] args)
    {
        var demo = args.Contains("--demo", StringComparer.OrdinalIgnoreCase);
        var minimized = args.Contains("--minimized", StringComparer.OrdinalIgnoreCase);
        // Named objects live in the per-session \Local\ namespace: reliable without admin
        // rights, and the demo instance gets its own name so it never fights the real app.
        var mutexName = demo ? InstanceName + ".Demo" : InstanceName;
        // Only the owner continues; a second process just signals and exits.
        using var instanceMutex = new Mutex(true, @"Local\" + mutexName, out var owner);
        using var showSignal = new EventWaitHandle(false, EventResetMode.AutoReset,
                                                   @"Local\" + mutexName + ".Show");
        if (!owner)
        {
            showSignal.Set();       // the running instance brings its window forward
            return;
        }

        // Must be set before IsFirstRun and Load, which both read FilePath.
        if (demo) AppSettings.FileName = "settings.demo.json";

        var firstRun = AppSettings.IsFirstRun;
        var settings = AppSettings.Load();
        if (demo && firstRun)
            settings.LogDirectory = Path.Combine(Path.GetTempPath(), "K1W16Monitor-demo");
        // Only on the first run; after that the saved port is kept as configured.
        if (!demo && firstRun)
            settings.PortName = GuessPort(settings.PortName);
        L.SetLanguage(settings.Language);

        if (!demo) Startup.Sync(settings.StartWithWindows);
        // If Windows restarts the app after an update, it restarts with these arguments.
        try { RegisterApplicationRestart(demo ? "--demo --minimized" : "--minimized", 0); }
        catch (Exception) { }

        System.Windows.Forms.Application.EnableVisualStyles();        // before any control is created
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        Ui.Init();                                       // font family and DPI scale
        System.Windows.Forms.Application.SetUnhandledExceptionMode(
            System.Windows.Forms.UnhandledExceptionMode.CatchException);

        System.Windows.Forms.Application.ThreadException +=
            (_, e) => AppLog.Write("UI exception: " + e.Exception);
        AppDomain.CurrentDomain.UnhandledException +=
            (_, e) => AppLog.Write("Unhandled exception (fatal): " + e.ExceptionObject);
        TaskScheduler.UnobservedTaskException +=
            (_, e) => { AppLog.Write("Task exception: " + e.Exception); e.SetObserved(); };

        using var svc = new MonitorService(settings, demo);
        svc.Start();
        using var updates = new UpdateService(() => svc.Settings);
        using var context = new TrayContext(svc, updates,
                                            showWindow: !minimized && !settings.StartMinimized,
                                            configureOnShow: firstRun && !demo && !minimized);

        // A second launch (or the autostart entry racing the tray icon) signals us to come forward.
        var ui = SynchronizationContext.Current!;
        // The wait runs on a pool thread; ShowMain is posted to the UI thread because forms must
        // be touched there.
        var reg = ThreadPool.RegisterWaitForSingleObject(showSignal, (_, _) =>
            ui.Post(_ => context.ShowMain(), null), null, -1, false);
        AppLog.Write("Started " + UpdateService.CurrentVersion + (demo ? " (demo)" : "")
                     + (minimized ? " (minimized)" : ""));
        System.Windows.Forms.Application.Run(context);
        // Unregistered before showSignal is disposed by the using at the end of Main.
        reg.Unregister(null);
        AppLog.Write("Exited");
    }

    /// <summary>
    /// Remember the port by name, not number: if the saved name is not there (another board
    /// may have grabbed it meanwhile), fall back to the highest-numbered port on the machine.
    /// </summary>
    static string GuessPort(string configured)
    {
        try
        {
            var ports = SerialPort.GetPortNames();

            // With no ports, or the saved one present, the name is kept.
            if (ports.Length == 0 || ports.Contains(configured, StringComparer.OrdinalIgnoreCase))
                return configured;

            // Sorting by length and then by name puts COM10 after COM9, so Last picks the highest
            // number.
            return ports.OrderBy(p => p.Length).ThenBy(p => p, StringComparer.OrdinalIgnoreCase).Last();
        }
        catch (Exception) { return configured; }
    }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int RegisterApplicationRestart(string commandLine, int flags);
}
