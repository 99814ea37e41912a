/*
 * Merged status shown by the launcher: three non-nullable online flags plus optional counts,
 * version and timestamp strings, and user and game lists. ServerStatusService fills it from remote
 * data or from port probes.
 */
using System.Collections.Generic;

namespace CalneTo.Launcher.Models
{
    public sealed class ServerStatus
    {
        public bool GatewayOnline { get; set; }
        public bool RealmOnline { get; set; }
        public bool GameServerOnline { get; set; }
        public int? PlayersOnline { get; set; }
        public int? GamesOnline { get; set; }
        public string PvpgnVersion { get; set; }
        public string PvpgnUptime { get; set; }
        public string GeneratedUtc { get; set; }
        public string StatusFileModifiedUtc { get; set; }
        public List<RemoteStatusUser> Users { get; set; }
        public List<RemoteStatusGame> Games { get; set; }

        public ServerStatus()
        {
            Users = new List<RemoteStatusUser>();
            Games = new List<RemoteStatusGame>();
        }
    }
}
