/*
 * Runs the launcher's main window. On load it reads the config, fetches the remote launcher state
 * once, and may replace the launcher and shut down; otherwise it fills the settings controls,
 * optionally installs the gateway, starts the server-status and news loads, and may run a
 * check-only update. RunUpdateAsync either only checks, keeping the result in _pendingUpdateResult
 * so the next button click installs it, or checks and applies. The _isUpdating flag and
 * _updateCancellation token let the single update button act as Cancel while a run is active.
 * Service progress comes back through Progress<UpdateProgressInfo> into UpdateProgressDisplay and
 * SetTransferProgress. Play saves the chosen graphics and aspect settings, runs the configured
 * integrity and updater steps, and starts the game process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Shapes;
using CalneTo.Launcher.Models;
using CalneTo.Launcher.Services;

namespace CalneTo.Launcher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Assigned in Window_Loaded from ConfigService and shared by every handler. Most methods
        /// dereference it without a null check, so they depend on Window_Loaded having run first.
        /// Remote configuration can change it in place.
        /// </summary>
        private LauncherConfig _config;
        /// <summary>
        /// Non-null only while a launcher or client update is running. Each run creates it at the
        /// start and disposes and clears it in its finally block, so Cancel from the button or from
        /// closing the window only reaches an active run.
        /// </summary>
        private CancellationTokenSource _updateCancellation;
        /// <summary>
        /// Blocks overlapping update runs. While it is true, the update button cancels and the Play
        /// handler returns without launching.
        /// </summary>
        private bool _isUpdating;
        /// <summary>
        /// Holds a check-only result that found files to download, so the next button click
        /// installs them instead of checking again. It is cleared when a check finds nothing or
        /// when an install starts.
        /// </summary>
        private UpdateCheckResult _pendingUpdateResult;
        /// <summary>
        /// Set while code moves the graphics or aspect controls itself, so their Checked and
        /// SelectionChanged handlers return early instead of writing the config and saving it
        /// again.
        /// </summary>
        private bool _syncingGraphicsUi;
        private readonly GatewayService _gatewayService = new GatewayService();
        private readonly UpdateService _updateService = new UpdateService();
        private readonly ServerStatusService _serverStatusService = new ServerStatusService();
        private readonly RemoteLauncherService _remoteLauncherService = new RemoteLauncherService();
        private readonly LauncherUpdateService _launcherUpdateService = new LauncherUpdateService();
        private readonly GameLaunchService _gameLaunchService = new GameLaunchService();
        private readonly GraphicsProfileService _graphicsProfileService = new GraphicsProfileService();
        private readonly ClientProtectionService _clientProtection = new ClientProtectionService();
        private readonly NewsService _newsService = new NewsService();
        /// <summary>
        /// Icon cache keyed by upper-cased client tag with a case-insensitive comparer. It also
        /// stores null for tags that have no packed image, so each missing asset is probed only
        /// once.
        /// </summary>
        private readonly Dictionary<string, ImageSource> _statusIconCache = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);

        public MainWindow()
        {
            InitializeComponent();
            // Closing the window cancels a running update, which ends that run through its
            // OperationCanceledException branch.
            Closing += delegate(object sender, System.ComponentModel.CancelEventArgs args)
            {
                if (_updateCancellation != null)
                {
                    _updateCancellation.Cancel();
                }
            };
        }

        /// <summary>
        /// The order matters. The config must load before any service reads it, and the launcher
        /// self-update runs before the rest of the UI is prepared because a successful update shuts
        /// the application down.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _config = ConfigService.Load();

            // Show the installed launcher version in the header bar
            TopBarVersionText.Text = "CalneTo Launcher v" + _launcherUpdateService.CurrentVersion;

            // Fetched once and reused for both the launcher-update decision and the first status
            // refresh, so startup makes only one remote request for it. It is null when no status
            // URL is set or the fetch fails.
            RemoteLauncherState initialRemoteState = await LoadRemoteLauncherStateAsync();
            bool launchingUpdatedLauncher = await EnsureLauncherCurrentAsync(initialRemoteState);
            // True only when an updated launcher was scheduled and Shutdown was requested; nothing
            // else should start on this window.
            if (launchingUpdatedLauncher)
            {
                return;
            }

            PopulateConfigurationControls();
            GatewayAddressRun.Text = _config.GatewayAddress;

            // Resolved once here and passed to the health-warning and hint helpers so they inspect
            // the same folder.
            string gameRoot = GamePathService.ResolveGameRoot(_config);
            InstallPathText.Text = gameRoot;
            ShowInstallHealthWarnings(gameRoot);
            RefreshBattleNetClassicHint(gameRoot);
            // A gateway install failure is logged and shown in the status line in a warning
            // colour, but startup continues.
            if (_config.InstallGatewayOnStartup)
            {
                try
                {
                    _gatewayService.EnsureCalneToGateway(_config, true);
                }
                catch (Exception gatewayError)
                {
                    Logger.Error("Unable to install the CalneTo gateway during startup.", gatewayError);
                    UpdateStatusText.Text = "Gateway needs attention.";
                    UpdateStatusText.Foreground = new SolidColorBrush(Color.FromRgb(206, 138, 72));
                }
            }

            // Both tasks start without being awaited, so they run while the update check below
            // proceeds. They are awaited together at the end of the method.
            Task statusTask = RefreshServerStatusAsync(initialRemoteState);
            Task newsTask = LoadNewsAsync();

            // The automatic check only runs when the game executable exists, and
            // RunUpdateAsync(false, false) only checks and never downloads. With no executable,
            // the window shows guidance instead and the button later reads Install.
            if (_config.AutoCheckForUpdates && GameExecutableExists())
            {
                await RunUpdateAsync(false, false);
            }
            else
            {
                UpdateStatusText.Text = "Ready.";
                // Picks one of three messages: the executable exists; the executable is missing
                // but the required MPQ archives are present, so a client download is enough; or
                // both are missing, so setup is needed first.
                UpdateDetailText.Text = GameExecutableExists()
                    ? "Click Check for Updates when you want to look for a new client build."
                    : (GamePathService.HasRequiredMpqs(gameRoot)
                        ? "Game.exe not found — click Install to download the CalneTo client."
                        : "Diablo II MPQs are missing — run Setup or copy them into your CalneTo folder.");
                PlayButton.IsEnabled = GameExecutableExists();
                RefreshUpdateButtonForInstallState();
                // Applied again after the detail text was set; when the required archives are
                // missing it also forces the detail text to be visible.
                RefreshBattleNetClassicHint(gameRoot);
            }

            // Both methods catch their own exceptions, so this await only waits for the status and
            // news loads to finish.
            await Task.WhenAll(statusTask, newsTask);
        }

        /// <summary>
        /// Shows the news feed items. A null feed or any exception leaves the list empty instead of
        /// throwing. The Home button calls it again, so news reloads each time that panel is shown.
        /// </summary>
        private async Task LoadNewsAsync()
        {
            try
            {
                NewsFeed feed = await _newsService.LoadAsync(_config);
                NewsItemsControl.ItemsSource = feed != null ? feed.Items : null;
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to display launcher announcements.", ex);
                NewsItemsControl.ItemsSource = null;
            }
        }

        /// <summary>
        /// Offers and runs a launcher self-update. It returns true only after the update was
        /// scheduled and Shutdown was called; a declined, cancelled or failed update returns false
        /// so startup continues on the current build. remoteState may be null and goes straight to
        /// IsUpdateAvailable.
        /// </summary>
        private async Task<bool> EnsureLauncherCurrentAsync(RemoteLauncherState remoteState)
        {
            if (!_launcherUpdateService.IsUpdateAvailable(remoteState))
            {
                return false;
            }

            // Yes is the default button, so pressing Enter accepts the update.
            MessageBoxResult choice = MessageBox.Show(
                this,
                "CalneTo Launcher detected an update (v" + remoteState.LauncherVersion + ").\r\n\r\nUpdate now?\r\n\r\nChoosing No keeps your current launcher. You can still play the game either way.",
                "Launcher Update Available",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.Yes);
            if (choice != MessageBoxResult.Yes)
            {
                Logger.Info("User declined launcher update to " + remoteState.LauncherVersion + ".");
                UpdateStatusText.Text = "Launcher update skipped.";
                UpdateDetailText.Visibility = Visibility.Visible;
                UpdateDetailText.Text = "You can keep playing on this launcher build. An update will be offered again next launch.";
                ClientBuildText.Text = "Launcher " + _launcherUpdateService.CurrentVersion + " (update available)";
                return false;
            }

            // Reuses the same flag, token and button as the client update, so the button becomes a
            // Cancel control for the launcher download and Play stays disabled meanwhile.
            _isUpdating = true;
            _updateCancellation = new CancellationTokenSource();
            PlayButton.IsEnabled = false;
            // Enabled on purpose so the user can press it to cancel while the download runs.
            CheckUpdatesButton.IsEnabled = true;
            SetCheckUpdatesButtonLabel("CANCEL");
            CheckUpdatesButton.ToolTip = "Cancel launcher update";
            UpdateStatusText.Text = "Downloading launcher update...";
            UpdateDetailText.Visibility = Visibility.Visible;
            UpdateDetailText.Text = "CalneToLauncher.exe → v" + remoteState.LauncherVersion;
            ClientBuildText.Text = "Launcher " + remoteState.LauncherVersion;
            SetTransferProgress(0, 0, 0, true);
            DownloadSpeedText.Text = "Speed: calculating...";

            // Created on the UI thread, so Progress<T> posts each report back to that thread and
            // UpdateProgressDisplay can touch controls directly.
            var progress = new Progress<UpdateProgressInfo>(UpdateProgressDisplay);
            try
            {
                await _launcherUpdateService.ScheduleUpdateAsync(_config, remoteState, progress, _updateCancellation.Token);
                UpdateStatusText.Text = "Update ready — restarting launcher...";
                UpdateDetailText.Text = "Installing v" + remoteState.LauncherVersion + ". This window will close briefly.";
                SetTransferProgress(100, 1, 1, false);
                DownloadSpeedText.Text = "Complete";
                // Keeps the completed status on screen briefly before the application shuts down.
                await Task.Delay(600);
                // Shutdown only requests the exit. Returning true tells Window_Loaded to stop
                // before it touches the rest of the UI.
                Application.Current.Shutdown();
                return true;
            }
            catch (OperationCanceledException)
            {
                Logger.Info("Launcher update was cancelled.");
                UpdateStatusText.Text = "Launcher update cancelled.";
                UpdateDetailText.Text = "You can keep playing on this launcher build.";
                ClientBuildText.Text = "CalneTo local client";
                SetTransferProgress(0, 0, 0, false);
                DownloadSpeedText.Text = "Speed: —";
                PlayButton.IsEnabled = GameExecutableExists();
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error("Launcher-first update failed.", ex);
                UpdateStatusText.Text = "Launcher update failed — continuing with this build.";
                UpdateDetailText.Text = "You can still play. Try again later from Check for Updates.";
                ClientBuildText.Text = "CalneTo local client";
                SetTransferProgress(0, 0, 0, false);
                DownloadSpeedText.Text = "Speed: —";
                PlayButton.IsEnabled = GameExecutableExists();
                MessageBox.Show(
                    this,
                    ex.GetBaseException().Message + "\r\n\r\nYou can keep using this launcher build and play normally.",
                    "Launcher Update Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }
            finally
            {
                // Runs on every path, including success, so the flag, token and button label are
                // reset before this method returns.
                _isUpdating = false;
                if (_updateCancellation != null)
                {
                    _updateCancellation.Dispose();
                    _updateCancellation = null;
                }
                // A null label lets SetCheckUpdatesButtonLabel choose between Install and Check
                // for Updates, depending on whether the executable exists.
                SetCheckUpdatesButtonLabel(null);
                CheckUpdatesButton.ToolTip = "Check for client updates";
            }
        }

        private void PopulateConfigurationControls()
        {
            // Reconciles the stored mode string with the WindowedMode flag before the radio
            // buttons and combo box are set, so the two config fields and the UI agree.
            string graphicsMode = GraphicsProfileService.NormalizeMode(_config.GraphicsMode, _config.WindowedMode);
            SyncGraphicsModeUi(graphicsMode);
            SyncAspectModeUi(_config.PreserveAspectRatio);

            AutoUpdateCheckBox.IsChecked = _config.AutoCheckForUpdates;
            CloseAfterLaunchCheckBox.IsChecked = _config.CloseAfterLaunch;
            // The ladder button is hidden when no ladder URL is configured.
            LadderButton.Visibility = string.IsNullOrWhiteSpace(_config.LadderUrl) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Checks for client updates and optionally installs them. forceHash asks the service for a
        /// full verification (used by Repair). installUpdates false stops after the check and
        /// offers the download on the button. A call made while another run is active returns
        /// immediately.
        /// </summary>
        private async Task RunUpdateAsync(bool forceHash, bool installUpdates)
        {
            if (_isUpdating)
            {
                return;
            }
            // Captured before anything downloads, so the messages shown after a first install
            // still say Install rather than Update.
            bool firstRunInstall = !GameExecutableExists();

            _isUpdating = true;
            _updateCancellation = new CancellationTokenSource();
            SetUpdateControls(true);
            PlayButton.IsEnabled = false;

            var progress = new Progress<UpdateProgressInfo>(UpdateProgressDisplay);

            try
            {
                UpdateStatusText.Text = forceHash ? "Repairing your CalneTo client..." : "Checking for updates...";
                UpdateDetailText.Text = string.Empty;
                UpdateDetailText.ToolTip = null;
                SetTransferProgress(0, 0, 0, false);

                // The result carries the manifest, the list of pending files, and whether a cached
                // manifest stood in for the live one.
                UpdateCheckResult result = await _updateService.CheckAsync(_config, forceHash, progress, _updateCancellation.Token);

                if (result.Manifest != null && !string.IsNullOrWhiteSpace(result.Manifest.Build))
                {
                    ClientBuildText.Text = result.Manifest.Build;
                }

                // Nothing to download: the pending result is cleared, the bar is filled, and the
                // button goes back to its idle label.
                if (result.Updates.Count == 0)
                {
                    _pendingUpdateResult = null;
                    SetTransferProgress(100, 0, 0, false);
                    TransferSizeText.Text = "No download required";
                    // Tells the user the verification used the last saved manifest because the
                    // live one could not be fetched.
                    if (result.UsedCachedManifest)
                    {
                        UpdateStatusText.Text = "Client verified using the cached manifest.";
                        UpdateDetailText.Text = "The live update URL did not answer, so the last successful manifest was used.";
                    }
                    else
                    {
                        UpdateStatusText.Text = forceHash ? "Repair completed. Your client is healthy." : "You're on the latest version!";
                        UpdateDetailText.Text = "All managed files passed verification.";
                    }
                    PlayButton.IsEnabled = GameExecutableExists();
                    RefreshUpdateButtonForInstallState();
                    return;
                }

                // Total size from the manifest entries. For example, pending files of 1,048,576
                // and 524,288 bytes give 1,572,864 bytes, shown as "1.5 MB".
                long updateBytes = 0;
                foreach (PendingUpdate pending in result.Updates)
                {
                    updateBytes += pending.ManifestFile.Size;
                }

                if (result.UsedCachedManifest)
                {
                    Logger.Info("Pending updates were found using the cached manifest. Downloads will still use the configured web server URLs." );
                }

                // Check-only mode: the result is kept so the next click of the button installs
                // these exact files without checking again.
                if (!installUpdates)
                {
                    _pendingUpdateResult = result;

                    // Counts pending files whose manifest path ends in .mpq, ignoring case.
                    // Entries with no manifest file or no path are skipped.
                    int mpqCount = 0;
                    long mpqBytes = 0;
                    foreach (PendingUpdate pending in result.Updates)
                    {
                        string path = pending.ManifestFile != null ? pending.ManifestFile.Path : null;
                        if (path != null && path.EndsWith(".mpq", StringComparison.OrdinalIgnoreCase))
                        {
                            mpqCount++;
                            mpqBytes += pending.ManifestFile.Size;
                        }
                    }
                    // For example, one MPQ of 3,145,728 bytes gives " Includes 1 patch MPQ(s) (3.0
                    // MB) ...", which is appended to the detail line. With no MPQs nothing is
                    // appended.
                    string mpqSummary = mpqCount > 0
                        ? " Includes " + mpqCount + " patch MPQ(s) (" + FormatBytes(mpqBytes)
                          + ") such as Patch_D2.mpq — downloaded with the client (classic game MPQs come from setup)."
                        : string.Empty;

                    // A missing executable turns the offer into Install; otherwise the button
                    // offers Download Update.
                    if (firstRunInstall)
                    {
                        UpdateStatusText.Text = "Ready to install CalneTo.";
                        UpdateDetailText.Text = result.Updates.Count + " file(s), " + FormatBytes(updateBytes) + ". Click Install to download." + mpqSummary;
                        SetCheckUpdatesButtonLabel("INSTALL");
                    }
                    else
                    {
                        UpdateStatusText.Text = "Update available!";
                        UpdateDetailText.Text = result.Updates.Count + " file(s), " + FormatBytes(updateBytes) + ". Click Download Update to install." + mpqSummary;
                        SetCheckUpdatesButtonLabel("DOWNLOAD UPDATE");
                    }
                    PlayButton.IsEnabled = GameExecutableExists();
                    return;
                }

                // Cleared before applying, so a failed or cancelled apply does not leave a stale
                // result that would skip the next check.
                _pendingUpdateResult = null;

                UpdateStatusText.Text = firstRunInstall ? "Installing CalneTo..." : "Downloading required files...";
                // Apply reports through the same progress object, so the display switches between
                // the download and install stages as the reports arrive.
                await _updateService.ApplyAsync(_config, result, progress, _updateCancellation.Token);
                // Forces a full bar and the total byte count, whatever the last progress report
                // showed.
                SetTransferProgress(100, updateBytes, updateBytes, false);
                DownloadSpeedText.Text = "Complete";
                UpdateStatusText.Text = firstRunInstall ? "Install completed successfully." : "Update installed successfully.";
                UpdateDetailText.Text = result.Updates.Count + " file(s) updated and verified.";
                PlayButton.IsEnabled = GameExecutableExists();
                RefreshUpdateButtonForInstallState();
            }
            catch (OperationCanceledException)
            {
                // Reached from a Cancel click or from closing the window during the run.
                UpdateStatusText.Text = "Update cancelled.";
                UpdateDetailText.Text = "No unverified download was installed.";
                PlayButton.IsEnabled = GameExecutableExists();
            }
            catch (Exception ex)
            {
                Logger.Error("Update operation failed.", ex);
                string message = ex.GetBaseException().Message;
                UpdateStatusText.Text = "Unable to reach or validate the update server.";
                UpdateDetailText.Text = message;
                UpdateDetailText.ToolTip = "Manifest: " + (_config != null ? _config.ManifestUrl : "not configured") + "\r\n\r\n" + message;
                SetTransferProgress(0, 0, 0, false);
                DownloadSpeedText.Text = "Speed: —";
                // After a failure, Play is enabled only when the config allows playing without the
                // update server and the executable exists.
                PlayButton.IsEnabled = _config.AllowPlayWhenUpdateServerUnavailable && GameExecutableExists();
            }
            finally
            {
                // Clears the flag, restores the idle button label from the pending result and
                // install state, and disposes the token.
                _isUpdating = false;
                SetUpdateControls(false);
                RefreshUpdateButtonForInstallState();
                if (_updateCancellation != null)
                {
                    _updateCancellation.Dispose();
                    _updateCancellation = null;
                }
            }
        }

        /// <summary>
        /// Shows one progress report. The "Installing" stage counts files rather than bytes, the
        /// "Downloading" stage shows bytes and speed, and any other stage is shown as finished with
        /// its name in the speed slot. The percent is clamped to 0–100.
        /// </summary>
        private void UpdateProgressDisplay(UpdateProgressInfo progress)
        {
            if (progress == null)
            {
                return;
            }

            // Adds "..." to the stage name when a current file is reported.
            UpdateStatusText.Text = progress.Stage + (string.IsNullOrWhiteSpace(progress.CurrentFile) ? string.Empty : "...");
            double percent = Math.Max(0, Math.Min(100, progress.Percent));
            UpdateDetailText.Visibility = Visibility.Visible;

            // In this stage BytesCompleted and TotalBytes are file counts. The size text written
            // by SetTransferProgress is therefore replaced with, for example, "3 / 10 files".
            if (string.Equals(progress.Stage, "Installing", StringComparison.OrdinalIgnoreCase))
            {
                SetTransferProgress(percent, progress.BytesCompleted, progress.TotalBytes, false);
                TransferSizeText.Text = progress.BytesCompleted + " / " + progress.TotalBytes + " files";
                DownloadSpeedText.Text = "Installing";
                UpdateDetailText.Text = progress.CurrentFile ?? string.Empty;
                return;
            }

            // Only the download stage counts as a transfer, which keeps the existing size text
            // when the total is unknown.
            bool isTransfer = string.Equals(progress.Stage, "Downloading", StringComparison.OrdinalIgnoreCase);
            SetTransferProgress(percent, progress.BytesCompleted, progress.TotalBytes, isTransfer);

            // Speed is formatted like sizes. For example, 2,621,440 bytes per second shows "Speed:
            // 2.5 MB/s". A zero rate during a download shows "calculating".
            if (isTransfer && progress.BytesPerSecond > 0)
            {
                DownloadSpeedText.Text = "Speed: " + FormatBytes((long)progress.BytesPerSecond) + "/s";
            }
            else if (isTransfer)
            {
                DownloadSpeedText.Text = "Speed: calculating...";
            }
            else
            {
                // A stage other than download or install that reports a total fills the bar to
                // 100%.
                if (progress.TotalBytes > 0)
                {
                    SetTransferProgress(100, progress.TotalBytes, progress.TotalBytes, false);
                }
                DownloadSpeedText.Text = progress.Stage ?? string.Empty;
            }

            UpdateDetailText.Text = progress.CurrentFile ?? string.Empty;
        }

        /// <summary>
        /// Writes the bar, the "0.0%" text and the size text. Percent is clamped to 0–100 and a
        /// negative completed count is shown as 0. Size text appears only when the total is
        /// positive; while downloading with an unknown total, the previous size text is kept. The
        /// speed resets to a dash only when not downloading and at 0%.
        /// </summary>
        private void SetTransferProgress(double percent, long bytesCompleted, long totalBytes, bool downloading)
        {
            double safePercent = Math.Max(0, Math.Min(100, percent));
            UpdateProgressBar.Value = safePercent;
            UpdatePercentText.Text = safePercent.ToString("0.0") + "%";

            // For example, 524,288 of 2,097,152 bytes shows "512.0 KB / 2.0 MB".
            if (totalBytes > 0)
            {
                long completed = Math.Max(0, bytesCompleted);
                TransferSizeText.Text = FormatBytes(completed) + " / " + FormatBytes(totalBytes);
            }
            else if (!downloading)
            {
                TransferSizeText.Text = string.Empty;
            }

            // A reset to 0% outside a download clears any stale speed reading.
            if (!downloading && safePercent <= 0)
            {
                DownloadSpeedText.Text = "Speed: —";
            }
        }

        /// <summary>
        /// The button stays enabled in both states because it doubles as Cancel during a run.
        /// </summary>
        private void SetUpdateControls(bool updating)
        {
            CheckUpdatesButton.IsEnabled = true;
            if (updating)
            {
                SetCheckUpdatesButtonLabel("CANCEL");
                CheckUpdatesButton.ToolTip = "Cancel current update operation";
            }
            else
            {
                CheckUpdatesButton.ToolTip = "Check for client updates";
                RefreshUpdateButtonForInstallState();
            }
        }

        /// <summary>
        /// Maps an internal label key to the button caption. "CANCEL", or any key ending in "...",
        /// means cancel mode. When the executable is missing, every non-cancel key becomes Install.
        /// A blank key picks Install or Check for Updates. For example, "DOWNLOAD UPDATE" shows
        /// "Install" when the executable is missing and "Download Update" when it exists. Only the
        /// caption is set; the key is not stored.
        /// </summary>
        private void SetCheckUpdatesButtonLabel(string label)
        {
            bool cancelMode = string.Equals(label, "CANCEL", StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(label) && label.EndsWith("...", StringComparison.Ordinal));
            bool needsInstall = !GameExecutableExists();
            bool downloadMode = string.Equals(label, "DOWNLOAD UPDATE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(label, "INSTALL", StringComparison.OrdinalIgnoreCase);

            // A missing executable overrides the requested label, so the button cannot offer Check
            // for Updates or Download Update before the client is installed.
            if (needsInstall && !cancelMode)
            {
                label = "INSTALL";
                downloadMode = true;
            }

            // A blank key never means cancel, even though the first test could not match it.
            if (string.IsNullOrWhiteSpace(label))
            {
                if (needsInstall)
                {
                    label = "INSTALL";
                    downloadMode = true;
                }
                else
                {
                    label = "CHECK FOR UPDATES";
                }

                cancelMode = false;
            }

            string visible;
            if (cancelMode)
            {
                visible = "Cancel";
            }
            else if (string.Equals(label, "INSTALL", StringComparison.OrdinalIgnoreCase))
            {
                visible = "Install";
            }
            else if (downloadMode)
            {
                visible = "Download Update";
            }
            else
            {
                visible = "Check for Updates";
            }

            CheckUpdatesButton.Content = visible;
        }

        /// <summary>
        /// The idle label comes from install state and pending result: Install when the executable
        /// is missing, Download Update when a check left files pending, and Check for Updates
        /// otherwise.
        /// </summary>
        private void RefreshUpdateButtonForInstallState()
        {
            if (!GameExecutableExists())
            {
                SetCheckUpdatesButtonLabel("INSTALL");
                return;
            }

            // A result with a null or empty update list counts as nothing pending.
            bool hasPendingUpdate = _pendingUpdateResult != null
                && _pendingUpdateResult.Updates != null
                && _pendingUpdateResult.Updates.Count > 0;
            SetCheckUpdatesButtonLabel(hasPendingUpdate ? "DOWNLOAD UPDATE" : "CHECK FOR UPDATES");
        }

        /// <summary>
        /// Fetches the remote launcher state. It returns null when no status URL is configured or
        /// on any exception, so callers fall back to local settings. Remote gateway settings are
        /// written into _config in place and the displayed address is refreshed; this method does
        /// not save the config.
        /// </summary>
        private async Task<RemoteLauncherState> LoadRemoteLauncherStateAsync()
        {
            if (_config == null || string.IsNullOrWhiteSpace(_config.StatusUrl))
            {
                return null;
            }

            try
            {
                RemoteLauncherState remoteState = await _remoteLauncherService.FetchAsync(_config);
                // The address label changes only when ApplyGatewayConfiguration reports that it
                // applied something.
                if (remoteState != null && _remoteLauncherService.ApplyGatewayConfiguration(_config, remoteState))
                {
                    GatewayAddressRun.Text = _config.GatewayAddress;
                    Logger.Info("Remote gateway configuration applied: " + _config.GatewayAddress);
                }
                return remoteState;
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to load remote launcher configuration. Local fallback settings will be used.", ex);
                return null;
            }
        }

        /// <summary>
        /// Refreshes the status indicators. Every indicator, count and list is first reset to a
        /// checking or loading placeholder. The remote state is then fetched unless the caller
        /// passed one in, which can also update the gateway address. Any exception marks all three
        /// services offline and shows the exception message as the source.
        /// </summary>
        private async Task RefreshServerStatusAsync(RemoteLauncherState remoteState = null)
        {
            SetStatusVisual(GatewayDot, GatewayStatusText, null);
            SetStatusVisual(RealmDot, RealmStatusText, null);
            SetStatusVisual(GameDot, GameStatusText, null);
            DetailedGatewayText.Text = "checking...";
            DetailedRealmText.Text = "checking...";
            DetailedGameText.Text = "checking...";
            SetDetailedStatusText(DetailedGatewayStatusText, null);
            SetDetailedStatusText(DetailedRealmStatusText, null);
            SetDetailedStatusText(DetailedGameStatusText, null);
            DetailedUptimeText.Text = "Server uptime: loading...";
            StatusUsersCountText.Text = "Players: —";
            StatusGamesCountText.Text = "Games: —";
            StatusUsersHeaderText.Text = "USERS ONLINE";
            StatusGamesHeaderText.Text = "GAMES ONLINE";
            StatusUsersItemsControl.ItemsSource = new[] { CreateStatusMessage("Loading users...") };
            StatusGamesItemsControl.ItemsSource = new[] { CreateStatusMessage("Loading games...") };
            StatusSourceText.Text = "Refreshing live status...";

            try
            {
                // The startup call passes the state it already fetched; the Refresh button passes
                // null and triggers a new fetch here.
                if (remoteState == null)
                {
                    remoteState = await LoadRemoteLauncherStateAsync();
                }
                ServerStatus status = await _serverStatusService.CheckAsync(_config, remoteState);
                SetStatusVisual(GatewayDot, GatewayStatusText, status.GatewayOnline);
                SetStatusVisual(RealmDot, RealmStatusText, status.RealmOnline);
                SetStatusVisual(GameDot, GameStatusText, status.GameServerOnline);
                DetailedGatewayText.Text = _config.GatewayAddress + ":" + _config.GatewayPort;
                DetailedRealmText.Text = "Port " + _config.RealmPort;
                DetailedGameText.Text = "Port " + _config.GameServerPort;
                SetDetailedStatusText(DetailedGatewayStatusText, status.GatewayOnline);
                SetDetailedStatusText(DetailedRealmStatusText, status.RealmOnline);
                SetDetailedStatusText(DetailedGameStatusText, status.GameServerOnline);

                // Missing counts show "N/A" when no status URL is configured at all, and a dash
                // when one is configured but the feed gave no number.
                string playersText = status.PlayersOnline.HasValue
                    ? status.PlayersOnline.Value.ToString()
                    : (string.IsNullOrWhiteSpace(_config.StatusUrl) ? "N/A" : "—");
                string gamesText = status.GamesOnline.HasValue
                    ? status.GamesOnline.Value.ToString()
                    : (string.IsNullOrWhiteSpace(_config.StatusUrl) ? "N/A" : "—");
                PlayersOnlineText.Text = playersText;
                GamesOnlineText.Text = gamesText;
                StatusUsersCountText.Text = "Players: " + playersText;
                StatusGamesCountText.Text = "Games: " + gamesText;
                StatusUsersHeaderText.Text = "USERS ONLINE (" + playersText + ")";
                StatusGamesHeaderText.Text = "GAMES ONLINE (" + gamesText + ")";
                DetailedUptimeText.Text = "Server uptime: " + (string.IsNullOrWhiteSpace(status.PvpgnUptime) ? "not reported" : status.PvpgnUptime);

                // Users without a name are dropped, and each name goes through ExtractAccountName
                // to remove comma-separated metadata.
                var usersDisplay = (status.Users
                    .Where(user => user != null && !string.IsNullOrWhiteSpace(user.Name))
                    .Select(user => CreateStatusEntry(ExtractAccountName(user.Name), user.ClientTag))
                    .ToList());
                // An empty list gets a single message row instead of showing blank.
                if (usersDisplay.Count == 0)
                {
                    usersDisplay.Add(CreateStatusMessage("No users online"));
                }
                StatusUsersItemsControl.ItemsSource = usersDisplay;

                var gamesDisplay = (status.Games
                    .Where(game => game != null && !string.IsNullOrWhiteSpace(game.Name))
                    .Select(game => CreateStatusEntry(game.Name, game.ClientTag))
                    .ToList());
                if (gamesDisplay.Count == 0)
                {
                    gamesDisplay.Add(CreateStatusMessage("No games online"));
                }
                StatusGamesItemsControl.ItemsSource = gamesDisplay;
                // Shows either the feed's generation time in local time or a generic source label.
                StatusSourceText.Text = FormatStatusSource(status);
            }
            catch (Exception ex)
            {
                Logger.Error("Server status check failed.", ex);
                SetStatusVisual(GatewayDot, GatewayStatusText, false);
                SetStatusVisual(RealmDot, RealmStatusText, false);
                SetStatusVisual(GameDot, GameStatusText, false);
                DetailedGatewayText.Text = "unavailable";
                DetailedRealmText.Text = "unavailable";
                DetailedGameText.Text = "unavailable";
                SetDetailedStatusText(DetailedGatewayStatusText, false);
                SetDetailedStatusText(DetailedRealmStatusText, false);
                SetDetailedStatusText(DetailedGameStatusText, false);
                // Uses a null-conditional read because this branch can be reached when the config
                // failed to load.
                string offlineUserCount = string.IsNullOrWhiteSpace(_config?.StatusUrl) ? "N/A" : "—";
                PlayersOnlineText.Text = offlineUserCount;
                GamesOnlineText.Text = offlineUserCount;
                StatusUsersCountText.Text = "Players: " + offlineUserCount;
                StatusGamesCountText.Text = "Games: " + offlineUserCount;
                DetailedUptimeText.Text = "Server uptime: unavailable";
                StatusUsersItemsControl.ItemsSource = new[] { CreateStatusMessage("Status feed unavailable") };
                StatusGamesItemsControl.ItemsSource = new[] { CreateStatusMessage("Status feed unavailable") };
                StatusSourceText.Text = ex.Message;
            }
        }

        /// <summary>
        /// Takes the account name out of a comma-separated status entry by scanning from the last
        /// part backwards and returning the first part that is not metadata. For example,
        /// "CHAT,5,user01" returns "user01". If every part is metadata, such as "CHAT,5", the whole
        /// trimmed value is returned.
        /// </summary>
        private static string ExtractAccountName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Splitting a value with no comma gives one part, so a plain name is returned trimmed.
            string[] parts = value.Split(',');
            for (int i = parts.Length - 1; i >= 0; i--)
            {
                string candidate = parts[i].Trim();
                if (!string.IsNullOrWhiteSpace(candidate) && !IsStatusMetadataField(candidate))
                {
                    return candidate;
                }
            }

            // Fallback when every part looks like metadata.
            return value.Trim();
        }

        /// <summary>
        /// Decides whether a comma-separated part is metadata rather than an account name. It
        /// counts as metadata when blank, one of the listed four-letter client tags (any case), an
        /// integer, a string Version.TryParse accepts, or two or three letters only.
        /// </summary>
        private static bool IsStatusMetadataField(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            string token = value.Trim();
            // Upper-casing makes the tag match case-insensitive.
            switch (token.ToUpperInvariant())
            {
                case "CHAT":
                case "D2DV":
                case "D2XP":
                case "W2BN":
                case "DRTL":
                case "DSHR":
                case "SSHR":
                case "SEXP":
                case "SPAW":
                case "STAR":
                case "W3XP":
                case "WAR3":
                    return true;
            }

            // Whole numbers such as counts or ids are treated as metadata.
            int unused;
            if (int.TryParse(token, out unused))
            {
                return true;
            }

            Version unusedVersion;
            if (Version.TryParse(token, out unusedVersion))
            {
                return true;
            }

            // Short all-letter tokens such as "en" or "USA" are skipped. A real account name of
            // two or three letters is skipped as well.
            if (token.Length >= 2 && token.Length <= 3 && token.All(char.IsLetter))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a display row. The tag is trimmed and upper-cased, so the icon cache key and the
        /// asset file name use the same form.
        /// </summary>
        private StatusDisplayEntry CreateStatusEntry(string name, string clientTag)
        {
            string cleanName = (name ?? string.Empty).Trim();
            string normalizedTag = (clientTag ?? string.Empty).Trim().ToUpperInvariant();

            return new StatusDisplayEntry
            {
                DisplayName = cleanName,
                ClientTag = normalizedTag,
                Icon = LoadStatusIcon(normalizedTag)
            };
        }

        /// <summary>
        /// Message rows have no tag and no icon, so they show only text.
        /// </summary>
        private static StatusDisplayEntry CreateStatusMessage(string message)
        {
            return new StatusDisplayEntry
            {
                DisplayName = message,
                ClientTag = string.Empty,
                Icon = null
            };
        }

        /// <summary>
        /// Returns the icon for a client tag from "Assets/GameIcons/&lt;TAG&gt;.jpg". A blank tag
        /// returns null without touching the cache. Every looked-up tag is cached, including those
        /// with no image.
        /// </summary>
        private ImageSource LoadStatusIcon(string clientTag)
        {
            if (string.IsNullOrWhiteSpace(clientTag))
            {
                return null;
            }

            ImageSource cachedIcon;
            if (_statusIconCache.TryGetValue(clientTag, out cachedIcon))
            {
                return cachedIcon;
            }

            // The tag goes into the resource path unchanged, so the asset file name has to match
            // the upper-cased tag.
            BitmapImage icon = TryLoadPackImage("Assets/GameIcons/" + clientTag + ".jpg");
            _statusIconCache[clientTag] = icon;
            return icon;
        }

        /// <summary>
        /// Loads an image from the application's packed resources. Existence is checked first so a
        /// missing asset returns null without logging. Any other load failure is logged and also
        /// returns null.
        /// </summary>
        private static BitmapImage TryLoadPackImage(string relativeAssetPath)
        {
            try
            {
                if (!PackImageExists(relativeAssetPath))
                {
                    return null;
                }

                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole image during EndInit, so no resource stream stays open
                // afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.None;
                image.UriSource = new Uri("pack://application:,,,/" + relativeAssetPath.Replace('\\', '/'), UriKind.Absolute);
                image.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread, which suits a
                // shared cache.
                image.Freeze();
                return image;
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to load packed asset: " + relativeAssetPath, ex);
                return null;
            }
        }

        /// <summary>
        /// Tests whether a packed resource exists by opening its stream and disposing it at once. A
        /// null result or any exception, which WPF can raise for a missing pack resource, both
        /// count as absent.
        /// </summary>
        private static bool PackImageExists(string relativeAssetPath)
        {
            try
            {
                StreamResourceInfo resource = Application.GetResourceStream(
                    new Uri("pack://application:,,,/" + relativeAssetPath.Replace('\\', '/'), UriKind.Absolute));
                if (resource == null)
                {
                    return false;
                }

                // The stream is only needed as an existence test, so it is closed straight away.
                resource.Stream.Dispose();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the status source line. A parsable GeneratedUtc is shown as "Updated" plus local
        /// short date and time; anything else shows the generic feed label.
        /// </summary>
        private static string FormatStatusSource(ServerStatus status)
        {
            DateTime generatedUtc;
            if (!string.IsNullOrWhiteSpace(status.GeneratedUtc) &&
                DateTime.TryParse(status.GeneratedUtc, out generatedUtc))
            {
                // ToLocalTime treats a value with no zone as UTC, and leaves values already parsed
                // as local unchanged.
                return "Updated " + generatedUtc.ToLocalTime().ToString("g");
            }

            return "Live PHP status feed";
        }

        /// <summary>
        /// Maps a flag to the ONLINE or OFFLINE caption.
        /// </summary>
        private static string OnlineText(bool online)
        {
            return online ? "ONLINE" : "OFFLINE";
        }

        /// <summary>
        /// Sets a dot and label to one of three states: null for checking (neutral colour, no
        /// glow), true for online, false for offline, each with its own glow. Fresh brushes and
        /// effects are created on every call.
        /// </summary>
        private static void SetStatusVisual(Ellipse dot, TextBlock text, bool? online)
        {
            if (online == null)
            {
                dot.Fill = new SolidColorBrush(Color.FromRgb(88, 88, 88));
                dot.Effect = null;
                text.Text = "CHECKING";
                text.Foreground = new SolidColorBrush(Color.FromRgb(165, 165, 165));
            }
            else if (online.Value)
            {
                dot.Fill = new SolidColorBrush(Color.FromRgb(52, 178, 66));
                dot.Effect = new DropShadowEffect
                {
                    BlurRadius = 10,
                    ShadowDepth = 0,
                    Color = Color.FromRgb(77, 175, 54),
                    Opacity = 0.9
                };
                text.Text = "ONLINE";
                text.Foreground = new SolidColorBrush(Color.FromRgb(97, 204, 63));
            }
            else
            {
                dot.Fill = new SolidColorBrush(Color.FromRgb(164, 52, 42));
                dot.Effect = new DropShadowEffect
                {
                    BlurRadius = 8,
                    ShadowDepth = 0,
                    Color = Color.FromRgb(164, 52, 42),
                    Opacity = 0.75
                };
                text.Text = "OFFLINE";
                text.Foreground = new SolidColorBrush(Color.FromRgb(211, 92, 72));
            }
        }

        /// <summary>
        /// Uses the same three text states for the detailed labels, without a dot. A null TextBlock
        /// is ignored.
        /// </summary>
        private static void SetDetailedStatusText(TextBlock text, bool? online)
        {
            if (text == null)
            {
                return;
            }

            if (online == null)
            {
                text.Text = "CHECKING";
                text.Foreground = new SolidColorBrush(Color.FromRgb(165, 165, 165));
            }
            else if (online.Value)
            {
                text.Text = "ONLINE";
                text.Foreground = new SolidColorBrush(Color.FromRgb(97, 204, 63));
            }
            else
            {
                text.Text = "OFFLINE";
                text.Foreground = new SolidColorBrush(Color.FromRgb(211, 92, 72));
            }
        }

        /// <summary>
        /// Asks GamePathService with the current config each time, so every call reflects the file
        /// system at that moment.
        /// </summary>
        private bool GameExecutableExists()
        {
            return GamePathService.GameExecutableExists(_config);
        }

        /// <summary>
        /// While a run is active, the same button cancels it. Otherwise it installs when the
        /// executable is missing or a previous check left files pending, and only checks when
        /// neither is true.
        /// </summary>
        private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdating)
            {
                if (_updateCancellation != null)
                {
                    _updateCancellation.Cancel();
                }
                return;
            }

            bool needsInstall = !GameExecutableExists();
            bool hasPendingUpdate = _pendingUpdateResult != null
                && _pendingUpdateResult.Updates != null
                && _pendingUpdateResult.Updates.Count > 0;
            // For example, after a check-only run stored three pending files, the next click
            // passes true and downloads them.
            bool installUpdates = needsInstall || hasPendingUpdate;

            await RunUpdateAsync(false, installUpdates);
        }

        /// <summary>
        /// Repair forces full verification and installs whatever fails. If a run is already active,
        /// RunUpdateAsync returns without doing anything.
        /// </summary>
        private async void RepairButton_Click(object sender, RoutedEventArgs e)
        {
            await RunUpdateAsync(true, true);
        }

        /// <summary>
        /// Starts the game. The click is ignored during an update. The order is: save the UI
        /// settings, refresh the remote state (which may change the gateway), check client
        /// integrity, set the gateway, move the updater files aside, launch, then close or
        /// minimize. Any exception is logged and shown.
        /// </summary>
        private async void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdating)
            {
                return;
            }

            try
            {
                // Persists the chosen graphics mode and aspect setting, then saves once more with
                // the aspect flag, so the game starts with what the controls show.
                ApplyGraphicsMode(GetSelectedGraphicsMode(), true);
                _config.PreserveAspectRatio = IsLetterboxAspectSelected();
                ConfigService.Save(_config);
                // The result is discarded; the call is made for its side effect of applying any
                // remote gateway settings before the gateway is written below.
                await LoadRemoteLauncherStateAsync();

                string gameRoot = GamePathService.ResolveGameRoot(_config);

                // Treated as enabled unless the config explicitly holds false. A failed integrity
                // check stops the launch and lists the missing files.
                if (_config.RequireClientIntegrity != false)
                {
                    ClientIntegrityResult integrity = _clientProtection.CheckClientIntegrity(gameRoot);
                    if (!integrity.Ok)
                    {
                        MessageBox.Show(integrity.Summary + "\r\n\r\nMissing: " + string.Join(", ", integrity.MissingFiles),
                            "Unable to Launch", MessageBoxButton.OK, MessageBoxImage.Stop);
                        return;
                    }
                }

                if (_config.SelectGatewayBeforeLaunch)
                {
                    _gatewayService.EnsureCalneToGateway(_config, true);
                }

                // Same rule: the updater quarantine runs unless it is explicitly disabled. Moved
                // files are logged by name.
                if (_config.QuarantineBlizzardUpdater != false)
                {
                    QuarantineResult quarantine = _clientProtection.QuarantineBlizzardUpdater(gameRoot);
                    if (quarantine.MovedFiles != null && quarantine.MovedFiles.Count > 0)
                    {
                        Logger.Info("Quarantined updater files: " + string.Join(", ", quarantine.MovedFiles));
                    }
                }

                // Launch can return null. No watchers are attached then, but the window still
                // closes or minimizes.
                Process gameProcess = _gameLaunchService.Launch(_config);
                if (gameProcess != null)
                {
                    if (_config.BlockBlizzardUpdaterProcess != false)
                    {
                        _clientProtection.WatchGameAndBlockUpdater(gameProcess);
                    }
                    GameProcessCleanup.WatchAndReap(gameProcess);
                }

                // Closing depends on CloseAfterLaunch; otherwise the window is only minimized.
                if (_config.CloseAfterLaunch)
                {
                    Close();
                }
                else
                {
                    WindowState = WindowState.Minimized;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to start Diablo II.", ex);
                MessageBox.Show(ex.Message, "Unable to Launch", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows install warnings at startup unless the user suppressed them. When the user ticks
        /// the suppress option in the dialog, the preference is saved. Any failure is only logged,
        /// so startup continues.
        /// </summary>
        private void ShowInstallHealthWarnings(string gameRoot)
        {
            try
            {
                if (_config != null && _config.SuppressInstallHealthWarnings)
                {
                    return;
                }

                InstallHealthReport report = _clientProtection.InspectInstallHealth(gameRoot, _config);
                if (report.Warnings == null || report.Warnings.Count == 0)
                {
                    return;
                }

                Logger.Info("Install health warnings: " + string.Join(" | ", report.Warnings));
                bool suppressFuture;
                // A modal dialog that lists the warnings and returns whether the user asked not to
                // see them again.
                InstallHealthDialog.Show(
                    this,
                    report.Warnings.ToArray(),
                    out suppressFuture);
                if (suppressFuture && _config != null)
                {
                    _config.SuppressInstallHealthWarnings = true;
                    ConfigService.Save(_config);
                    Logger.Info("Install health warnings suppressed by user preference.");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Install health check failed.", ex);
            }
        }

        /// <summary>
        /// Switching to Home also reloads the news feed.
        /// </summary>
        private async void HomeButton_Click(object sender, RoutedEventArgs e)
        {
            ShowCenterPanel(HomeContent);
            await LoadNewsAsync();
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            ShowCenterPanel(SettingsContent);
        }

        private void StatusButton_Click(object sender, RoutedEventArgs e)
        {
            ShowCenterPanel(StatusContent);
        }

        /// <summary>
        /// Shows exactly the requested panel and hides the other two; a panel that is not one of
        /// the three leaves all of them hidden.
        /// </summary>
        private void ShowCenterPanel(UIElement panel)
        {
            HomeContent.Visibility = ReferenceEquals(panel, HomeContent) ? Visibility.Visible : Visibility.Collapsed;
            SettingsContent.Visibility = ReferenceEquals(panel, SettingsContent) ? Visibility.Visible : Visibility.Collapsed;
            StatusContent.Visibility = ReferenceEquals(panel, StatusContent) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ArmoryButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(_config.ArmoryUrl);
        }

        private void LadderButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(_config.LadderUrl);
        }

        private void WebsiteButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(_config.WebsiteUrl);
        }

        private void DiscordButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(_config.DiscordUrl);
        }

        /// <summary>
        /// Opens the link's own URI, or the GamePathService shop URL when the event has none.
        /// Setting Handled stops the framework's own navigation.
        /// </summary>
        private void BattleNetClassicLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            OpenUrl(e.Uri != null ? e.Uri.AbsoluteUri : GamePathService.BattleNetClassicShopUrl);
            e.Handled = true;
        }

        /// <summary>
        /// Priority: the link's URI, then the configured website URL, then the built-in default.
        /// </summary>
        private void WebsiteSetupLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            string url = _config != null && !string.IsNullOrWhiteSpace(_config.WebsiteUrl)
                ? _config.WebsiteUrl
                : "https://classic-launcher.example/";
            if (e.Uri != null)
            {
                url = e.Uri.AbsoluteUri;
            }

            OpenUrl(url);
            e.Handled = true;
        }

        /// <summary>
        /// Starts Uninstall.exe from the game root after confirmation, then shuts the launcher
        /// down. A missing uninstaller shows an information message and stops. A start failure is
        /// logged and shown.
        /// </summary>
        private void UninstallCalneToButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string gameRoot = GamePathService.ResolveGameRoot(_config);
                string uninstaller = System.IO.Path.Combine(gameRoot, "Uninstall.exe");
                if (!System.IO.File.Exists(uninstaller))
                {
                    MessageBox.Show(
                        this,
                        "Uninstall.exe was not found in:\r\n" + gameRoot + "\r\n\r\nInstall CalneTo with Setup.exe to register uninstall support.",
                        "Uninstall CalneTo",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                MessageBoxResult confirm = MessageBox.Show(
                    this,
                    "Uninstall CalneTo from:\r\n" + gameRoot + "\r\n\r\nThe launcher will close, then uninstall will remove CalneTo files, shortcuts, and Add/Remove Programs. Your Diablo II Classic install is not affected.\r\n\r\nContinue?",
                    "Uninstall CalneTo",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes)
                {
                    return;
                }

                // This process's id goes to the uninstaller after /wait-pid, followed by Shutdown.
                int pid = Process.GetCurrentProcess().Id;
                Process.Start(new ProcessStartInfo
                {
                    FileName = uninstaller,
                    Arguments = "/uninstall /confirmed /wait-pid " + pid,
                    WorkingDirectory = gameRoot,
                    UseShellExecute = true
                });

                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to start CalneTo uninstall.", ex);
                MessageBox.Show(this, "Could not start Uninstall.exe:\r\n" + ex.GetBaseException().Message,
                    "Uninstall CalneTo", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows the classic-install hint only when the required MPQ archives are missing, and then
        /// also makes the detail text visible. A null hint element makes this a no-op.
        /// </summary>
        private void RefreshBattleNetClassicHint(string gameRoot)
        {
            if (BattleNetClassicHintText == null)
            {
                return;
            }

            bool mpqsMissing = !GamePathService.HasRequiredMpqs(gameRoot);
            BattleNetClassicHintText.Visibility = mpqsMissing ? Visibility.Visible : Visibility.Collapsed;
            if (mpqsMissing)
            {
                UpdateDetailText.Visibility = Visibility.Visible;
            }
        }

        private async void RefreshStatusButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshServerStatusAsync();
        }

        /// <summary>
        /// Copies every settings control into the config and saves once. The graphics mode is
        /// applied with persist false because the single Save below covers it. A save error is
        /// logged and shown.
        /// </summary>
        private void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyGraphicsMode(GetSelectedGraphicsMode(), false);
            _config.PreserveAspectRatio = IsLetterboxAspectSelected();
            _config.AutoCheckForUpdates = AutoUpdateCheckBox.IsChecked == true;
            // Automatic installing is always switched off here, whatever was stored before.
            _config.AutoInstallUpdates = false;
            _config.CloseAfterLaunch = CloseAfterLaunchCheckBox.IsChecked == true;

            try
            {
                ConfigService.Save(_config);
                MessageBox.Show("Launcher settings were saved.", "CalneTo Launcher", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to save launcher settings.", ex);
                MessageBox.Show(ex.Message, "Settings Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Applies and saves a mode picked in the combo box. It returns early during programmatic
        /// sync, before the combo field is assigned, and for items without a Tag.
        /// </summary>
        private void GraphicsModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingGraphicsUi || GraphicsModeComboBox == null)
            {
                return;
            }

            ComboBoxItem item = GraphicsModeComboBox.SelectedItem as ComboBoxItem;
            if (item == null || item.Tag == null)
            {
                return;
            }

            ApplyGraphicsMode(item.Tag.ToString(), true);
        }

        /// <summary>
        /// Both radio buttons share this handler; the mode is read from the windowed radio rather
        /// than from the sender.
        /// </summary>
        private void GraphicsModeRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (_syncingGraphicsUi)
            {
                return;
            }

            string mode = GlideWindowedModeRadioButton != null && GlideWindowedModeRadioButton.IsChecked == true
                ? "Windowed"
                : "GlideFullscreen";
            ApplyGraphicsMode(mode, true);
        }

        /// <summary>
        /// Saves the aspect choice as soon as it changes; a failed save is only logged.
        /// </summary>
        private void AspectModeRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (_syncingGraphicsUi)
            {
                return;
            }

            _config.PreserveAspectRatio = IsLetterboxAspectSelected();
            try
            {
                ConfigService.Save(_config);
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to save aspect mode.", ex);
            }
        }

        /// <summary>
        /// Sets GraphicsMode and WindowedMode together from one normalized value and moves the
        /// controls to match. With persist true it saves at once, and a save failure is only
        /// logged.
        /// </summary>
        private void ApplyGraphicsMode(string mode, bool persist)
        {
            // The windowed flag passed here is false, so only the mode string decides the result.
            string normalizedMode = GraphicsProfileService.NormalizeMode(mode, false);
            _config.GraphicsMode = normalizedMode;
            _config.WindowedMode = string.Equals(normalizedMode, "Windowed", StringComparison.OrdinalIgnoreCase);
            SyncGraphicsModeUi(normalizedMode);

            if (!persist)
            {
                return;
            }

            try
            {
                ConfigService.Save(_config);
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to save graphics mode.", ex);
            }
        }

        /// <summary>
        /// Sets the radio buttons and the combo box from a mode without triggering their handlers.
        /// The sync flag is reset in finally even if a control throws.
        /// </summary>
        private void SyncGraphicsModeUi(string graphicsMode)
        {
            _syncingGraphicsUi = true;
            try
            {
                bool windowed = string.Equals(graphicsMode, "Windowed", StringComparison.OrdinalIgnoreCase);
                GlideFullscreenModeRadioButton.IsChecked = !windowed;
                GlideWindowedModeRadioButton.IsChecked = windowed;

                string comboTag = windowed ? "Windowed" : "GlideFullscreen";
                // Selects the first item whose Tag matches, ignoring case. If none matches, the
                // current selection is kept.
                foreach (ComboBoxItem item in GraphicsModeComboBox.Items)
                {
                    if (item.Tag != null && string.Equals(item.Tag.ToString(), comboTag, StringComparison.OrdinalIgnoreCase))
                    {
                        GraphicsModeComboBox.SelectedItem = item;
                        break;
                    }
                }
            }
            finally
            {
                _syncingGraphicsUi = false;
            }
        }

        /// <summary>
        /// Sets both aspect radios under the same sync flag so AspectModeRadio_Checked does not
        /// save during load.
        /// </summary>
        private void SyncAspectModeUi(bool preserveAspectRatio)
        {
            _syncingGraphicsUi = true;
            try
            {
                AspectLetterboxRadioButton.IsChecked = preserveAspectRatio;
                AspectFillRadioButton.IsChecked = !preserveAspectRatio;
            }
            finally
            {
                _syncingGraphicsUi = false;
            }
        }

        private bool IsLetterboxAspectSelected()
        {
            return AspectLetterboxRadioButton != null && AspectLetterboxRadioButton.IsChecked == true;
        }

        /// <summary>
        /// Priority: the windowed radio, then the fullscreen radio, then the combo box item's Tag,
        /// and finally "GlideFullscreen".
        /// </summary>
        private string GetSelectedGraphicsMode()
        {
            if (GlideWindowedModeRadioButton != null && GlideWindowedModeRadioButton.IsChecked == true)
            {
                return "Windowed";
            }

            if (GlideFullscreenModeRadioButton != null && GlideFullscreenModeRadioButton.IsChecked == true)
            {
                return "GlideFullscreen";
            }

            ComboBoxItem item = GraphicsModeComboBox != null ? GraphicsModeComboBox.SelectedItem as ComboBoxItem : null;
            if (item != null && item.Tag != null)
            {
                return item.Tag.ToString();
            }

            return "GlideFullscreen";
        }

        /// <summary>
        /// Opens the graphics wrapper configuration through the service; errors are logged and
        /// shown.
        /// </summary>
        private void ConfigureGlideButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _graphicsProfileService.OpenGlideConfiguration();
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to open Glide wrapper settings.", ex);
                MessageBox.Show(ex.Message, "Graphics Settings", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the game folder through the shell's default handler for folders.
        /// </summary>
        private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            string gameRoot = GamePathService.ResolveGameRoot(_config);
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = gameRoot,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to open the game folder.", ex);
                MessageBox.Show(ex.Message, "Unable to Open Folder", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens a URL through the shell's default handler. A blank URL shows a "not configured"
        /// message instead. A start failure is logged and shown.
        /// </summary>
        private static void OpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                MessageBox.Show("This page has not been configured yet.", "CalneTo Launcher", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to open URL: " + url, ex);
                MessageBox.Show(ex.Message, "Unable to Open Page", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or reaches TB. Bytes are shown without
        /// decimals and larger units with one decimal, using the current culture's separator. For
        /// example, 1023 shows "1023 B", 1536 shows "1.5 KB", and a negative input shows "0 B".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = Math.Max(0, bytes);
            int unitIndex = 0;

            while (value >= 1024 && unitIndex < units.Length - 1)
            {
                value /= 1024;
                unitIndex++;
            }

            // The last unit caps the loop, so very large values stay in TB with a large number.
            return value.ToString(unitIndex == 0 ? "0" : "0.0") + " " + units[unitIndex];
        }

        /// <summary>
        /// Double-clicking the header toggles between maximized and normal; a single press with the
        /// left button down drags the window.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            }
            else if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
