/*
 * Shapes the status JSON a server returns to the launcher: each camelCase key maps to a property,
 * and every scalar member is nullable, so a key missing from the payload stays distinct from a
 * real zero or false. RemoteLauncherService reads the gateway address, ports and timezone from it
 * to update LauncherConfig. ServerStatusService copies the online flags, counts, version strings
 * and user and game lists into a ServerStatus. EmitDefaultValue = false drops null members when
 * the object is serialized. RemoteStatusUser and RemoteStatusGame are the list entries, each
 * carrying a name and a client tag string.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CalneTo.Launcher.Models
{
    [DataContract]
    public sealed class RemoteLauncherState
    {
        [DataMember(Name = "gatewayAddress", EmitDefaultValue = false)]
        public string GatewayAddress { get; set; }

        /// <summary>
        /// Hour offset; RemoteLauncherService applies it only when it lies between -12 and 14.
        /// </summary>
        [DataMember(Name = "gatewayTimezone", EmitDefaultValue = false)]
        public int? GatewayTimezone { get; set; }

        /// <summary>
        /// Port values are copied into the config only when they fall in 1 to 65535; any other
        /// value is ignored.
        /// </summary>
        [DataMember(Name = "gatewayPort", EmitDefaultValue = false)]
        public int? GatewayPort { get; set; }

        [DataMember(Name = "realmPort", EmitDefaultValue = false)]
        public int? RealmPort { get; set; }

        [DataMember(Name = "gameServerPort", EmitDefaultValue = false)]
        public int? GameServerPort { get; set; }

        /// <summary>
        /// When set, ServerStatusService uses this flag instead of probing the gateway port; null
        /// means the port is probed.
        /// </summary>
        [DataMember(Name = "gatewayOnline", EmitDefaultValue = false)]
        public bool? GatewayOnline { get; set; }

        [DataMember(Name = "realmOnline", EmitDefaultValue = false)]
        public bool? RealmOnline { get; set; }

        [DataMember(Name = "gameServerOnline", EmitDefaultValue = false)]
        public bool? GameServerOnline { get; set; }

        [DataMember(Name = "playersOnline", EmitDefaultValue = false)]
        public int? PlayersOnline { get; set; }

        [DataMember(Name = "gamesOnline", EmitDefaultValue = false)]
        public int? GamesOnline { get; set; }

        [DataMember(Name = "pvpgnVersion", EmitDefaultValue = false)]
        public string PvpgnVersion { get; set; }

        [DataMember(Name = "pvpgnUptime", EmitDefaultValue = false)]
        public string PvpgnUptime { get; set; }

        [DataMember(Name = "generatedUtc", EmitDefaultValue = false)]
        public string GeneratedUtc { get; set; }

        [DataMember(Name = "statusFileModifiedUtc", EmitDefaultValue = false)]
        public string StatusFileModifiedUtc { get; set; }

        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }

        [DataMember(Name = "launcherVersion", EmitDefaultValue = false)]
        public string LauncherVersion { get; set; }

        [DataMember(Name = "launcherDownloadUrl", EmitDefaultValue = false)]
        public string LauncherDownloadUrl { get; set; }

        [DataMember(Name = "launcherSha256", EmitDefaultValue = false)]
        public string LauncherSha256 { get; set; }

        [DataMember(Name = "users", EmitDefaultValue = false)]
        public List<RemoteStatusUser> Users { get; set; }

        [DataMember(Name = "games", EmitDefaultValue = false)]
        public List<RemoteStatusGame> Games { get; set; }

        /// <summary>
        /// Lists start empty; ServerStatusService still substitutes empty lists if these come back
        /// null after deserialization.
        /// </summary>
        public RemoteLauncherState()
        {
            Users = new List<RemoteStatusUser>();
            Games = new List<RemoteStatusGame>();
        }
    }

    [DataContract]
    public sealed class RemoteStatusUser
    {
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Name = "ctag", EmitDefaultValue = false)]
        public string ClientTag { get; set; }
    }

    [DataContract]
    public sealed class RemoteStatusGame
    {
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Name = "ctag", EmitDefaultValue = false)]
        public string ClientTag { get; set; }

        [DataMember(Name = "id", EmitDefaultValue = false)]
        public string Id { get; set; }
    }
}
