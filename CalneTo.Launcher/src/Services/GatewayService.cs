/*
 * Reads, adjusts and rewrites a multi-string registry value under BattleNetConfigurationPath so
 * that it contains the launcher's configured gateway. EnsureCalneToGateway opens the key through
 * the 32-bit registry view. ReadGatewayList uses ConvertToParts to parse the stored value into a
 * header, a selected index and address/timezone/title triples. FindGateway then locates any
 * existing entry, and BuildRegistryValue flattens the list back into strings for a single SetValue
 * call. Nothing is cached between calls, so each call re-reads the value before writing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using CalneTo.Launcher.Models;

namespace CalneTo.Launcher.Services
{
    /// <summary>
    /// Maintains the Diablo II Battle.net gateway list in the current user's registry.
    /// </summary>
    internal sealed class GatewayService
    {
        private const string BattleNetConfigurationPath = @"Software\Battle.net\Configuration";
        private const string DiabloGatewayValue = "Diablo II Battle.net Gateways";
        private const string DiabloTwoPath = @"Software\Blizzard Entertainment\Diablo II";
        private const string BnetIpValue = "BNETIP";
        private const string AuxBattleNetValue = "Aux Battle.net";

        /// <summary>
        /// Adds the configured gateway when no entry matches it, and otherwise rewrites the
        /// matching entry only when one of its three fields differs, ignoring case. The value is
        /// written back in every case, even when nothing changed. A null config throws
        /// ArgumentNullException. GatewayCount in the result is the entry count after any addition.
        /// </summary>
        public GatewayResult EnsureCalneToGateway(LauncherConfig config, bool selectGateway)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            // CreateSubKey opens the key writable and creates it when absent. Both keys are
            // disposed when the using blocks end.
            using (RegistryKey currentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
            using (RegistryKey key = currentUser.CreateSubKey(BattleNetConfigurationPath, true))
            {
                if (key == null)
                {
                    throw new InvalidOperationException("Unable to open the Battle.net configuration registry key.");
                }

                GatewayList list = ReadGatewayList(key);
                // A match on either the address or the title is enough. An entry with the same
                // server name but a different address therefore counts as this gateway, and its
                // address is overwritten below.
                int existingIndex = FindGateway(list.Entries, config.GatewayAddress, config.ServerName);
                bool added = false;
                bool updated = false;

                if (existingIndex < 0)
                {
                    list.Entries.Add(new GatewayEntry
                    {
                        Address = config.GatewayAddress,
                        Timezone = config.GatewayTimezone.ToString(),
                        Title = config.ServerName
                    });
                    // The new entry is appended last, so its index is Count - 1. With three
                    // existing entries it becomes index 3.
                    existingIndex = list.Entries.Count - 1;
                    added = true;
                }
                else
                {
                    GatewayEntry entry = list.Entries[existingIndex];
                    // The timezone is kept as the string form of the configured value, so the
                    // comparison uses the same text that is stored.
                    string timezone = config.GatewayTimezone.ToString();
                    if (!string.Equals(entry.Address, config.GatewayAddress, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(entry.Title, config.ServerName, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(entry.Timezone, timezone, StringComparison.OrdinalIgnoreCase))
                    {
                        entry.Address = config.GatewayAddress;
                        entry.Timezone = timezone;
                        entry.Title = config.ServerName;
                        updated = true;
                    }
                }

                if (selectGateway)
                {
                    // The stored selection is one more than the zero-based entry position:
                    // position 0 is written as 1 and position 3 as 4. When selectGateway is false,
                    // the selection read from the registry is written back unchanged.
                    list.SelectedIndex = existingIndex + 1;
                }

                // The whole list is rewritten as one REG_MULTI_SZ, whatever type the value had
                // before. Groups skipped while parsing do not reappear in the stored value.
                key.SetValue(DiabloGatewayValue, BuildRegistryValue(list), RegistryValueKind.MultiString);

                Logger.Info(string.Format(
                    "Gateway ensured. Address={0}, Added={1}, Updated={2}, Selected={3}",
                    config.GatewayAddress,
                    added,
                    updated,
                    selectGateway));

                return new GatewayResult
                {
                    Added = added,
                    Updated = updated,
                    Selected = selectGateway,
                    RemovedLegacyBnetIp = false,
                    RemovedAuxBattleNet = 0,
                    GatewayCount = list.Entries.Count
                };
            }
        }

        /// <summary>
        /// Element 0 is the header, element 1 the selected index, and groups of three strings
        /// follow from element 2. With fewer than two parts the defaults "1001" and 0 stay, and an
        /// unparsable index also keeps 0. A trailing incomplete group is ignored: 9 parts give
        /// triples at 2–4 and 5–7, and part 8 is dropped. Groups with a blank address are skipped.
        /// </summary>
        private static GatewayList ReadGatewayList(RegistryKey key)
        {
            // DoNotExpandEnvironmentNames leaves %name% sequences unexpanded, so they survive the
            // read-and-rewrite round trip.
            object raw = key.GetValue(DiabloGatewayValue, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            string[] parts = ConvertToParts(raw);
            GatewayList list = new GatewayList { Header = "1001", SelectedIndex = 0 };

            if (parts.Length >= 2)
            {
                if (!string.IsNullOrWhiteSpace(parts[0]))
                {
                    list.Header = parts[0];
                }

                int selectedIndex;
                if (int.TryParse(parts[1], out selectedIndex))
                {
                    list.SelectedIndex = selectedIndex;
                }
            }

            for (int i = 2; i + 2 < parts.Length; i += 3)
            {
                if (!string.IsNullOrWhiteSpace(parts[i]))
                {
                    list.Entries.Add(new GatewayEntry
                    {
                        Address = parts[i],
                        Timezone = parts[i + 1],
                        Title = parts[i + 2]
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Turns whatever the value holds into a string array. A missing value, or one of an
        /// unrecognised type or empty text, yields the default header and selection pair with no
        /// entries. A multi-string keeps its elements in order and drops only nulls. Binary data
        /// decoded as ASCII and a single string are both split on NUL with empty pieces removed.
        /// </summary>
        private static string[] ConvertToParts(object raw)
        {
            if (raw == null)
            {
                return new string[] { "1001", "00" };
            }

            string[] strings = raw as string[];
            if (strings != null)
            {
                return strings.Where(delegate(string value) { return value != null; }).ToArray();
            }

            byte[] bytes = raw as byte[];
            if (bytes != null)
            {
                string text = System.Text.Encoding.ASCII.GetString(bytes);
                return text.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
            }

            string plain = raw as string;
            if (!string.IsNullOrEmpty(plain))
            {
                return plain.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
            }

            return new string[] { "1001", "00" };
        }

        private static string[] BuildRegistryValue(GatewayList list)
        {
            List<string> parts = new List<string>();
            parts.Add(string.IsNullOrWhiteSpace(list.Header) ? "1001" : list.Header);
            // Negative selections clamp to 0, and the number is zero-padded to two digits: 0
            // becomes "00", 4 becomes "04" and 123 stays "123".
            parts.Add(Math.Max(0, list.SelectedIndex).ToString("D2"));

            foreach (GatewayEntry entry in list.Entries)
            {
                // A null address or title is written as empty text and a null timezone as "0".
                // Every entry therefore still contributes exactly three strings, keeping the
                // triple layout ReadGatewayList expects.
                parts.Add(entry.Address ?? string.Empty);
                parts.Add(entry.Timezone ?? "0");
                parts.Add(entry.Title ?? string.Empty);
            }

            return parts.ToArray();
        }

        /// <summary>
        /// Returns the first index whose address or title equals the given one, ignoring case, or
        /// -1 when nothing matches or the list is empty.
        /// </summary>
        private static int FindGateway(IList<GatewayEntry> entries, string address, string title)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (string.Equals(entries[i].Address, address, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(entries[i].Title, title, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Removes the BNETIP value from the Diablo II registry key.
        /// </summary>
        private static bool RemoveLegacyBnetIp(RegistryKey currentUser)
        {
            using (RegistryKey key = currentUser.OpenSubKey(DiabloTwoPath, true))
            {
                if (key == null || !key.GetValueNames().Contains(BnetIpValue, StringComparer.OrdinalIgnoreCase))
                {
                    return false;
                }

                key.DeleteValue(BnetIpValue, false);
                return true;
            }
        }

        private static int RemoveAuxBattleNet(RegistryKey currentUser)
        {
            using (RegistryKey key = currentUser.OpenSubKey(DiabloTwoPath, true))
            {
                if (key == null)
                {
                    return 0;
                }

                string[] names = key.GetValueNames()
                    .Where(delegate(string name) { return string.Equals(name, AuxBattleNetValue, StringComparison.OrdinalIgnoreCase); })
                    .ToArray();

                foreach (string name in names)
                {
                    key.DeleteValue(name, false);
                }

                return names.Length;
            }
        }

        /// <summary>
        /// In-memory form of the registry value. Entries is created with the instance and never
        /// replaced, so callers add to it directly.
        /// </summary>
        private sealed class GatewayList
        {
            public string Header { get; set; }
            public int SelectedIndex { get; set; }
            public List<GatewayEntry> Entries { get; private set; } = new List<GatewayEntry>();
        }

        private sealed class GatewayEntry
        {
            public string Address { get; set; }
            public string Timezone { get; set; }
            public string Title { get; set; }
        }
    }

    /// <summary>
    /// Outcome reported by EnsureCalneToGateway. Selected echoes the selectGateway argument rather
    /// than anything read back from the registry.
    /// </summary>
    internal sealed class GatewayResult
    {
        public bool Added { get; set; }
        public bool Updated { get; set; }
        public bool Selected { get; set; }
        public bool RemovedLegacyBnetIp { get; set; }
        public int RemovedAuxBattleNet { get; set; }
        public int GatewayCount { get; set; }
    }
}
