/*
 * Drives a WPF start screen for a time-clock terminal: a live clock and date, Clock In and Clock
 * Out mode buttons, a schedule panel, a connection label, and overlays for waiting, processing and
 * results. Outside code sets what is shown through the public Show, Hide and Update methods, and
 * learns of user actions through the events that click handlers raise. Each Update method also
 * stores its last input in a field so that ApplyLanguage can redraw everything when the language
 * changes. The paused, offline and server-processing flags decide which state ApplyLanguage
 * restores. ShowPausedState, ShowOfflineState and ShowReadyState each reset the state left by the
 * others.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NorviVik.Services;

namespace NorviVik.Views
{
    public partial class StartupView : UserControl
    {
        /// <summary>
        /// Fixed card colours for ShowResultOverlay, one for each result kind; shared by all
        /// instances because they are static.
        /// </summary>
        private static readonly SolidColorBrush OverlaySuccessBrush = new(Color.FromRgb(0, 100, 0));
        private static readonly SolidColorBrush OverlayErrorBrush = new(Color.FromRgb(180, 0, 0));
        private static readonly SolidColorBrush OverlayWarningBrush = new(Color.FromRgb(153, 61, 0));
        /// <summary>
        /// Ticks every second on the UI dispatcher so ClockText and DateText can be updated without
        /// marshalling.
        /// </summary>
        private readonly DispatcherTimer _clockTimer;
        /// <summary>
        /// Five taps on the hidden button within HiddenWindowsToolsTapWindow open its context menu.
        /// </summary>
        private const int HiddenWindowsToolsTapThreshold = 5;
        private static readonly TimeSpan HiddenWindowsToolsTapWindow = TimeSpan.FromSeconds(4);
        /// <summary>
        /// The _last fields hold the most recent inputs to the Update methods so ApplyLanguage can
        /// redraw them in the new language.
        /// </summary>
        private string? _lastDeviceName;
        private bool? _lastIsClockInMode;
        /// <summary>
        /// Starts true so a language change before any status report shows a connected label, not a
        /// disconnected one.
        /// </summary>
        private bool _lastIsConnected = true;
        private bool _isServerProcessingVisible;
        private bool _isInteractionPaused = false;
        /// <summary>
        /// The selected mode, reapplied whenever button styling has to be restored after a disable
        /// or overlay.
        /// </summary>
        private bool _currentModeIsClockIn = true;
        private bool _isOfflineWarningVisible = false;
        /// <summary>
        /// Set only by ShowPausedState; while paused, it replaces the normal connection label in
        /// UpdateConnectionStatus.
        /// </summary>
        private string? _pausedConnectionMessage = null;
        private string _lastScheduleText = "";
        private bool _lastScheduleIsActive = true;
        private string _lastHomeMessage = string.Empty;
        private int _hiddenWindowsToolsTapCount = 0;
        /// <summary>
        /// MinValue marks that no tap sequence is in progress.
        /// </summary>
        private DateTime _firstHiddenWindowsToolsTapUtc = DateTime.MinValue;

        /// <summary>
        /// Raised by the view's click handlers; nothing here handles the requests itself.
        /// </summary>
        public event EventHandler? ClockInRequested;
        public event EventHandler? ClockOutRequested;
        public event EventHandler? AdminAccessRequested;
        public event EventHandler? ScannerReconnectRequested;
        public event EventHandler? TimeZoneSetupRequested;
        public event EventHandler? NativeWifiSetupRequested;

        public StartupView()
        {
            InitializeComponent();

            // Filled once before the timer starts so the clock is not blank during the first
            // second.
            UpdateClockAndDate();

            _clockTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _clockTimer.Tick += ClockTimer_Tick;
            _clockTimer.Start();

            // Every language change reruns ApplyLanguage, which rebuilds all text from the cached
            // _last values.
            LanguageService.LanguageChanged += (_, _) => ApplyLanguage();
            ApplyLanguage();
            // Clock In is the default mode, which also sets _currentModeIsClockIn.
            ApplyModeButtonState(true);
        }

        private void ApplyLanguage()
        {
            ClockInButtonText.Text = LanguageService.Get("ClockIn");
            ClockInSubText.Text = LanguageService.Get("ClockInArrow");
            ClockOutButtonText.Text = LanguageService.Get("ClockOut");
            ClockOutSubText.Text = LanguageService.Get("ClockOutArrow");
            // Trims spaces and a trailing colon from the prefix, e.g. "Today's schedule: " becomes
            // "Today's schedule".
            ScheduleLabelText.Text = LanguageService.Get("TodaysSchedulePrefix").Trim().TrimEnd(':');
            NoScheduleStatusText.Text = LanguageService.Get("ScheduleNoSchedules");
            AutomationProperties.SetName(NoScheduleStatusText, LanguageService.Get("ScheduleNoSchedules"));

            UpdateConnectionStatus(_lastIsConnected, _lastDeviceName);
            UpdateClockModeFooterMessage(_lastIsClockInMode);

            // An empty cached text means no schedule has been shown yet, so the schedule panel is
            // left as it is.
            if (!string.IsNullOrEmpty(_lastScheduleText))
            {
                UpdateScheduleDisplay(_lastScheduleText, _lastScheduleIsActive);
            }

            UpdateHomeMessage(_lastHomeMessage);

            // Only one state is restored, in the order paused, offline, processing. A paused view
            // is redrawn with the generic no-schedule message, which replaces any message passed
            // to ShowPausedState.
            if (_isInteractionPaused)
            {
                ShowPausedState(LanguageService.Get("ScheduleNoSchedules"), false);
            }
            else if (_isOfflineWarningVisible)
            {
                ShowOfflineState(LanguageService.Get("ScheduleServerUnreachable"));
            }
            else if (_isServerProcessingVisible)
            {
                ShowServerProcessingOverlay();
            }
        }

        private void ClockTimer_Tick(object? sender, EventArgs e)
        {
            UpdateClockAndDate();
        }

        private void UpdateClockAndDate()
        {
            DateTime now = DateTime.Now;
            // "tt" and the day and month names follow the current culture, so their text depends
            // on system settings.
            ClockText.Text = now.ToString("h:mm:ss tt");
            DateText.Text = now.ToString("dddd, MMMM d");
        }

        private void ClockInButton_Click(object sender, RoutedEventArgs e)
        {
            // Styles the button, shows the prompt, then raises the event, so handlers run after
            // the prompt is visible and can hide or replace it.
            ApplyModeButtonState(true);
            ShowWaitingForScan(LanguageService.Get("ClockingInPlaceFinger"));
            ClockInRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ClockOutButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyModeButtonState(false);
            ShowWaitingForScan(LanguageService.Get("ClockingOutPlaceFinger"));
            ClockOutRequested?.Invoke(this, EventArgs.Empty);
        }

        private void SchedulePanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Paused state: schedule panel must not be clickable
            if (_isInteractionPaused)
            {
                // The same flag sets an arrow cursor on the panel in SetPausedVisualState.
                return;
            }

            AdminAccessRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ScannerReloadButton_Click(object sender, RoutedEventArgs e)
        {
            // The UI refresh action stays enabled even when offline/setup mode is active.
            ScannerReconnectRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shows the Wi-Fi setup request only while ShowOfflineState has made the button visible.
        /// </summary>
        private void WifiSetupButton_Click(object sender, RoutedEventArgs e)
        {
            // Only allow if Wi-Fi button is visible and offline
            if (!_isOfflineWarningVisible || WifiSetupButton.Visibility != Visibility.Visible)
                return;

            NativeWifiSetupRequested?.Invoke(this, EventArgs.Empty);
        }

        private void HiddenWindowsToolsButton_Click(object sender, RoutedEventArgs e)
        {
            DateTime now = DateTime.UtcNow;

            // Starts a new sequence on the first tap ever, or when more than four seconds have
            // passed since the first tap of the current sequence. Example: taps at 0, 1, 2, 3 and
            // 3.5 s open the menu; a fifth tap at 4.5 s instead starts over with a count of 1.
            if (_firstHiddenWindowsToolsTapUtc == DateTime.MinValue ||
                (now - _firstHiddenWindowsToolsTapUtc) > HiddenWindowsToolsTapWindow)
            {
                _firstHiddenWindowsToolsTapUtc = now;
                _hiddenWindowsToolsTapCount = 0;
            }

            _hiddenWindowsToolsTapCount++;

            if (_hiddenWindowsToolsTapCount < HiddenWindowsToolsTapThreshold)
            {
                return;
            }

            // Resets before opening the menu so the next five taps are needed again.
            _hiddenWindowsToolsTapCount = 0;
            _firstHiddenWindowsToolsTapUtc = DateTime.MinValue;

            // The menu only opens if the XAML gives the button a context menu.
            if (HiddenWindowsToolsButton.ContextMenu != null)
            {
                HiddenWindowsToolsButton.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Menu items from the hidden context menu; unlike WifiSetupButton_Click, the Wi-Fi item
        /// has no offline check.
        /// </summary>
        private void OpenWindowsWifiMenuItem_Click(object sender, RoutedEventArgs e)
        {
            NativeWifiSetupRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OpenWindowsTimeZoneMenuItem_Click(object sender, RoutedEventArgs e)
        {
            TimeZoneSetupRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Disabling greys both buttons to 0.55 opacity. Enabling goes through
        /// ApplyModeButtonState, which restores opacity 1.0 and the selected-mode styling, and also
        /// hides the waiting prompt.
        /// </summary>
        public void SetButtonsEnabled(bool enabled)
        {
            if (enabled)
            {
                ClockInButton.IsEnabled = true;
                ClockOutButton.IsEnabled = true;
                ApplyModeButtonState(_currentModeIsClockIn);
            }
            else
            {
                ClockInButton.IsEnabled = false;
                ClockOutButton.IsEnabled = false;
                ClockInButton.Opacity = 0.55;
                ClockOutButton.Opacity = 0.55;
            }

            if (enabled)
            {
                HideWaitingForScan();
            }
        }

        /// <summary>
        /// Records the paused flag, which the schedule click handler, UpdateConnectionStatus and
        /// ApplyLanguage all read, and dims or restores the schedule panel and mode text.
        /// </summary>
        private void SetPausedVisualState(bool isPaused)
        {
            _isInteractionPaused = isPaused;

            NoScheduleOverlayGrid.Visibility = isPaused ? Visibility.Visible : Visibility.Collapsed;
            if (isPaused)
            {
                SchedulePanel.Opacity = 0.5;
                ClockModeTopText.Opacity = 0.38;
            }
            else
            {
                SchedulePanel.Opacity = 1.0;
                ClockModeTopText.Opacity = 1.0;
            }
            SchedulePanel.Cursor = isPaused ? Cursors.Arrow : Cursors.Hand;

            if (isPaused)
            {
                // Paused state also clears any leftover offline warning and waiting prompt.
                _isOfflineWarningVisible = false;
                HideWaitingForScan();

                // The header refresh button remains usable in paused/setup mode.
                ScannerReloadButton.IsEnabled = true;
                ScannerReloadButton.Opacity = 1;
            }
            else
            {
                // Leaving pause drops the override message, so UpdateConnectionStatus shows normal
                // labels again.
                _pausedConnectionMessage = null;

                // When resuming from offline, hide Wi-Fi button; it should only show when the offline warning is active.
                WifiSetupButton.Visibility = Visibility.Collapsed;
                WifiSetupButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Both buttons are always enabled here, so calling this after SetButtonsEnabled(false)
        /// undoes the disable. The selected button gets a 4-unit selected border and 34-point text;
        /// the other gets a 2-unit unselected border and 24-point text.
        /// </summary>
        public void ApplyModeButtonState(bool isClockIn)
        {
            _currentModeIsClockIn = isClockIn;

            // NEVER disable mode selection - users must always be able to switch between modes
            ClockInButton.IsEnabled = true;
            ClockOutButton.IsEnabled = true;

            // Selected button: large text, selected border
            // Other button: smaller text, unselected border
            if (isClockIn)
            {
                ApplyModeVisual(ClockInButton, FindBrush("BrandGreenBrush"), FindBrush("SelectedModeBorderBrush"), 1.0, 4);
                ApplyModeVisual(ClockOutButton, FindBrush("BrandGreenBrush"), FindBrush("UnselectedModeBorderBrush"), 1.0, 2);
                ClockInButtonText.FontSize = 34;
                ClockOutButtonText.FontSize = 24;
            }
            else
            {
                ApplyModeVisual(ClockOutButton, FindBrush("BrandGreenBrush"), FindBrush("SelectedModeBorderBrush"), 1.0, 4);
                ApplyModeVisual(ClockInButton, FindBrush("BrandGreenBrush"), FindBrush("UnselectedModeBorderBrush"), 1.0, 2);
                ClockOutButtonText.FontSize = 34;
                ClockInButtonText.FontSize = 24;
            }
        }

        private void ApplyModeVisual(Button button, Brush background, Brush borderBrush, double opacity, double borderThickness)
        {
            button.Background = background;
            button.BorderBrush = borderBrush;
            button.BorderThickness = new Thickness(borderThickness);
            button.Opacity = opacity;
        }

        /// <summary>
        /// FindResource throws when the key is missing and the cast fails for a non-brush, so the
        /// Transparent fallback covers only a resource whose value is null.
        /// </summary>
        private Brush FindBrush(string resourceKey)
        {
            return (Brush?)FindResource(resourceKey) ?? Brushes.Transparent;
        }

        private void ShowWaitingForScan(string message)
        {
            WaitingText.Text = message;
            WaitingForScanPanel.Visibility = Visibility.Visible;
            // The screen-reader name is set to the prompt text so the instruction is announced.
            AutomationProperties.SetName(WaitingForScanPanel, message);
        }

        private void HideWaitingForScan()
        {
            WaitingForScanPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Hides the waiting prompt first so only the processing overlay is visible; the flag lets
        /// ApplyLanguage show it again.
        /// </summary>
        public void ShowServerProcessingOverlay()
        {
            _isServerProcessingVisible = true;
            HideWaitingForScan();
            ServerProcessingOverlay.Visibility = Visibility.Visible;
            AutomationProperties.SetName(ServerProcessingOverlay, LanguageService.Get("ProcessingServerResponse"));
        }

        public void HideServerProcessingOverlay()
        {
            _isServerProcessingVisible = false;
            ServerProcessingOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Clears the processing overlay, then picks the badge and card colour. overlayType is
        /// matched case-insensitively, so "Success" and "SUCCESS" both mean success; any other
        /// value, such as "error", shows the Denied badge. overlayType must not be null, since
        /// ToLowerInvariant is called on it.
        /// </summary>
        public void ShowResultOverlay(string overlayType, string message, string? detail = null)
        {
            HideServerProcessingOverlay();

            string badge;
            SolidColorBrush cardBrush;

            switch (overlayType.ToLowerInvariant())
            {
                case "success":
                    badge = LanguageService.Get("Success");
                    cardBrush = OverlaySuccessBrush;
                    break;
                case "warning":
                    badge = LanguageService.Get("Warning");
                    cardBrush = OverlayWarningBrush;
                    break;
                default:
                    badge = LanguageService.Get("Denied");
                    cardBrush = OverlayErrorBrush;
                    break;
            }

            OverlayCard.Background = cardBrush;
            OverlayBadgeText.Text = badge;
            OverlayMessageText.Text = message;

            // A null, empty or whitespace-only detail collapses the detail line so no stale text
            // from an earlier result remains.
            if (!string.IsNullOrWhiteSpace(detail))
            {
                OverlayDetailText.Text = detail;
                OverlayDetailText.Visibility = Visibility.Visible;
            }
            else
            {
                OverlayDetailText.Visibility = Visibility.Collapsed;
            }

            ResultOverlayGrid.Visibility = Visibility.Visible;
            AutomationProperties.SetName(ResultOverlayGrid, $"Result: {badge} - {message}");
        }

        public void HideResultOverlay()
        {
            ResultOverlayGrid.Visibility = Visibility.Collapsed;
            HideServerProcessingOverlay();

            // Restore mode button styling without re-enabling the buttons.
            ApplyModeButtonState(_currentModeIsClockIn);

            HideWaitingForScan();
        }

        /// <summary>
        /// The inputs are cached before the paused check, so a language change after leaving pause
        /// shows the latest status. Example: connected with "Reader A" shows "Reader A" plus the
        /// Connected text; disconnected with "Reader A" shows just "Reader A"; with no name, a
        /// generic connected or not-connected text is used.
        /// </summary>
        public void UpdateConnectionStatus(bool isConnected, string? deviceName = null)
        {
            _lastIsConnected = isConnected;
            _lastDeviceName = deviceName;

            // Hard override: while paused with a message, keep showing that message
            // instead of the normal connection label.
            if (_isInteractionPaused && !string.IsNullOrWhiteSpace(_pausedConnectionMessage))
            {
                ConnectionText.Text = _pausedConnectionMessage;
                return;
            }

            if (isConnected)
            {
                ConnectionText.Text = !string.IsNullOrEmpty(deviceName)
                    ? $"{deviceName} {LanguageService.Get("Connected")}"
                    : LanguageService.Get("FingerprintReaderConnected");
            }
            else
            {
                ConnectionText.Text = !string.IsNullOrEmpty(deviceName)
                    ? deviceName
                    : LanguageService.Get("ScannerNotConnectedBase");
            }
        }

        public void UpdateTerminalId(string terminalId)
        {
        }

        /// <summary>
        /// true, false and null map to Clock In, Clock Out and a prompt to choose; the
        /// accessibility names are fixed English text.
        /// </summary>
        public void UpdateClockModeFooterMessage(bool? isClockInMode)
        {
            _lastIsClockInMode = isClockInMode;

            // Top text displays only the mode: CLOCK IN / CLOCK OUT / Select Clock In Or Clock Out
            string modeText;
            string accessibilityName;

            if (isClockInMode == true)
            {
                modeText = LanguageService.Get("ModeClockIn");
                accessibilityName = "Current clock mode: Clock In. Fingerprint scans will be processed as clock in.";
            }
            else if (isClockInMode == false)
            {
                modeText = LanguageService.Get("ModeClockOut");
                accessibilityName = "Current clock mode: Clock Out. Fingerprint scans will be processed as clock out.";
            }
            else
            {
                modeText = LanguageService.Get("ModeSelectClockInOrOut");
                accessibilityName = "Current clock mode: Not selected. Tap Clock In or Clock Out to continue.";
            }

            ClockModeTopText.Text = modeText;
            AutomationProperties.SetName(ClockModeTopText, accessibilityName);
        }

        public void UpdateVersion(string version)
        {
        }

        public void UpdateScheduleDisplay(string scheduleText, bool isActive)
        {
            _lastScheduleText = scheduleText;
            _lastScheduleIsActive = isActive;

            ScheduleText.Text = scheduleText;
            // Text holding any character char.IsDigit accepts, e.g. "9:00 - 17:00", is laid out
            // left to right; text with no digits is laid out right to left.
            ScheduleText.FlowDirection = ContainsLatinDigits(scheduleText)
                ? FlowDirection.LeftToRight
                : FlowDirection.RightToLeft;

            // Accent for the schedule panel border.
            // Blue when active, amber otherwise.
            if (isActive)
            {
                // A new brush is created on every call instead of being shared like the overlay
                // brushes.
                SchedulePanel.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 53, 160));
            }
            else
            {
                SchedulePanel.BorderBrush = new SolidColorBrush(Color.FromRgb(204, 102, 0));
            }

            AutomationProperties.SetName(SchedulePanel, $"Schedule status: {scheduleText}");
        }

        public void UpdateHomeMessage(string message)
        {
            // Null becomes empty and the text is trimmed, so a whitespace-only message hides the
            // panel.
            _lastHomeMessage = message?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(_lastHomeMessage))
            {
                HomeMessageText.Text = string.Empty;
                HomeMessagePanel.Visibility = Visibility.Collapsed;
                AutomationProperties.SetName(HomeMessagePanel, "Organization home message hidden");
                return;
            }

            HomeMessageText.Text = _lastHomeMessage;
            HomeMessagePanel.Visibility = Visibility.Visible;
            AutomationProperties.SetName(HomeMessagePanel, _lastHomeMessage);
        }

        /// <summary>
        /// Returns on the first digit found; an empty string returns false.
        /// </summary>
        private static bool ContainsLatinDigits(string text)
        {
            foreach (char c in text)
            {
                if (char.IsDigit(c))
                {
                    return true;
                }
            }

            return false;
        }

        public void ShowPausedState(string message, bool isServerDown)
        {
            HideServerProcessingOverlay();

            // A server outage is shown as the offline state instead, so the paused flags are left
            // unset.
            if (isServerDown)
            {
                ShowOfflineState(message);
                return;
            }

            // The override message is stored before SetPausedVisualState raises the paused flag,
            // so UpdateConnectionStatus keeps showing it from then on.
            _isOfflineWarningVisible = false;
            _pausedConnectionMessage = message;
            ConnectionText.Text = message;

            // Wi-Fi button hidden and disabled when not offline
            WifiSetupButton.Visibility = Visibility.Collapsed;
            WifiSetupButton.IsEnabled = false;

            SetButtonsEnabled(false);
            SetPausedVisualState(true);
            // Goes through UpdateScheduleDisplay so the no-schedule text is cached and redrawn on
            // a language change.
            UpdateScheduleDisplay(LanguageService.Get("ScheduleNoSchedules"), false);
        }

        public void ShowOfflineState(string message)
        {
            HideServerProcessingOverlay();
            _isOfflineWarningVisible = true;
            // Leaving pause collapses the Wi-Fi button, so it must be shown again below, after
            // this call.
            SetPausedVisualState(false);
            ConnectionText.Text = message;

            // Wi-Fi button visible and interactive for offline recovery
            WifiSetupButton.Visibility = Visibility.Visible;
            WifiSetupButton.IsEnabled = true;

            // The schedule panel shows the unreachable text with the amber border, and this text
            // is cached for language changes.
            UpdateScheduleDisplay(LanguageService.Get("ScheduleServerUnreachable"), false);

            // Keep mode selection clickable during offline - users must always be able to switch modes
            ApplyModeButtonState(_currentModeIsClockIn);
        }

        /// <summary>
        /// Clears the processing overlay, the offline flag and the paused state, and hides the
        /// Wi-Fi button.
        /// </summary>
        public void ShowReadyState()
        {
            HideServerProcessingOverlay();
            _isOfflineWarningVisible = false;
            SetPausedVisualState(false);

            // Hide Wi-Fi button when terminal is working normally
            WifiSetupButton.Visibility = Visibility.Collapsed;
            WifiSetupButton.IsEnabled = false;

            // No device name is passed, so the cached name is cleared and the generic connected
            // text is shown.
            UpdateConnectionStatus(isConnected: true);

            // Keep mode selection clickable even when ready
            ApplyModeButtonState(_currentModeIsClockIn);
        }
    }
}
