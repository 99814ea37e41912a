/*
 * Reads, writes and patches the launcher's JSON settings file, which sits beside the running
 * assembly unless a root folder is passed in. Loading returns defaults when the file is absent or
 * unreadable, and in the absent case also writes those defaults to disk. Saving writes indented
 * JSON produced through JsonService. Both paths run the object through Normalize, which fills
 * blanks, resets low numbers and forces some flags, so a saved file always holds the normalized
 * form. MergeMissingFieldsFromShipped adds settings that a shipped file has and the user's file
 * lacks, using a raw text search to decide what is missing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using CalneTo.Launcher.Models;

namespace CalneTo.Launcher.Services
{
    internal static class ConfigService
    {
        private const string ConfigFileName = "launcher.config.json";

        public static string ConfigPath
        {
            // Resolved against the AppDomain base directory on each read, not against the current
            // working directory.
            get { return GetConfigPath(AppDomain.CurrentDomain.BaseDirectory); }
        }

        public static string GetConfigPath(string rootDirectory)
        {
            // Whitespace-only roots are refused too; Path.Combine with an empty root would give a
            // bare relative file name that resolves against the working directory.
            if (string.IsNullOrWhiteSpace(rootDirectory))
            {
                throw new ArgumentException("Root directory is empty.", "rootDirectory");
            }

            return Path.Combine(rootDirectory, ConfigFileName);
        }

        public static LauncherConfig Load()
        {
            return LoadFrom(AppDomain.CurrentDomain.BaseDirectory);
        }

        public static LauncherConfig LoadFrom(string rootDirectory)
        {
            // This call is outside the try, so an empty root throws ArgumentException to the
            // caller instead of being turned into defaults.
            string path = GetConfigPath(rootDirectory);

            try
            {
                // A first run writes the defaults to disk. If that write throws, the catch below
                // logs the error and returns a fresh default object.
                if (!File.Exists(path))
                {
                    LauncherConfig created = LauncherConfig.CreateDefault();
                    SaveTo(rootDirectory, created);
                    return created;
                }

                string json = File.ReadAllText(path, Encoding.UTF8);
                // A JSON literal null deserializes to null and is replaced by defaults. Normalize
                // then repairs what was read, but the file itself is not rewritten here.
                LauncherConfig config = JsonService.Deserialize<LauncherConfig>(json) ?? LauncherConfig.CreateDefault();
                Normalize(config);
                return config;
            }
            catch (Exception ex)
            {
                // Malformed JSON or an I/O error leaves the file on disk untouched and returns
                // defaults that have not been through Normalize.
                Logger.Error("Unable to read launcher configuration. Defaults will be used.", ex);
                return LauncherConfig.CreateDefault();
            }
        }

        public static void Save(LauncherConfig config)
        {
            SaveTo(AppDomain.CurrentDomain.BaseDirectory, config);
        }

        public static void SaveTo(string rootDirectory, LauncherConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            // Normalize changes the caller's object in place, so once SaveTo returns the caller
            // holds the same corrected values that were written.
            Normalize(config);
            string path = GetConfigPath(rootDirectory);
            // This is the root folder itself; creating it lets a save target a folder that does
            // not exist yet.
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            string json = JsonService.Serialize(config);
            // The serializer's compact output is re-indented, then written in a single call that
            // replaces the whole file.
            File.WriteAllText(path, PrettyPrintJson(json), Encoding.UTF8);
        }

        /// <summary>
        /// Patch-only update: add any JSON properties present in the shipped launcher.config.json
        /// that are missing from the user's file.
        /// Never overwrites existing user values.
        /// </summary>
        public static void MergeMissingFieldsFromShipped(string shippedConfigPath, string destinationConfigPath)
        {
            if (string.IsNullOrWhiteSpace(shippedConfigPath))
            {
                throw new ArgumentNullException("shippedConfigPath");
            }

            if (string.IsNullOrWhiteSpace(destinationConfigPath))
            {
                throw new ArgumentNullException("destinationConfigPath");
            }

            // With no shipped file there is nothing to merge, and the method returns without
            // logging.
            if (!File.Exists(shippedConfigPath))
            {
                return;
            }

            // With no user file, the shipped file is copied byte for byte without normalizing.
            // Because overwrite is false, the copy throws if a file appears at the destination in
            // the meantime.
            if (!File.Exists(destinationConfigPath))
            {
                string folder = Path.GetDirectoryName(destinationConfigPath);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                File.Copy(shippedConfigPath, destinationConfigPath, overwrite: false);
                Logger.Info("Installed shipped launcher.config.json (no existing config).");
                return;
            }

            string existingText = File.ReadAllText(destinationConfigPath, Encoding.UTF8);
            string shippedText = File.ReadAllText(shippedConfigPath, Encoding.UTF8);

            // Nothing in this method catches, so a parse or read failure on either file propagates
            // to the caller.
            LauncherConfig existing = JsonService.Deserialize<LauncherConfig>(existingText) ?? LauncherConfig.CreateDefault();
            LauncherConfig shipped = JsonService.Deserialize<LauncherConfig>(shippedText) ?? LauncherConfig.CreateDefault();

            int mergedFieldCount = 0;

            // Only public properties that can be both read and written and carry DataMember are
            // considered, because those are the keys the serializer writes.
            PropertyInfo[] properties = typeof(LauncherConfig).GetProperties();
            foreach (PropertyInfo property in properties)
            {
                if (!property.CanRead || !property.CanWrite)
                {
                    continue;
                }

                object[] attributes = property.GetCustomAttributes(typeof(DataMemberAttribute), false);
                if (attributes == null || attributes.Length == 0)
                {
                    continue;
                }

                // The JSON key is DataMember.Name when it is set, and the property name as-is
                // otherwise.
                string jsonName = property.Name;
                DataMemberAttribute dataMember = attributes[0] as DataMemberAttribute;
                if (dataMember != null && !string.IsNullOrWhiteSpace(dataMember.Name))
                {
                    jsonName = dataMember.Name;
                }

                // Presence is tested on the user's raw text, not on the parsed object. A key that
                // is present with a null or empty value therefore counts as set and is kept.
                if (!JsonContainsProperty(existingText, jsonName))
                {
                    object value = property.GetValue(shipped, null);
                    property.SetValue(existing, value, null);
                    mergedFieldCount++;
                }
            }

            // When nothing is missing, the file is not rewritten, so its layout and any keys the
            // model does not know survive.
            if (mergedFieldCount == 0)
            {
                Logger.Info("launcher.config.json already has every shipped field; left user settings unchanged.");
                return;
            }

            // The rewrite is built from the parsed object. The user's values survive, but unknown
            // keys and the original layout do not, and Normalize applies its corrections.
            Normalize(existing);
            string json = JsonService.Serialize(existing);
            File.WriteAllText(destinationConfigPath, PrettyPrintJson(json), Encoding.UTF8);
            Logger.Info("Merged " + mergedFieldCount + " missing field(s) into launcher.config.json from the update package.");
        }

        /// <summary>
        /// Finds a quoted key followed by optional whitespace and a colon anywhere in the text,
        /// ignoring nesting. E.g. in {"A": "GameRoot", "GameRoot" : 1} the first "GameRoot" is
        /// followed by a comma, so the search resumes and the second occurrence matches.
        /// </summary>
        private static bool JsonContainsProperty(string json, string propertyName)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(propertyName))
            {
                return false;
            }

            string token = "\"" + propertyName + "\"";
            int searchStart = 0;
            while (searchStart < json.Length)
            {
                int nameIndex = json.IndexOf(token, searchStart, StringComparison.Ordinal);
                if (nameIndex < 0)
                {
                    return false;
                }

                int afterName = nameIndex + token.Length;
                while (afterName < json.Length && char.IsWhiteSpace(json[afterName]))
                {
                    afterName++;
                }

                if (afterName < json.Length && json[afterName] == ':')
                {
                    return true;
                }

                // The search advances one character past the last hit rather than the token
                // length. The loop ends once IndexOf finds no further occurrence.
                searchStart = nameIndex + 1;
            }

            return false;
        }

        /// <summary>
        /// Repairs a config in place. Blank strings get fixed defaults, numbers below a floor are
        /// reset, unset nullable flags become true, and three flags are forced false whatever was
        /// stored.
        /// </summary>
        private static void Normalize(LauncherConfig config)
        {
            if (string.IsNullOrWhiteSpace(config.ServerName))
            {
                config.ServerName = "CalneTo";
            }

            if (string.IsNullOrWhiteSpace(config.GatewayAddress))
            {
                config.GatewayAddress = "203.0.113.10";
            }

            // GameRoot may stay empty; ResolveGameRoot treats empty as the launcher's own folder.
            if (config.GameRoot == null)
            {
                config.GameRoot = string.Empty;
            }

            if (string.IsNullOrWhiteSpace(config.GameExecutable))
            {
                config.GameExecutable = "Game.exe";
            }

            if (string.IsNullOrWhiteSpace(config.WebsiteUrl))
            {
                config.WebsiteUrl = "https://server.example/";
            }

            if (string.IsNullOrWhiteSpace(config.DiscordUrl))
            {
                config.DiscordUrl = "https://discord.gg/invite-code";
            }

            // ArmoryUrl is overwritten on every pass, so any stored value is replaced by
            // WebsiteUrl.
            config.ArmoryUrl = config.WebsiteUrl;

            // Only this one exact URL, in any letter case, is cleared. Any other ladder value,
            // empty included, is kept.
            if (string.Equals(config.LadderUrl, "https://server.example/ladder/", StringComparison.OrdinalIgnoreCase))
            {
                config.LadderUrl = string.Empty;
            }

            if (string.IsNullOrWhiteSpace(config.NewsUrl))
            {
                config.NewsUrl = "https://server.example/launcher/news.json";
            }

            // The order matters: the mode is derived while WindowedMode still holds its stored
            // value, then WindowedMode is recomputed from the result. E.g. an empty mode with
            // WindowedMode true gives "Windowed" and true; "GlideWindowed" gives "Windowed"; any
            // other value gives "GlideFullscreen" and false.
            config.GraphicsMode = NormalizeGraphicsMode(config.GraphicsMode, config.WindowedMode);
            config.WindowedMode = string.Equals(config.GraphicsMode, "Windowed", StringComparison.OrdinalIgnoreCase);

            // Values below 500 are replaced, not raised to 500: 0 or 499 become 2500, while 500 is
            // kept.
            if (config.ConnectionTimeoutMilliseconds < 500)
            {
                config.ConnectionTimeoutMilliseconds = 2500;
            }

            // Likewise 15 becomes 128, while 16 and above are kept.
            if (config.DownloadBufferKilobytes < 16)
            {
                config.DownloadBufferKilobytes = 128;
            }

            // A missing key deserializes to null, so an absent flag defaults to true while an
            // explicit false from the file is kept.
            if (!config.UseRemoteGatewayConfiguration.HasValue)
            {
                config.UseRemoteGatewayConfiguration = true;
            }

            // These three flags are set to false on every load and save, so a true in the file
            // never survives.
            config.ClearAuxBattleNet = false;
            config.UseSessionBnetIp = false;
            config.RemoveLegacyBnetIp = false;

            if (!config.QuarantineBlizzardUpdater.HasValue)
            {
                config.QuarantineBlizzardUpdater = true;
            }

            if (!config.RequireClientIntegrity.HasValue)
            {
                config.RequireClientIntegrity = true;
            }

            if (!config.BlockBlizzardUpdaterProcess.HasValue)
            {
                config.BlockBlizzardUpdaterProcess = true;
            }
        }

        /// <summary>
        /// Maps any stored mode onto one of two values. The legacy boolean is consulted only when
        /// no mode is stored.
        /// </summary>
        private static string NormalizeGraphicsMode(string mode, bool legacyWindowedMode)
        {
            if (string.Equals(mode, "GlideWindowed", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(mode, "Windowed", StringComparison.OrdinalIgnoreCase))
            {
                return "Windowed";
            }

            if (string.IsNullOrWhiteSpace(mode) && legacyWindowedMode)
            {
                return "Windowed";
            }

            return "GlideFullscreen";
        }

        /// <summary>
        /// Re-indents compact JSON at two spaces per level. It breaks the line after each opening
        /// bracket and comma and before each closing bracket, and puts a space after each colon.
        /// Characters inside strings are copied unchanged, and whitespace outside strings is
        /// dropped.
        /// </summary>
        private static string PrettyPrintJson(string json)
        {
            StringBuilder builder = new StringBuilder();
            bool inString = false;
            bool escaped = false;
            int indent = 0;

            foreach (char ch in json)
            {
                // The character after a backslash is copied without interpretation, so an escaped
                // quote does not end the string.
                if (escaped)
                {
                    builder.Append(ch);
                    escaped = false;
                    continue;
                }

                // Backslashes are only treated as escapes inside strings.
                if (ch == '\\' && inString)
                {
                    builder.Append(ch);
                    escaped = true;
                    continue;
                }

                // Opening and closing quotes both toggle the state, which depends on the input
                // being valid JSON.
                if (ch == '"')
                {
                    inString = !inString;
                    builder.Append(ch);
                    continue;
                }

                if (inString)
                {
                    builder.Append(ch);
                    continue;
                }

                switch (ch)
                {
                    case '{':
                    case '[':
                        builder.Append(ch).AppendLine();
                        indent++;
                        builder.Append(new string(' ', indent * 2));
                        break;
                    case '}':
                    case ']':
                        builder.AppendLine();
                        // The line break is written before the depth drops, and the new depth sets
                        // the closing bracket's indent. E.g. at depth 1, a '}' lands on a fresh
                        // line with no indent.
                        indent--;
                        builder.Append(new string(' ', indent * 2)).Append(ch);
                        break;
                    case ',': 
                        builder.Append(ch).AppendLine();
                        builder.Append(new string(' ', indent * 2));
                        break;
                    case ':':
                        builder.Append(": ");
                        break;
                    default:
                        if (!char.IsWhiteSpace(ch))
                        {
                            builder.Append(ch);
                        }
                        break;
                }
            }

            return builder.ToString();
        }
    }
}
