using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalneTo.Launcher.Models;

namespace CalneTo.Launcher.Services
{
    /// <summary>
    /// Checks the client files in the game root against the update manifest and installs the
    /// files that are missing or differ. Nothing reaches its target until every download has been
    /// verified.
    /// </summary>
    internal sealed class UpdateService
    {
        private const string StateFileName = "launcher.state.json";
        private const string ManifestCacheFileName = "manifest.cache.json";
        private const string StagingDirectoryName = ".calneto-client-update";

        public async Task<UpdateCheckResult> CheckAsync(LauncherConfig config, bool manual, IProgress<UpdateProgressInfo> progress, CancellationToken cancellationToken)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            string gameRoot = GamePathService.ResolveGameRoot(config);
            string cachePath = GetManifestCachePath();
            UpdateCheckResult result = new UpdateCheckResult { ManifestSource = config.ManifestUrl };
            byte[] manifestBytes;
            byte[] signature = null;

            try
            {
                manifestBytes = await DownloadAsync(config, config.ManifestUrl, cancellationToken).ConfigureAwait(false);
                if (config.RequireSignedManifest)
                {
                    signature = await DownloadAsync(config, config.ManifestSignatureUrl, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested && File.Exists(cachePath))
            {
                // Only an unreachable server falls back. A signature that arrives but fails is
                // checked below and never replaced by the cached copy.
                Logger.Error("Unable to download the update manifest. The cached manifest will be used.", ex);
                manifestBytes = File.ReadAllBytes(cachePath);
                result.UsedCachedManifest = true;
                result.ManifestSource = cachePath;
            }

            if (signature != null && !SignatureService.VerifyManifest(manifestBytes, signature))
            {
                throw new InvalidDataException("The update manifest signature is not valid.");
            }

            UpdateManifest manifest = JsonService.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(manifestBytes));
            if (manifest == null)
            {
                throw new InvalidDataException("The update manifest is empty.");
            }

            if (!result.UsedCachedManifest)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                File.WriteAllBytes(cachePath, manifestBytes);
            }

            result.Manifest = manifest;
            List<ManifestFile> files = (manifest.Files ?? new List<ManifestFile>())
                .Where(file => file != null && !GamePathService.IsUserProvidedGameMpq(file.Path))
                .ToList();
            long totalBytes = files.Sum(file => file.Size);
            long verifiedBytes = 0;
            LauncherState saved = LoadState(gameRoot);
            LauncherState state = new LauncherState { Build = manifest.Build };

            foreach (ManifestFile file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string targetPath = GetTargetPath(gameRoot, file.Path);
                Report(progress, "Verifying", file.Path, verifiedBytes, totalBytes, 0);

                LauncherStateFile current = VerifyFile(targetPath, file, manual ? null : FindStateFile(saved, file.Path));
                if (current != null)
                {
                    state.Files.Add(current);
                }
                else
                {
                    result.Updates.Add(new PendingUpdate
                    {
                        ManifestFile = file,
                        TargetPath = targetPath,
                        DownloadPath = GetTargetPath(Path.Combine(gameRoot, StagingDirectoryName), file.Path + ".download")
                    });
                }

                verifiedBytes += file.Size;
            }

            SaveState(gameRoot, state);
            return result;
        }

        public async Task ApplyAsync(LauncherConfig config, UpdateCheckResult result, IProgress<UpdateProgressInfo> progress, CancellationToken cancellationToken)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (result == null || result.Manifest == null)
            {
                throw new ArgumentNullException("result");
            }

            string gameRoot = GamePathService.ResolveGameRoot(config);
            long totalBytes = result.Updates.Sum(pending => pending.ManifestFile.Size);
            long completedBytes = 0;
            Stopwatch speedTimer = Stopwatch.StartNew();

            try
            {
                using (HttpClient client = CreateClient(config))
                {
                    foreach (PendingUpdate pending in result.Updates)
                    {
                        await DownloadVerifiedAsync(client, config, result.Manifest, pending, completedBytes, totalBytes, speedTimer, progress, cancellationToken).ConfigureAwait(false);
                        completedBytes += pending.ManifestFile.Size;
                    }
                }

                // Every download is verified, so the files can now replace their targets.
                LauncherState state = LoadState(gameRoot) ?? new LauncherState();
                state.Build = result.Manifest.Build;
                state.Files = state.Files ?? new List<LauncherStateFile>();
                int installed = 0;
                foreach (PendingUpdate pending in result.Updates)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(pending.TargetPath));
                    File.Delete(pending.TargetPath);
                    File.Move(pending.DownloadPath, pending.TargetPath);
                    installed++;
                    Report(progress, "Installing", pending.ManifestFile.Path, installed, result.Updates.Count, 0);

                    state.Files.RemoveAll(file => string.Equals(file.Path, pending.ManifestFile.Path, StringComparison.OrdinalIgnoreCase));
                    state.Files.Add(CreateStateFile(pending.TargetPath, pending.ManifestFile));
                }

                SaveState(gameRoot, state);
                Logger.Info("Installed " + installed + " client file(s) for build " + result.Manifest.Build + ".");
            }
            finally
            {
                // Partial or unused downloads are never left behind.
                try { Directory.Delete(Path.Combine(gameRoot, StagingDirectoryName), true); }
                catch { }
            }
        }

        /// <summary>
        /// Tries the file's own URL, then its mirrors, then for MPQs each MPQ base URL. The first
        /// copy with the manifest's size and SHA-256 wins.
        /// </summary>
        private static async Task DownloadVerifiedAsync(HttpClient client, LauncherConfig config, UpdateManifest manifest, PendingUpdate pending, long completedBytes, long totalBytes, Stopwatch speedTimer, IProgress<UpdateProgressInfo> progress, CancellationToken cancellationToken)
        {
            ManifestFile file = pending.ManifestFile;
            List<string> sources = new List<string>();
            sources.Add(string.IsNullOrWhiteSpace(file.Url) ? file.Path : file.Url);
            sources.AddRange(file.Mirrors ?? new List<string>());
            if (file.Path.EndsWith(".mpq", StringComparison.OrdinalIgnoreCase) && manifest.MpqBaseUrls != null)
            {
                sources.AddRange(manifest.MpqBaseUrls.Select(baseUrl => CombineUrl(baseUrl, file.Path)));
            }

            Directory.CreateDirectory(Path.GetDirectoryName(pending.DownloadPath));
            Exception lastError = null;
            foreach (string source in sources.Where(source => !string.IsNullOrWhiteSpace(source)))
            {
                try
                {
                    Uri uri = CheckScheme(config, ResolveUrl(manifest.BaseUrl, source));
                    using (HttpResponseMessage response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        using (Stream remote = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream output = File.Create(pending.DownloadPath))
                        {
                            byte[] buffer = new byte[config.DownloadBufferKilobytes * 1024];
                            long fileBytes = 0;
                            int read;
                            while ((read = await remote.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                            {
                                output.Write(buffer, 0, read);
                                fileBytes += read;
                                long done = completedBytes + fileBytes;
                                Report(progress, "Downloading", file.Path, done, totalBytes, done / Math.Max(0.001, speedTimer.Elapsed.TotalSeconds));
                            }
                        }
                    }

                    if (new FileInfo(pending.DownloadPath).Length == file.Size && HashMatches(pending.DownloadPath, file.Sha256))
                    {
                        return;
                    }

                    lastError = new InvalidDataException(uri + " did not match the manifest's size and SHA-256.");
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    lastError = ex;
                }

                Logger.Error("Download of " + file.Path + " from " + source + " failed.", lastError);
                File.Delete(pending.DownloadPath);
            }

            cancellationToken.ThrowIfCancellationRequested();
            throw new InvalidDataException("No download source served a verified copy of " + file.Path + ".", lastError);
        }

        /// <summary>
        /// Returns the state entry for a current file, or null when it must be downloaded. A saved
        /// entry with the same size, write time and hash spares the hashing.
        /// </summary>
        private static LauncherStateFile VerifyFile(string targetPath, ManifestFile file, LauncherStateFile saved)
        {
            FileInfo info = new FileInfo(targetPath);
            if (!info.Exists || info.Length != file.Size)
            {
                return null;
            }

            bool unchanged = saved != null
                && saved.Size == info.Length
                && saved.LastWriteUtcTicks == info.LastWriteTimeUtc.Ticks
                && string.Equals(saved.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase);
            if (!unchanged && !HashMatches(targetPath, file.Sha256))
            {
                return null;
            }

            return CreateStateFile(targetPath, file);
        }

        private static LauncherStateFile CreateStateFile(string path, ManifestFile file)
        {
            FileInfo info = new FileInfo(path);
            return new LauncherStateFile
            {
                Path = file.Path,
                Size = info.Length,
                LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks,
                Sha256 = file.Sha256
            };
        }

        private static LauncherStateFile FindStateFile(LauncherState state, string path)
        {
            if (state == null || state.Files == null)
            {
                return null;
            }

            return state.Files.FirstOrDefault(file => file != null && string.Equals(file.Path, path, StringComparison.OrdinalIgnoreCase));
        }

        private static bool HashMatches(string path, string expected)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
                return string.Equals(actual, (expected ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A manifest path must stay inside the game root: rooted paths and ".." are refused.
        /// </summary>
        private static string GetTargetPath(string root, string relativePath)
        {
            string[] parts = (relativePath ?? string.Empty).Split('/', '\\');
            if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath) || parts.Contains(".."))
            {
                throw new InvalidDataException("The update manifest lists an unsafe path: " + relativePath);
            }

            return Path.Combine(root, Path.Combine(parts));
        }

        private static async Task<byte[]> DownloadAsync(LauncherConfig config, string url, CancellationToken cancellationToken)
        {
            using (HttpClient client = CreateClient(config))
            using (HttpResponseMessage response = await client.GetAsync(CheckScheme(config, new Uri(url, UriKind.Absolute)), cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        private static HttpClient CreateClient(LauncherConfig config)
        {
            // The timeout covers the wait for response headers, never below 5000 ms.
            HttpClient client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(Math.Max(5000, config.ConnectionTimeoutMilliseconds)) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("CalneToLauncher/3.1");
            return client;
        }

        private static Uri CheckScheme(LauncherConfig config, Uri uri)
        {
            bool secure = string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            bool insecure = config.AllowInsecureHttp && string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase);
            if (!secure && !insecure)
            {
                throw new InvalidOperationException("Update downloads must use HTTPS unless AllowInsecureHttp is enabled: " + uri);
            }

            return uri;
        }

        private static Uri ResolveUrl(string baseUrl, string url)
        {
            Uri absolute;
            return Uri.TryCreate(url, UriKind.Absolute, out absolute) ? absolute : new Uri(CombineUrl(baseUrl, url), UriKind.Absolute);
        }

        private static string CombineUrl(string baseUrl, string path)
        {
            return (baseUrl ?? string.Empty).TrimEnd('/') + "/" + path.Replace('\\', '/').TrimStart('/');
        }

        private static LauncherState LoadState(string gameRoot)
        {
            try
            {
                string path = Path.Combine(gameRoot, StateFileName);
                return File.Exists(path) ? JsonService.Deserialize<LauncherState>(File.ReadAllText(path, Encoding.UTF8)) : null;
            }
            catch (Exception ex)
            {
                // An unreadable state only means every file is hashed again.
                Logger.Error("Unable to read the saved client state.", ex);
                return null;
            }
        }

        private static void SaveState(string gameRoot, LauncherState state)
        {
            Directory.CreateDirectory(gameRoot);
            File.WriteAllText(Path.Combine(gameRoot, StateFileName), JsonService.Serialize(state), Encoding.UTF8);
        }

        private static string GetManifestCachePath()
        {
            // Kept beside the news cache in LauncherLogs.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LauncherLogs", ManifestCacheFileName);
        }

        private static void Report(IProgress<UpdateProgressInfo> progress, string stage, string currentFile, long completed, long total, double bytesPerSecond)
        {
            if (progress == null)
            {
                return;
            }

            progress.Report(new UpdateProgressInfo
            {
                Stage = stage,
                CurrentFile = currentFile,
                BytesCompleted = completed,
                TotalBytes = total,
                BytesPerSecond = bytesPerSecond
            });
        }
    }
}
