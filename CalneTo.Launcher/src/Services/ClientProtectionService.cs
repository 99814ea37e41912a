using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using CalneTo.Launcher.Models;

namespace CalneTo.Launcher.Services
{
    /// <summary>
    /// Keeps the Blizzard updater away from the CalneTo client and checks that the client is
    /// complete before Play.
    /// </summary>
    internal sealed class ClientProtectionService
    {
        private const string WatchGameSessionArgument = "--watch-game-session";
        private const string BlizzardUpdaterName = "BNUpdate";
        private const string QuarantineDirectoryName = ".calneto-quarantine";

        public ClientIntegrityResult CheckClientIntegrity(string gameRoot)
        {
            ClientIntegrityResult result = new ClientIntegrityResult();
            if (!File.Exists(Path.Combine(gameRoot, "Game.exe")) && !File.Exists(Path.Combine(gameRoot, "Diablo II.exe")))
            {
                result.MissingFiles.Add("Game.exe");
            }

            result.MissingFiles.AddRange(GamePathService.GetMissingMpqs(gameRoot));
            result.Ok = result.MissingFiles.Count == 0;
            result.Summary = result.Ok
                ? "The CalneTo client is complete."
                : "The CalneTo client is incomplete. Click Repair, or run Setup again to copy your Diablo II MPQs.";
            return result;
        }

        /// <summary>
        /// Moves BNUpdate.exe out of the game root so the game cannot patch itself to a Blizzard
        /// version.
        /// </summary>
        public QuarantineResult QuarantineBlizzardUpdater(string gameRoot)
        {
            QuarantineResult result = new QuarantineResult();
            string updater = Path.Combine(gameRoot, BlizzardUpdaterName + ".exe");
            if (File.Exists(updater))
            {
                string folder = Path.Combine(gameRoot, QuarantineDirectoryName);
                string destination = Path.Combine(folder, BlizzardUpdaterName + ".exe");
                Directory.CreateDirectory(folder);
                File.Delete(destination);
                File.Move(updater, destination);
                result.MovedFiles.Add(updater);
            }

            return result;
        }

        /// <summary>
        /// The watch runs in a hidden launcher process, so it outlives a launcher that closes
        /// after launch.
        /// </summary>
        public void WatchGameAndBlockUpdater(Process game)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = typeof(ClientProtectionService).Assembly.Location,
                Arguments = WatchGameSessionArgument + " " + game.Id,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }

        public static bool TryHandleWatchGameSession(string[] args)
        {
            int gameId;
            if (args == null || args.Length != 2 || !string.Equals(args[0], WatchGameSessionArgument, StringComparison.Ordinal)
                || !int.TryParse(args[1], out gameId))
            {
                return false;
            }

            Process game;
            try
            {
                game = Process.GetProcessById(gameId);
            }
            catch (ArgumentException)
            {
                // The game has already exited.
                return true;
            }

            using (game)
            {
                do
                {
                    foreach (Process updater in Process.GetProcessesByName(BlizzardUpdaterName))
                    {
                        using (updater)
                        {
                            try
                            {
                                updater.Kill();
                                Logger.Info("Stopped the Blizzard updater while the game was running.");
                            }
                            catch (Exception ex)
                            {
                                Logger.Error("Unable to stop the Blizzard updater.", ex);
                            }
                        }
                    }
                }
                while (!game.WaitForExit(1000));
            }

            return true;
        }

        public InstallHealthReport InspectInstallHealth(string gameRoot, LauncherConfig config)
        {
            InstallHealthReport report = new InstallHealthReport();
            string warning = GamePathService.ValidateGameRootCandidate(gameRoot);
            if (warning != null)
            {
                report.Warnings.Add(warning);
            }

            return report;
        }
    }

    internal sealed class ClientIntegrityResult
    {
        public bool Ok { get; set; }
        public string Summary { get; set; }
        public List<string> MissingFiles { get; private set; } = new List<string>();
    }

    internal sealed class QuarantineResult
    {
        public List<string> MovedFiles { get; private set; } = new List<string>();
    }

    internal sealed class InstallHealthReport
    {
        public List<string> Warnings { get; private set; } = new List<string>();
    }
}
