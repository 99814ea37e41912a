/*
 * Fetches a news feed over HTTPS, or HTTP when allowed, making up to three tries, and writes each
 * good download to a cache file. LoadAsync drives the order network, cache, local file, built-in
 * item. Both DownloadFeedAsync and TryReadFeed pass text through NormalizeNewsJson before
 * deserializing, and IsUsable decides at every stage whether a feed has at least one item.
 * Failures at each stage are logged and not rethrown.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CalneTo.Launcher.Models;

namespace CalneTo.Launcher.Services
{
    /// <summary>
    /// Loads launcher news from the remote server configured in launcher.config.json.
    /// A stale copy is kept for offline use. If that fails too, news.json beside the
    /// launcher is read, and as a last resort a built-in item tells the user to check
    /// LauncherLogs.
    /// </summary>
    internal sealed class NewsService
    {
        private const string LocalNewsFileName = "news.json";
        private const string NewsCacheFileName = "news.cache.json";
        private const int DownloadAttempts = 3;

        public async Task<NewsFeed> LoadAsync(LauncherConfig config)
        {
            // A null config or blank NewsUrl skips the network entirely and goes straight to the
            // cache and then the local file.
            if (config != null && !string.IsNullOrWhiteSpace(config.NewsUrl))
            {
                Logger.Info("Loading launcher news from: " + config.NewsUrl);

                Exception lastError = null;
                for (int attempt = 1; attempt <= DownloadAttempts; attempt++)
                {
                    try
                    {
                        NewsFeed remote = await DownloadFeedAsync(config).ConfigureAwait(false);
                        // A feed that parses but has no items counts as a failure, so it is
                        // neither cached nor returned.
                        if (IsUsable(remote))
                        {
                            // Caching happens before returning so a later offline start can reuse
                            // this feed; a failed write is only logged and does not stop the
                            // return.
                            SaveCachedFeed(remote);
                            Logger.Info("Loaded " + remote.Items.Count.ToString() + " launcher news item(s) from the web server.");
                            return remote;
                        }

                        // Thrown inside the try so the catch below logs it and the loop retries,
                        // exactly as it does for a network error.
                        throw new InvalidDataException("The remote news file did not contain any usable news items.");
                    }
                    catch (Exception ex)
                    {
                        lastError = ex;
                        Logger.Error("Unable to download launcher news (attempt " + attempt.ToString() + " of " + DownloadAttempts.ToString() + ").", ex);

                        // Linear backoff: a failed attempt 1 waits 350 ms, a failed attempt 2
                        // waits 700 ms, and there is no wait after the last attempt.
                        if (attempt < DownloadAttempts)
                            await Task.Delay(350 * attempt).ConfigureAwait(false);
                    }
                }

                Logger.Error("All launcher-news download attempts failed. Cached or local news will be used.", lastError);
            }
            else
            {
                Logger.Info("NewsUrl is blank in the runtime launcher.config.json. Local news will be used.");
            }

            // The cache from the last good download is preferred over the bundled news.json, so a
            // feed fetched once keeps showing through later outages.
            NewsFeed cached = TryReadFeed(GetCachePath(), "cached launcher news");
            if (IsUsable(cached))
                return cached;

            // The application base directory holds both news.json and the LauncherLogs folder that
            // contains the cache.
            string launcherFolder = AppDomain.CurrentDomain.BaseDirectory;
            NewsFeed localFeed = TryReadFeed(Path.Combine(launcherFolder, LocalNewsFileName), "local launcher news");
            if (IsUsable(localFeed))
                return localFeed;

            return CreateFallbackFeed();
        }

        private static async Task<NewsFeed> DownloadFeedAsync(LauncherConfig config)
        {
            // new Uri throws on a malformed NewsUrl; LoadAsync catches that and counts it as a
            // failed attempt.
            Uri uri = new Uri(config.NewsUrl, UriKind.Absolute);
            bool secure = string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            // Plain HTTP is accepted only when AllowInsecureHttp is set; a scheme that is neither
            // HTTPS nor HTTP is refused either way.
            bool insecure = config.AllowInsecureHttp && string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase);
            if (!secure && !insecure)
                throw new InvalidOperationException("NewsUrl must use HTTPS unless AllowInsecureHttp is enabled.");

            Uri requestUri = AddCacheBuster(uri);
            // The timeout never drops below 5 s: a configured 2000 ms becomes 5000 ms, while 8000
            // ms stays 8000 ms.
            int timeout = Math.Max(5000, config.ConnectionTimeoutMilliseconds);

            // Handler, client and request are created and disposed on each call, and gzip or
            // deflate bodies are decompressed before they are read as text.
            using (HttpClientHandler handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            })
            using (HttpClient client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMilliseconds(timeout)
            })
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, requestUri))
            {
                // No-cache headers, together with the unique query value, keep caches along the
                // way from answering with an old copy of the feed.
                request.Headers.CacheControl = new CacheControlHeaderValue
                {
                    NoCache = true,
                    NoStore = true,
                    MaxAge = TimeSpan.Zero
                };
                request.Headers.Pragma.ParseAdd("no-cache");
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.UserAgent.ParseAdd("CalneToLauncher/3.1");

                using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // The raw text is repaired by NormalizeNewsJson before deserializing, so small
                    // publishing mistakes do not fail the download.
                    return JsonService.Deserialize<NewsFeed>(NormalizeNewsJson(raw));
                }
            }
        }

        /// <summary>
        /// A fresh tick count makes every request URL distinct, so no cache entry can match it.
        /// </summary>
        private static Uri AddCacheBuster(Uri uri)
        {
            // Uses "&" when the URL already has a query. For example, "news.json?v=2" becomes
            // "news.json?v=2&calnetoNews=<ticks>".
            string separator = string.IsNullOrEmpty(uri.Query) ? "?" : "&";
            return new Uri(uri.AbsoluteUri + separator + "calnetoNews=" + DateTime.UtcNow.Ticks.ToString());
        }

        /// <summary>
        /// If someone accidentally publishes a raw JSON array instead of the required
        /// { "Items": [...] } object, wrap it so the launcher can still present it.
        /// </summary>
        private static string NormalizeNewsJson(string json)
        {
            if (json == null)
                throw new ArgumentNullException("json");

            // Removes surrounding whitespace and a leading byte-order mark before the first
            // character is inspected.
            string trimmed = json.Trim().TrimStart('\uFEFF');
            if (trimmed.Length == 0)
                throw new InvalidDataException("The web server returned an empty news response.");

            // A leading '<' is taken as HTML and rejected with a message that points at the URL,
            // before the JSON parser ever sees it.
            if (trimmed.StartsWith("<", StringComparison.Ordinal))
                throw new InvalidDataException("The NewsUrl returned HTML instead of JSON. Check the URL and web-server path.");

            // Example: [{"title":"A"}] becomes {"Items":[{"title":"A"}]}, and the key pass below
            // then turns title into Title.
            if (trimmed.StartsWith("[", StringComparison.Ordinal))
                trimmed = "{\"Items\":" + trimmed + "}";

            // Removes trailing commas before a closing bracket or brace: [1, 2, ] becomes [1, 2],
            // and {"a":1,} becomes {"a":1}.
            trimmed = Regex.Replace(trimmed, @",\s*([\]\}])", "$1");
            // Rewrites the six known keys to their exact property casing whatever the input case.
            // For example, "TITLE" : becomes "Title": and the space before the colon is dropped. A
            // string value is left alone unless a colon follows it.
            trimmed = Regex.Replace(trimmed, "\"(items|title|date|subtitle|body|image)\"\\s*:",
                                    CanonicalizePropertyName,
                                    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            return trimmed;
        }

        /// <summary>
        /// Maps the captured key, lowercased, to its canonical quoted form followed by a colon.
        /// </summary>
        private static string CanonicalizePropertyName(Match match)
        {
            switch (match.Groups[1].Value.ToLowerInvariant())
            {
                case "items": return "\"Items\":";
                case "title": return "\"Title\":";
                case "date": return "\"Date\":";
                case "subtitle": return "\"Subtitle\":";
                case "body": return "\"Body\":";
                case "image": return "\"Image\":";
                default: return match.Value;
            }
        }

        /// <summary>
        /// Returns null when the file is missing, unreadable, malformed or has no items, logging
        /// only read or parse errors, so callers just test IsUsable and move on.
        /// </summary>
        private static NewsFeed TryReadFeed(string path, string description)
        {
            try
            {
                if (!File.Exists(path))
                    return null;

                string raw = File.ReadAllText(path, Encoding.UTF8);
                NewsFeed feed = JsonService.Deserialize<NewsFeed>(NormalizeNewsJson(raw));
                if (IsUsable(feed))
                {
                    Logger.Info("Loaded " + feed.Items.Count.ToString() + " item(s) from " + description + ": " + path);
                    return feed;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to read " + description + ": " + path, ex);
            }

            return null;
        }

        private static void SaveCachedFeed(NewsFeed feed)
        {
            try
            {
                string cachePath = GetCachePath();
                // Creates the LauncherLogs folder when it does not exist yet, since the write
                // below needs it.
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                // The cache stores the feed as re-serialized after parsing, not the raw response,
                // so it already has the canonical shape when read back.
                File.WriteAllText(cachePath, JsonService.Serialize(feed), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to cache the downloaded launcher news.", ex);
            }
        }

        private static string GetCachePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LauncherLogs", NewsCacheFileName);
        }

        /// <summary>
        /// A feed is usable only when it exists and holds at least one item; an empty Items list is
        /// treated the same as no feed.
        /// </summary>
        private static bool IsUsable(NewsFeed feed)
        {
            return feed != null && feed.Items != null && feed.Items.Count > 0;
        }

        /// <summary>
        /// Built in code so LoadAsync still returns a feed when there is no network, no cache and
        /// no news.json.
        /// </summary>
        private static NewsFeed CreateFallbackFeed()
        {
            return new NewsFeed
            {
                Items =
                {
                    new NewsItem
                    {
                        Title = "Welcome to CalneTo",
                        Date = "Launcher news unavailable",
                        Subtitle = "Diablo II 1.06b Private Realm",
                        Body = "The web and local news files could not be loaded. Check LauncherLogs for the exact NewsUrl error.",
                        Image = "Assets/shell_d2logobnet.png"
                    }
                }
            };
        }
    }
}
