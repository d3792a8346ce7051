/*
 * A WPF sidebar that shows the signed-in admin's name and session countdown, marks the active
 * admin page, and turns button clicks into events for the hosting window. The host calls
 * SetSession to store the session and start a one-second DispatcherTimer. Each tick redraws the
 * remaining time, and once the session reports it is no longer valid, the tick stops the timer and
 * raises ExitRequested. Each click handler raises UserActivity before its own request event, so
 * listeners can extend the session. All labels are re-read from LanguageService whenever the
 * language changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NorviVik.Models;
using NorviVik.Services;

namespace NorviVik.Controls
{
    /// <summary>
    /// Sidebar navigation control for Admin Panel
    /// </summary>
    public partial class AdminSidebarControl : UserControl
    {
        /// <summary>
        /// Replaced by a new timer on every SetSession call, and null until the first one.
        /// </summary>
        private DispatcherTimer? _sessionTimer;
        /// <summary>
        /// Stays null until SetSession is called, so the name refresh and the countdown both do
        /// nothing before a session exists.
        /// </summary>
        private AdminSession? _currentSession;

        #region Events

        /// <summary>
        /// Raised when user requests navigation to a different admin page
        /// </summary>
        public event EventHandler<AdminNavigationEventArgs>? NavigationRequested;

        /// <summary>
        /// Raised when user requests to exit admin panel
        /// </summary>
        public event EventHandler? ExitRequested;

        /// <summary>
        /// Raised when user requests to reset the application
        /// </summary>
        public event EventHandler? ResetAppRequested;

        /// <summary>
        /// Raised when user requests to set the device timezone
        /// </summary>
        public event EventHandler? SetTimeZoneRequested;

        /// <summary>
        /// Raised when there's user activity in the sidebar (for session refresh)
        /// </summary>
        public event EventHandler? UserActivity;

        #endregion

        public AdminSidebarControl()
        {
            InitializeComponent();

            // Start clock timer
            StartClockTimer();
            // Re-applies every localized label whenever LanguageService reports a change.
            LanguageService.LanguageChanged += (_, _) => ApplyLanguage();
            UpdateVersionDisplay();
        }

        /// <summary>
        /// Rewrites each label from LanguageService. The admin name is rebuilt only when a session
        /// exists, because it concatenates the localized prefix with the session's name.
        /// </summary>
        private void ApplyLanguage()
        {
            AdminPanelAuthText.Text  = LanguageService.Get("AdminPanelAuthenticated");
            SessionExpiresLabel.Text  = LanguageService.Get("SessionExpires");
            NavEnrollUserText.Text    = LanguageService.Get("AdminEnrollNewUser");
            NavApiConfigText.Text     = LanguageService.Get("ApiConfiguration");
            NavResetAppText.Text      = LanguageService.Get("ResetApp");
            NavSetTimeZoneText.Text   = LanguageService.Get("SetTimeZone");
            NavExitText.Text          = LanguageService.Get("ExitAdminPanel");
            StatusBadgeText.Text      = LanguageService.Get("StatusAuthenticated");

            // Refresh admin name prefix if session exists
            if (_currentSession != null)
                AdminNameText.Text = LanguageService.Get("AdminPrefix") + _currentSession.AdminName;

            UpdateVersionDisplay();
        }

        private void UpdateVersionDisplay()
        {
            // The version comes from a freshly constructed AppConfiguration's AppVersion, and the
            // "Version " prefix is not localized.
            VersionText.Text = "Version " + new NorviVik.Models.AppConfiguration().AppVersion;
        }

        #region Public Methods

        /// <summary>
        /// Update sidebar with admin session information
        /// </summary>
        public void SetSession(AdminSession session)
        {
            // The session is stored before the timer starts, because the tick handler reads
            // _currentSession.
            _currentSession = session;
            AdminNameText.Text = LanguageService.Get("AdminPrefix") + session.AdminName;

            // Start session timer
            StartSessionTimer();
            // Draws the countdown at once instead of leaving it blank until the first tick a
            // second later.
            UpdateSessionTimerDisplay();
        }

        /// <summary>
        /// Set which admin page is currently active
        /// </summary>
        public void SetCurrentPage(AdminPage page)
        {
            // Hide all active bars
            DashboardActiveBar.Visibility   = Visibility.Hidden;
            ApiConfigActiveBar.Visibility   = Visibility.Hidden;

            // Reset weights
            NavEnrollUserText.FontWeight = FontWeights.Normal;
            NavApiConfigText.FontWeight  = FontWeights.Normal;

            // Any AdminPage value other than these two matches no case, so both bars stay hidden
            // and both labels stay at normal weight.
            switch (page)
            {
                case AdminPage.Dashboard:
                    DashboardActiveBar.Visibility = Visibility.Visible;
                    // The Dashboard page is marked by emboldening the enroll-user label.
                    NavEnrollUserText.FontWeight = FontWeights.SemiBold;
                    break;

                case AdminPage.ApiConfiguration:
                    ApiConfigActiveBar.Visibility = Visibility.Visible;
                    NavApiConfigText.FontWeight = FontWeights.SemiBold;
                    break;
            }
        }

        /// <summary>
        /// Update terminal ID display
        /// </summary>
        public void SetTerminalId(string terminalId)
        {
            // Terminal ID is not shown in the admin sidebar — no-op.
        }

        /// <summary>
        /// Refresh session timer
        /// </summary>
        public void RefreshSession()
        {
            // Without a session nothing is refreshed, and the display call below also does
            // nothing.
            _currentSession?.RefreshSession();
            UpdateSessionTimerDisplay();
        }

        #endregion

        #region Event Handlers

        private void DashboardButton_Click(object sender, RoutedEventArgs e)
        {
            // Activity is raised before the navigation event, so its listeners run first.
            RaiseUserActivity();
            NavigationRequested?.Invoke(this, new AdminNavigationEventArgs(AdminPage.Dashboard));
        }

        private void ApiConfigButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseUserActivity();
            NavigationRequested?.Invoke(this, new AdminNavigationEventArgs(AdminPage.ApiConfiguration));
        }



        private void ExitAdminButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseUserActivity();

            ExitRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ResetAppButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseUserActivity();
            // The dialog defaults to No. UserActivity has already fired even if the user then
            // declines the reset.
            var result = MessageBox.Show(
                LanguageService.Get("PopupResetConfirm"),
                LanguageService.Get("PopupTitleResetConfirm"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            // ResetAppRequested is raised only when the user answers Yes.
            if (result == MessageBoxResult.Yes)
            {
                ResetAppRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        private void SetTimeZoneButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseUserActivity();

            SetTimeZoneRequested?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Timer Methods

        private void StartClockTimer()
        {
            // No-op.
        }

        private void StartSessionTimer()
        {
            // Stops any earlier timer so that a repeated SetSession does not leave two timers
            // ticking.
            _sessionTimer?.Stop();
            _sessionTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1) // Update every second
            };
            _sessionTimer.Tick += SessionTimer_Tick;
            _sessionTimer.Start();
        }

        private void SessionTimer_Tick(object? sender, EventArgs e)
        {
            UpdateSessionTimerDisplay();

            // Check if session has expired
            if (_currentSession != null && !_currentSession.IsValid)
            {
                _sessionTimer?.Stop();
                ExitRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        private void UpdateSessionTimerDisplay()
        {
            if (_currentSession != null)
            {
                var remaining = _currentSession.TimeRemaining;
                // Uses the Minutes and Seconds components, so 4 minutes 7 seconds shows "4:07". An
                // hour or more would drop the hours: 1h 2m 5s shows "2:05".
                SessionTimerText.Text = $"{remaining.Minutes}:{remaining.Seconds:D2}";
                // The same remaining time is set in words as the automation name read by
                // accessibility tools.
                SessionTimerText.SetValue(System.Windows.Automation.AutomationProperties.NameProperty,
                    $"{remaining.Minutes} minutes and {remaining.Seconds} seconds remaining");
            }
        }

        #endregion

        #region Helper Methods

        private void RaiseUserActivity()
        {
            UserActivity?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }

    /// <summary>
    /// Event arguments for admin navigation events
    /// </summary>
    public class AdminNavigationEventArgs : EventArgs
    {
        /// <summary>
        /// Read by NavigationRequested handlers to decide which page to show.
        /// </summary>
        public AdminPage RequestedPage { get; }

        public AdminNavigationEventArgs(AdminPage page)
        {
            RequestedPage = page;
        }
    }
}
