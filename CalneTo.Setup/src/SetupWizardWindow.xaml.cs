/*
 * Runs a WPF setup wizard. It steps through Welcome, Install and Mpq pages, with a side NeedGame
 * page, and then installs on the Finish page. ShowPage is the single page switch: it sets which
 * panel is visible, which buttons are enabled, the header text and the sidebar. Next_Click checks
 * each page's input, and from Mpq or NeedGame it calls FinishAsync. FinishAsync creates the
 * folder, copies the launcher payload and the MPQs, saves the config, downloads client files,
 * registers the install and moves a shared progress value through fixed bands. _busy blocks
 * navigation during that run, _installCts lets Cancel stop it, and SetupCompleted turns Finish
 * into a Close button that starts the installed launcher.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CalneTo.Launcher.Models;
using CalneTo.Launcher.Services;
using CalneTo.Setup.Services;
using WinForms = System.Windows.Forms;

namespace CalneTo.Setup;

public partial class SetupWizardWindow : Window
{
    /// <summary>
    /// The five panels; NeedGame is a side branch of the Mpq step and shares its sidebar slot.
    /// </summary>
    private enum WizardPage
    {
        Welcome,
        Install,
        Mpq,
        NeedGame,
        Finish,
    }

    /// <summary>
    /// Falls back to a default config when the caller passes null; GameRoot is written only after
    /// the MPQs are verified in the install folder.
    /// </summary>
    private readonly LauncherConfig _config;
    private readonly UpdateService _updateService = new();
    /// <summary>
    /// Bound to ActivityList in the constructor; AppendActivity keeps at most 200 entries.
    /// </summary>
    private readonly ObservableCollection<string> _activityLines = new();

    /// <summary>
    /// Sidebar colours that SetNavState uses for active, done and pending steps.
    /// </summary>
    private readonly SolidColorBrush _accentBrush = new(Color.FromRgb(111, 186, 58));
    private readonly SolidColorBrush _mutedDotBrush = new(Color.FromRgb(58, 66, 76));
    private readonly SolidColorBrush _textBrush = new(Color.FromRgb(232, 236, 241));
    private readonly SolidColorBrush _mutedTextBrush = new(Color.FromRgb(139, 148, 158));
    private readonly SolidColorBrush _activeNavBg = new(Color.FromRgb(26, 42, 22));

    /// <summary>
    /// Current page; Next_Click and Back_Click branch on it.
    /// </summary>
    private WizardPage _page = WizardPage.Welcome;
    /// <summary>
    /// True from the start of FinishAsync until it returns on any path; the navigation handlers
    /// ignore clicks while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Non-null only while FinishAsync runs, because its finally block disposes and clears it;
    /// Cancel_Click cancels through it.
    /// </summary>
    private CancellationTokenSource? _installCts;
    /// <summary>
    /// Remembers the last file named in an update progress report, so repeated reports for one file
    /// log a single line.
    /// </summary>
    private string _lastLoggedFile = string.Empty;

    /// <summary>
    /// Reset to false when FinishAsync starts and set to true only after registration succeeds.
    /// </summary>
    public bool SetupCompleted { get; private set; }

    /// <summary>
    /// Last clamped percent, kept so the fill bar can be redrawn when the window resizes or loads.
    /// </summary>
    private double SetupProgressBarValue { get; set; }

    public SetupWizardWindow(LauncherConfig config)
    {
        _config = config ?? LauncherConfig.CreateDefault();
        InitializeComponent();
        ActivityList.ItemsSource = _activityLines;
        AppendActivity("Setup ready.");
        // Uses the normalized saved GameRoot if there is one, otherwise the suggested default.
        var defaultRoot = string.IsNullOrWhiteSpace(_config.GameRoot)
            ? GamePathService.DefaultGameRootSuggestion()
            : GamePathService.NormalizeDirectory(_config.GameRoot!);
        InstallPathTextBox.Text = defaultRoot;
        // Prefills the MPQ source only when a Classic install is detected; otherwise the textbox
        // keeps its initial value.
        var detected = GamePathService.TryDetectClassicInstallPath();
        if (!string.IsNullOrWhiteSpace(detected))
        {
            MpqSourceTextBox.Text = detected;
        }

        // The fill width is set in pixels from the track's width, so it must be recomputed
        // whenever that width changes.
        SizeChanged += (_, _) => UpdateProgressFill(SetupProgressBarValue);
        // Before the window loads, the track may have no width yet, so the fill is redrawn once
        // layout exists.
        Loaded += (_, _) => UpdateProgressFill(SetupProgressBarValue);
        ShowPage(WizardPage.Welcome);
    }

    private void ShowPage(WizardPage page)
    {
        _page = page;
        PageWelcome.Visibility = page == WizardPage.Welcome ? Visibility.Visible : Visibility.Collapsed;
        PageInstall.Visibility = page == WizardPage.Install ? Visibility.Visible : Visibility.Collapsed;
        PageMpq.Visibility = page == WizardPage.Mpq ? Visibility.Visible : Visibility.Collapsed;
        PageNeedGame.Visibility = page == WizardPage.NeedGame ? Visibility.Visible : Visibility.Collapsed;
        PageFinish.Visibility = page == WizardPage.Finish ? Visibility.Visible : Visibility.Collapsed;

        // Back has no target from Welcome or Finish; the Finish case below overrides these
        // settings again.
        BackButton.IsEnabled = !_busy && page != WizardPage.Welcome && page != WizardPage.Finish;
        CancelButton.IsEnabled = !_busy;
        NextButton.IsEnabled = !_busy || page == WizardPage.Finish;

        UpdateSidebar(page);
        switch (page)
        {
            case WizardPage.Welcome:
                StepTitleText.Text = "Welcome";
                StepHintText.Text = "A short setup before you play.";
                NextButton.Content = "Next";
                break;
            case WizardPage.Install:
                StepTitleText.Text = "Install folder";
                StepHintText.Text = "Pick a dedicated folder for CalneTo.";
                NextButton.Content = "Next";
                break;
            case WizardPage.Mpq:
                StepTitleText.Text = "Diablo II MPQs";
                StepHintText.Text = "Copy Classic data files into your CalneTo folder.";
                NextButton.Content = "Next";
                // Entering the page rebuilds the checklist from whatever is in the source box now.
                RefreshMpqStatus();
                break;
            case WizardPage.NeedGame:
                StepTitleText.Text = "Diablo II required";
                StepHintText.Text = "CalneTo cannot supply the original game data.";
                NextButton.Content = "I installed Classic — retry";
                NeedGameDetailText.Text =
                    $"Required Classic MPQs: {string.Join(", ", GamePathService.RequiredMpqFiles)}\r\n" +
                    "Ignored (not needed): Patch_D2.mpq and LoD expansion (d2xp) MPQs.";
                break;
            case WizardPage.Finish:
                // Finish has two states: "Working…" with Next disabled while installing, then
                // "Close" once SetupCompleted is true.
                StepTitleText.Text = SetupCompleted ? "Finish" : "Download client";
                StepHintText.Text = SetupCompleted
                    ? "You're ready to launch CalneTo."
                    : "Copying MPQs and downloading client files.";
                NextButton.Content = SetupCompleted ? "Close" : "Working…";
                NextButton.IsEnabled = SetupCompleted;
                BackButton.IsEnabled = false;
                // FinishAsync calls ShowPage with _busy already true, so Cancel is disabled here
                // and FinishAsync re-enables it right after.
                CancelButton.IsEnabled = !SetupCompleted && !_busy;
                break;
        }
    }

    private void UpdateSidebar(WizardPage page)
    {
        // Finish maps to the Client step (3) while working and to Done (4) once complete, which
        // marks every earlier step as done.
        int active = page switch
        {
            WizardPage.Welcome => 0,
            WizardPage.Install => 1,
            WizardPage.Mpq => 2,
            WizardPage.NeedGame => 2,
            WizardPage.Finish => SetupCompleted ? 4 : 3,
            _ => 0,
        };

        SetNavState(NavWelcome, NavWelcomeTitle, DotWelcome, 0, active);
        SetNavState(NavInstall, NavInstallTitle, DotInstall, 1, active);
        SetNavState(NavMpq, NavMpqTitle, DotMpq, 2, active);
        SetNavState(NavClient, NavClientTitle, DotClient, 3, active);
        SetNavState(NavDone, NavDoneTitle, DotDone, 4, active);
    }

    /// <summary>
    /// A step whose index is below the active one is drawn as done, with normal text and an accent
    /// dot; the active step also gets a background and semibold title; later steps are muted.
    /// Example: active 2 gives steps 0 and 1 done, step 2 highlighted, steps 3 and 4 muted.
    /// </summary>
    private void SetNavState(Border nav, TextBlock title, System.Windows.Shapes.Ellipse dot, int index, int active)
    {
        bool isActive = index == active;
        bool isDone = index < active;
        nav.Background = isActive ? _activeNavBg : Brushes.Transparent;
        title.FontWeight = isActive ? FontWeights.SemiBold : FontWeights.Normal;
        title.Foreground = (isActive || isDone) ? _textBrush : _mutedTextBrush;
        dot.Fill = isActive || isDone ? _accentBrush : _mutedDotBrush;
    }

    private void RefreshMpqStatus()
    {
        // Trimmed, so a source made only of spaces counts as empty.
        string source = (MpqSourceTextBox.Text ?? string.Empty).Trim();
        var checklist = GamePathService.GetRequiredMpqChecklist(source);
        // The checklist is bound even when the folder is empty or missing, so the list always
        // matches the current text.
        MpqChecklist.ItemsSource = checklist;

        // An empty or nonexistent folder skips counting and hides the ignored-files line.
        if (string.IsNullOrWhiteSpace(source) || !Directory.Exists(source))
        {
            MpqStatusText.Text = "No folder selected yet.";
            MpqIgnoredText.Visibility = Visibility.Collapsed;
            return;
        }

        int found = 0;
        foreach (var item in checklist)
        {
            if (item.Present)
            {
                found++;
            }
        }

        // Three messages: none found, all found, or a partial count. For example, 2 present out of
        // a 3-item checklist shows "Found 2 of 3".
        if (found == 0)
        {
            MpqStatusText.Text = "No required Classic MPQs found in that folder.";
        }
        else if (found == checklist.Count)
        {
            MpqStatusText.Text = $"All {found} required Classic MPQs found. Ready to copy.";
        }
        else
        {
            MpqStatusText.Text = $"Found {found} of {checklist.Count} required Classic MPQs.";
        }

        // Extra files are only reported here; the copy step never picks them up.
        var ignored = GamePathService.FindIgnoredMpqsPresent(source);
        if (ignored.Count > 0)
        {
            MpqIgnoredText.Text = "Also present (ignored, not copied): " + string.Join(", ", ignored);
            MpqIgnoredText.Visibility = Visibility.Visible;
        }
        else
        {
            MpqIgnoredText.Visibility = Visibility.Collapsed;
        }
    }

    private void MpqSourceTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The constructor sets MpqSourceTextBox.Text before the window has loaded; those early
        // changes are skipped because ShowPage(Mpq) refreshes the status when the page is entered.
        if (!IsLoaded)
        {
            return;
        }

        RefreshMpqStatus();
    }

    private void BrowseInstall_Click(object sender, RoutedEventArgs e)
    {
        var picked = BrowseForFolder(
            "Choose a CalneTo install folder",
            InstallPathTextBox.Text);
        if (!string.IsNullOrWhiteSpace(picked))
        {
            InstallPathTextBox.Text = picked;
        }
    }

    private void BrowseMpqSource_Click(object sender, RoutedEventArgs e)
    {
        var picked = BrowseForFolder(
            "Choose your Diablo II Classic install folder",
            MpqSourceTextBox.Text);
        if (!string.IsNullOrWhiteSpace(picked))
        {
            MpqSourceTextBox.Text = picked;
            RefreshMpqStatus();
        }
    }

    /// <summary>
    /// Opens a WinForms folder picker. It starts in initialPath only when that folder exists and
    /// returns null on cancel, so callers leave their textbox unchanged.
    /// </summary>
    private static string? BrowseForFolder(string description, string? initialPath)
    {
        using var dialog = new WinForms.FolderBrowserDialog
        {
            Description = description,
            ShowNewFolderButton = true,
        };

        if (!string.IsNullOrWhiteSpace(initialPath) && Directory.Exists(initialPath))
        {
            dialog.SelectedPath = initialPath;
        }

        return dialog.ShowDialog() == WinForms.DialogResult.OK
            ? dialog.SelectedPath
            : null;
    }

    private void OpenBattleNet_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = GamePathService.BattleNetClassicShopUrl,
                UseShellExecute = true,
            });
            AppendActivity("Opened Battle.net Classic page.");
        }
        catch (Exception ex)
        {
            Logger.Error("Unable to open the Battle.net Classic page.", ex);
            // If launching fails, the URL is shown so the user can open it by hand.
            MessageBox.Show(this, "Could not open the browser. Visit:\r\n" + GamePathService.BattleNetClassicShopUrl, "CalneTo Setup", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
    }

    private void NoMpqsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // Moves straight to NeedGame without checking the source folder.
        AppendActivity("No Classic install selected — Battle.net required.");
        ShowPage(WizardPage.NeedGame);
    }

    private void BackToMpq_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        ShowPage(WizardPage.Mpq);
    }

    /// <summary>
    /// While installing, Cancel only signals cancellation; FinishAsync's catch then returns to the
    /// Mpq page. When idle, it closes the window.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            _installCts?.Cancel();
            return;
        }

        Close();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // Only Install, Mpq and NeedGame have a previous page; on other pages this does nothing.
        if (_page == WizardPage.Install)
        {
            ShowPage(WizardPage.Welcome);
        }
        else if (_page == WizardPage.Mpq)
        {
            ShowPage(WizardPage.Install);
        }
        else if (_page == WizardPage.NeedGame)
        {
            ShowPage(WizardPage.Mpq);
        }
    }

    /// <summary>
    /// An async void event handler. The completed-Finish case is checked before _busy, so Close
    /// starts the installed launcher and then closes the window.
    /// </summary>
    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_page == WizardPage.Finish && SetupCompleted)
        {
            TryLaunchInstalledLauncher();
            Close();
            return;
        }

        if (_busy)
        {
            return;
        }

        if (_page == WizardPage.Welcome)
        {
            ShowPage(WizardPage.Install);
            return;
        }

        if (_page == WizardPage.Install)
        {
            // A null or empty result means the path is valid; otherwise the message is shown and
            // the wizard stays on Install.
            string? installError = GamePathService.ValidateGameRootCandidate(InstallPathTextBox.Text);
            if (!string.IsNullOrEmpty(installError))
            {
                InstallPathErrorText.Text = installError;
                InstallPathErrorText.Visibility = Visibility.Visible;
                return;
            }

            InstallPathErrorText.Visibility = Visibility.Collapsed;
            AppendActivity($"Install folder: {GamePathService.NormalizeDirectory(InstallPathTextBox.Text)}");
            ShowPage(WizardPage.Mpq);
            return;
        }

        // The NeedGame "retry" button comes here too, so it repeats the Mpq checks and either
        // continues or shows NeedGame again.
        if (_page == WizardPage.Mpq || _page == WizardPage.NeedGame)
        {
            string source = (MpqSourceTextBox.Text ?? string.Empty).Trim();
            var present = GamePathService.FindPresentMpqs(source);
            // Without any required MPQ in the source, there is nothing to copy, so the user is
            // sent to NeedGame.
            if (present.Count == 0)
            {
                ShowPage(WizardPage.NeedGame);
                return;
            }

            // A partial set needs confirmation; answering No keeps the user on the current page.
            var missing = GamePathService.GetMissingMpqs(source);
            if (missing.Count > 0)
            {
                var warn = MessageBox.Show(
                    this,
                    "Some MPQs are missing from that folder:\r\n" + string.Join("\r\n", missing) +
                    "\r\n\r\nCopy the ones that were found anyway?",
                    "CalneTo Setup",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Exclamation);
                if (warn != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // FinishAsync catches its own exceptions, so awaiting it here does not bring failures
            // into the event handler.
            await FinishAsync();
        }
    }

    /// <summary>
    /// Progress bands: 0–3 folder, 3–12 launcher payload, 12–34 MPQs, 36 config, 38–93 client
    /// update, 94 registration, 100 done. Cancellation or failure returns to Mpq; MPQs still
    /// missing after the copy go to NeedGame.
    /// </summary>
    private async Task FinishAsync()
    {
        // _busy is set before ShowPage so the Finish page opens in its working state with
        // navigation disabled.
        _busy = true;
        SetupCompleted = false;
        _installCts = new CancellationTokenSource();
        ShowPage(WizardPage.Finish);

        var cancellationToken = _installCts.Token;
        FinishStatusText.Text = "Installing CalneTo…";
        FinishDetailText.Text = string.Empty;
        SetProgress(0, "Preparing…");
        // Re-enables Cancel after ShowPage disabled it because _busy was true.
        CancelButton.Content = "Cancel";
        CancelButton.IsEnabled = true;

        try
        {
            string installRoot = GamePathService.NormalizeDirectory(InstallPathTextBox.Text);
            string source = GamePathService.NormalizeDirectory(MpqSourceTextBox.Text);
            // A null payload path becomes empty and throws below; the general catch turns that
            // into the "Setup failed" message.
            string payloadDirectory = InstallerService.ResolveLauncherPayloadDirectory() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(payloadDirectory))
            {
                throw new DirectoryNotFoundException(
                    "The launcher payload is missing from this Setup package.\r\n" +
                    "Rebuild with publish-setup.bat so Setup.exe embeds the launcher files.");
            }

            AppendActivity($"Creating folder: {installRoot}");
            Directory.CreateDirectory(installRoot);
            SetProgress(3, "Created install folder");

            AppendActivity("Copying launcher payload…");
            FinishStatusText.Text = "Copying CalneTo launcher…";
            // The token stops the task only if cancellation came before it started; CopyDirectory
            // is given no token, so a cancel during the copy is noticed at the next checkpoint.
            // ConfigureAwait(true) resumes on the UI thread, so controls can be updated
            // afterwards.
            await Task.Run(
                    () => InstallerService.CopyDirectory(payloadDirectory, installRoot),
                    cancellationToken)
                .ConfigureAwait(true);
            AppendActivity("Launcher files copied.");
            SetProgress(12, "Launcher copied");

            AppendActivity("Copying Diablo II MPQs…");
            FinishStatusText.Text = "Copying Diablo II data files…";
            // Maps the MPQ copy onto the 12–34 band of the overall bar.
            int copied = await CopyMpqsWithProgressAsync(source, installRoot, 12, 34, cancellationToken).ConfigureAwait(true);
            // Rechecks the install folder rather than the source, so files that were absent from
            // the source show up here after a confirmed partial copy.
            var missing = GamePathService.GetMissingMpqs(installRoot);
            if (missing.Count > 0)
            {
                AppendActivity("Missing MPQs after copy: " + string.Join(", ", missing));
                FinishStatusText.Text = "MPQs were copied, but some are still missing.";
                FinishDetailText.Text = string.Join(", ", missing);
                MessageBox.Show(
                    this,
                    "Setup copied " + copied + " file(s), but these MPQs are still missing:\r\n" +
                    string.Join("\r\n", missing) +
                    "\r\n\r\nInstall or repair Diablo II Classic, then run setup again.",
                    "CalneTo Setup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // _busy is cleared before ShowPage so NeedGame opens with its buttons enabled;
                // returning still runs the finally block.
                _busy = false;
                CancelButton.Content = "Cancel";
                ShowPage(WizardPage.NeedGame);
                return;
            }

            AppendActivity($"Copied {copied} MPQ file(s).");
            // GameRoot is set only after the MPQ check passes and is saved inside the install
            // folder.
            _config.GameRoot = installRoot;
            ConfigService.SaveTo(installRoot, _config);
            AppendActivity("Saved launcher.config.json in install folder.");
            SetProgress(36, "Config saved");

            FinishStatusText.Text = "Downloading CalneTo client…";
            AppendActivity("Checking CalneTo client files…");
            SetProgress(38, "Checking client files…");

            // Progress<T> is created on the UI thread, so its callback runs there and can update
            // controls directly.
            IProgress<UpdateProgressInfo> progress = new Progress<UpdateProgressInfo>(info =>
            {
                // Clamps the update percent to 0–100 and scales it into 38–93. For example, 50%
                // gives 38 + 27.5 = 65.5, and 100% gives 93.
                double overall = 38 + (Math.Max(0d, Math.Min(100d, info.Percent)) * 0.55);
                string status = string.IsNullOrWhiteSpace(info.Stage) ? "Working" : info.Stage;
                string file = info.CurrentFile ?? string.Empty;
                SetProgress(
                    overall,
                    status + (string.IsNullOrWhiteSpace(file) ? string.Empty : " — " + Path.GetFileName(file)),
                    info.BytesPerSecond);

                // Logs a line only when the reported file differs from the previous one, ignoring
                // case.
                if (!string.IsNullOrWhiteSpace(file) &&
                    !string.Equals(file, _lastLoggedFile, StringComparison.OrdinalIgnoreCase))
                {
                    _lastLoggedFile = file;
                    string fileName = Path.GetFileName(file);
                    if (string.Equals(info.Stage, "Downloading", StringComparison.OrdinalIgnoreCase))
                    {
                        AppendActivity($"Downloading {fileName} from CalneTo…");
                    }
                    else if (string.Equals(info.Stage, "Installing", StringComparison.OrdinalIgnoreCase))
                    {
                        AppendActivity($"Installed {fileName}");
                    }
                    else if (string.Equals(info.Stage, "Verifying", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(info.Stage, "Verified", StringComparison.OrdinalIgnoreCase))
                    {
                        AppendActivity($"Verified {fileName}");
                    }
                    else if (!file.StartsWith("Downloading ", StringComparison.OrdinalIgnoreCase))
                    {
                        AppendActivity($"{status}: {fileName}");
                    }
                }
            });

            var updateCheck = await _updateService.CheckAsync(
                    _config,
                    manual: false,
                    progress: progress,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(true);

            // A null or empty update list means the client files are already present.
            if (updateCheck.Updates != null && updateCheck.Updates.Count > 0)
            {
                AppendActivity($"Found {updateCheck.Updates.Count} client file(s) to install.");
                FinishStatusText.Text = "Downloading and installing client files…";
                await _updateService.ApplyAsync(
                        _config,
                        updateCheck,
                        progress: progress,
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(true);
                AppendActivity("Client install complete.");
            }
            else
            {
                AppendActivity("Client files already present — nothing to download.");
            }

            SetProgress(94, "Registering install…");
            FinishStatusText.Text = "Registering CalneTo…";
            // IsChecked is nullable; only an explicit true creates shortcuts.
            bool createShortcut = CreateShortcutCheckBox.IsChecked == true;
            InstallerService.RegisterInstall(
                installRoot,
                createShortcut,
                Assembly.GetExecutingAssembly().GetName().Version);
            if (createShortcut)
            {
                AppendActivity("Created desktop and Start Menu shortcuts.");
            }

            AppendActivity("Wrote Uninstall.exe and Add/Remove Programs entry.");
            // Passing 0 for speed makes SetProgress show "Speed: —".
            SetProgress(100, "Setup complete", 0);

            FinishStatusText.Text = "Setup complete.";
            FinishDetailText.Text = "CalneTo is installed at:\r\n" + installRoot;
            AppendActivity("Done. You can close setup and play.");

            // SetupCompleted is set before ShowPage so the page shows "Close" and the sidebar
            // moves to Done.
            SetupCompleted = true;
            _busy = false;
            CancelButton.IsEnabled = false;
            CancelButton.Content = "Cancel";
            ShowPage(WizardPage.Finish);
        }
        catch (OperationCanceledException)
        {
            AppendActivity("Setup cancelled.");
            FinishStatusText.Text = "Setup cancelled.";
            // Passing the current value keeps the bar where it stopped and changes only the status
            // text.
            SetProgress(SetupProgressBarValue, "Cancelled");
            _busy = false;
            CancelButton.Content = "Cancel";
            // Files already copied stay in place; the user goes back to Mpq to retry.
            ShowPage(WizardPage.Mpq);
        }
        catch (Exception exception)
        {
            Logger.Error("CalneTo setup failed.", exception);
            // The base exception message is used so the user sees the innermost cause.
            AppendActivity("Error: " + exception.GetBaseException().Message);
            FinishStatusText.Text = "Setup failed.";
            FinishDetailText.Text = exception.GetBaseException().Message;
            MessageBox.Show(this, "Setup failed:\r\n" + exception.GetBaseException().Message, "CalneTo Setup", MessageBoxButton.OK, MessageBoxImage.Error);
            _busy = false;
            CancelButton.Content = "Cancel";
            ShowPage(WizardPage.Mpq);
        }
        finally
        {
            // Clearing the token source means a later Cancel click, once _busy is false, closes
            // the window instead.
            _installCts?.Dispose();
            _installCts = null;
        }
    }

    /// <summary>
    /// Copies the present MPQs on a thread-pool thread and weights progress by bytes, not file
    /// count, mapping it into progressStart..progressEnd. It returns the number of files copied, or
    /// 0 when none are found.
    /// </summary>
    private async Task<int> CopyMpqsWithProgressAsync(
        string sourceFolder,
        string destinationFolder,
        double progressStart,
        double progressEnd,
        CancellationToken cancellationToken)
    {
        return await Task.Run(() =>
        {
            Directory.CreateDirectory(destinationFolder);
            var mpqs = GamePathService.FindPresentMpqs(sourceFolder);
            if (mpqs.Count == 0)
            {
                return 0;
            }

            // A first pass totals the file sizes so progress can be weighted by bytes.
            long totalBytes = 0;
            var sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in mpqs)
            {
                long length = new FileInfo(Path.Combine(sourceFolder, name)).Length;
                sizes[name] = length;
                totalBytes += length;
            }

            long doneBytes = 0;
            int copied = 0;
            foreach (string name in mpqs)
            {
                // Cancellation is checked between files; a single File.Copy already running
                // finishes before the cancel takes effect.
                cancellationToken.ThrowIfCancellationRequested();
                string sourcePath = Path.Combine(sourceFolder, name);
                string destPath = Path.Combine(destinationFolder, name);
                // Dispatcher.Invoke blocks this worker until the UI has logged the line, so UI
                // updates keep the same order as the copies.
                Dispatcher.Invoke(() =>
                {
                    AppendActivity($"Copying {name}…");
                    ProgressStatusText.Text = "Copying " + name;
                });
                // Overwrites files left by a previous run.
                File.Copy(sourcePath, destPath, overwrite: true);
                copied++;
                doneBytes += sizes[name];

                // If the total is 0, the fraction is treated as 1 to avoid dividing by zero.
                // Example: files of 600 and 400 bytes in band 12–34 give 12 + 22 × 0.6 = 25.2
                // after the first file.
                double fraction = totalBytes <= 0 ? 1d : (double)doneBytes / totalBytes;
                double mapped = progressStart + ((progressEnd - progressStart) * fraction);
                Dispatcher.Invoke(() =>
                {
                    AppendActivity($"Copied {name}");
                    SetProgress(mapped, "Copied " + name);
                });
            }

            return copied;
        }, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Clamps the percent to 0–100 and shows it rounded. Speed text changes only when a speed is
    /// passed: above 0 it is formatted, 0 shows a dash, and null leaves the previous text.
    /// </summary>
    private void SetProgress(double percent, string? status, double? bytesPerSecond = null)
    {
        SetupProgressBarValue = Math.Max(0, Math.Min(100, percent));
        // Math.Round uses banker's rounding, so 65.5 shows "66%" and 25.2 shows "25%".
        ProgressPercentText.Text = ((int)Math.Round(SetupProgressBarValue)) + "%";
        if (!string.IsNullOrWhiteSpace(status))
        {
            ProgressStatusText.Text = status;
        }

        if (bytesPerSecond.HasValue && bytesPerSecond.Value > 0)
        {
            ProgressSpeedText.Text = "Speed: " + FormatSpeed(bytesPerSecond.Value);
        }
        else if (bytesPerSecond.HasValue && bytesPerSecond.Value == 0)
        {
            ProgressSpeedText.Text = "Speed: —";
        }

        UpdateProgressFill(SetupProgressBarValue);
    }

    private void UpdateProgressFill(double percent)
    {
        // The named elements can be null if a handler fires before they are connected.
        if (ProgressTrackGrid == null || ProgressFillBorder == null)
        {
            return;
        }

        double trackWidth = ProgressTrackGrid.ActualWidth;
        // ActualWidth is 0 before layout, so RenderSize is used as a fallback.
        if (trackWidth <= 0)
        {
            trackWidth = ProgressTrackGrid.RenderSize.Width;
        }

        ProgressFillBorder.Width = Math.Max(0d, trackWidth * (percent / 100d));
    }

    private void AppendActivity(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        // Adds a local HH:mm:ss timestamp and trims the text, then removes the oldest entries past
        // 200.
        _activityLines.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + line.Trim());
        while (_activityLines.Count > 200)
        {
            _activityLines.RemoveAt(0);
        }

        // Posted at Background priority so scrolling runs after the list has laid out the new
        // entry.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ActivityScrollViewer?.ScrollToEnd();
        }), DispatcherPriority.Background);
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit is GB/s. Whole bytes show no
    /// decimal, so 512 gives "512 B/s", and 1,572,864 gives "1.5 MB/s".
    /// </summary>
    private static string FormatSpeed(double bytesPerSecond)
    {
        string[] units = ["B/s", "KB/s", "MB/s", "GB/s"];
        double value = Math.Max(0, bytesPerSecond);
        int unitIndex = 0;
        while (value >= 1024d && unitIndex < units.Length - 1)
        {
            value /= 1024d;
            unitIndex++;
        }

        return value.ToString(unitIndex == 0 ? "0" : "0.0") + " " + units[unitIndex];
    }

    private void TryLaunchInstalledLauncher()
    {
        try
        {
            // Uses the GameRoot that FinishAsync saved, falling back to the install textbox when
            // it is empty.
            string root = GamePathService.NormalizeDirectory(string.IsNullOrWhiteSpace(_config.GameRoot)
                ? InstallPathTextBox.Text
                : _config.GameRoot!);
            string exe = Path.Combine(root, "CalneToLauncher.exe");
            // If the launcher file is not there, nothing is started and no message is shown.
            if (!File.Exists(exe))
            {
                return;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = root,
                UseShellExecute = true,
            });
        }
        catch (Exception exception)
        {
            // Errors are only logged, so Next_Click still closes the window after a failed launch.
            Logger.Error("Unable to launch CalneToLauncher.exe after setup.", exception);
        }
    }
}
