/*
 * Fetches the server's status document and turns it into a RemoteLauncherState, then can copy
 * valid gateway settings from it into LauncherConfig. FetchAsync checks the URL, adds a timestamp
 * query to avoid cached answers, and hands the body to Parse. Parse accepts a bare number, JSON,
 * or text holding a players-online phrase. ApplyGatewayConfiguration checks each remote value on
 * its own, so one bad field leaves the others usable, and it reports whether anything changed.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using CalneTo.Launcher.Models;

namespace CalneTo.Launcher.Services
{
    internal sealed class RemoteLauncherService
    {
        /// <summary>
        /// Returns null, not an error, when no StatusUrl is configured; ServerStatusService accepts
        /// a null state and probes the ports instead.
        /// </summary>
        public async Task<RemoteLauncherState> FetchAsync(LauncherConfig config)
        {
            if (config == null || string.IsNullOrWhiteSpace(config.StatusUrl))
                return null;

            Uri uri;
            if (!Uri.TryCreate(config.StatusUrl, UriKind.Absolute, out uri))
                throw new InvalidOperationException("StatusUrl is not a valid absolute URL.");
            // Non-HTTPS URLs are refused unless AllowInsecureHttp is set.
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) && !config.AllowInsecureHttp)
                throw new InvalidOperationException("Remote launcher configuration must use HTTPS.");

            Uri requestUri = AddCacheBuster(uri);
            using (HttpClient client = new HttpClient())
            {
                // Twice the configured connection timeout, with a 3 s floor: 1000 ms gives 3000
                // ms, and 2500 ms gives 5000 ms.
                client.Timeout = TimeSpan.FromMilliseconds(Math.Max(3000, config.ConnectionTimeoutMilliseconds * 2));
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, requestUri))
                {
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("CalneToLauncher/2.3");
                    request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
                    request.Headers.Pragma.ParseAdd("no-cache");
                    using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // An empty or whitespace body yields null rather than an exception.
                        return Parse(body);
                    }
                }
            }
        }

        public bool ApplyGatewayConfiguration(LauncherConfig config, RemoteLauncherState state)
        {
            // Does nothing when remote gateway settings are switched off in the config.
            if (config == null || state == null || config.UseRemoteGatewayConfiguration == false)
                return false;

            bool changed = false;

            // Compared trimmed and case-insensitively, so only a real host change marks the config
            // as changed.
            if (IsValidGatewayAddress(state.GatewayAddress) &&
                !string.Equals(config.GatewayAddress, state.GatewayAddress.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                config.GatewayAddress = state.GatewayAddress.Trim();
                changed = true;
            }

            // Missing or out-of-range ports leave the current value in place.
            if (IsValidPort(state.GatewayPort) && config.GatewayPort != state.GatewayPort.Value)
            {
                config.GatewayPort = state.GatewayPort.Value;
                changed = true;
            }

            if (IsValidPort(state.RealmPort) && config.RealmPort != state.RealmPort.Value)
            {
                config.RealmPort = state.RealmPort.Value;
                changed = true;
            }

            if (IsValidPort(state.GameServerPort) && config.GameServerPort != state.GameServerPort.Value)
            {
                config.GameServerPort = state.GameServerPort.Value;
                changed = true;
            }

            // Offsets outside -12 to 14 hours are ignored; for example, 15 keeps the old value.
            if (state.GatewayTimezone.HasValue &&
                state.GatewayTimezone.Value >= -12 &&
                state.GatewayTimezone.Value <= 14 &&
                config.GatewayTimezone != state.GatewayTimezone.Value)
            {
                config.GatewayTimezone = state.GatewayTimezone.Value;
                changed = true;
            }

            // True when at least one setting was overwritten.
            return changed;
        }

        private static RemoteLauncherState Parse(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
                return null;

            int single;
            // A body that is only an integer, such as 42, becomes the player count, and every
            // other field stays null.
            if (int.TryParse(body.Trim(), out single))
                return new RemoteLauncherState { PlayersOnline = single };

            try
            {
                // Any deserialization failure falls through to the text scan below.
                return JsonService.Deserialize<RemoteLauncherState>(body);
            }
            catch
            {
                // Matches player online or players online, then up to 20 non-digit characters,
                // then digits: Players online: 17 yields 17.
                Match match = Regex.Match(body, @"players?\s*online\D{0,20}(\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (match.Success && int.TryParse(match.Groups[1].Value, out single))
                    return new RemoteLauncherState { PlayersOnline = single };
                // Thrown when neither JSON nor the text pattern yields a value, so FetchAsync
                // fails with this message.
                throw new InvalidOperationException("The server status endpoint did not return valid launcher JSON.");
            }
        }

        private static Uri AddCacheBuster(Uri uri)
        {
            // Example: status.json?v=1 gets the query v=1&_=<milliseconds>. The '?' the getter
            // includes is trimmed so the rebuilt query does not start with two of them.
            UriBuilder builder = new UriBuilder(uri);
            string marker = "_=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            builder.Query = string.IsNullOrWhiteSpace(builder.Query) ? marker : builder.Query.TrimStart('?') + "&" + marker;
            return builder.Uri;
        }

        private static bool IsValidPort(int? port)
        {
            return port.HasValue && port.Value > 0 && port.Value <= 65535;
        }

        /// <summary>
        /// Accepts only text made of letters, digits, dots and hyphens, up to 253 characters; a
        /// value like host:6112 or anything containing a slash is rejected.
        /// </summary>
        private static bool IsValidGatewayAddress(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            string text = value.Trim();
            if (text.Length > 253)
                return false;
            if (text.Contains("/") || text.Contains("\\") || text.Contains(":"))
                return false;
            return Regex.IsMatch(text, @"^[A-Za-z0-9.-]+$");
        }
    }
}
