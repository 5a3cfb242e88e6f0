/*
 * Starts the desktop app. It sets up Windows Forms, registers a token provider and starts
 * telemetry from the loaded config, then allows launch only with an activated licence or an active
 * trial before running the main form. Crash handlers for UI and background threads report to
 * telemetry and to the diagnostics crash record, and telemetry is flushed on exit.
 */
using LordeNix.Data;
using LordeNix.Views;
using Evtavan.Licensing;
using Evtavan.Licensing.WindowsForms;

namespace LordeNix
{
    internal static class Program
    {
        // Licensing: a licence key, with a 7-day trial fallback.
        private static readonly LicenseOptions LicenseOpts = new()
        {
            ProductSlug = "evtavan-renvalin-manager",
            ProductName = "Evtavan RenvaLin Manager",
            AppFolder   = @"Evtavan\RenvaLin",
            StoreUrl    = "https://www.store.example/store/evtavan-renvalin-manager",
            TrialDays   = 7,
        };

        public static LicenseService? License { get; private set; }

        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            // With CatchException, UI-thread exceptions go to the ThreadException handler below
            // and do not end the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            LordeNix.Data.EntraTokenProvider.Register();

            // Telemetry must wire up before the license screen so any startup errors are captured.
            try
            {
                var appCfg   = AppConfig.Load();
                // An assembly with no version reports "0.0.0".
                var version  = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
                Telemetry.Init(appCfg.AppInsightsConnectionString, version, appCfg.GetCurrentDisplayName());
            }
            catch { /* never let telemetry init fail startup */ }

            License = new LicenseService(LicenseOpts);
            if (!License.IsActivated && !License.IsTrialActive)
            {
                using var actForm = new ActivationForm(License);
                actForm.ShowDialog();
                // The licence is checked again once the dialog closes, and Main returns if it is
                // still neither activated nor in trial, so MainForm never opens.
                if (!License.IsActivated && !License.IsTrialActive)
                    return;
            }

            Application.ThreadException += (_, e) => { Telemetry.TrackException(e.Exception, "UI Thread"); DiagnosticsView.RecordCrash("UI Thread", e.Exception.GetType().Name + ": " + e.Exception.Message); };
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (e.ExceptionObject is Exception ex)
                {
                    Telemetry.TrackException(ex, "Background Thread");
                    DiagnosticsView.RecordCrash("Background Thread", ex.GetType().Name + ": " + ex.Message);
                }
                // This flush runs even when ExceptionObject is not an Exception, because the
                // process may be terminating.
                Telemetry.Flush();
            };

            Application.ApplicationExit += (_, _) => Telemetry.Flush();

            Application.Run(new MainForm());
            // Flushes again after the main form closes, as well as in the ApplicationExit handler.
            Telemetry.Flush();
            GC.KeepAlive(License);
        }
    }
}
