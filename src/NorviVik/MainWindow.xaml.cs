/*
 * Runs the kiosk's single window from start to exit. On load it reads the activation file and
 * either shows the activation view or starts clocking, which builds the configuration and
 * services, connects the scanner, syncs schedules and starts two timers: a device sync each minute
 * and a scanner check each 30 seconds. A clock tap captures a fingerprint, submits it and shows a
 * result overlay for 4 seconds. The admin area opens only after the close password is typed, and
 * enrollment takes three scans. Device sync commands can hand the process to an updater or a
 * restart, and `_captureTask` keeps the scanner to one capture at a time.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NorviVik.Controls;
using NorviVik.Models;
using NorviVik.Services;
using NorviVik.Views;

namespace NorviVik
{
    /// <summary>
    /// The kiosk's one full-screen window. It shows activation until the kiosk is activated, then
    /// the clocking home screen, and joins the views to the services.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// RefreshSchedulesAsync runs on each tick, and a tick that arrives while a sync is still
        /// running does nothing.
        /// </summary>
        private static readonly TimeSpan DeviceSyncInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Interval of CheckScannerAsync, which also keeps the scanner link awake.
        /// </summary>
        private static readonly TimeSpan ScannerCheckInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// How long a result overlay stays up. ShowResult restarts the timer, so a newer result
        /// always gets the full 4 seconds.
        /// </summary>
        private static readonly TimeSpan ResultOverlayDuration = TimeSpan.FromSeconds(4);

        private readonly LoggerService _logger = LoggerService.Instance;
        /// <summary>
        /// The views are created once and reused across clocking and admin sessions. ShowView swaps
        /// them into MainContentArea.
        /// </summary>
        private readonly StartupView _startupView = new();
        private readonly AccessGrantedView _accessGrantedView = new();
        private readonly AccessDeniedView _accessDeniedView = new();
        private readonly QuestionResponseView _questionResponseView = new();
        private readonly AdminPanelView _adminPanelView = new();
        private readonly AdminSidebarControl _dashboardSidebar = new();
        /// <summary>
        /// Two-column grid built in the constructor, holding the sidebar beside the admin panel. It
        /// is shown as the Dashboard page.
        /// </summary>
        private readonly Grid _dashboardLayout = new();
        private readonly ApiConfigurationView _apiConfigurationView = new();
        private readonly FingerprintEnrollmentView _enrollmentView = new();
        /// <summary>
        /// DispatcherTimer ticks run on the UI thread, so their handlers can update the views
        /// directly.
        /// </summary>
        private readonly DispatcherTimer _deviceSyncTimer = new() { Interval = DeviceSyncInterval };
        private readonly DispatcherTimer _scannerCheckTimer = new() { Interval = ScannerCheckInterval };
        private readonly DispatcherTimer _resultOverlayTimer = new() { Interval = ResultOverlayDuration };

        /// <summary>
        /// Created by StartClockingAsync. StopClocking sets the three services back to null, and
        /// every handler checks for null so that events arriving while clocking is stopped do
        /// nothing.
        /// </summary>
        private AppConfiguration? _config;
        private FingerprintService? _fingerprintService;
        private ClockingService? _clockingService;
        private AdminService? _adminService;
        private ResponseHandler? _responseHandler;
        /// <summary>
        /// Previous view name, passed to the navigation log as the page being left.
        /// </summary>
        private string? _currentViewName;
        /// <summary>
        /// Cancels the clocking capture that is waiting for a finger. Each new tap, admin entry or
        /// scanner reload cancels it.
        /// </summary>
        private CancellationTokenSource? _captureCts;
        /// <summary>
        /// The most recent scanner capture, from clocking or enrollment. It starts completed, so
        /// the first await returns at once. New captures await it, and the scanner check skips
        /// while it is still running.
        /// </summary>
        private Task _captureTask = Task.CompletedTask;
        /// <summary>
        /// Set for the length of RefreshSchedulesAsync so that timer ticks and explicit refreshes
        /// never overlap.
        /// </summary>
        private bool _isSyncing;
        /// <summary>
        /// Once true, Closing lets the window close without a prompt, and Closed treats the exit as
        /// expected instead of restarting.
        /// </summary>
        private bool _closeAuthorized;
        /// <summary>
        /// Set only by a close approved in MainWindow_Closing. It makes Closed put the desktop
        /// shell back.
        /// </summary>
        private bool _restoreDesktopOnClose;
        /// <summary>
        /// Non-null only while the admin area is open. ShowAdminPage does nothing without it.
        /// </summary>
        private AdminSession? _adminSession;
        /// <summary>
        /// Cancels the running enrollment scans. Enrollment cancel, admin exit and app reset all
        /// trigger it.
        /// </summary>
        private CancellationTokenSource? _enrollmentCts;
        /// <summary>
        /// Latest version info from the update server, or null when none was returned. It drives
        /// the forced update, the admin update button and the install_update fallback URL.
        /// </summary>
        private AppUpdateService.VersionCheckInfo? _latestVersion;

        public MainWindow()
        {
            InitializeComponent();

            _startupView.ClockInRequested += (_, _) => OnClockRequested(true);
            _startupView.ClockOutRequested += (_, _) => OnClockRequested(false);
            _startupView.ScannerReconnectRequested += async (_, _) => await ReconnectScannerAsync();
            _startupView.AdminAccessRequested += (_, _) => OpenAdmin();
            _startupView.TimeZoneSetupRequested += (_, _) => OpenTimeZoneSettings();
            // Opens the Wi-Fi page of Windows Settings by its settings URI through the shell, with
            // no arguments.
            _startupView.NativeWifiSetupRequested += (_, _) => OpenWindowsSettings("ms-settings:network-wifi", string.Empty);

            // Dashboard: the sidebar beside the admin panel.
            _dashboardLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // This column has no width set, so it takes the remaining space, while the sidebar in
            // column 0 sizes to its content.
            _dashboardLayout.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(_adminPanelView, 1);
            _dashboardLayout.Children.Add(_dashboardSidebar);
            _dashboardLayout.Children.Add(_adminPanelView);
            _dashboardSidebar.SetCurrentPage(AdminPage.Dashboard);

            // The admin panel, sidebar and API configuration view raise the same exit, reset and
            // time zone requests, so they share one set of handlers.
            _adminPanelView.ExitRequested += (_, _) => ExitAdmin();
            _adminPanelView.ResetAppRequested += (_, _) => ResetApp();
            _adminPanelView.SetTimeZoneRequested += (_, _) => OpenTimeZoneSettings();
            // Any touch in the admin area refreshes the admin session. The null-conditional call
            // does nothing when no session is open.
            _adminPanelView.UserActivity += (_, _) => _adminSession?.RefreshSession();
            _adminPanelView.UpdateRequested += async (_, _) => await RunRequestedUpdateAsync();
            _adminPanelView.StartCaptureRequested += AdminPanelView_StartCaptureRequested;

            _dashboardSidebar.NavigationRequested += (_, e) => ShowAdminPage(e.RequestedPage);
            _dashboardSidebar.ExitRequested += (_, _) => ExitAdmin();
            _dashboardSidebar.ResetAppRequested += (_, _) => ResetApp();
            _dashboardSidebar.SetTimeZoneRequested += (_, _) => OpenTimeZoneSettings();
            _dashboardSidebar.UserActivity += (_, _) => _adminSession?.RefreshSession();

            _apiConfigurationView.NavigationRequested += (_, e) => ShowAdminPage(e.RequestedPage);
            _apiConfigurationView.ExitRequested += (_, _) => ExitAdmin();
            _apiConfigurationView.ResetAppRequested += (_, _) => ResetApp();
            _apiConfigurationView.SetTimeZoneRequested += (_, _) => OpenTimeZoneSettings();
            _apiConfigurationView.UserActivity += (_, _) => _adminSession?.RefreshSession();
            // After a save, the running services are asked to refresh their configuration. This
            // does nothing while clocking is stopped.
            _apiConfigurationView.ConfigurationSaved += (_, _) =>
            {
                _clockingService?.RefreshConfiguration();
                _adminService?.RefreshConfiguration();
            };

            // Cancelling the token makes the enrollment loop return without enrolling. Navigation
            // to the Dashboard happens here instead.
            _enrollmentView.CancelRequested += (_, _) =>
            {
                _enrollmentCts?.Cancel();
                ShowAdminPage(AdminPage.Dashboard);
            };

            // Async lambdas on the timers are fire-and-forget. Overlap is prevented by the guards
            // inside the called methods.
            _deviceSyncTimer.Tick += async (_, _) => await RefreshSchedulesAsync();
            _scannerCheckTimer.Tick += async (_, _) => await CheckScannerAsync();
            // Stopping inside the tick makes the overlay timer one-shot, firing once per
            // ShowResult.
            _resultOverlayTimer.Tick += (_, _) =>
            {
                _resultOverlayTimer.Stop();
                _startupView.HideResultOverlay();
            };

            // Loaded starts activation or clocking. Closing asks for the password, and Closed
            // cleans up and decides between restart and desktop restore.
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            Closed += MainWindow_Closed;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // When the app itself is shutting down, neither activation nor clocking is started.
            if (App.IsShutdownByApp)
            {
                return;
            }

            // The activation file alone decides the first screen.
            if (ActivationConfigurationModel.LoadFromFile().CheckIsActivated())
            {
                await StartClockingAsync();
            }
            else
            {
                ShowActivation();
            }
        }

        /// <summary>
        /// The name defaults to the view's type name. The dashboard passes one explicitly because
        /// the element shown there is a Grid. The navigation log is not awaited.
        /// </summary>
        private void ShowView(FrameworkElement view, string? name = null)
        {
            string viewName = name ?? view.GetType().Name;
            _ = _logger.LogNavigationAsync(_currentViewName, viewName);
            _currentViewName = viewName;
            MainContentArea.Content = view;
        }

        #region Activation

        private void ShowActivation()
        {
            // A new ActivationView is built each time, so a reset starts from an empty form.
            var activationView = new ActivationView();
            activationView.ActivationCompleted += ActivationView_ActivationCompleted;
            ShowView(activationView);
        }

        private async void ActivationView_ActivationCompleted(object? sender, string orgId)
        {
            // The activation result is stored as OrganizationPin. A failed save is only logged,
            // and clocking still starts.
            var serverConfig = ServerConfigurationModel.LoadFromFile();
            serverConfig.OrganizationPin = orgId;
            if (!serverConfig.SaveToFile())
            {
                await _logger.ErrorAsync("MainWindow", "Failed to store the organization ID in the server configuration");
            }

            try
            {
                // Lockdown setup is launched only when the installed shell is not already active.
                // Any exception is logged and does not stop clocking from starting.
                if (!ShellConfigurationService.IsInstalledShellActive())
                {
                    new KioskLockdownSetupService().LaunchSetupScript();
                    await _logger.InfoAsync("MainWindow", "Kiosk lockdown setup launched");
                }
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("MainWindow", "Kiosk lockdown setup could not be launched", ex);
            }

            await StartClockingAsync();
        }

        #endregion

        #region Clocking

        private async Task StartClockingAsync()
        {
            // Stops and disposes any earlier services first, so calling this again after a reset
            // and re-activation does not leave old services or timers running.
            StopClocking();

            _config = new AppConfiguration();
            _fingerprintService = new FingerprintService(_config);
            _clockingService = new ClockingService(_config);
            // All services read the same AppConfiguration instance, except AdminService, which
            // gets only the organization pin.
            _adminService = new AdminService(_config.OrganizationPin);
            _responseHandler = new ResponseHandler(_clockingService, _config, new TranslationService(), new AudioService(), new VisualFeedbackService());
            _responseHandler.InitializeViews(_accessGrantedView, _accessDeniedView, _questionResponseView);

            // The home screen is shown before the scanner is initialized, so it appears while the
            // device connects.
            ShowView(_startupView);

            _startupView.UpdateConnectionStatus(await _fingerprintService.InitializeDeviceAsync());
            await RefreshSchedulesAsync();

            // The timers start after the first sync, so the next sync comes a full minute later.
            _deviceSyncTimer.Start();
            _scannerCheckTimer.Start();

            // The updater's result from the last handoff is reported once, as the pending command
            // result.
            if (AppUpdateService.TryReadCompletedUpdateResult(out UpdateHandoffResult? updateResult, out string? resultPath, out _) &&
                updateResult != null)
            {
                // The result file is deleted before the result is sent, so a later start does not
                // report it again. A deletion error is ignored.
                AppUpdateService.TryDeleteCompletedUpdateResult(resultPath, out _);
                await SendCommandResultAsync(updateResult.CommandName, updateResult.Status, updateResult.Message, updateResult.CompletedAtUtc);
            }

            // The forced update applies only when the server marks the latest version ForceUpdate
            // and IsVersionNewerThan holds for the running and latest versions. This is the same
            // test that sets the admin panel's update flag.
            await RefreshVersionStatusAsync();
            if (_config != null && _latestVersion is { ForceUpdate: true } latest &&
                AppUpdateService.IsVersionNewerThan(_config.AppVersion, latest.Version))
            {
                // A blank force-update message falls back to a generic text naming the target
                // version.
                string message = string.IsNullOrWhiteSpace(latest.ForceUpdateMessage)
                    ? $"Updating to version {latest.Version}"
                    : latest.ForceUpdateMessage;
                // Progress stages replace the overlay text. On success the process is shutting
                // down and null comes back. Otherwise the exception message is returned.
                string? failure = await InstallUpdateAsync(latest.InstallerUrl, stage => ShowUpdateProgress(message, stage));
                if (failure != null)
                {
                    // The failure shows for the usual 4 seconds, after which the kiosk keeps
                    // clocking on the current version.
                    ShowResult("error", message, failure);
                }
            }
        }

        private void StopClocking()
        {
            // Timers stop first so no tick runs against services that are being disposed.
            // `_config` and `_responseHandler` stay set until the next StartClockingAsync replaces
            // them.
            _deviceSyncTimer.Stop();
            _scannerCheckTimer.Stop();
            _captureCts?.Cancel();
            _fingerprintService?.Dispose();
            _clockingService?.Dispose();
            _adminService?.Dispose();
            _fingerprintService = null;
            _clockingService = null;
            _adminService = null;
        }

        /// <summary>
        /// Device sync (or the schedule endpoint): paused when the server is down or nothing is
        /// scheduled today, otherwise ready with today's entries.
        /// </summary>
        private async Task RefreshSchedulesAsync()
        {
            // Timer ticks, scanner reload and admin exit all come through this guard, so a call
            // made while a sync runs is dropped rather than queued.
            if (_clockingService == null || _fingerprintService == null || _isSyncing)
            {
                return;
            }

            _isSyncing = true;
            try
            {
                ScheduleResponse response = await _clockingService.GetSchedulesAsync();
                DateTime now = DateTime.Now;
                // Null schedules count as none. DayOfWeek is cast to its .NET number, with Sunday
                // as 0. Entries are ordered by start time, so entries at 28800 and 3600 seconds
                // display the 3600 one first.
                var today = (response.Schedules ?? new List<ScheduleEntry>())
                    .Where(entry => entry.DayOfWeek == (int)now.DayOfWeek)
                    .OrderBy(entry => entry.StartTimeSeconds)
                    .ToList();

                // Server down is checked before an empty schedule. Only the server-down case
                // passes true to ShowPausedState.
                if (response.IsServerDown)
                {
                    _startupView.ShowPausedState(LanguageService.Get("ScheduleServerUnreachable"), true);
                }
                else if (today.Count == 0)
                {
                    _startupView.ShowPausedState(LanguageService.Get("ScheduleNoSchedules"), false);
                }
                else
                {
                    _startupView.ShowReadyState();
                    _startupView.UpdateConnectionStatus(_fingerprintService.IsDeviceConnected());
                    // Seconds since local midnight, for example 09:30 gives 34200. The display is
                    // flagged when any of today's entries contains that second.
                    int secondsNow = (int)now.TimeOfDay.TotalSeconds;
                    _startupView.UpdateScheduleDisplay(
                        string.Join("\n", today.Select(entry => $"{entry.StartTimeFormatted} - {entry.EndTimeFormatted}")),
                        today.Any(entry => entry.IsTimeWithinSchedule(secondsNow)));
                }

                // The home message is updated in all three states, and is emptied when the server
                // sends none.
                _startupView.UpdateHomeMessage(response.HomeMessage ?? string.Empty);

                // Commands run in server order. The loop stops after the first one that starts a
                // handoff, because the process is already shutting down. Failed commands let the
                // loop continue.
                foreach (DeviceSyncCommand command in response.Commands ?? new List<DeviceSyncCommand>())
                {
                    if (await RunDeviceCommandAsync(command))
                    {
                        break;
                    }
                }
            }
            finally
            {
                // Cleared in finally so a failed fetch does not block every later sync.
                _isSyncing = false;
            }
        }

        /// <summary>
        /// Keeps the scanner's USB link awake and notices a removed or re-plugged scanner. Skipped
        /// while a capture waits for a finger, so the device is never used twice at once.
        /// </summary>
        private async Task CheckScannerAsync()
        {
            // Skipped while any capture, clocking or enrollment, still holds the scanner.
            if (_fingerprintService == null || !_captureTask.IsCompleted)
            {
                return;
            }

            bool connected;
            // A connected device gets a keep-alive and then a verify. A disconnected one gets a
            // full re-initialization, which is how a re-plugged scanner is picked up.
            if (_fingerprintService.IsDeviceConnected())
            {
                _fingerprintService.KeepAlive();
                connected = await _fingerprintService.VerifyConnectionAsync();
            }
            else
            {
                connected = await _fingerprintService.InitializeDeviceAsync();
            }

            _startupView.UpdateConnectionStatus(connected);
        }

        private async Task ReconnectScannerAsync()
        {
            if (_fingerprintService == null)
            {
                return;
            }

            await _logger.LogActivityAsync("Scanner reload requested");
            // The running capture is cancelled and awaited before re-initializing, so
            // initialization never overlaps a capture.
            _captureCts?.Cancel();
            await _captureTask;
            _startupView.UpdateConnectionStatus(await _fingerprintService.InitializeDeviceAsync());
            // The sync also refreshes the ready state's connection status.
            await RefreshSchedulesAsync();
        }

        /// <summary>
        /// Capture, then submit to the server and show the outcome. A new tap cancels a capture
        /// that is still waiting for a finger.
        /// </summary>
        private async void OnClockRequested(bool isClockIn)
        {
            if (_fingerprintService == null || _clockingService == null || _responseHandler == null)
            {
                return;
            }

            _startupView.UpdateClockModeFooterMessage(isClockIn);
            // The previous capture is cancelled and awaited first. If another tap arrives during
            // that wait, it cancels this tap's source, so only the newest tap goes on to capture.
            // For example, with taps A and B in quick succession, B cancels A and only B captures.
            _captureCts?.Cancel();
            var captureCts = new CancellationTokenSource();
            _captureCts = captureCts;
            await _captureTask;
            if (captureCts.IsCancellationRequested)
            {
                return;
            }

            Task<FingerprintCaptureResult> capture = _fingerprintService.CaptureFingerprintAsync(captureCts.Token);
            // Stored so the scanner check, a reload or the next tap waits for this capture to end.
            _captureTask = capture;
            FingerprintCaptureResult result = await capture;
            // A cancelled capture was replaced or stopped on purpose, so nothing is shown.
            if (result.IsCancelled)
            {
                return;
            }

            if (!result.IsSuccessful || result.TemplateData == null)
            {
                // A hardware disconnection, or a device no longer reported as connected, is an
                // error and marks the scanner offline. Any other capture failure is only a
                // warning.
                if (result.IsHardwareDisconnection || !_fingerprintService.IsDeviceConnected())
                {
                    _startupView.UpdateConnectionStatus(false);
                    ShowResult("error", result.ErrorMessage ?? LanguageService.Get("ScannerNotConnectedBase"), null);
                }
                else
                {
                    ShowResult("warning", result.ErrorMessage ?? LanguageService.Get("ErrorMsgDefault"), null);
                }

                return;
            }

            // The server is probed before submitting. When it is unreachable, the captured
            // template is dropped and the offline state is shown instead of a result overlay.
            if (!await _clockingService.ProbeServerAsync())
            {
                _startupView.ShowOfflineState(LanguageService.Get("ScheduleServerUnreachable"));
                return;
            }

            _startupView.ShowServerProcessingOverlay();
            ApiResponse response = await _clockingService.SubmitClockingAsync(result.TemplateData, isClockIn);
            // The response handler receives MainContentArea and may show its own view there, which
            // is why the home screen is restored below.
            var (status, message, detail) = await _responseHandler.HandleResponseAsync(
                response, MainContentArea, response.User, DateTime.Now, isClockIn);

            if (MainContentArea.Content != _startupView)
            {
                ShowView(_startupView);
            }

            ShowResult(status, message, detail);
        }

        private void ShowResult(string status, string message, string? detail)
        {
            _startupView.ShowResultOverlay(status, message, detail);
            // Stop then Start restarts the countdown, so an earlier overlay's timer cannot hide
            // this one early.
            _resultOverlayTimer.Stop();
            _resultOverlayTimer.Start();
        }

        #endregion

        #region Admin

        private void OpenAdmin()
        {
            // Admin needs clocking to have started, because the admin views use the scanner and
            // admin services, and it needs the close password.
            if (_fingerprintService == null || !PromptForClosePassword("Admin access"))
            {
                return;
            }

            // Frees the scanner from any clocking capture so enrollment can use it.
            _captureCts?.Cancel();
            // One session object is shared by all three admin views, so activity in any of them
            // refreshes it.
            _adminSession = new AdminSession(LanguageService.Get("Administrator"));
            _dashboardSidebar.SetSession(_adminSession);
            _adminPanelView.SetSession(_adminSession);
            _apiConfigurationView.SetSession(_adminSession);
            _ = _logger.InfoAsync("Security", "Admin session started");
            // The form is cleared only on entry to the admin area, not when returning from API
            // configuration or enrollment.
            ShowAdminPage(AdminPage.Dashboard, resetForm: true);
        }

        private async void ShowAdminPage(AdminPage page, bool resetForm = false)
        {
            if (_adminSession == null || _fingerprintService == null || _adminService == null)
            {
                return;
            }

            // Each page change counts as activity for the session.
            _adminSession.RefreshSession();
            if (page == AdminPage.ApiConfiguration)
            {
                // The saved configuration is reloaded on every visit, so unsaved edits from an
                // earlier visit are dropped.
                _apiConfigurationView.LoadCurrentConfiguration();
                ShowView(_apiConfigurationView);
                return;
            }

            // The panel is given the current services on every Dashboard visit, since a reset and
            // re-activation replaces them.
            _adminPanelView.Initialize(_fingerprintService, _adminService);
            if (resetForm)
            {
                _adminPanelView.ResetForm();
            }

            ShowView(_dashboardLayout, nameof(AdminPanelView));
            // The version status is fetched again on each Dashboard visit so the update button
            // reflects the server.
            await RefreshVersionStatusAsync();
        }

        /// <summary>
        /// Leaves the admin area on request or when the session expires.
        /// </summary>
        private async void ExitAdmin()
        {
            // A second request, such as a session expiry after a manual exit, does nothing.
            if (_adminSession == null)
            {
                return;
            }

            _adminSession = null;
            // Stops any enrollment in progress so its scans do not continue after leaving.
            _enrollmentCts?.Cancel();
            _ = _logger.InfoAsync("Security", "Admin session ended");
            ShowView(_startupView);
            // Refreshes the schedule state on return to the home screen.
            await RefreshSchedulesAsync();
        }

        /// <summary>
        /// Three scans on the enrollment screen, then the enrollment request; the result is shown
        /// on the Dashboard.
        /// </summary>
        private async void AdminPanelView_StartCaptureRequested(object? sender, EnrollmentStartEventArgs e)
        {
            if (_fingerprintService == null || _adminService == null)
            {
                return;
            }

            // A new source for each enrollment. Cancel, admin exit and app reset cancel it through
            // `_enrollmentCts`.
            var enrollmentCts = new CancellationTokenSource();
            _enrollmentCts = enrollmentCts;
            _enrollmentView.ResetAllState();
            ShowView(_enrollmentView);

            var scans = new List<FingerprintCaptureResult>();
            for (int scanNumber = 1; scanNumber <= 3; scanNumber++)
            {
                _enrollmentView.PrepareForScan(scanNumber);
                Task<FingerprintCaptureResult> scanTask = _fingerprintService.CaptureFingerprintAsync(enrollmentCts.Token);
                // Recorded as the current capture so the scanner check and clocking wait for it.
                _captureTask = scanTask;
                FingerprintCaptureResult scan = await scanTask;
                // A cancelled enrollment returns quietly, because whoever cancelled it has already
                // changed the screen.
                if (scan.IsCancelled || enrollmentCts.IsCancellationRequested)
                {
                    return;
                }

                if (!scan.IsSuccessful || scan.TemplateData == null)
                {
                    // A failed scan ends the whole enrollment and discards the earlier scans. The
                    // user has to start again from the Dashboard.
                    ShowAdminPage(AdminPage.Dashboard);
                    _adminPanelView.ShowMessage(scan.ErrorMessage ?? LanguageService.Get("ErrorMsgDefault"), true);
                    return;
                }

                // Each good scan refreshes the session, updates both the enrollment and admin
                // views, and pauses 1.5 seconds before the next scan.
                _adminSession?.RefreshSession();
                _enrollmentView.ShowScanningState();
                _enrollmentView.ShowCapturedState(scan.QualityScore);
                _enrollmentView.MarkScanComplete(scanNumber, scan.QualityScore);
                _adminPanelView.UpdateQualityDisplay(scan.QualityScore);
                scans.Add(scan);
                await Task.Delay(1500);
            }

            // Catches a cancel that arrived during the last delay, before anything is sent.
            if (enrollmentCts.IsCancellationRequested)
            {
                return;
            }

            // The phone number is used as the user ID. Scans 1, 2 and 3 fill the first,
            // verification and third templates with their quality scores.
            AdminOperationResult result = await _adminService.EnrollUserAsync(new UserEnrollmentData
            {
                UserId = e.PhoneNumber,
                PhoneNumber = e.PhoneNumber,
                OrganizationId = e.OrganizationId,
                FingerprintTemplate = scans[0].TemplateData,
                FirstTemplateQuality = scans[0].QualityScore,
                VerificationTemplate = scans[1].TemplateData,
                SecondTemplateQuality = scans[1].QualityScore,
                ThirdTemplate = scans[2].TemplateData,
                ThirdTemplateQuality = scans[2].QualityScore
            });

            ShowAdminPage(AdminPage.Dashboard);
            // The server's message is shown as an error only when the result is not a success.
            _adminPanelView.ShowMessage(result.Message, !result.Success);
        }

        /// <summary>
        /// Server settings back to their defaults, activation cleared, and the activation screen.
        /// </summary>
        private void ResetApp()
        {
            // The server settings are reset and saved. The save result is not checked here.
            var serverConfig = ServerConfigurationModel.LoadFromFile();
            serverConfig.ResetToDefaults();
            serverConfig.SaveToFile();
            // A new default activation model overwrites the stored activation, and with it any
            // pending command result.
            new ActivationConfigurationModel().SaveToFile();
            _ = _logger.WarningAsync("MainWindow", "Application reset: server settings restored and activation cleared");

            // The session is dropped and enrollment cancelled before clocking stops, so nothing
            // from the admin area keeps using the disposed services.
            _adminSession = null;
            _enrollmentCts?.Cancel();
            StopClocking();
            ShowActivation();
        }

        /// <summary>
        /// Opens the Windows date and time control panel through control.exe.
        /// </summary>
        private void OpenTimeZoneSettings() => OpenWindowsSettings("control.exe", "timedate.cpl,,1");

        private void OpenWindowsSettings(string fileName, string arguments)
        {
            try
            {
                // Shell execution lets both an executable name and a settings URI be started. A
                // failure is only logged.
                Process.Start(new ProcessStartInfo { FileName = fileName, Arguments = arguments, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _ = _logger.ErrorAsync("MainWindow", $"Failed to open Windows settings ({fileName})", ex);
            }
        }

        #endregion

        #region Updates and device commands

        private async Task RefreshVersionStatusAsync()
        {
            // Does nothing before clocking has started.
            if (_config == null)
            {
                return;
            }

            // The API URL is read from file on each call, so a saved configuration change takes
            // effect. A null result marks no update and shows an empty latest version.
            _latestVersion = await AppUpdateService.GetLatestVersionInfoAsync(ServerConfigurationModel.LoadFromFile().BaseApiUrl);
            bool isUpdateAvailable = _latestVersion != null &&
                AppUpdateService.IsVersionNewerThan(_config.AppVersion, _latestVersion.Version);
            _adminPanelView.SetVersionUpdateStatus(_config.AppVersion, _latestVersion?.Version ?? string.Empty, isUpdateAvailable);
        }

        private async Task RunRequestedUpdateAsync()
        {
            // With no installer URL known, the update fails at once with a fixed message.
            // Otherwise progress stages appear in the admin panel as normal messages.
            string? failure = string.IsNullOrWhiteSpace(_latestVersion?.InstallerUrl)
                ? "The update server gave no installer URL."
                : await InstallUpdateAsync(_latestVersion.InstallerUrl, stage => _adminPanelView.ShowMessage(stage, false));
            if (failure != null)
            {
                _adminPanelView.ShowMessage("Update failed: " + failure, true);
            }
        }

        /// <summary>
        /// Downloads the installer, hands it to the updater and shuts down. Returns the failure
        /// message, or null once the handoff has started.
        /// </summary>
        private async Task<string?> InstallUpdateAsync(string installerUrl, Action<string> showProgress)
        {
            try
            {
                await _logger.InfoAsync("Update", "Downloading update from " + AppUpdateService.GetSafeUrlForLogging(installerUrl));
                var updateService = new AppUpdateService();
                // Progress text joins the stage and percent when a percent is known, for example
                // stage "Downloading" at 40 gives "Downloading (40%)". Otherwise only the stage is
                // shown.
                string installerPath = await updateService.DownloadInstallerAsync(installerUrl,
                    new Progress<DownloadProgressUpdate>(p => showProgress(p.Percent.HasValue ? $"{p.Stage} ({p.Percent}%)" : p.Stage)));
                // The current executable path is passed so the scheduled install can start this
                // program again afterwards.
                updateService.ScheduleSilentInstallAndRestart(installerPath, Environment.ProcessPath!);
                // Shutdown is requested before returning, so on success the callers' failure
                // branches never run.
                ShutdownForHandoff("install_update");
                return null;
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("Update", "Update failed", ex);
                // The exception message becomes the failure text shown to the caller.
                return ex.Message;
            }
        }

        private void ShowUpdateProgress(string message, string stage)
        {
            // The overlay timer is stopped so progress stays on screen until the process exits or
            // a failure result replaces it.
            _resultOverlayTimer.Stop();
            _startupView.ShowResultOverlay("warning", message, stage);
        }

        /// <summary>
        /// Runs one command from the device sync. Returns true when the kiosk is shutting down for
        /// an updater handoff; a failure is stored and sent as the pending command result.
        /// </summary>
        private async Task<bool> RunDeviceCommandAsync(DeviceSyncCommand command)
        {
            await _logger.InfoAsync("DeviceCommand", $"Running device command: {command.Name}");
            string? failure;
            switch (command.Name)
            {
                case "install_update":
                    // An install_update command without an installer_url parameter falls back to
                    // the latest version's installer URL, fetched again first.
                    string? installerUrl = command.GetString("installer_url");
                    if (string.IsNullOrWhiteSpace(installerUrl))
                    {
                        await RefreshVersionStatusAsync();
                        installerUrl = _latestVersion?.InstallerUrl;
                    }

                    failure = string.IsNullOrWhiteSpace(installerUrl)
                        ? "No installer URL was supplied."
                        : await InstallUpdateAsync(installerUrl, stage => ShowUpdateProgress("Updating BioGate", stage));
                    break;

                case "restart_app":
                    try
                    {
                        // Schedules a relaunch of this executable and then shuts down. An
                        // exception from scheduling becomes the failure text.
                        new AppUpdateService().ScheduleApplicationRestart(Environment.ProcessPath!);
                        ShutdownForHandoff(command.Name);
                        failure = null;
                    }
                    catch (Exception ex)
                    {
                        failure = ex.Message;
                    }

                    break;

                default:
                    // Unknown commands are reported back as failed instead of being ignored.
                    failure = $"Unknown command: {command.Name}";
                    break;
            }

            if (failure == null)
            {
                // A null failure means a handoff shutdown has started, so the sync loop must stop.
                return true;
            }

            // Failures are stamped with UTC time, matching the updater result's completed time.
            await SendCommandResultAsync(command.Name, "failed", failure, DateTime.UtcNow);
            return false;
        }

        private async Task SendCommandResultAsync(string commandName, string status, string message, DateTime completedAt)
        {
            // The result is written to the activation configuration before anything is sent.
            // Without a clocking service it simply stays stored.
            var activation = ActivationConfigurationModel.LoadFromFile();
            activation.PendingCommandResultName = commandName;
            activation.PendingCommandResultStatus = status;
            activation.PendingCommandResultMessage = message;
            activation.PendingCommandResultCompletedAt = completedAt;
            activation.SaveToFile();

            if (_clockingService != null)
            {
                await _clockingService.SubmitPendingCommandResultAsync();
            }
        }

        /// <summary>
        /// An authorized shutdown: the updater takes over once this process has exited.
        /// </summary>
        private void ShutdownForHandoff(string commandName)
        {
            // Logged synchronously so the entry is written before shutdown. `_closeAuthorized`
            // then keeps Closing from prompting and Closed from restarting the app.
            _logger.InfoAsync("Update", $"Shutting down for the {commandName} handoff").Wait();
            _closeAuthorized = true;
            Application.Current.Shutdown();
        }

        #endregion

        #region Closing

        /// <summary>
        /// Modal prompt for the close password, typed with the on-screen keyboard.
        /// </summary>
        private bool PromptForClosePassword(string title)
        {
            // A plain TextBox, because the on-screen keyboard types into a TextBox through
            // TargetTextBox.
            var passwordInput = new TextBox { FontSize = 28, Margin = new Thickness(0, 12, 0, 12) };
            var keyboard = new VirtualKeyboardControl { TargetTextBox = passwordInput, IsKeyboardVisible = true };
            var okButton = new Button { Content = "OK", IsDefault = true, MinWidth = 140, Height = 50, FontSize = 20, Margin = new Thickness(0, 0, 10, 0) };
            // IsCancel makes the Cancel button close the dialog with a false result, and IsDefault
            // lets Enter press OK.
            var cancelButton = new Button { Content = LanguageService.Get("Cancel"), IsCancel = true, MinWidth = 140, Height = 50, FontSize = 20 };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) };
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);

            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(new TextBlock { Text = title, FontSize = 24, FontWeight = FontWeights.Bold });
            panel.Children.Add(passwordInput);
            panel.Children.Add(buttons);
            panel.Children.Add(keyboard);

            // Topmost keeps the prompt above the full-screen window.
            var prompt = new Window
            {
                Title = title,
                Content = panel,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStyle = WindowStyle.ToolWindow,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true,
                WindowStartupLocation = IsLoaded ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
            };
            // WPF allows only a shown window as an owner, so before load the prompt has no owner
            // and centers on the screen instead.
            if (IsLoaded)
            {
                prompt.Owner = this;
            }

            okButton.Click += (_, _) => prompt.DialogResult = true;
            // OK and the keyboard's Done key both close the dialog as submitted. The password is
            // checked only afterwards.
            keyboard.DonePressed += (_, _) => prompt.DialogResult = true;
            // Focus goes to the input so a hardware keyboard also types into it and the caret is
            // placed for the on-screen keys.
            prompt.Loaded += (_, _) => passwordInput.Focus();

            // The password must match CloseApplicationPassword exactly, read fresh from file.
            // Cancel or closing the prompt counts as not approved.
            bool approved = prompt.ShowDialog() == true &&
                passwordInput.Text == ServerConfigurationModel.LoadFromFile().CloseApplicationPassword;
            _ = approved
                ? _logger.InfoAsync("Security", $"{title}: close password approved")
                : _logger.WarningAsync("Security", $"{title}: close password not approved");
            return approved;
        }

        /// <summary>
        /// Asked by App when Windows ends the session; the close password must approve it.
        /// </summary>
        public bool TryAuthorizeWindowsSessionEnding()
        {
            // Once authorized, later session-ending requests do not prompt again.
            if (!_closeAuthorized && PromptForClosePassword("End Windows session"))
            {
                _closeAuthorized = true;
            }

            return _closeAuthorized;
        }

        /// <summary>
        /// Closing the window needs the close password unless the close was already authorized;
        /// an approved close leaves the kiosk for the desktop.
        /// </summary>
        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            // An authorized close, or one started by the app itself, needs no password.
            if (_closeAuthorized || App.IsShutdownByApp)
            {
                return;
            }

            if (PromptForClosePassword("Close BioGate"))
            {
                _closeAuthorized = true;
                // Only a close approved here restores the desktop. Handoff shutdowns and session
                // endings leave the shell as it is.
                _restoreDesktopOnClose = true;
            }
            else
            {
                // A wrong or cancelled password keeps the window open.
                e.Cancel = true;
            }
        }

        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            // Services and timers are stopped on every close, expected or not.
            StopClocking();

            // A close that was neither authorized nor started by the app is treated as unexpected,
            // so a restart is attempted and the desktop is not restored.
            if (!_closeAuthorized && !App.IsShutdownByApp)
            {
                App.TryRestartAfterUnexpectedExit();
                return;
            }

            // The desktop is restored only when the installed shell is active, since otherwise the
            // Windows shell is already in place.
            if (_restoreDesktopOnClose && ShellConfigurationService.IsInstalledShellActive())
            {
                RestoreDesktop();
            }
        }

        /// <summary>
        /// Puts the original Windows shell back (elevated when needed) and starts Explorer now.
        /// </summary>
        private void RestoreDesktop()
        {
            // A direct restore is tried first. If it fails, an elevated restore is launched, and
            // when that starts the method returns without starting Explorer here.
            if (!ShellConfigurationService.TryRestoreOriginalShell(out string error))
            {
                _logger.WarningAsync("Shell", "Shell restore needs elevation: " + error).Wait();
                if (ShellConfigurationService.TryLaunchElevatedDesktopRestore(out error))
                {
                    return;
                }

                _logger.ErrorAsync("Shell", "Elevated desktop restore failed: " + error).Wait();
            }

            // Reached after a direct restore or a failed elevated one, so Explorer is started now
            // instead of at the next sign-in. A failure is only logged.
            if (!ShellConfigurationService.TryLaunchExplorerFallback(out error))
            {
                _logger.ErrorAsync("Shell", "Explorer could not be started: " + error).Wait();
            }
        }

        #endregion
    }
}
