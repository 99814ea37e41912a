using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using CalneTo.Launcher.Models;

namespace CalneTo.Launcher.Services
{
    internal sealed class GameLaunchService
    {
        private readonly GraphicsProfileService _graphicsProfileService = new GraphicsProfileService();

        /// <summary>
        /// Prepares the graphics profile and starts the game from the game root. A missing
        /// executable throws FileNotFoundException, whose message the caller shows.
        /// </summary>
        public Process Launch(LauncherConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            string gameRoot = GamePathService.ResolveGameRoot(config);
            string executable = GamePathService.GetGameExecutablePath(config);
            string alternate = Path.Combine(gameRoot, "Diablo II.exe");
            if (!File.Exists(executable) && File.Exists(alternate))
            {
                executable = alternate;
            }

            if (!File.Exists(executable))
            {
                throw new FileNotFoundException("Game.exe was not found in " + gameRoot + ". Click Install or Repair to download the CalneTo client.", executable);
            }

            GraphicsLaunchProfile profile = _graphicsProfileService.Prepare(config, gameRoot);
            List<string> arguments = new List<string>();
            if (profile.UseGlide)
            {
                arguments.Add("-3dfx");
            }

            if (profile.AddWindowedArgument)
            {
                arguments.Add("-w");
            }

            if (!string.IsNullOrWhiteSpace(config.GameArguments))
            {
                arguments.Add(config.GameArguments.Trim());
            }

            ProcessStartInfo start = new ProcessStartInfo
            {
                FileName = executable,
                Arguments = string.Join(" ", arguments),
                WorkingDirectory = gameRoot,
                UseShellExecute = false
            };

            Logger.Info("Starting game: \"" + executable + "\" " + start.Arguments);
            return Process.Start(start);
        }
    }
}
