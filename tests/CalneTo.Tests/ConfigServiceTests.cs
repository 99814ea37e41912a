/*
 * Checks that loading from an empty folder writes a config file to the path GetConfigPath reports
 * and returns defaults. It then checks that merging that file into a partial user file keeps the
 * user's values and fills in the missing ones.
 */
using System.IO;
using CalneTo.Launcher.Models;
using CalneTo.Launcher.Services;
using Xunit;

namespace CalneTo.Tests
{
    public class ConfigServiceTests
    {
        [Fact]
        public void LoadCreatesDefaultsAndMergeKeepsUserValues()
        {
            string root = TestServer.NewFolder();
            LauncherConfig created = ConfigService.LoadFrom(root);
            string shipped = ConfigService.GetConfigPath(root);
            Assert.True(File.Exists(shipped));
            Assert.Equal("CalneTo", created.ServerName);

            string user = Path.Combine(root, "user", "launcher.config.json");
            Directory.CreateDirectory(Path.GetDirectoryName(user));
            // The user file sets only two fields. The timeout of 0 is expected to read back as
            // 2500 after the merge, so the merge treats a zero timeout as missing rather than as a
            // user choice.
            File.WriteAllText(user, "{\"ServerName\":\"Mine\",\"ConnectionTimeoutMilliseconds\":0}");
            ConfigService.MergeMissingFieldsFromShipped(shipped, user);

            // LoadFrom takes a folder rather than a file path, so the folder holding the user file
            // is passed.
            LauncherConfig merged = ConfigService.LoadFrom(Path.GetDirectoryName(user));
            Assert.Equal("Mine", merged.ServerName);
            Assert.Equal(created.ManifestUrl, merged.ManifestUrl);
            Assert.Equal(2500, merged.ConnectionTimeoutMilliseconds);
            Assert.True(merged.QuarantineBlizzardUpdater);
        }
    }
}
