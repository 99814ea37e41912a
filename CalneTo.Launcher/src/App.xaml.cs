/*
 * Runs the launcher's startup: if the updater or the game-session watcher handles the command-line
 * arguments, the app exits before any UI; otherwise it installs exception handlers and continues
 * normal WPF startup.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using CalneTo.Launcher.Services;

namespace CalneTo.Launcher
{
    public partial class App : Application			
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Checked before the handlers below are installed, so errors in these modes are not
            // logged by them.
            if (LauncherUpdateService.TryRunUpdater(e.Args))
            {
                Shutdown();
                return;
            }

            if (ClientProtectionService.TryHandleWatchGameSession(e.Args))
            {
                Shutdown();
                return;
            }

            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                // The try/catch stops a logging failure from throwing again inside this
                // last-chance handler.
                try { Logger.Error("Unhandled exception", args.ExceptionObject as Exception); } catch { }
            };

            DispatcherUnhandledException += (sender, args) =>
            {
                Logger.Error("Dispatcher exception", args.Exception);
                System.Windows.MessageBox.Show(
                    "The CalneTo Launcher encountered an unexpected error. Details were written to LauncherLogs.",
                    "CalneTo Launcher",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Marking the exception handled keeps the launcher running after the message box
                // instead of ending the process.
                args.Handled = true;
            };

            base.OnStartup(e);
        }
    }
}
