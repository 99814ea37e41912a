/*
 * Builds a ServerStatus by taking each online flag from the remote state when it is present.
 * Otherwise it opens a TCP connection to the configured gateway host on that server's port. The
 * three checks start together and are awaited as a group, so a full check takes about one timeout
 * rather than three. Counts, version, timestamps and lists come only from the remote state and
 * stay null or empty without it.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using CalneTo.Launcher.Models;

namespace CalneTo.Launcher.Services
{
    internal sealed class ServerStatusService
    {
        public async Task<ServerStatus> CheckAsync(LauncherConfig config, RemoteLauncherState remoteState)
        {
            Task<bool> gatewayTask = remoteState != null && remoteState.GatewayOnline.HasValue
                ? Task.FromResult(remoteState.GatewayOnline.Value)
                : CheckPortAsync(config.GatewayAddress, config.GatewayPort, config.ConnectionTimeoutMilliseconds);
            Task<bool> realmTask = remoteState != null && remoteState.RealmOnline.HasValue
                ? Task.FromResult(remoteState.RealmOnline.Value)
                : CheckPortAsync(config.GatewayAddress, config.RealmPort, config.ConnectionTimeoutMilliseconds);
            Task<bool> gameTask = remoteState != null && remoteState.GameServerOnline.HasValue
                ? Task.FromResult(remoteState.GameServerOnline.Value)
                : CheckPortAsync(config.GatewayAddress, config.GameServerPort, config.ConnectionTimeoutMilliseconds);

            // The results are read only after all three checks have finished, so the .Result calls
            // below do not block.
            await Task.WhenAll(gatewayTask, realmTask, gameTask).ConfigureAwait(false);

            return new ServerStatus
            {
                GatewayOnline = gatewayTask.Result,
                RealmOnline = realmTask.Result,
                GameServerOnline = gameTask.Result,
                PlayersOnline = remoteState != null ? remoteState.PlayersOnline : null,
                GamesOnline = remoteState != null ? remoteState.GamesOnline : null,
                PvpgnVersion = remoteState != null ? remoteState.PvpgnVersion : null,
                PvpgnUptime = remoteState != null ? remoteState.PvpgnUptime : null,
                GeneratedUtc = remoteState != null ? remoteState.GeneratedUtc : null,
                StatusFileModifiedUtc = remoteState != null ? remoteState.StatusFileModifiedUtc : null,
                Users = remoteState != null && remoteState.Users != null ? remoteState.Users : new System.Collections.Generic.List<RemoteStatusUser>(),
                Games = remoteState != null && remoteState.Games != null ? remoteState.Games : new System.Collections.Generic.List<RemoteStatusGame>()
            };
        }

        /// <summary>
        /// Reports true only when a TCP connection completes within the timeout; every other
        /// outcome is false.
        /// </summary>
        private static async Task<bool> CheckPortAsync(string host, int port, int timeoutMilliseconds)
        {
            // A blank host or a port outside 1 to 65535 returns false without touching the
            // network.
            if (string.IsNullOrWhiteSpace(host) || port <= 0 || port > 65535)
                return false;

            using (TcpClient client = new TcpClient())
            {
                try
                {
                    Task connectTask = client.ConnectAsync(host, port);
                    // Races the connect against a delay; if the delay wins, the server counts as
                    // offline and the using block closes the client.
                    Task timeoutTask = Task.Delay(timeoutMilliseconds);
                    Task completed = await Task.WhenAny(connectTask, timeoutTask).ConfigureAwait(false);
                    if (completed != connectTask)
                        return false;

                    // Awaiting the finished connect task again surfaces any connection error into
                    // the catch, which maps it to offline.
                    await connectTask.ConfigureAwait(false);
                    return client.Connected;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
