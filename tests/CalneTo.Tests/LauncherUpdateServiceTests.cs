using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalneTo.Launcher.Models;
using CalneTo.Launcher.Services;
using Xunit;

namespace CalneTo.Tests
{
    public class LauncherUpdateServiceTests
    {
        [Fact]
        public async Task UpdateZipHoldingCalneToLauncherExeIsStaged()
        {
            byte[] launcher = Encoding.ASCII.GetBytes("MZ new launcher");
            byte[] zip;
            using (MemoryStream buffer = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                using (Stream entry = archive.CreateEntry("CalneToLauncher/CalneToLauncher.exe").Open())
                {
                    entry.Write(launcher, 0, launcher.Length);
                }

                zip = buffer.ToArray();
            }

            using (TestServer server = new TestServer())
            using (SHA256 sha = SHA256.Create())
            {
                server.Files["launcher.zip"] = zip;
                RemoteLauncherState state = new RemoteLauncherState
                {
                    LauncherVersion = "99.0",
                    LauncherDownloadUrl = server.BaseUrl + "launcher.zip",
                    LauncherSha256 = BitConverter.ToString(sha.ComputeHash(zip)).Replace("-", "")
                };
                LauncherConfig config = LauncherConfig.CreateDefault();
                config.AllowInsecureHttp = true;
                LauncherUpdateService service = new LauncherUpdateService();

                Assert.True(service.IsUpdateAvailable(state));
                await service.ScheduleUpdateAsync(config, state, null, CancellationToken.None);
            }

            string staged = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".calneto-launcher-update", "CalneToLauncher.exe.new");
            Assert.Equal(launcher, File.ReadAllBytes(staged));
        }

        [Fact]
        public void UpdaterCopiesTheStagedFileOverItsDestination()
        {
            string folder = TestServer.NewFolder();
            string staged = Path.Combine(folder, "CalneToLauncher.exe.new");
            string destination = Path.Combine(folder, "CalneToLauncher.exe");
            TestServer.WriteScript(staged, "exit 0");
            File.WriteAllText(destination, "old");

            Assert.True(LauncherUpdateService.TryRunUpdater(new[] { "--apply-launcher-update", staged, destination, TestServer.ExitedProcessId().ToString() }));
            Assert.StartsWith("#!/bin/sh", File.ReadAllText(destination));
            Assert.False(File.Exists(staged));
        }
    }
}
