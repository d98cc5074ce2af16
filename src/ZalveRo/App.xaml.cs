using System;
using System.Linq;
using System.Threading;
using System.Windows;
using ZalveRo.Services;
using ZentaLin.Licensing;
using ZalveRo.Services.Office;
using ZalveRo.Views;

namespace ZalveRo;

public partial class App : Application
{
    /// <summary>
    /// Local\ names are per Windows session, so each user signed in on a shared PC gets a separate
    /// mutex and separate events.
    /// </summary>
    private const string InstanceName = "Local\\ZalveRo.SingleInstance";
    private const string ShowEventName = "Local\\ZalveRo.Show";

    /// Passed after the update restart, so the new copy waits for the old one to let go.
    public const string RestartArg = "--restarted";

    /// A second copy passes this to ask a running one to close (used by the packaged build).
    public const string ExitArg = "--exit";

    private const string ExitEventName = "Local\\ZalveRo.Exit";
    private EventWaitHandle? _exitEvent;
    private Mutex? _instance;
    private EventWaitHandle? _showEvent;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A command from Word / Excel / Outlook's ZentaLin tab (the packaged Travel copy brings its
        // own add-ins and relays them here).
        if (OfficeHost.Handle(this, e.Args)) return;

        // Only one copy, so the office never reads the watch folder twice or fights itself
        // over where a password is written. A second copy just brings the first forward.
        if (e.Args.Contains(ExitArg))
        {
            // This copy only asks the running copy to close. It never goes on to start itself.
            try { EventWaitHandle.OpenExisting(ExitEventName).Set(); }
            catch (WaitHandleCannotBeOpenedException) { /* nothing running */ }
            Shutdown();
            return;
        }

        // This copy owns the mutex only when this call created it. "first" is false when another
        // copy already holds the name.
        _instance = new Mutex(true, InstanceName, out bool first);

        // The update hands over with the first copy already shutting down. Several of our instances
        // can be running together (the test suite starts one per test, and more than one could be
        // open), and only one of them gets let go first — so the others have to wait their turn, or
        // the app quits rather than restart.
        if (!first && e.Args.Contains(RestartArg))
        {
            // An abandoned mutex still passes ownership to this thread, so an old copy that ended
            // without releasing counts as handed over.
            try { first = _instance.WaitOne(TimeSpan.FromSeconds(30)); }
            catch (AbandonedMutexException) { first = true; }
        }

        if (!first)
        {
            try { EventWaitHandle.OpenExisting(ShowEventName).Set(); }
            catch (WaitHandleCannotBeOpenedException) { /* window not up yet */ }
            Shutdown();
            return;
        }

        // Auto-reset, so each Set from a second copy wakes the listener once and brings the window
        // up once.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        new Thread(() =>
        {
            // Windows may only be touched on the UI thread, so this waiting thread passes each
            // request to the dispatcher.
            while (_showEvent.WaitOne())
                Dispatcher.BeginInvoke(new Action(BringToFront));
        })
        {
            // A background thread, so its endless wait never keeps the process alive on exit.
            IsBackground = true,
            Name = "ZentaLin Travel show listener",
        }.Start();

        // The updater, running inside the packaged install, asks this copy to close before it
        // replaces the files.
        _exitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ExitEventName);
        new Thread(() =>
        {
            // This waits only once, because the first request shuts the app down.
            if (_exitEvent.WaitOne())
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    (MainWindow as MainWindow)?.CloseForUpdate();
                    Shutdown();
                }));
        })
        {
            IsBackground = true,
            Name = "ZentaLin Travel exit listener",
        }.Start();

        // Language from the last time — the sign-in screen comes up in it.
        L.Use(AppSettings.Load().Language);

        // If this copy is on the office server, keep its lookup data in step with it — on a timer
        // too, so lists, rates and tariffs held on another PC show up without asking.
        var officeConfig = OfficeConfig.Load();
        if (officeConfig.Enabled) OfficeClient.Use(officeConfig).Ui = new System.Windows.Threading.DispatcherSynchronizationContext(Dispatcher);
        // Only access refusals, damaged files and office failures are marked handled. Anything
        // else stays unhandled and takes WPF's usual path.
        DispatcherUnhandledException += (_, args) =>
        {
            var denied = FindDenied(args.Exception);
            if (denied is not null)
            {
                args.Handled = true;
                Ui.Ops.Show(null, denied.Message, "Not allowed", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (args.Exception is JsonFile.DamagedException damaged)
            {
                args.Handled = true;
                Ui.Ops.Show(null, damaged.Message, "ZentaLin Travel", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var office = FindOffice(args.Exception);
            if (office is null) return;
            args.Handled = true;
            // An edit conflict is shown as information, and any other office failure as a warning.
            Ui.Ops.Show(null, office.Message, office.Code == "conflict" ? L.T("Changed on another PC") : L.T("Office server"),
                MessageBoxButton.OK, office.Code == "conflict" ? MessageBoxImage.Information : MessageBoxImage.Warning);
        };

        // The package does no registry writes of its own, so this records each version's first
        // launch against its own licence — per version, so installing over keeps your days, but
        // going back a version does not get a fresh trial. A downgrade is spotted and blocked.
        AppLicense.Refresh();

        // A failure here is the server, not the login — say so, and let the person choose.
        bool configured;
        while (true)
        {
            try { configured = AppAuth.IsConfigured; break; }
            catch (OfficeException oex)
            {
                var choice = Ui.Ops.Show(null,
                    oex.Message + "\n\n" + L.T("Yes: try again.   No: use this PC's own data this time.   Cancel: close."),
                    L.T("Office server"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (choice == MessageBoxResult.Yes) continue;
                // Leaves the office server and reloads this PC's data, then asks again.
                if (choice == MessageBoxResult.No) { OfficeClient.Leave(); TravelDb.ReloadAll(); continue; }
                Shutdown();
                return;
            }
        }
        var login = new LoginWindow(configured ? LoginMode.SignIn : LoginMode.CreateFirst);
        MainWindow = login;
        // A cancelled sign-in, or one closed without a result, ends the app.
        if (login.ShowDialog() != true || login.Result is null) { Shutdown(); return; }
        var main = new MainWindow();
        MainWindow = main;
        // This is set only once the main window is MainWindow, so its closing, not the sign-in's,
        // ends the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
        main.RecordSignIn(login.Result);
    }

    private void BringToFront()
    {
        if (MainWindow is not { } w) return;
        if (w.WindowState == WindowState.Minimized)
            w.WindowState = WindowState.Normal;
        w.Show();
        w.Activate();
        // Turning Topmost on and then off lifts the window above others without leaving it pinned
        // on top.
        w.Topmost = true;
        w.Topmost = false;
    }

    /// Close and open again — used after installing an update, and it first hands the single-instance
    /// mutex over so the new copy is not refused for the few moments the old one is still in OnExit.
    public void Restart()
    {
        (MainWindow as MainWindow)?.CloseForUpdate();
        // The mutex is released before the new process starts, so the new copy's wait succeeds
        // instead of running out its 30 seconds.
        ReleaseInstance();
        // With no known path, the app just shuts down and no new copy starts.
        var exe = Environment.ProcessPath;
        if (exe is not null)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, RestartArg)
            {
                UseShellExecute = true,
            });
        Shutdown();
    }

    /// Saves the new language and restarts the app, so the menu, the sign-in and the data all come up in it.
    public static void ChangeLanguage(string code)
    {
        var settings = AppSettings.Load();
        // Choosing the current language again does nothing, so there is no needless restart.
        if (settings.Language == L.Normalize(code)) return;
        settings.Language = L.Normalize(code);
        settings.Save();
        (Current as App)?.Restart();
    }

    /// Let go of the single-instance mutex so the updater can start the new copy before this one exits.
    public void ReleaseInstance()
    {
        // ReleaseMutex throws ApplicationException when this thread does not own the mutex.
        // Setting the field to null stops OnExit from releasing it a second time.
        try { _instance?.ReleaseMutex(); }
        catch (ApplicationException) { /* not owned */ }
        _instance?.Dispose();
        _instance = null;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        OfficeClient.Leave();           // the last save has been asked for off the window's way
        try { _instance?.ReleaseMutex(); }
        catch (ApplicationException) { /* not held */ }
        _instance?.Dispose();
        base.OnExit(e);
    }

    /// An exception from a seat the signed-in person may not use.
    private static AccessDeniedException? FindDenied(Exception? ex)
    {
        // Looks at most six levels deep. An AggregateException holding exactly one inner exception
        // is unwrapped to that exception.
        for (int depth = 0; ex is not null && depth < 6; depth++)
        {
            if (ex is AccessDeniedException a) return a;
            ex = ex is AggregateException ag && ag.InnerExceptions.Count == 1 ? ag.InnerExceptions[0] : ex.InnerException;
        }
        return null;
    }

    /// An office failure hiding under a UI wrapper or an awaited task.
    private static OfficeException? FindOffice(Exception? ex)
    {
        for (int depth = 0; ex is not null && depth < 6; depth++)
        {
            if (ex is OfficeException o) return o;
            ex = ex is AggregateException ag && ag.InnerExceptions.Count == 1 ? ag.InnerExceptions[0] : ex.InnerException;
        }
        return null;
    }
}
