/*
 * Starts the setup program either as an uninstaller or as a setup wizard. Exception logging is
 * hooked up first; then an uninstall request runs the uninstall flow and exits, and otherwise the
 * wizard is shown until its window closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CalneTo.Launcher.Models;
using CalneTo.Launcher.Services;
using CalneTo.Setup.Services;

namespace CalneTo.Setup
{
    public partial class App : System.Windows.Application
    {
        static App()
        {
            // A static constructor runs before any instance code, so this registration happens
            // before startup work begins.
            EmbeddedResources.RegisterAssemblyResolver();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs unhandled)
            {
                // The empty catch stops a failing logger from throwing again inside this handler.
                try { Logger.Error("Unhandled exception", unhandled.ExceptionObject as Exception); } catch { }
            };
            this.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs dispatcherArgs)
            {
                Logger.Error("Dispatcher exception", dispatcherArgs.Exception);
                MessageBox.Show("CalneTo Setup encountered an unexpected error. Details were written to LauncherLogs.", "CalneTo Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled lets the application keep running after the
                // message box.
                dispatcherArgs.Handled = true;
            };

            // Falls back to an empty array so the uninstall check never sees null.
            string[] args = e.Args ?? Array.Empty<string>();
            if (ShouldRunUninstall(args))
            {
                InstallerService.RunUninstallFlow(args);
                Shutdown();
                return;
            }

            var window = new SetupWizardWindow(LauncherConfig.CreateDefault());
            this.MainWindow = window;
            window.Closed += delegate(object s, EventArgs closedArgs)
            {
                // Extracted payload is removed before the explicit shutdown, since closing the
                // window alone does not exit here.
                EmbeddedResources.CleanupExtractedPayload();
                this.Shutdown();
            };
            window.Show();
        }

        private static bool ShouldRunUninstall(string[] args)
        {
            // Matching ignores case, so "/UNINSTALL" or "--Uninstall" also select uninstall mode.
            if (args != null && args.Any(a => string.Equals(a, "/uninstall", StringComparison.OrdinalIgnoreCase)
                                             || string.Equals(a, "-uninstall", StringComparison.OrdinalIgnoreCase)
                                             || string.Equals(a, "--uninstall", StringComparison.OrdinalIgnoreCase)))
                return true;

            try
            {
                // An executable named Uninstall.exe also selects uninstall mode; if the module
                // path cannot be read, the catch falls through to false.
                string exeName = Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule?.FileName ?? "");
                if (string.Equals(exeName, "Uninstall", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch { }

            return false;
        }
    }
}
