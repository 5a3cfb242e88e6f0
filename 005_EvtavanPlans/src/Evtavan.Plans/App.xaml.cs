using System.IO;
using System.Windows;
using Evtavan.Licensing;
using Evtavan.Plans.Services;

namespace Evtavan.Plans;

public partial class App : Application
{
    private static bool _dialogShowing;

    // Collapse a dispatcher spin into a single log entry. Setting e.Handled
    // only stops crashes; it does not stop a loop that keeps throwing.
    private static string? _lastDispatcherSig;
    private static int _lastDispatcherCount;
    private static DateTime _lastDispatcherStamp;

    // Single source of truth for the product and everything licensing/store/trial.
    public static LicenseService License { get; } = new(
        new LicenseOptions
        {
            ProductSlug = "evtavan-plans",
            ProductName = "Evtavan Plans",
            AppFolder = @"Evtavan\Plans",
            StoreUrl = "https://www.shop.example/store/evtavan-plans",
            TrialDays = 30,
        });

    // Shared, app-lifetime settings — loaded once and used by every window
    // that reads or writes it.
    public static AppSettings Settings { get; } = AppSettings.Load();

    // Shared, app-lifetime trial state.
    public static TrialState Trial { get; } = new();

    // In-memory clipboard for copy/paste of markups within the app.
    public static List<Models.Markup> MarkupClipboard { get; } = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        AppDomain.CurrentDomain.UnhandledException += (_, args) => LogCrash("AppDomain", args.ExceptionObject as Exception);
        DispatcherUnhandledException += (_, args) =>
        {
            // Marking the exception handled keeps the app running instead of terminating.
            args.Handled = true;
            HandleDispatcherException(args.Exception);
        };

        // Activation gate: trial first, then the key window.
        if (!License.IsActivated && !Trial.IsTrialActive)
        {
            // The trial is over — let the user decide how to go on, or shut down.
            if (Trial.IsTrialExpired)
            {
                var expiredDlg = new Views.TrialExpiredDialog(License, Trial);
                var result = expiredDlg.ShowDialog();
                if (result != true)
                {
                    Shutdown();
                    return;
                }
            }
            // Offer to start the trial.
            else if (Trial.CanStartTrial && License.Current == null)
            {
                var startDlg = new Views.TrialStartDialog(License, Trial);
                startDlg.ShowDialog();
            }

            // This is checked again because either dialog above may have activated a key or
            // started the trial.
            if (!License.IsActivated && !Trial.IsTrialActive)
            {
                var win = Evtavan.Licensing.Wpf.ActivationWindow.Create(License);
                // Shutdown happens unless the window returns true and the license is also
                // activated afterwards.
                if (win.ShowDialog() != true || !License.IsActivated)
                {
                    Shutdown();
                    return;
                }
            }
        }

        // Arguments that are blank or not existing files are dropped without notice.
        var startupPaths = (e.Args ?? Array.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
            .ToArray();
        var main = new MainWindow();
        // The gate's dialogs must not end the app (ShutdownMode in App.xaml); from here the main window does.
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
        if (startupPaths.Length > 0)
        {
            // Defer to the first dispatcher iteration so MainWindow is fully
            // constructed and shown before any opened window inherits it as
            // Owner.
            main.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(async () => await main.OpenStartupPathsAsync(startupPaths)));
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Persist user settings on shutdown. The settings object is shared,
        // so this catches changes made in Settings too.
        try { Settings.Save(); } catch { /* never block shutdown */ }
        // Write out the final collapsed cluster, if any, before exiting.
        try
        {
            // The count is reset only when a new signature arrives, so any cluster still open is
            // flushed here.
            if (_lastDispatcherCount > 1)
                LogCrashLine($"[Dispatcher] (final cluster: repeated {_lastDispatcherCount} times before exit) {_lastDispatcherSig}");
        }
        catch { }
        base.OnExit(e);
    }

    private static void HandleDispatcherException(Exception ex)
    {
        var sig = SignatureOf(ex);
        var now = DateTime.UtcNow;
        // A repeat is the same signature within 5 seconds of the last one. The stamp moves forward
        // on every repeat, so a loop that keeps throwing stays in one cluster for as long as it
        // runs.
        if (sig == _lastDispatcherSig && (now - _lastDispatcherStamp).TotalSeconds < 5)
        {
            _lastDispatcherCount++;
            _lastDispatcherStamp = now;
            // Sample periodically instead of logging every repeat, so a hot
            // loop can't fill the crash log.
            if (_lastDispatcherCount % 100 == 0)
                LogCrashLine($"[Dispatcher] (suppressed duplicate #{_lastDispatcherCount}) {sig}");
            // Repeats return before the dialog, so a spinning loop never opens a message box
            // again.
            return;
        }
        // A new signature closes the previous cluster. A count of 1 is skipped because LogCrash
        // already wrote that exception.
        if (_lastDispatcherCount > 1)
            LogCrashLine($"[Dispatcher] (previous exception repeated {_lastDispatcherCount} times)");
        _lastDispatcherSig = sig;
        _lastDispatcherCount = 1;
        _lastDispatcherStamp = now;

        LogCrash("Dispatcher", ex);
        // MessageBox.Show pumps messages while it is open, so dispatcher exceptions can re-enter
        // here. This flag keeps those from stacking more dialogs.
        if (_dialogShowing) return;

        _dialogShowing = true;
        try
        {
            MessageBox.Show(
                "Evtavan Plans hit an unexpected error and may need to close.\n\n" +
                "A crash log has been written to %LOCALAPPDATA%\\Evtavan\\Plans\\crash.log.",
                "Evtavan Plans", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _dialogShowing = false;
        }
    }

    /// <summary>Type + Message + first stack frame — the same bug repeats with
    /// this exact shape, whereas fresh exceptions from different bugs don't.</summary>
    private static string SignatureOf(Exception? ex)
    {
        if (ex == null) return "null";
        // The string is split only at the first '\n', and Trim drops a trailing '\r'. With no
        // stack trace the frame is empty.
        var firstFrame = ex.StackTrace?.Split('\n', 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "";
        return $"{ex.GetType().FullName}|{ex.Message}|{firstFrame}";
    }

    private static void LogCrashLine(string line)
    {
        try
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var dir = Path.Combine(localAppData, "Evtavan", "Plans");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "crash.log"),
                $"---- {DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}\n");
        }
        catch { }
    }

    private static void LogCrash(string source, Exception? ex)
    {
        // ExceptionObject can be a non-Exception object, which arrives here as null and is not
        // logged.
        if (ex == null) return;
        try
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var dir = Path.Combine(localAppData, "Evtavan", "Plans");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "crash.log"),
                $"---- {DateTime.Now:yyyy-MM-dd HH:mm:ss}  [{source}] ----\n{ex}\n\n");
        }
        catch { }
    }
}
