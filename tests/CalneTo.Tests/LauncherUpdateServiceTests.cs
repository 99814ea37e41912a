/*
 * Tests the launcher's self-update in two steps. First, a zip whose entries sit under a
 * CalneToLauncher folder is served with its SHA-256. The service is expected to stage the launcher
 * as CalneToLauncher.exe.new and every other entry under files/ in .calneto-launcher-update,
 * beside the running binaries, without touching the live copies. Second, the updater entry point
 * must copy a staged executable and its files tree over the install and then delete the staged
 * file.
 */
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
            // Both zip entries get these same bytes, so both staged files can be compared against
            // one array.
            byte[] launcher = Encoding.ASCII.GetBytes("MZ new launcher");
            byte[] zip;
            using (MemoryStream buffer = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing
                // the archive writes the zip's directory, so ToArray must come after the inner
                // using ends.
                using (ZipArchive archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                {
                    foreach (string name in new[] { "CalneToLauncher.exe", "Loaded.dll" })
                    using (Stream entry = archive.CreateEntry("CalneToLauncher/" + name).Open())
                    {
                        entry.Write(launcher, 0, launcher.Length);
                    }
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
                // The test server only speaks plain http.
                config.AllowInsecureHttp = true;
                LauncherUpdateService service = new LauncherUpdateService();

                // A library the running launcher has loaded cannot be overwritten until it exits.
                string loaded = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Loaded.dll");
                File.WriteAllText(loaded, "old");
                // While this read handle is open, Loaded.dll cannot be overwritten in place.
                // Scheduling must still succeed, staging the new copy under files/ so the original
                // keeps "old".
                using (new FileStream(loaded, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Version "99.0" is expected to count as newer than the running launcher.
                    Assert.True(service.IsUpdateAvailable(state));
                    await service.ScheduleUpdateAsync(config, state, null, CancellationToken.None);
                }

                Assert.Equal("old", File.ReadAllText(loaded));
                File.Delete(loaded);
            }

            // The staging folder sits in the base directory of the running binaries, which here is
            // the test output folder.
            string update = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".calneto-launcher-update");
            Assert.Equal(launcher, File.ReadAllBytes(Path.Combine(update, "CalneToLauncher.exe.new")));
            Assert.Equal(launcher, File.ReadAllBytes(Path.Combine(update, "files", "Loaded.dll")));
        }

        [Fact]
        public void UpdaterCopiesTheStagedFileOverItsDestination()
        {
            string folder = TestServer.NewFolder();
            string staged = Path.Combine(folder, "CalneToLauncher.exe.new");
            string destination = Path.Combine(folder, "CalneToLauncher.exe");
            // The staged file is a shell script, so the destination can be recognised by its first
            // line after the updater copies it there.
            TestServer.WriteScript(staged, "exit 0");
            File.WriteAllText(destination, "old");
            Directory.CreateDirectory(Path.Combine(folder, "files", "Renderer"));
            File.WriteAllText(Path.Combine(folder, "files", "Renderer", "Loaded.dll"), "new");

            // Arguments are the flag, the staged file, the destination and an already exited
            // process id, so there is nothing to wait for. The files folder beside the staged file
            // is mirrored into the destination's folder: files/Renderer/Loaded.dll becomes
            // Renderer/Loaded.dll.
            Assert.True(LauncherUpdateService.TryRunUpdater(new[] { "--apply-launcher-update", staged, destination, TestServer.ExitedProcessId().ToString() }));
            Assert.StartsWith("#!/bin/sh", File.ReadAllText(destination));
            Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "Renderer", "Loaded.dll")));
            Assert.False(File.Exists(staged));
        }
    }
}
