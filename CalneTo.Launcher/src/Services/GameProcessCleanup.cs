using System.Diagnostics;

namespace CalneTo.Launcher.Services
{
    internal static class GameProcessCleanup
    {
        /// <summary>
        /// Logs the game's exit code when it exits and releases the Process.
        /// </summary>
        public static void WatchAndReap(Process game)
        {
            if (game == null)
            {
                return;
            }

            game.EnableRaisingEvents = true;
            game.Exited += delegate
            {
                Logger.Info("Game exited with code " + game.ExitCode + ".");
                game.Dispose();
            };
        }
    }
}
