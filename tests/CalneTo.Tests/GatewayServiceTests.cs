/*
 * Seeds the current user's gateway list in the 32-bit registry view with one entry, then ensures
 * the CalneTo gateway twice. The test expects the entry to be appended only once and the list's
 * second value to change.
 */
using CalneTo.Launcher.Models;
using CalneTo.Launcher.Services;
using Microsoft.Win32;
using Xunit;

namespace CalneTo.Tests
{
    public class GatewayServiceTests
    {
        private const string ConfigurationPath = @"Software\Battle.net\Configuration";
        private const string GatewaysValue = "Diablo II Battle.net Gateways";

        [Fact]
        public void GatewayIsAddedOnceAndSelected()
        {
            // The seed and the final read go through the same 32-bit view, and the expected list
            // shows that the service writes to that view too.
            using (RegistryKey currentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
            {
                using (RegistryKey key = currentUser.CreateSubKey(ConfigurationPath))
                {
                    // The list is two leading values followed by groups of three (address, number,
                    // name); the test expects the new gateway to be appended as one such group.
                    key.SetValue(GatewaysValue, new[] { "1001", "00", "uswest.battle.net", "8", "U.S. West" }, RegistryValueKind.MultiString);
                }

                LauncherConfig config = LauncherConfig.CreateDefault();
                config.GatewayAddress = "gateway.test";
                GatewayService service = new GatewayService();
                Assert.True(service.EnsureCalneToGateway(config, true).Added);
                // The second call reports Added as false, and the final list holds a single
                // CalneTo group, so an existing entry with the configured address is found and
                // left alone.
                Assert.False(service.EnsureCalneToGateway(config, true).Added);

                using (RegistryKey key = currentUser.OpenSubKey(ConfigurationPath))
                {
                    Assert.Equal(
                        new[] { "1001", "02", "uswest.battle.net", "8", "U.S. West", "gateway.test", "-5", "CalneTo" },
                        (string[])key.GetValue(GatewaysValue));
                }
            }
        }
    }
}
