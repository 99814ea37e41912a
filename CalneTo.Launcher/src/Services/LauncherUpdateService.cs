/*
 * Checks for a newer launcher build, then downloads, verifies and stages it, and hands over to a
 * helper process that swaps the files in. ScheduleUpdateAsync runs in the current launcher. It
 * validates the URL and the expected SHA-256, downloads the payload under a size cap, and accepts
 * either an executable or a zip. It stages files in the .calneto-launcher-update folder, copies
 * the running executable there as the updater, and starts it with the new path, the target path
 * and this process id. TryRunUpdater runs inside that copy: it waits for the original process,
 * copies the staged files and the new executable over the install, then relaunches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CalneTo.Launcher.Models;

namespace CalneTo.Launcher.Services
{
    internal sealed class LauncherUpdateService
    {
        private const string UpdateDirectoryName = ".calneto-launcher-update";
        private const string UpdaterArgument = "--apply-launcher-update";
        private const string StagedFilesDirectoryName = "files";
        /// <summary>
        /// 80 MiB, i.e. 83,886,080 bytes. The cap is checked against Content-Length and again while
        /// reading.
        /// </summary>
        private const long MaxUpdateBytes = 80L * 1024L * 1024L;

        public string CurrentVersion
        {
            get
            {
                Version version = typeof(LauncherUpdateService).Assembly.GetName().Version;
                return version != null ? version.ToString() : "0.0.0.0";
            }
        }

        public bool IsUpdateAvailable(RemoteLauncherState state)
        {
            Version current;
            Version latest;
            return state != null &&
                Version.TryParse(state.LauncherVersion, out latest) &&
                Version.TryParse(CurrentVersion, out current) &&
                latest > current;
        }

        /// <summary>
        /// Returns once the updater process has started; it does not end the current process
        /// itself. The updater waits up to 60 seconds for this process id to exit. A validation,
        /// download, hash or staging failure throws before the updater starts. The zip path may
        /// already have merged launcher.config.json by then.
        /// </summary>
        public async Task ScheduleUpdateAsync(LauncherConfig config, RemoteLauncherState state, IProgress<UpdateProgressInfo> progress, CancellationToken cancellationToken)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (state == null)
            {
                throw new ArgumentNullException("state");
            }

            Uri downloadUri;
            if (!Uri.TryCreate(state.LauncherDownloadUrl, UriKind.Absolute, out downloadUri))
            {
                throw new InvalidOperationException("The launcher update URL is missing or invalid.");
            }

            // A non-HTTPS URL is refused unless the configuration sets AllowInsecureHttp.
            if (!string.Equals(downloadUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && !config.AllowInsecureHttp)
            {
                throw new InvalidOperationException("Launcher updates must use HTTPS.");
            }

            // The published hash is trimmed and lower-cased, and must then be exactly 64 hex
            // digits. An upper-case value with surrounding spaces passes, but a 63-digit or
            // prefixed value is refused.
            string expectedHash = (state.LauncherSha256 ?? string.Empty).Trim().ToLowerInvariant();
            if (!System.Text.RegularExpressions.Regex.IsMatch(expectedHash, "^[a-f0-9]{64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            {
                throw new InvalidOperationException("The launcher update does not include a valid SHA-256 hash.");
            }

            string currentExecutable = Process.GetCurrentProcess().MainModule.FileName;
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string updateDirectory = Path.Combine(baseDirectory, UpdateDirectoryName);
            // Leftovers from an earlier update are removed first. A failed delete is ignored, and
            // CreateDirectory then reuses the existing folder.
            if (Directory.Exists(updateDirectory))
            {
                try { Directory.Delete(updateDirectory, true); }
                catch { }
            }
            Directory.CreateDirectory(updateDirectory);

            // Destination for a raw executable. The zip path writes the same file name and returns
            // it through its out parameter.
            string newExecutable = Path.Combine(updateDirectory, "CalneToLauncher.exe.new");
            string updaterExecutable = Path.Combine(updateDirectory, "CalneToLauncher.Updater.exe");

            Report(progress, "Downloading", "CalneToLauncher.exe", 0, 0, 0);
            byte[] downloaded = await DownloadWithProgressAsync(downloadUri, progress, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            Report(progress, "Verifying", "Checking SHA-256...", downloaded.Length, downloaded.Length, 0);

            string actualHash;
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter yields "AB-CD-…". Removing the dashes and lower-casing gives the
                // same 64-character form as expectedHash.
                actualHash = BitConverter.ToString(sha.ComputeHash(downloaded)).Replace("-", string.Empty).ToLowerInvariant();
            }

            if (!string.Equals(expectedHash, actualHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The launcher update failed SHA-256 verification.");
            }

            Report(progress, "Preparing", "Staging launcher files...", downloaded.Length, downloaded.Length, 0);
            // The payload type is chosen from its first bytes: "PK" marks a zip and "MZ" a Windows
            // executable. The zip test runs first, and anything else is refused.
            bool isExecutable = downloaded.Length >= 2 && downloaded[0] == 'M' && downloaded[1] == 'Z';
            bool isZip = downloaded.Length >= 4 && downloaded[0] == 'P' && downloaded[1] == 'K';
            if (isZip)
            {
                PrepareUpdateFromZip(downloaded, updateDirectory, baseDirectory, out newExecutable);
            }
            else if (isExecutable)
            {
                File.WriteAllBytes(newExecutable, downloaded);
            }
            else
            {
                throw new InvalidOperationException("The launcher update is not a valid Windows executable or zip package.");
            }

            if (!File.Exists(newExecutable))
            {
                throw new InvalidOperationException("The launcher update package did not contain CalneToLauncher.exe.");
            }

            // The updater is a copy of the running executable, so the same program later starts in
            // updater mode. Running it from the update folder leaves the installed file free to be
            // overwritten.
            File.Copy(currentExecutable, updaterExecutable, true);
            Report(progress, "Restarting", "Applying update and relaunching...", downloaded.Length, downloaded.Length, 0);

            // TryRunUpdater accepts exactly four arguments in this order: the flag, the new
            // executable, the current executable and the process id. Quote wraps the paths so that
            // spaces survive.
            ProcessStartInfo start = new ProcessStartInfo
            {
                FileName = updaterExecutable,
                Arguments = UpdaterArgument + " " + Quote(newExecutable) + " " + Quote(currentExecutable) + " " + Process.GetCurrentProcess().Id.ToString(),
                WorkingDirectory = baseDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            if (Process.Start(start) == null)
            {
                throw new InvalidOperationException("The launcher updater could not be started.");
            }
        }

        /// <summary>
        /// Streams the body into memory once the headers arrive, with a five-minute client timeout.
        /// A declared Content-Length above the cap fails before any reading. The running count is
        /// also checked after every chunk, which covers responses that omit or understate the
        /// length. A non-success status or an empty body throws.
        /// </summary>
        private static async Task<byte[]> DownloadWithProgressAsync(Uri downloadUri, IProgress<UpdateProgressInfo> progress, CancellationToken cancellationToken)
        {
            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            using (var response = await client.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                long? contentLength = response.Content.Headers.ContentLength;
                if (contentLength.HasValue && contentLength.Value > MaxUpdateBytes)
                {
                    throw new InvalidOperationException("The launcher update is unexpectedly large.");
                }

                using (Stream remote = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (MemoryStream output = new MemoryStream())
                {
                    byte[] buffer = new byte[64 * 1024];
                    long totalBytes = contentLength.GetValueOrDefault();
                    long completed = 0;
                    Stopwatch speedTimer = Stopwatch.StartNew();
                    long lastReportTicks = 0;
                    int read;

                    while ((read = await remote.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        completed += read;
                        if (completed > MaxUpdateBytes)
                        {
                            throw new InvalidOperationException("The launcher update is unexpectedly large.");
                        }

                        // Without a Content-Length, the total grows with the received count, so
                        // each report shows the download as complete so far.
                        if (!contentLength.HasValue)
                        {
                            totalBytes = Math.Max(totalBytes, completed);
                        }

                        long ticks = speedTimer.ElapsedTicks;
                        // Progress is throttled. A report goes out for the first chunk, whenever
                        // the count reaches the total, or when at least an eighth of a second has
                        // passed since the last report. Speed is bytes so far divided by elapsed
                        // seconds, with elapsed floored at 0.001 s; for example, 2,000,000 bytes
                        // after 4 s reports 500,000 bytes per second.
                        if (completed == read || completed >= totalBytes || ticks - lastReportTicks >= Stopwatch.Frequency / 8L)
                        {
                            lastReportTicks = ticks;
                            double elapsedSeconds = Math.Max(0.001, speedTimer.Elapsed.TotalSeconds);
                            Report(progress, "Downloading", "CalneToLauncher.exe", completed, totalBytes > 0 ? totalBytes : completed, completed / elapsedSeconds);
                        }
                    }

                    if (output.Length == 0)
                    {
                        throw new InvalidOperationException("The launcher update download was empty.");
                    }

                    // This final report always shows completed equal to total, whatever the
                    // throttle last sent.
                    Report(progress, "Downloading", "CalneToLauncher.exe", output.Length, output.Length, output.Length / Math.Max(0.001, speedTimer.Elapsed.TotalSeconds));
                    return output.ToArray();
                }
            }
        }

        /// <summary>
        /// Does nothing when the caller passed no progress sink.
        /// </summary>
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

        /// <summary>
        /// Extracts the zip under the update folder and treats the folder holding the shortest-path
        /// CalneToLauncher.exe as the package root; files outside that root are ignored. The new
        /// executable is copied out as CalneToLauncher.exe.new. launcher.config.json is merged into
        /// the installed copy immediately. Every other file under the root is staged under files,
        /// keeping its relative path, for the updater to copy. Throws when no CalneToLauncher.exe
        /// is found.
        /// </summary>
        private static void PrepareUpdateFromZip(byte[] zipBytes, string updateDirectory, string baseDirectory, out string newExecutable)
        {
            string zipPath = Path.Combine(updateDirectory, "package.zip");
            string extractPath = Path.Combine(updateDirectory, "extract");
            File.WriteAllBytes(zipPath, zipBytes);
            Directory.CreateDirectory(extractPath);
            ZipFile.ExtractToDirectory(zipPath, extractPath);

            string[] found = Directory.GetFiles(extractPath, "CalneToLauncher.exe", SearchOption.AllDirectories);
            if (found.Length == 0)
            {
                throw new InvalidOperationException("The launcher update zip does not contain CalneToLauncher.exe.");
            }

            // The shortest full path wins, so extract\CalneToLauncher.exe is preferred over
            // extract\backup\CalneToLauncher.exe.
            string newExe = found.OrderBy(path => path.Length).First();
            string sourceRoot = Path.GetDirectoryName(newExe);

            foreach (string sourceFile in Directory.GetFiles(sourceRoot, "*", SearchOption.AllDirectories))
            {
                // Strips the root and any leading separator. With root extract\app, the file
                // extract\app\Renderer\Glide\glide3x.dll gives Renderer\Glide\glide3x.dll.
                string relative = sourceFile.Substring(sourceRoot.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Every file named CalneToLauncher.exe, in any subfolder, is left out here because
                // the executable is handled separately. Relative paths containing ".." are
                // skipped.
                if (string.Equals(Path.GetFileName(sourceFile), "CalneToLauncher.exe", StringComparison.OrdinalIgnoreCase) ||
                    relative.IndexOf("..", StringComparison.Ordinal) >= 0)
                {
                    continue;
                }

                string destination = Path.Combine(baseDirectory, relative);
                string destinationDirectory = Path.GetDirectoryName(destination);
                if (!string.IsNullOrEmpty(destinationDirectory))
                {
                    Directory.CreateDirectory(destinationDirectory);
                }

                if (string.Equals(Path.GetFileName(sourceFile), "launcher.config.json", StringComparison.OrdinalIgnoreCase))
                {
                    // The configuration is neither staged nor overwritten. ConfigService merges
                    // fields from the shipped file into the existing file at destination.
                    ConfigService.MergeMissingFieldsFromShipped(sourceFile, destination);
                }
                else
                {
                    // Files the running launcher holds can't be overwritten, so the updater copies them in after it exits.
                    string staged = Path.Combine(updateDirectory, StagedFilesDirectoryName, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(staged));
                    File.Copy(sourceFile, staged, true);
                }
            }

            newExecutable = Path.Combine(updateDirectory, "CalneToLauncher.exe.new");
            File.Copy(newExe, newExecutable, true);
        }

        /// <summary>
        /// Entry point for updater mode. Returns false, letting normal startup continue, unless
        /// args holds exactly four items with the flag first. Otherwise it returns true in every
        /// outcome, including an unparsable process id, in which case nothing is copied.
        /// </summary>
        public static bool TryRunUpdater(string[] args)
        {
            if (args == null || args.Length != 4 || !string.Equals(args[0], UpdaterArgument, StringComparison.Ordinal))
            {
                return false;
            }

            string source = args[1];
            string destination = args[2];
            int parentId;
            if (!int.TryParse(args[3], out parentId))
            {
                return true;
            }

            try
            {
                // Waits at most 60 seconds. If the process is still running after that, the copy
                // loop proceeds anyway and relies on its retries.
                Process.GetProcessById(parentId).WaitForExit(60000);
            }
            catch
            {
                // The parent may already have exited; replacement retries still protect the file copy.
            }

            Exception lastFileException = null;
            // Makes up to 40 attempts with a 250 ms pause after each failure, about 10 seconds of
            // waiting in all. Each attempt recopies every staged file before the executable, so a
            // failure part-way through is redone from the start on the next attempt.
            for (int attempt = 0; attempt < 40; attempt++)
            {
                try
                {
                    // source is the .new file inside the update folder, so the staged files are in
                    // its sibling files folder.
                    string stagedFiles = Path.Combine(Path.GetDirectoryName(source), StagedFilesDirectoryName);
                    foreach (string stagedFile in Directory.Exists(stagedFiles) ? Directory.GetFiles(stagedFiles, "*", SearchOption.AllDirectories) : new string[0])
                    {
                        // Drops the staged-folder path and the separator after it. For example,
                        // …\files\Renderer\x.dll becomes Renderer\x.dll under the installed
                        // launcher's directory.
                        string target = Path.Combine(Path.GetDirectoryName(destination), stagedFile.Substring(stagedFiles.Length + 1));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(stagedFile, target, true);
                    }

                    File.Copy(source, destination, true);
                    lastFileException = null;
                    break;
                }
                catch (Exception ex)
                {
                    lastFileException = ex;
                    Thread.Sleep(250);
                }
            }

            // When every attempt has failed, the error is logged and the existing launcher at
            // destination is started again. A failure to start it is only logged.
            if (lastFileException != null)
            {
                Logger.Error("Unable to replace the launcher executable.", lastFileException);
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = destination,
                        WorkingDirectory = Path.GetDirectoryName(destination),
                        UseShellExecute = true
                    });
                }
                catch (Exception relaunchException)
                {
                    Logger.Error("Unable to relaunch the previous launcher after a failed update.", relaunchException);
                }

                return true;
            }

            // On success, the new launcher starts from its installed path, and then the .new file
            // is deleted. A failed delete is ignored.
            Process.Start(new ProcessStartInfo
            {
                FileName = destination,
                WorkingDirectory = Path.GetDirectoryName(destination),
                UseShellExecute = true
            });

            try
            {
                File.Delete(source);
            }
            catch
            {
                // The file is in .calneto-launcher-update and may remain until the next update.
            }

            return true;
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes any embedded quotes with a backslash. A
        /// null value becomes an empty quoted argument.
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }
    }
}
