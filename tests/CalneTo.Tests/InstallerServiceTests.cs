/*
 * Covers the setup program. The built setup must carry the shared library as an embedded resource
 * and unpack a payload folder holding the launcher and the Glide renderer. A nested directory tree
 * must copy intact. Registering an install and then running the confirmed uninstall flow must
 * remove the install folder, the desktop shortcut and the uninstall registry key again. The last
 * test works on the real desktop folder and the current user's registry.
 */
using System;
using System.IO;
using CalneTo.Setup;
using CalneTo.Setup.Services;
using Microsoft.Win32;
using Xunit;

namespace CalneTo.Tests
{
    public class InstallerServiceTests
    {
        private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CalneTo";

        [Fact]
        public void BuiltSetupGivesAPayloadFolderHoldingTheLauncher()
        {
            // The embedded library is checked first, because the payload folder is resolved from
            // the setup's own resources.
            Assert.NotNull(typeof(InstallerService).Assembly.GetManifestResourceStream(EmbeddedResources.SharedDllResourceName));
            string payload = InstallerService.ResolveLauncherPayloadDirectory();
            try
            {
                Assert.True(File.Exists(Path.Combine(payload, "CalneToLauncher.exe")));
                Assert.True(File.Exists(Path.Combine(payload, "Renderer", "Glide", "glide3x.dll")));
            }
            finally
            {
                // Cleanup runs in finally, so the extracted payload is removed even when an
                // assertion fails.
                EmbeddedResources.CleanupExtractedPayload();
            }
        }

        [Fact]
        public void CopyDirectoryCopiesANestedTree()
        {
            string source = TestServer.NewFolder();
            Directory.CreateDirectory(Path.Combine(source, "a", "b"));
            File.WriteAllText(Path.Combine(source, "a", "b", "c.txt"), "c");
            string destination = Path.Combine(TestServer.NewFolder(), "copy");

            InstallerService.CopyDirectory(source, destination);

            Assert.Equal("c", File.ReadAllText(Path.Combine(destination, "a", "b", "c.txt")));
        }

        [Fact]
        public void RegisterInstallIsRemovedAgainByTheConfirmedUninstall()
        {
            // The folder is named CalneTo and holds a non-empty LauncherLogs subfolder, and the
            // uninstall is expected to remove the whole tree anyway.
            string root = TestServer.NewFolder("CalneTo");
            Directory.CreateDirectory(Path.Combine(root, "LauncherLogs"));
            File.WriteAllText(Path.Combine(root, "CalneToLauncher.exe"), "launcher");
            string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "CalneTo.url");

            // With true, a desktop .url shortcut pointing at the launcher is expected. Version
            // 1.2.3 is expected to be stored as DisplayVersion "1.2.3".
            InstallerService.RegisterInstall(root, true, new Version(1, 2, 3));

            Assert.True(File.Exists(Path.Combine(root, "Uninstall.exe")));
            Assert.Contains("CalneToLauncher.exe", File.ReadAllText(shortcut));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKeyPath))
            {
                Assert.Equal(root, key.GetValue("InstallLocation"));
                Assert.Equal("1.2.3", key.GetValue("DisplayVersion"));
            }

            // /wait-pid is given the id of a process that has already exited, so the flow has
            // nothing to wait on before it deletes.
            InstallerService.RunUninstallFlow(new[] { "/uninstall", "/confirmed", "/wait-pid", TestServer.ExitedProcessId().ToString() });

            Assert.False(Directory.Exists(root));
            Assert.False(File.Exists(shortcut));
            // OpenSubKey returns null once the key no longer exists.
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKeyPath));
        }
    }
}
