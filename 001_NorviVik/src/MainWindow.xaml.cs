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
        private static readonly TimeSpan DeviceSyncInterval = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan ScannerCheckInterval = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan ResultOverlayDuration = TimeSpan.FromSeconds(4);

        private readonly LoggerService _logger = LoggerService.Instance;
        private readonly StartupView _startupView = new();
        private readonly AccessGrantedView _accessGrantedView = new();
        private readonly AccessDeniedView _accessDeniedView = new();
        private readonly QuestionResponseView _questionResponseView = new();
        private readonly DispatcherTimer _deviceSyncTimer = new() { Interval = DeviceSyncInterval };
        private readonly DispatcherTimer _scannerCheckTimer = new() { Interval = ScannerCheckInterval };
        private readonly DispatcherTimer _resultOverlayTimer = new() { Interval = ResultOverlayDuration };

        private AppConfiguration? _config;
        private FingerprintService? _fingerprintService;
        private ClockingService? _clockingService;
        private AdminService? _adminService;
        private ResponseHandler? _responseHandler;
        private string? _currentViewName;
        private CancellationTokenSource? _captureCts;
        private Task _captureTask = Task.CompletedTask;
        private bool _isSyncing;
        private bool _closeAuthorized;
        private bool _restoreDesktopOnClose;

        public MainWindow()
        {
            InitializeComponent();

            _startupView.ClockInRequested += (_, _) => OnClockRequested(true);
            _startupView.ClockOutRequested += (_, _) => OnClockRequested(false);
            _startupView.ScannerReconnectRequested += async (_, _) => await ReconnectScannerAsync();

            _deviceSyncTimer.Tick += async (_, _) => await RefreshSchedulesAsync();
            _scannerCheckTimer.Tick += async (_, _) => await CheckScannerAsync();
            _resultOverlayTimer.Tick += (_, _) =>
            {
                _resultOverlayTimer.Stop();
                _startupView.HideResultOverlay();
            };

            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            Closed += MainWindow_Closed;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (ActivationConfigurationModel.LoadFromFile().CheckIsActivated())
            {
                await StartClockingAsync();
            }
            else
            {
                ShowActivation();
            }
        }

        private void ShowView(UserControl view)
        {
            string viewName = view.GetType().Name;
            _ = _logger.LogNavigationAsync(_currentViewName, viewName);
            _currentViewName = viewName;
            MainContentArea.Content = view;
        }

        #region Activation

        private void ShowActivation()
        {
            var activationView = new ActivationView();
            activationView.ActivationCompleted += ActivationView_ActivationCompleted;
            ShowView(activationView);
        }

        private async void ActivationView_ActivationCompleted(object? sender, string orgId)
        {
            var serverConfig = ServerConfigurationModel.LoadFromFile();
            serverConfig.OrganizationPin = orgId;
            if (!serverConfig.SaveToFile())
            {
                await _logger.ErrorAsync("MainWindow", "Failed to store the organization ID in the server configuration");
            }

            try
            {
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
            StopClocking();

            _config = new AppConfiguration();
            _fingerprintService = new FingerprintService(_config);
            _clockingService = new ClockingService(_config);
            _adminService = new AdminService(_config.OrganizationPin);
            _responseHandler = new ResponseHandler(_clockingService, _config, new TranslationService(), new AudioService(), new VisualFeedbackService());
            _responseHandler.InitializeViews(_accessGrantedView, _accessDeniedView, _questionResponseView);

            _startupView.UpdateClockModeFooterMessage(null);
            ShowView(_startupView);

            _startupView.UpdateConnectionStatus(await _fingerprintService.InitializeDeviceAsync());
            await RefreshSchedulesAsync();

            _deviceSyncTimer.Start();
            _scannerCheckTimer.Start();
        }

        private void StopClocking()
        {
            _deviceSyncTimer.Stop();
            _scannerCheckTimer.Stop();
            _captureCts?.Cancel();
            _fingerprintService?.Dispose();
            _clockingService?.Dispose();
            _adminService?.Dispose();
        }

        /// <summary>
        /// Device sync (or the schedule endpoint): paused when the server is down or nothing is
        /// scheduled today, otherwise ready with today's entries.
        /// </summary>
        private async Task RefreshSchedulesAsync()
        {
            if (_clockingService == null || _fingerprintService == null || _isSyncing)
            {
                return;
            }

            _isSyncing = true;
            try
            {
                ScheduleResponse response = await _clockingService.GetSchedulesAsync();
                DateTime now = DateTime.Now;
                var today = (response.Schedules ?? new List<ScheduleEntry>())
                    .Where(entry => entry.DayOfWeek == (int)now.DayOfWeek)
                    .OrderBy(entry => entry.StartTimeSeconds)
                    .ToList();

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
                    int secondsNow = (int)now.TimeOfDay.TotalSeconds;
                    _startupView.UpdateScheduleDisplay(
                        string.Join("\n", today.Select(entry => $"{entry.StartTimeFormatted} - {entry.EndTimeFormatted}")),
                        today.Any(entry => entry.IsTimeWithinSchedule(secondsNow)));
                }

                _startupView.UpdateHomeMessage(response.HomeMessage ?? string.Empty);
            }
            finally
            {
                _isSyncing = false;
            }
        }

        /// <summary>
        /// Keeps the scanner's USB link awake and notices a removed or re-plugged scanner.
        /// </summary>
        private async Task CheckScannerAsync()
        {
            if (_fingerprintService == null)
            {
                return;
            }

            bool connected;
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
            _captureCts?.Cancel();
            await _captureTask;
            _startupView.UpdateConnectionStatus(await _fingerprintService.InitializeDeviceAsync());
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
            _captureCts?.Cancel();
            var captureCts = new CancellationTokenSource();
            _captureCts = captureCts;
            await _captureTask;
            if (captureCts.IsCancellationRequested)
            {
                return;
            }

            Task<FingerprintCaptureResult> capture = _fingerprintService.CaptureFingerprintAsync(captureCts.Token);
            _captureTask = capture;
            FingerprintCaptureResult result = await capture;
            if (result.IsCancelled)
            {
                return;
            }

            if (!result.IsSuccessful || result.TemplateData == null)
            {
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

            if (!await _clockingService.ProbeServerAsync())
            {
                _startupView.ShowOfflineState(LanguageService.Get("ScheduleServerUnreachable"));
                return;
            }

            _startupView.ShowServerProcessingOverlay();
            ApiResponse response = await _clockingService.SubmitClockingAsync(result.TemplateData, isClockIn);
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
            _resultOverlayTimer.Stop();
            _resultOverlayTimer.Start();
        }

        #endregion

        #region Closing

        /// <summary>
        /// Modal prompt for the close password, typed with the on-screen keyboard.
        /// </summary>
        private bool PromptForClosePassword(string title)
        {
            var passwordInput = new TextBox { FontSize = 28, Margin = new Thickness(0, 12, 0, 12) };
            var keyboard = new VirtualKeyboardControl { TargetTextBox = passwordInput, IsKeyboardVisible = true };
            var okButton = new Button { Content = "OK", IsDefault = true, MinWidth = 140, Height = 50, FontSize = 20, Margin = new Thickness(0, 0, 10, 0) };
            var cancelButton = new Button { Content = LanguageService.Get("Cancel"), IsCancel = true, MinWidth = 140, Height = 50, FontSize = 20 };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) };
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);

            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(new TextBlock { Text = title, FontSize = 24, FontWeight = FontWeights.Bold });
            panel.Children.Add(passwordInput);
            panel.Children.Add(buttons);
            panel.Children.Add(keyboard);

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
            if (IsLoaded)
            {
                prompt.Owner = this;
            }

            okButton.Click += (_, _) => prompt.DialogResult = true;
            keyboard.DonePressed += (_, _) => prompt.DialogResult = true;
            prompt.Loaded += (_, _) => passwordInput.Focus();

            bool approved = prompt.ShowDialog() == true &&
                passwordInput.Text == ServerConfigurationModel.LoadFromFile().CloseApplicationPassword;
            _ = _logger.WarningAsync("Security", $"{title}: close password {(approved ? "approved" : "not approved")}");
            return approved;
        }

        /// <summary>
        /// Asked by App when Windows ends the session; the close password must approve it.
        /// </summary>
        public bool TryAuthorizeWindowsSessionEnding()
        {
            if (_closeAuthorized)
            {
                return true;
            }

            if (!PromptForClosePassword("Close BioGate"))
            {
                return false;
            }

            _closeAuthorized = true;
            _restoreDesktopOnClose = true;
            return true;
        }

        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (!TryAuthorizeWindowsSessionEnding())
            {
                e.Cancel = true;
            }
        }

        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            StopClocking();

            if (!_closeAuthorized)
            {
                App.TryRestartAfterUnexpectedExit();
                return;
            }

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
            if (!ShellConfigurationService.TryRestoreOriginalShell(out string error))
            {
                _logger.WarningAsync("Shell", "Shell restore needs elevation: " + error).Wait();
                if (ShellConfigurationService.TryLaunchElevatedDesktopRestore(out error))
                {
                    return;
                }

                _logger.ErrorAsync("Shell", "Elevated desktop restore failed: " + error).Wait();
            }

            if (!ShellConfigurationService.TryLaunchExplorerFallback(out error))
            {
                _logger.ErrorAsync("Shell", "Explorer could not be started: " + error).Wait();
            }
        }

        #endregion
    }
}
