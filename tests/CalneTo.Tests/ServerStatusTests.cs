/*
 * Serves a status JSON over http, with a real listening socket standing in for the gateway and an
 * unused port for the realm. Applying the fetched state must rewrite the configured gateway
 * address. The status check must then find the gateway online and the realm offline, and take the
 * game-server flag, player count and user list straight from the file.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CalneTo.Launcher.Models;
using CalneTo.Launcher.Services;
using Xunit;

namespace CalneTo.Tests
{
    public class ServerStatusTests
    {
        [Fact]
        public async Task StatusFileSetsTheGatewayAndProbesFillTheGaps()
        {
            // Port 0 lets the OS choose a free port. The listener never accepts, but a started
            // listener still lets a connection attempt complete, so the gateway probe sees it as
            // online.
            TcpListener gateway = new TcpListener(IPAddress.Loopback, 0);
            gateway.Start();
            int gatewayPort = ((IPEndPoint)gateway.LocalEndpoint).Port;
            try
            {
                using (TestServer server = new TestServer())
                {
                    server.Files["status.php"] = Encoding.UTF8.GetBytes(
                        "{\"gatewayAddress\":\"127.0.0.1\",\"gatewayPort\":" + gatewayPort + ",\"realmPort\":" + TestServer.FreePort()
                        + ",\"gameServerOnline\":true,\"playersOnline\":3,\"users\":[{\"name\":\"PlayerOne\",\"ctag\":\"D2DV\"}]}");
                    LauncherConfig config = LauncherConfig.CreateDefault();
                    config.GatewayAddress = "localhost";
                    config.StatusUrl = server.BaseUrl + "status.php";
                    config.AllowInsecureHttp = true;
                    RemoteLauncherService remote = new RemoteLauncherService();

                    RemoteLauncherState state = await remote.FetchAsync(config);
                    Assert.True(remote.ApplyGatewayConfiguration(config, state));
                    Assert.Equal("127.0.0.1", config.GatewayAddress);

                    ServerStatus status = await new ServerStatusService().CheckAsync(config, state);
                    Assert.True(status.GatewayOnline);
                    Assert.False(status.RealmOnline);
                    Assert.True(status.GameServerOnline);
                    Assert.Equal(3, status.PlayersOnline);
                    Assert.Equal("PlayerOne", status.Users.Single().Name);
                }
            }
            finally
            {
                // Stopping in finally frees the gateway port even when an assertion fails.
                gateway.Stop();
            }
        }
    }
}
