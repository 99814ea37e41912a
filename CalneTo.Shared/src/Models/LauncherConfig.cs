/*
 * Holds the launcher's settings as a serializable data contract. Every property is a DataMember
 * with its own explicit Order, so serialized elements are written in that order rather than
 * alphabetically. The defaults come from property initializers, which apply only when the object
 * is built with new. DataContractSerializer does not run constructors or initializers when it
 * deserializes, so a member missing from stored data comes back as null, zero or false instead of
 * these defaults.
 */
using System.Runtime.Serialization;

namespace CalneTo.Launcher.Models {
    /// <summary>
    /// The contract is opt-in, so only members marked DataMember are written or read.
    /// </summary>
    [DataContract]
    public sealed class LauncherConfig {
        [DataMember(Order = 1)] public string ServerName { get; set; } = "CalneTo";
        [DataMember(Order = 2)] public string GatewayAddress { get; set; } = "203.0.113.26";
        [DataMember(Order = 3)] public int GatewayTimezone { get; set; } = -5;
        [DataMember(Order = 4)] public int GatewayPort { get; set; } = 6112;
        [DataMember(Order = 5)] public int RealmPort { get; set; } = 6113;
        [DataMember(Order = 6)] public int GameServerPort { get; set; } = 4000;
        [DataMember(Order = 10)] public string ManifestUrl { get; set; } = "https://gameserver.example/updates/manifest.json";
        [DataMember(Order = 11)] public string ManifestSignatureUrl { get; set; } = "https://gameserver.example/updates/manifest.sig";
        [DataMember(Order = 12)] public bool RequireSignedManifest { get; set; }
        [DataMember(Order = 13)] public string PublicKeyFile { get; set; } = "";
        [DataMember(Order = 14)] public bool AllowInsecureHttp { get; set; }
        [DataMember(Order = 20)] public string WebsiteUrl { get; set; } = "https://gameserver.example/";
        [DataMember(Order = 21)] public string ArmoryUrl { get; set; } = "https://gameserver.example/";
        [DataMember(Order = 22)] public string LadderUrl { get; set; } = "";
        [DataMember(Order = 23)] public string StatusUrl { get; set; } = "https://gameserver.example/launcher/status.php";
        [DataMember(Order = 24)] public string NewsUrl { get; set; } = "https://gameserver.example/launcher/news.json";
        [DataMember(Order = 25)] public string DiscordUrl { get; set; } = "https://discord.gg/EXAMPLE";
        [DataMember(Order = 29)] public string GameRoot { get; set; } = "";
        [DataMember(Order = 30)] public string GameExecutable { get; set; } = "Game.exe";
        [DataMember(Order = 31)] public string GameArguments { get; set; } = "";
        [DataMember(Order = 32)] public bool WindowedMode { get; set; }
        [DataMember(Order = 33)] public bool AutoCheckForUpdates { get; set; } = true;
        [DataMember(Order = 34)] public bool AutoInstallUpdates { get; set; }
        [DataMember(Order = 35)] public bool AllowPlayWhenUpdateServerUnavailable { get; set; } = true;
        [DataMember(Order = 36)] public bool CloseAfterLaunch { get; set; }
        [DataMember(Order = 37)] public string GraphicsMode { get; set; } = "GlideFullscreen";
        [DataMember(Order = 38)] public bool PreserveAspectRatio { get; set; }
        [DataMember(Order = 40)] public bool InstallGatewayOnStartup { get; set; } = true;
        [DataMember(Order = 41)] public bool SelectGatewayBeforeLaunch { get; set; } = true;
        [DataMember(Order = 42)] public bool RemoveLegacyBnetIp { get; set; }
        /// <summary>
        /// This is true on a new instance but null after deserializing data that lacks the member,
        /// so readers see three states rather than two.
        /// </summary>
        [DataMember(Order = 43)] public bool? UseRemoteGatewayConfiguration { get; set; } = true;
        [DataMember(Order = 44)] public bool? ClearAuxBattleNet { get; set; } = false;
        [DataMember(Order = 45)] public bool? UseSessionBnetIp { get; set; } = false;
        /// <summary>
        /// There is no initializer here, so this is null both on a fresh instance and when the
        /// stored data omits it.
        /// </summary>
        [DataMember(Order = 46)] public bool? QuarantineBlizzardUpdater { get; set; }
        [DataMember(Order = 47)] public bool? RequireClientIntegrity { get; set; }
        [DataMember(Order = 48)] public bool? BlockBlizzardUpdaterProcess { get; set; }
        [DataMember(Order = 49)] public bool SuppressInstallHealthWarnings { get; set; }
        /// <summary>
        /// The unit is milliseconds, so the default of 2500 is 2.5 seconds.
        /// </summary>
        [DataMember(Order = 50)] public int ConnectionTimeoutMilliseconds { get; set; } = 2500;
        /// <summary>
        /// This is a plain int that nothing here bounds, so zero or negative values are kept as
        /// they are.
        /// </summary>
        [DataMember(Order = 51)] public int DownloadBufferKilobytes { get; set; } = 128;

        /// <summary>
        /// Each call returns a fresh instance, so callers never share mutable state through it.
        /// </summary>
        public static LauncherConfig CreateDefault() { return new LauncherConfig(); }
    }
}
