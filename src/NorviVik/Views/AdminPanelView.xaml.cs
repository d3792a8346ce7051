/*
 * Runs the administrator's user-enrollment page: it collects a phone number, checks it, and hands
 * the actual work to a host through events. The host calls SetVersionUpdateStatus to drive the
 * version line and the update button. It must call Initialize with a fingerprint service before
 * capture can start. Typing, pasting and the on-screen keyboard all limit the phone box to digits.
 * Each field change re-checks the digit count and turns the Start Capture button on or off. A
 * hidden menu opens only after several quick taps on one button, and every visible string is
 * reapplied whenever the language changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.IO;
using System;
using NorviVik.Models;
using NorviVik.Views;
using NorviVik.Services;

namespace NorviVik.Views
{
    /// <summary>
    /// AdminPanelView.xaml - User enrollment interface
    /// </summary>
    public partial class AdminPanelView : UserControl
    {
        /// <summary>
        /// Number of taps on the hidden tools button that opens the tools menu.
        /// </summary>
        private const int HiddenToolsTapThreshold = 5;
        /// <summary>
        /// The window is measured from the first tap of a series, not from the latest tap.
        /// </summary>
        private static readonly TimeSpan HiddenToolsTapWindow = TimeSpan.FromSeconds(4);

        public event EventHandler? ExitRequested;
        public event EventHandler? UpdateRequested;
        public event EventHandler? ResetAppRequested;
        public event EventHandler? SetTimeZoneRequested;
        /// <summary>
        /// Click handlers and form changes raise this before any other event.
        /// UpdateVersionButton_Click raises it only when an update is available.
        /// </summary>
        public event EventHandler? UserActivity;
        /// <summary>
        /// Raised only after every check in StartCaptureButton_Click has passed.
        /// </summary>
        public event EventHandler<EnrollmentStartEventArgs>? StartCaptureRequested;

        /// <summary>
        /// These properties call FindName on every access and return null when the named element is
        /// missing or of another type, so every caller checks for null first.
        /// </summary>
        private MenuItem? ResetAppMenuItemControl => FindName("ResetAppMenuItem") as MenuItem;
        private MenuItem? SetTimeZoneMenuItemControl => FindName("SetTimeZoneMenuItem") as MenuItem;
        private ContextMenu? HiddenAdminToolsContextMenu => FindName("HiddenAdminToolsMenu") as ContextMenu;
        private Button? HiddenAdminToolsHotspot => FindName("HiddenAdminToolsButton") as Button;

        private FingerprintService? _fingerprintService;
        private AdminService? _adminService;
        private readonly LoggerService _logger;
        private bool _isUpdateAvailable;
        private string _currentAppVersion = string.Empty;
        private string _latestAvailableVersion = string.Empty;
        private int _hiddenToolsTapCount;
        /// <summary>
        /// DateTime.MinValue means no tap series is in progress.
        /// </summary>
        private DateTime _firstHiddenToolsTapUtc = DateTime.MinValue;

        public AdminPanelView()
        {
            InitializeComponent();
            _logger = LoggerService.Instance;
            
            // Load company logo
            LoadCompanyLogo();
            // Load fingerprint icon
            LoadFingerprintIcon();
            // The call after the subscription sets the texts when the control is built; the
            // handler sets them again on each later language change.
            LanguageService.LanguageChanged += (_, _) => ApplyLanguage();
            ApplyLanguage();

            // Wire virtual keyboard to phone number TextBox
            PhoneNumberInput.GotFocus += (s, e) =>
            {
                VKeyboard.TargetTextBox = PhoneNumberInput;
                VKeyboard.IsNumericOnly = true;
                VKeyboard.CharacterFilter = c => char.IsDigit(c);
                VKeyboard.IsKeyboardVisible = true;
            };
            // Done hides the keyboard and drops the digit filter. The next GotFocus on the phone
            // box sets the filter again.
            VKeyboard.DonePressed += (s, e) =>
            {
                VKeyboard.IsKeyboardVisible = false;
                VKeyboard.CharacterFilter = null;
            };
        }

        /// <summary>
        /// Sets all captions from LanguageService, along with the version line and the update
        /// button state. It is safe to call repeatedly.
        /// </summary>
        private void ApplyLanguage()
        {
            RefreshVersionDisplay();
            UpdateVersionButton.Content = "Update now";
            UpdateVersionButton.IsEnabled = _isUpdateAvailable;
            UpdateVersionButton.Opacity = _isUpdateAvailable ? 1.0 : 0.55;

            BreadcrumbAdminText.Text = LanguageService.Get("Administration");
            BreadcrumbEnrollText.Text = LanguageService.Get("AdminEnrollNewUser");
            UserEnrollmentHeading.Text = LanguageService.Get("UserEnrollment");
            EnrollDescriptionText.Text = LanguageService.Get("EnrollDescription");
            IdentityInfoHeader.Text = LanguageService.Get("IdentityInformation");
            PhoneNumberLabel.Text = LanguageService.Get("PhoneNumber");
            PhoneInputHintText.Text = LanguageService.Get("PhoneInputHint");
            BiometricEnrollmentHeader.Text = LanguageService.Get("BiometricEnrollment");
            StepEnterPhoneText.Text = LanguageService.Get("StepEnterPhoneNumber");
            StepPhonePrerequisiteText.Text = LanguageService.Get("StepPhoneCompleteSection1");
            StepPlaceFingerText.Text = LanguageService.Get("StepPlaceFingerOnScanner");
            StartCaptureText.Text = LanguageService.Get("StartCapture");
            if (ResetAppMenuItemControl != null) ResetAppMenuItemControl.Header = LanguageService.Get("ResetApp");
            if (SetTimeZoneMenuItemControl != null) SetTimeZoneMenuItemControl.Header = LanguageService.Get("SetTimeZone");
            CaptureStatusText.Text = LanguageService.Get("FingerprintCapturedSuccess");
            // The label is the localized QualityNA text up to its first colon, followed by the bar
            // value. If that text read "Quality: N/A" and the bar held 72, the result would be
            // "Quality: 72%".
            if (QualityProgressBar.Value > 0) QualityText.Text = $"{LanguageService.Get("QualityNA").Split(':')[0]}: {(int)QualityProgressBar.Value}%";
            else QualityText.Text = LanguageService.Get("QualityNA");
        }

        private void UpdateVersionButton_Click(object? sender, RoutedEventArgs e)
        {
            // The button is also disabled in this state; this check covers a click that arrives
            // anyway.
            if (!_isUpdateAvailable)
            {
                return;
            }

            UserActivity?.Invoke(this, EventArgs.Empty);
            UpdateRequested?.Invoke(this, EventArgs.Empty);
        }

        public void SetVersionUpdateStatus(string currentVersion, string latestVersion, bool isUpdateAvailable)
        {
            // A blank current version falls back to AppConfiguration's AppVersion. A blank latest
            // version is stored as empty, which hides the "(Latest …)" part of the display.
            _currentAppVersion = string.IsNullOrWhiteSpace(currentVersion)
                ? new AppConfiguration().AppVersion
                : currentVersion.Trim();
            _latestAvailableVersion = string.IsNullOrWhiteSpace(latestVersion)
                ? string.Empty
                : latestVersion.Trim();
            _isUpdateAvailable = isUpdateAvailable;

            RefreshVersionDisplay();

            // Opacity 0.55 greys the button out whenever no update is available.
            UpdateVersionButton.IsEnabled = _isUpdateAvailable;
            UpdateVersionButton.Opacity = _isUpdateAvailable ? 1.0 : 0.55;
        }

        /// <summary>
        /// Builds the version line from the stored state. With current "1.2.0", latest "1.3.0" and
        /// an update available, it shows "Version 1.2.0 (Latest 1.3.0)". With no update, or an
        /// empty latest version, it shows "Version 1.2.0".
        /// </summary>
        private void RefreshVersionDisplay()
        {
            if (string.IsNullOrWhiteSpace(_currentAppVersion))
            {
                _currentAppVersion = new AppConfiguration().AppVersion;
            }

            if (_isUpdateAvailable && !string.IsNullOrWhiteSpace(_latestAvailableVersion))
            {
                AdminPageVersionText.Text = $"Version {_currentAppVersion} (Latest {_latestAvailableVersion})";
                return;
            }

            AdminPageVersionText.Text = $"Version {_currentAppVersion}";
        }

        private void LoadCompanyLogo()
        {
            try
            {
                // Tries the file next to the executable first. If it is absent, it uses the pack
                // URI into the application's resources. Any exception is swallowed, so the image
                // keeps its previous source.
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "AldeRo-icon.ico");
                if (File.Exists(iconPath))
                {
                    BreadcrumbLogoImage.Source = new BitmapImage(new Uri(iconPath, UriKind.Absolute));
                }
                else
                {
                    BreadcrumbLogoImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/AldeRo-icon.ico", UriKind.Absolute));
                }
            }
            catch { }
        }

        private void LoadFingerprintIcon()
        {
            try
            {
                // Same lookup order and exception handling as LoadCompanyLogo, applied to the
                // fingerprint icon.
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "google-material-design-fingerprint-icon.png");
                if (File.Exists(iconPath))
                {
                    FingerprintIconImage.Source = new BitmapImage(new Uri(iconPath, UriKind.Absolute));
                }
                else
                {
                    FingerprintIconImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/google-material-design-fingerprint-icon.png", UriKind.Absolute));
                }
            }
            catch { }
        }

        /// <summary>
        /// Initialize the Admin Panel with services (for user enrollment)
        /// </summary>
        public void Initialize(FingerprintService fingerprintService, AdminService adminService)
        {
            // Until this runs, _fingerprintService is null and Start Capture reports that the
            // scanner is not connected.
            _fingerprintService = fingerprintService;
            _adminService = adminService;
        }

        /// <summary>
        /// Set admin session (optional, for audit trail)
        /// </summary>
        public void SetSession(AdminSession session)
        {
        }

        /// <summary>
        /// Set terminal ID for display
        /// </summary>
        public void SetTerminalId(string terminalId)
        {
        }

        /// <summary>
        /// Refresh admin session credits (optional)
        /// </summary>
        public void RefreshSession()
        {
        }

        /// <summary>
        /// Get user input data for enrollment
        /// </summary>
        public string GetPhoneNumber()
        {
            // Only trims the text; it does not reduce it to digits.
            return PhoneNumberInput.Text.Trim();
        }

        /// <summary>
        /// Get organization ID from config
        /// </summary>
        public string GetOrganizationId()
        {
            // Reads the activation configuration from file on every call. A null OrganizationalId
            // becomes an empty string, which StartCaptureButton_Click treats as not configured.
            var config = ActivationConfigurationModel.LoadFromFile();
            return config.OrganizationalId ?? string.Empty;
        }

        /// <summary>
        /// Update quality display in real-time
        /// </summary>
        public void UpdateQualityDisplay(int qualityScore)
        {
            QualityProgressBar.Value = qualityScore;
            // Uses the same label prefix as ApplyLanguage, so the wording matches across language
            // changes.
            QualityText.Text = $"{LanguageService.Get("QualityNA").Split(':')[0]}: {qualityScore}%";

            // A score of 50 or higher shows green and 49 or lower shows red. For example, 50 is
            // green and 49 is red.
            var qualityColor = qualityScore >= 50 
                ? Color.FromRgb(23, 191, 99)    // Green
                : Color.FromRgb(204, 0, 0);     // Red

            QualityText.Foreground = new SolidColorBrush(qualityColor);
        }

        /// <summary>
        /// Reset form for new enrollment
        /// </summary>
        public void ResetForm()
        {
            // The button is disabled directly because an empty box has zero digits and so fails
            // the 7–15 digit rule.
            PhoneNumberInput.Text = string.Empty;
            StartCaptureButton.IsEnabled = false;
            
            CaptureStatusText.Visibility = Visibility.Collapsed;
            QualityProgressBar.Value = 0;
            QualityText.Text = LanguageService.Get("QualityNA");
            // A neutral grey marks the quality label as having no reading yet.
            QualityText.Foreground = new SolidColorBrush(Color.FromRgb(170, 184, 194));

            FingerprintIconBorder.Background = new SolidColorBrush(Color.FromRgb(232, 244, 252));
            // Hide all messages
            MessageBorder.Visibility = Visibility.Collapsed;
            TopMessageOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Show message to user
        /// </summary>
        public void ShowMessage(string message, bool isError)
        {
            // The same text goes to both the in-form message border and the top overlay; both are
            // colored and shown together.
            MessageText.Text = message;
            TopMessageText.Text = message;
            
            if (isError)
            {
                // Error colors: a light red background with dark red text.
                MessageBorder.Background = new SolidColorBrush(Color.FromRgb(255, 235, 238));
                MessageText.Foreground = new SolidColorBrush(Color.FromRgb(204, 0, 0));
                TopMessageOverlay.Background = new SolidColorBrush(Color.FromRgb(255, 235, 238));
                TopMessageOverlay.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 205, 210));
                TopMessageText.Foreground = new SolidColorBrush(Color.FromRgb(183, 28, 28));
            }
            else
            {
                // Success colors: a light green background with green text.
                MessageBorder.Background = new SolidColorBrush(Color.FromRgb(232, 245, 233));
                MessageText.Foreground = new SolidColorBrush(Color.FromRgb(23, 191, 99));
                TopMessageOverlay.Background = new SolidColorBrush(Color.FromRgb(232, 245, 233));
                TopMessageOverlay.BorderBrush = new SolidColorBrush(Color.FromRgb(200, 230, 201));
                TopMessageText.Foreground = new SolidColorBrush(Color.FromRgb(27, 94, 32));
            }

            MessageBorder.Visibility = Visibility.Visible;
            TopMessageOverlay.Visibility = Visibility.Visible;
            
            // BringIntoView is queued at Background priority so it runs after layout has picked up
            // the newly visible border.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                MessageBorder.BringIntoView();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void ExitButton_Click(object? sender, RoutedEventArgs? e)
        {
            UserActivity?.Invoke(this, EventArgs.Empty);
            ExitRequested?.Invoke(this, EventArgs.Empty);
        }

        private void HiddenAdminToolsButton_Click(object? sender, RoutedEventArgs e)
        {
            UserActivity?.Invoke(this, EventArgs.Empty);

            var now = DateTime.UtcNow;
            // A new series starts when none is open or the first tap is more than 4 seconds old.
            // Taps at 0, 1, 2, 3 and 3.9 seconds open the menu on the fifth tap. Taps at 0, 1, 2,
            // 3 and 4.5 seconds start a new series at the last tap, with a count of 1.
            if (_firstHiddenToolsTapUtc == DateTime.MinValue || now - _firstHiddenToolsTapUtc > HiddenToolsTapWindow)
            {
                _firstHiddenToolsTapUtc = now;
                _hiddenToolsTapCount = 0;
            }

            _hiddenToolsTapCount++;

            if (_hiddenToolsTapCount < HiddenToolsTapThreshold)
            {
                return;
            }

            // Clearing the count after a success means the next opening needs another full five
            // taps.
            _hiddenToolsTapCount = 0;
            _firstHiddenToolsTapUtc = DateTime.MinValue;

            // The menu opens only when both the menu and the button are found; it is anchored to
            // the button.
            if (HiddenAdminToolsContextMenu != null && HiddenAdminToolsHotspot != null)
            {
                HiddenAdminToolsContextMenu.PlacementTarget = HiddenAdminToolsHotspot;
                HiddenAdminToolsContextMenu.IsOpen = true;
            }
        }

        private void ResetButton_Click(object? sender, RoutedEventArgs? e)
        {
            UserActivity?.Invoke(this, EventArgs.Empty);

            // No is the default result, so only an explicit Yes raises ResetAppRequested.
            var result = System.Windows.MessageBox.Show(
                LanguageService.Get("PopupResetConfirm"),
                LanguageService.Get("PopupTitleResetConfirm"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (result == MessageBoxResult.Yes)
            {
                ResetAppRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        private void SetTimeZoneMenuItem_Click(object? sender, RoutedEventArgs? e)
        {
            UserActivity?.Invoke(this, EventArgs.Empty);
            SetTimeZoneRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs the inline message check before the button check. Both read the current text on
        /// their own.
        /// </summary>
        private void FormField_Changed(object? sender, EventArgs e)
        {
            UserActivity?.Invoke(this, EventArgs.Empty);
            ValidatePhoneNumberInline();
            UpdateStartCaptureButtonState();
        }

        /// <summary>
        /// Counts digits anywhere in the text. Zero digits hides the message and 1–6 digits shows
        /// "too short". Seven or more hides it, with no upper limit here; more than 15 digits shows
        /// only as a disabled Start Capture button.
        /// </summary>
        private void ValidatePhoneNumberInline()
        {
            var raw = PhoneNumberInput.Text ?? string.Empty;
            var digitCount = raw.Count(char.IsDigit);
            if (digitCount == 0)
            {
                PhoneValidationText.Visibility = Visibility.Collapsed;
                return;
            }
            if (digitCount < 7)
            {
                PhoneValidationText.Text = LanguageService.Get("PhoneTooShort");
                PhoneValidationText.Visibility = Visibility.Visible;
                return;
            }
            PhoneValidationText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Checks run in this order: empty input, digit count, organization ID, then scanner. The
        /// first failure shows an error, awaits a warning log and returns, so nothing is raised.
        /// Because the method is async void, exceptions from the logger are not returned to the
        /// caller.
        /// </summary>
        private async void StartCaptureButton_Click(object? sender, RoutedEventArgs? e)
        {
            UserActivity?.Invoke(this, EventArgs.Empty);

            var phoneNumber = PhoneNumberInput.Text?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(phoneNumber))
            {
                ShowMessage(LanguageService.Get("PhoneRequiredBeforeCapture"), isError: true);
                await _logger.WarningAsync("AdminPanel", "Start Capture blocked - phone number field is empty");
                return;
            }

            // Only digits are counted. Six digits or sixteen digits both fail, while 7 and 15
            // digits pass.
            var digits = new string(phoneNumber.Where(char.IsDigit).ToArray());
            if (digits.Length < 7 || digits.Length > 15)
            {
                ShowMessage(LanguageService.Get("PhoneInvalidRange"), isError: true);
                await _logger.WarningAsync("AdminPanel", 
                    $"Start Capture blocked - phone number validation failed. Expected 7–15 digits, got {digits.Length} digits from input: {phoneNumber}");
                return;
            }

            var organizationId = GetOrganizationId();
            if (string.IsNullOrWhiteSpace(organizationId))
            {
                ShowMessage(LanguageService.Get("OrgIdNotConfigured"), isError: true);
                await _logger.WarningAsync("AdminPanel", "Start Capture blocked - organization ID not found in configuration");
                return;
            }

            // A missing service is reported the same way as a disconnected scanner.
            if (_fingerprintService == null || !_fingerprintService.IsDeviceConnected())
            {
                ShowMessage(LanguageService.Get("FingerprintScannerNotConnected"), isError: true);
                await _logger.WarningAsync("AdminPanel", "Start Capture blocked - fingerprint scanner not connected");
                return;
            }

            await _logger.InfoAsync("AdminPanel", $"Start Capture validation passed - Phone: {phoneNumber}, Org: {organizationId}");
            await _logger.InfoAsync("AdminPanel", "Launching enrollment wizard");
            
            // PhoneNumber carries the trimmed input text, not the digits-only string built above.
            StartCaptureRequested?.Invoke(this, new EnrollmentStartEventArgs
            {
                PhoneNumber = phoneNumber,
                OrganizationId = organizationId
            });
        }

        private void PhoneNumberInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // One non-digit anywhere in a composition rejects the whole composition.
            foreach (char c in e.Text)
            {
                if (!char.IsDigit(c))
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        private void PhoneNumberInput_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Text pastes are reduced to their digits; for example, "+1 (555) 010-2030" becomes
            // "15550102030". A paste with no digits, or with no text data at all, is cancelled.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                var clipboardText = (string)e.DataObject.GetData(typeof(string))!;
                var digitsOnly = new string(clipboardText.Where(char.IsDigit).ToArray());
                
                if (digitsOnly.Length == 0)
                {
                    e.CancelCommand();
                    return;
                }

                // The event's DataObject is replaced so the box receives only the filtered digits.
                var pasteObject = new DataObject();
                pasteObject.SetData(typeof(string), digitsOnly);
                e.DataObject = pasteObject;
            }
            else
            {
                e.CancelCommand();
            }
        }

        private void UpdateStartCaptureButtonState()
        {
            var raw = PhoneNumberInput.Text ?? string.Empty;
            var digitCount = raw.Count(char.IsDigit);
            
            // This is the same 7–15 digit range that StartCaptureButton_Click enforces: 7 digits
            // enables the button and 16 disables it.
            StartCaptureButton.IsEnabled = digitCount >= 7 && digitCount <= 15;
        }
    }

    /// <summary>
    /// Event args for enrollment start request
    /// </summary>
    public class EnrollmentStartEventArgs : EventArgs
    {
        /// <summary>
        /// Both values default to empty strings, never null.
        /// </summary>
        public string PhoneNumber { get; set; } = string.Empty;
        public string OrganizationId { get; set; } = string.Empty;
    }
}
