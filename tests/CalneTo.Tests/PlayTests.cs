/*
 * Covers launching and client protection. Game.exe is a shell script that records its arguments,
 * so the tests can check the graphics-mode flags and whether glide3x.dll appears. A missing
 * executable must throw, and the integrity check must list a missing MPQ by name. Quarantine must
 * move BNUpdate.exe only once. The session watcher must block until the game exits and refuse bad
 * arguments. The install health check must warn for the main game folder's name.
 */
using System;
using System.Diagnostics;
using System.IO;
using CalneTo.Launcher.Models;
using CalneTo.Launcher.Services;
using Xunit;

namespace CalneTo.Tests
{
    public class PlayTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so this service never carries state
        /// from one test to another.
        /// </summary>
        private readonly ClientProtectionService _protection = new ClientProtectionService();

        /// <summary>
        /// Each row gives the mode, the expected argument line and whether glide3x.dll should
        /// exist. The mode flag comes before the configured -skiptobnet, for example "-3dfx
        /// -skiptobnet".
        /// </summary>
        [Theory]
        [InlineData("GlideFullscreen", "-3dfx -skiptobnet", true)]
        [InlineData("Windowed", "-w -skiptobnet", false)]
        public void LaunchStartsTheGameWithTheGraphicsArguments(string mode, string expectedArguments, bool glide)
        {
            string root = TestServer.NewFolder();
            // The script writes to arguments.txt relative to its working directory, and the
            // assertion reads that file from the root, so the game is expected to start with the
            // root as its working directory.
            TestServer.WriteScript(Path.Combine(root, "Game.exe"), "echo \"$@\" > arguments.txt");
            // Puts a native file in the root. glide3x.dll is expected to appear only in the Glide
            // row.
            File.WriteAllText(Path.Combine(root, "D2Glide.dll"), "native");
            LauncherConfig config = LauncherConfig.CreateDefault();
            config.GameRoot = root;
            config.GraphicsMode = mode;
            config.GameArguments = "-skiptobnet";

            using (Process game = new GameLaunchService().Launch(config))
            {
                // Waiting for exit ensures arguments.txt has been written before it is read.
                game.WaitForExit();
            }

            Assert.Equal(expectedArguments, File.ReadAllText(Path.Combine(root, "arguments.txt")).Trim());
            Assert.Equal(glide, File.Exists(Path.Combine(root, "glide3x.dll")));
        }

        [Fact]
        public void LaunchWithoutGameExecutableThrowsFileNotFound()
        {
            LauncherConfig config = LauncherConfig.CreateDefault();
            config.GameRoot = TestServer.NewFolder();

            Assert.Throws<FileNotFoundException>(() => new GameLaunchService().Launch(config));
        }

        [Fact]
        public void IntegrityCheckListsAMissingMpq()
        {
            string root = TestServer.NewFolder();
            File.WriteAllText(Path.Combine(root, "Game.exe"), "game");
            // Every required MPQ is created so that the first check passes; deleting one then must
            // yield exactly that name.
            foreach (string mpq in GamePathService.RequiredMpqFiles)
            {
                File.WriteAllText(Path.Combine(root, mpq), "mpq");
            }

            Assert.True(_protection.CheckClientIntegrity(root).Ok);
            File.Delete(Path.Combine(root, "d2music.mpq"));

            ClientIntegrityResult result = _protection.CheckClientIntegrity(root);
            Assert.False(result.Ok);
            Assert.Equal(new[] { "d2music.mpq" }, result.MissingFiles);
        }

        [Fact]
        public void QuarantineMovesTheBlizzardUpdaterOutOfTheGameRoot()
        {
            string root = TestServer.NewFolder();
            File.WriteAllText(Path.Combine(root, "BNUpdate.exe"), "updater");

            // The second call finds nothing to move, so a repeated quarantine leaves the folder as
            // it is.
            Assert.Single(_protection.QuarantineBlizzardUpdater(root).MovedFiles);
            Assert.False(File.Exists(Path.Combine(root, "BNUpdate.exe")));
            Assert.Empty(_protection.QuarantineBlizzardUpdater(root).MovedFiles);
        }

        [Fact]
        public void WatchGameSessionReturnsOnceTheGameHasExited()
        {
            // The sleep process lives for about a second. HasExited being true afterwards shows
            // that the watcher blocked until the process ended.
            using (Process game = Process.Start("sleep", "1"))
            {
                Assert.True(ClientProtectionService.TryHandleWatchGameSession(new[] { "--watch-game-session", game.Id.ToString() }));
                Assert.True(game.HasExited);
            }

            // A pid that is not numeric and an empty argument list both return false, so neither
            // case is handled as a watch request.
            Assert.False(ClientProtectionService.TryHandleWatchGameSession(new[] { "--watch-game-session", "x" }));
            Assert.False(ClientProtectionService.TryHandleWatchGameSession(new string[0]));
        }

        [Fact]
        public void InstallHealthWarnsForTheMainDiabloFolder()
        {
            string root = TestServer.NewFolder("Diablo II");

            // A folder carrying the main game folder's name must produce a warning that mentions
            // that name. A CalneTo folder with a null config must produce none.
            Assert.Contains("Diablo II", _protection.InspectInstallHealth(root, LauncherConfig.CreateDefault()).Warnings[0]);
            Assert.Empty(_protection.InspectInstallHealth(TestServer.NewFolder("CalneTo"), null).Warnings);
        }
    }
}
