/*
 * Runs the kiosk activation screen: a digits-only organization ID box fed by a shared on-screen
 * keyboard, a time zone picker, a language toggle, and a Wi-Fi panel that is visible only while
 * the Wi-Fi service reports no internet. Verify passes a fixed series of gates: the local length
 * check, the internet check, then the ClockingService install and client-ID checks, and finally
 * device registration. The device unique ID that registration returns is saved with the org ID and
 * chosen time zone through ActivationConfigurationModel. ActivationCompleted is raised with the
 * trimmed org ID only after that save reports success. Each failure in Verify goes through
 * ShowErrorMessage, and the next edit in the ID box clears that error state again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NorviVik.Models;
using NorviVik.Services;

namespace NorviVik.Views
{
    /// <summary>
    /// Activation screen where the kiosk admin enters the organization ID.
    /// On verify, saves the activation state and opens clocking.
    /// </summary>
    public partial class ActivationView : UserControl
    {
        /// <summary>
        /// A single WifiSetupService instance serves both the connectivity check in Verify and the
        /// Wi-Fi panel, so status and connect calls use the same object for the view's lifetime.
        /// </summary>
        private readonly Services.WifiSetupService _wifiSetupService = new();
        /// <summary>
        /// Inclusive bounds on the trimmed org ID, checked by ValidateOrganizationalId: with 3 and
        /// 50, "12" fails and "123" passes.
        /// </summary>
        private const int MIN_ORG_ID_LENGTH = 3;
        private const int MAX_ORG_ID_LENGTH = 50;
        /// <summary>
        /// Shown as-is, without going through LanguageService, when ClockingService reports the
        /// required client is not installed. The next constant covers the case where it is
        /// installed but has no readable ID yet.
        /// </summary>
        private const string AnyDeskMissingMessage = "AnyDesk must be installed on this kiosk before activation can continue.";
        private const string AnyDeskIdMissingMessage = "AnyDesk is installed, but its device ID is not available yet. Open AnyDesk once, wait for it to finish loading, then try activation again.";

        /// <summary>
        /// The <c>OrgIdInputBorder</c> element resolved via name scope, or <c>null</c> if not found.
        /// </summary>
        private Border? OrgIdInputBorderElement => FindName("OrgIdInputBorder") as Border;
        
        /// <summary>
        /// The Error Overlay element resolved via name scope, or <c>null</c> if not found.
        /// </summary>
        private Grid? ErrorOverlayElement => FindName("ErrorOverlay") as Grid;

        /// <summary>
        /// The Error Overlay message text element resolved via name scope.
        /// </summary>
        private TextBlock? ErrorOverlayMessageTextElement => FindName("ErrorOverlayMessageText") as TextBlock;

        /// <summary>
        /// The Error Overlay dismiss button element resolved via name scope.
        /// </summary>
        private Button? ErrorOverlayDismissButtonElement => FindName("ErrorOverlayDismissButton") as Button;

        /// <summary>
        /// Event raised when activation is completed successfully.
        /// Passes the entered organizational ID to the handler.
        /// </summary>
        public event EventHandler<string>? ActivationCompleted;

        /// <summary>
        /// Initializes a new instance of the <see cref="ActivationView"/> class.
        /// </summary>
        public ActivationView()
        {
            // InitializeComponent must run first so that the named XAML elements used by the calls
            // and handlers below exist.
            InitializeComponent();
            LoadCompanyLogo();
            // There are two Loaded handlers. Focusing the org ID box fires its GotFocus handler,
            // which opens the numeric keyboard. The second handler fills the time zone list and
            // refreshes the Wi-Fi panel.
            Loaded += (s, e) => OrgIdTextBox.Focus();
            Loaded += ActivationView_Loaded;
            // Paints the language buttons from the saved preference at construction, because the
            // click handlers only repaint them on a change.
            UpdateLanguageButtonState();

            // Each time the org ID box gains focus, the shared keyboard is retargeted to it and
            // limited to digits. The password box's focus handler undoes these settings, so the
            // keyboard mode depends on which box was focused last.
            OrgIdTextBox.GotFocus += (s, e) =>
            {
                VKeyboard.TargetTextBox = OrgIdTextBox;
                VKeyboard.IsNumericOnly = true;
                // char.IsDigit also accepts non-ASCII Unicode digits, the same rule the typing and
                // paste handlers use.
                VKeyboard.CharacterFilter = c => char.IsDigit(c);
                VKeyboard.IsKeyboardVisible = true;
            };

            // Done hides the keyboard and clears the filter but leaves IsNumericOnly unchanged, so
            // the next focus handler has to set it again.
            VKeyboard.DonePressed += (s, e) =>
            {
                VKeyboard.IsKeyboardVisible = false;
                VKeyboard.CharacterFilter = null;
            };
        }

        private async void ActivationView_Loaded(object sender, RoutedEventArgs e)
        {
            // The system zones are bound with DisplayName shown and Id as the selected value, so
            // preselecting TimeZoneInfo.Local.Id starts the picker on the machine's current zone.
            var timeZones = TimeZoneInfo.GetSystemTimeZones();
            TimeZoneComboBox.ItemsSource = timeZones;
            TimeZoneComboBox.DisplayMemberPath = "DisplayName";
            TimeZoneComboBox.SelectedValuePath = "Id";
            TimeZoneComboBox.SelectedValue = TimeZoneInfo.Local.Id;
            // Hides the Wi-Fi panel when online; otherwise shows it and scans for networks.
            await RefreshWifiUiAsync();
        }

        private async void EnglishLangButton_Click(object sender, RoutedEventArgs e)
        {
            // SavePreference stores the new choice, then the button colors are read back from
            // LanguageService.IsYiddish rather than from which button was clicked.
            LanguageService.SetLanguage(AppLanguage.English);
            LanguageService.SavePreference();
            UpdateLanguageButtonState();
            await LoggerService.Instance.InfoAsync("Language", "Display language set to English by user on Activation screen");
        }

        private async void YiddishLangButton_Click(object sender, RoutedEventArgs e)
        {
            LanguageService.SetLanguage(AppLanguage.Yiddish);
            LanguageService.SavePreference();
            UpdateLanguageButtonState();
            // The info overlay is awaited for its full display time, so the log entry is written
            // only after it closes.
            await ShowLanguageInfoOverlayAsync();
            await LoggerService.Instance.InfoAsync("Language", "Display language set to Yiddish by user on Activation screen");
        }

        private void UpdateLanguageButtonState()
        {
            // Both buttons get new brushes on each call, so exactly one of them shows the active
            // color.
            bool isYiddish = LanguageService.IsYiddish;

            // Active language gets UnitedBlue background, inactive gets Gray background
            EnglishLangButton.Background = isYiddish
                ? new SolidColorBrush(Color.FromRgb(102, 102, 102))   // Gray — inactive
                : new SolidColorBrush(Color.FromRgb(0, 53, 160));      // UnitedBlue — active

            YiddishLangButton.Background = isYiddish
                ? new SolidColorBrush(Color.FromRgb(0, 53, 160))        // UnitedBlue — active
                : new SolidColorBrush(Color.FromRgb(102, 102, 102));   // Gray — inactive
        }

        private async Task ShowLanguageInfoOverlayAsync()
        {
            LangInfoOverlay.Visibility = Visibility.Visible;
            // The display time is a fixed 2000 ms. A second click during that time starts another
            // delay, and whichever delay finishes first collapses the overlay.
            await Task.Delay(2000);
            LangInfoOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Loads the company logo from the Resources folder.
        /// </summary>
        private void LoadCompanyLogo()
        {
            try
            {
                // BaseDirectory is the folder the app runs from, so a loose icon file in its
                // Resources folder takes precedence over the copy embedded in the assembly.
                string logoPath = System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Resources",
                    "AldeRo-icon.ico");

                System.Windows.Media.Imaging.BitmapImage logoImage;
                if (System.IO.File.Exists(logoPath))
                {
                    logoImage = new System.Windows.Media.Imaging.BitmapImage(new Uri(logoPath, UriKind.Absolute));
                }
                else
                {
                    // Falls back to the embedded resource through a pack URI. If loading throws,
                    // the catch leaves both image controls empty.
                    logoImage = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("pack://application:,,,/Resources/AldeRo-icon.ico", UriKind.Absolute));
                }

                // The same BitmapImage instance feeds both the body image and the header image.
                CompanyLogoImage.Source = logoImage;
                HeaderLogoImage.Source = logoImage;
            }
            catch
            {
                // Logo loading failed, continue without it
            }
        }

        /// <summary>
        /// Blocks non-numeric text during typing.
        /// </summary>
        private void OrgIdTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // One composition can carry several characters. A single non-digit marks the whole
            // input as handled, so nothing is inserted, not even the digits.
            var text = e.Text;
            foreach (var ch in text)
            {
                if (!char.IsDigit(ch))
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Blocks non-numeric text when pasting.
        /// </summary>
        private void OrgIdTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Non-string clipboard data, such as an image, is cancelled outright.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                var pasteText = (string)e.DataObject.GetData(typeof(string));
                // Keeps only the digits: pasting "ID 12-34" inserts "1234", while pasting "abc" is
                // cancelled.
                var digitsOnly = new string(pasteText.Where(char.IsDigit).ToArray());
                
                // If no digits in pasted text, cancel paste. Otherwise allow with only digits.
                if (digitsOnly.Length == 0)
                {
                    e.CancelCommand();
                }
                else
                {
                    // Allow paste but only with digits
                    e.DataObject = new DataObject(typeof(string), digitsOnly);
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Handles text changes to update placeholder visibility.
        /// </summary>
        private void OrgIdTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var text = OrgIdTextBox.Text;
            // Whitespace-only text counts as empty for both the placeholder and the Verify button,
            // matching the Trim that Verify applies.
            PlaceholderText.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Visible : Visibility.Collapsed;

            var hasText = text.Trim().Length > 0;
            // This IsEnabled state also gates the Enter key shortcut in OrgIdTextBox_KeyDown.
            VerifyButton.IsEnabled = hasText;

            // Hide error message while the user is typing
            ErrorMessagePanel.Visibility = Visibility.Collapsed;
            if (ErrorOverlayElement != null)
            {
                ErrorOverlayElement.Visibility = Visibility.Collapsed;
            }
            
            // Reset border colors to original
            if (OrgIdInputBorderElement != null)
            {
                // TextChanged fires on every edit, so the red, 4-pixel error border set by
                // ShowErrorMessage lasts only until the next character is typed or deleted.
                OrgIdInputBorderElement.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 53, 160)); // UnitedBlue
                OrgIdInputBorderElement.BorderThickness = new Thickness(3);
            }
        }

        /// <summary>
        /// Handles Enter key press to trigger verification.
        /// </summary>
        private void OrgIdTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter calls the click handler directly, so it runs the same validation chain and
            // respects the same enabled state as the button.
            if (e.Key == Key.Enter && VerifyButton.IsEnabled)
            {
                VerifyButton_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        /// <summary>
        /// Handles the Verify button click event.
        /// </summary>
        private async void VerifyButton_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed text is both validated and sent to registration, so leading or trailing
            // spaces never reach the server.
            var orgId = OrgIdTextBox.Text.Trim();
            
            // Validate the organizational ID format first.
            if (!ValidateOrganizationalId(orgId))
            {
                ShowErrorMessage(LanguageService.Get("PleaseEnterValidOrgId"));
                return;
            }

            // The combo box is bound to GetSystemTimeZones, so SelectedItem is a TimeZoneInfo; if
            // nothing is selected, the local zone is used.
            var selectedTimeZone = TimeZoneComboBox.SelectedItem as TimeZoneInfo ?? TimeZoneInfo.Local;

            // Each gate returns early with its own message: internet first, then the client
            // install, then the client ID. Registration starts only when all of them pass.
            if (!_wifiSetupService.HasInternetConnection())
            {
                // RefreshWifiUiAsync re-checks connectivity itself. If the device is still
                // offline, the panel shows this text in place of its default status lines.
                await RefreshWifiUiAsync("No internet connection detected. Connect to Wi-Fi before verifying the organization ID.");
                ShowErrorMessage(LanguageService.Get("ActivationServerValidationCheckConnection"));
                return;
            }

            if (!ClockingService.IsAnyDeskInstalled())
            {
                ShowErrorMessage(AnyDeskMissingMessage);
                return;
            }

            // The out value is discarded; only whether an ID can be read matters at this point.
            if (!ClockingService.TryGetAnyDeskClientId(out _))
            {
                ShowErrorMessage(AnyDeskIdMissingMessage);
                return;
            }

            // Register first so the backend issues the device unique_id.
            ShowLoadingIndicator(true);
            // The button stays disabled for the registration round trip. Each failure branch below
            // sets it back to true, while the success branch leaves it off as the view hands over.
            VerifyButton.IsEnabled = false;

            try
            {
                // Registration counts as failed if Success is false or no device unique ID comes
                // back, because Activate needs that ID.
                var registrationResponse = await ClockingService.RegisterDeviceAsync(orgId, null);
                if (!registrationResponse.Success || string.IsNullOrWhiteSpace(registrationResponse.DeviceUniqueId))
                {
                    ShowLoadingIndicator(false);
                    // When the server is down, the Wi-Fi panel is also refreshed; it becomes
                    // visible only if connectivity is actually gone.
                    if (registrationResponse.IsServerDown)
                    {
                        await RefreshWifiUiAsync("The kiosk could not reach the server. Check Wi-Fi and try again.");
                    }
                    // The server's message is preferred; an empty or blank one falls back to the
                    // generic invalid-ID text.
                    ShowErrorMessage(string.IsNullOrWhiteSpace(registrationResponse.Message)
                        ? LanguageService.Get("PleaseEnterValidOrgId")
                        : registrationResponse.Message);
                    VerifyButton.IsEnabled = true;
                    return;
                }

                // Create and save the activation configuration.
                var config = ActivationConfigurationModel.LoadFromFile();
                var success = config.Activate(orgId, registrationResponse.DeviceUniqueId, selectedTimeZone.Id);

                if (success)
                {
                    // The log records the org ID, the backend device ID, the time zone and the
                    // machine and user names before the hand-over.
                    await LoggerService.Instance.InfoAsync("Activation", "Device activated successfully with Org ID: " + orgId);
                    await LoggerService.Instance.InfoAsync("Activation", "Backend device ID assigned: " + registrationResponse.DeviceUniqueId);
                    await LoggerService.Instance.InfoAsync("Activation", "Time zone set: " + selectedTimeZone.Id);
                    await LoggerService.Instance.InfoAsync("Activation", "Machine: " + Environment.MachineName + ", User: " + Environment.UserName);
                    
                    // Brief delay to let the user see the transition before hiding
                    await Task.Delay(1000);
                    
                    // Hide the loading indicator before transitioning to the next view
                    ShowLoadingIndicator(false);
                    
                    // Notify the parent that activation is complete.
                    ActivationCompleted?.Invoke(this, orgId);
                }
                else
                {
                    await LoggerService.Instance.ErrorAsync("Activation", "Failed to save activation configuration");
                    ShowLoadingIndicator(false);
                    ShowErrorMessage(LanguageService.Get("ActivationSaveFailed"));
                    VerifyButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception from registration, loading or saving ends up here. The loading
                // overlay is hidden and the button re-enabled so the user can retry.
                await LoggerService.Instance.ErrorAsync("Activation", "Unexpected error during activation: " + ex.Message, ex);
                ShowLoadingIndicator(false);
                ShowErrorMessage(LanguageService.Get("ActivationUnexpectedError"));
                VerifyButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Opens the Windows date and time settings on the time zone tab.
        /// </summary>
        private async void OpenWindowsTimeZoneButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell resolve control.exe. A launch failure is only
                // logged, and the screen stays as it is.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "control.exe",
                    Arguments = "timedate.cpl,,1",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                await LoggerService.Instance.ErrorAsync("Activation", "Failed to open Windows time zone settings", ex);
            }
        }

        /// <summary>
        /// Validates the organizational ID format and rules.
        /// </summary>
        /// <param name="orgId">The organizational ID to validate.</param>
        /// <returns>True if valid, false otherwise.</returns>
        private bool ValidateOrganizationalId(string orgId)
        {
            // After trimming, the bounds are inclusive: 3 and 50 characters pass, 2 and 51 fail.
            // Content is not checked here, because the input handlers already admit only digits.
            if (string.IsNullOrWhiteSpace(orgId))
            {
                return false;
            }

            orgId = orgId.Trim();

            // Check minimum length
            if (orgId.Length < MIN_ORG_ID_LENGTH)
            {
                return false;
            }

            // Check maximum length
            if (orgId.Length > MAX_ORG_ID_LENGTH)
            {
                return false;
            }

            // Any other format is allowed as long as length bounds are respected.
            return true;
        }

        /// <summary>
        /// Validates the organization ID with the API endpoint used for fetching schedules.
        /// A successful response means the organization is valid for device activation.
        /// </summary>
        /// <param name="orgId">Organizational ID entered in activation screen.</param>
        /// <returns>
        /// isValid: whether the organization ID was accepted.
        /// IsConnectivityError: whether failure occurred due to network/server connectivity.
        /// ErrorMessage: localized reason for rejection.
        /// </returns>
        private async Task<(bool IsValid, bool IsConnectivityError, string? ErrorMessage)> ValidateOrganizationalIdWithServerAsync(string orgId)
        {
            try
            {
                // Builds the request URL from the saved server configuration with the entered ID
                // placed in OrganizationPin. No save call follows in this method.
                var serverConfig = ServerConfigurationModel.LoadFromFile();
                serverConfig.OrganizationPin = orgId;
                var requestUrl = serverConfig.BuildFullUrl(serverConfig.ScheduleEndpoint);
                // A new HttpClient with a 5-second timeout. ResponseHeadersRead lets the call
                // return once the headers arrive, since only the status code is read.
                using var client = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(5)
                };

                using var response = await client.GetAsync(requestUrl, HttpCompletionOption.ResponseHeadersRead);

                // Statuses 401, 400, 403 and 404 are treated as a bad org ID. Any other
                // non-success status maps to a general server failure. IsConnectivityError stays
                // false for all of them.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await LoggerService.Instance.WarningAsync("Activation", "Activation org ID validation failed with 401 for Org ID: " + orgId);
                    return (false, false, LanguageService.Get("PleaseEnterValidOrgId"));
                }

                if (!response.IsSuccessStatusCode)
                {
                    await LoggerService.Instance.WarningAsync("Activation", $"Activation org ID validation rejected with status {(int)response.StatusCode} ({response.StatusCode}) for Org ID: {orgId}");
                    if (response.StatusCode == HttpStatusCode.BadRequest ||
                        response.StatusCode == HttpStatusCode.Forbidden ||
                        response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return (false, false, LanguageService.Get("PleaseEnterValidOrgId"));
                    }

                    return (false, false, LanguageService.Get("ActivationServerValidationFailed"));
                }

                await LoggerService.Instance.InfoAsync("Activation", $"Activation org ID validated by server with status {(int)response.StatusCode} ({response.StatusCode})");
                return (true, false, null);
            }
            catch (TaskCanceledException)
            {
                // An HttpClient timeout surfaces as TaskCanceledException, so hitting the 5-second
                // limit ends here, flagged as a connectivity error.
                await LoggerService.Instance.WarningAsync("Activation", "Activation org ID validation timed out while calling schedule endpoint");
                return (false, true, LanguageService.Get("ActivationServerValidationFailed"));
            }
            catch (HttpRequestException)
            {
                await LoggerService.Instance.WarningAsync("Activation", "Activation org ID validation failed due to network/server connectivity issue");
                // Network-level failures are also flagged as connectivity errors but get the
                // check-connection message instead.
                return (false, true, LanguageService.Get("ActivationServerValidationCheckConnection"));
            }
            catch (Exception ex)
            {
                // Any other exception, such as a failure loading the configuration, is not treated
                // as a connectivity error.
                await LoggerService.Instance.ErrorAsync("Activation", "Unexpected error while validating activation org ID with server", ex);
                return (false, false, LanguageService.Get("ActivationServerValidationFailed"));
            }
        }

        private async Task RefreshWifiUiAsync(string? statusMessage = null)
        {
            // When online, the whole panel is reset and hidden, clearing the network list and the
            // typed password, so a later offline refresh starts from a fresh scan.
            var hasInternet = _wifiSetupService.HasInternetConnection();
            if (hasInternet)
            {
                WifiSetupPanel.Visibility = Visibility.Collapsed;
                WifiStatusText.Text = string.Empty;
                WifiNetworksComboBox.ItemsSource = null;
                WifiNetworksComboBox.SelectedItem = null;
                ConnectWifiButton.IsEnabled = false;
                WifiPasswordTextBox.Text = string.Empty;
                return;
            }

            // When offline, Refresh and Connect stay disabled during the scan. A non-null
            // statusMessage replaces each of the default status lines in this branch.
            WifiSetupPanel.Visibility = Visibility.Visible;
            WifiStatusText.Foreground = new SolidColorBrush(Color.FromRgb(85, 85, 85));
            WifiStatusText.Text = statusMessage ?? "Scanning for nearby Wi-Fi networks...";
            RefreshWifiButton.IsEnabled = false;
            ConnectWifiButton.IsEnabled = false;

            var networks = await _wifiSetupService.GetAvailableNetworksAsync();
            WifiNetworksComboBox.ItemsSource = networks;

            // With no networks, the password box is disabled and Connect stays off. With networks,
            // setting SelectedIndex drives WifiNetworksComboBox_SelectionChanged, which sets the
            // hint, the password box and Connect for the first network.
            if (networks.Count == 0)
            {
                WifiSecurityHintText.Text = "No Wi-Fi networks were found. Make sure the wireless adapter is enabled.";
                WifiStatusText.Text = statusMessage ?? "No networks available right now.";
                WifiPasswordTextBox.IsEnabled = false;
            }
            else
            {
                WifiNetworksComboBox.SelectedIndex = 0;
                WifiStatusText.Text = statusMessage ?? "Choose a network and connect to continue activation.";
            }

            // Refresh is re-enabled in both cases; Connect is enabled only through a network
            // selection.
            RefreshWifiButton.IsEnabled = true;
        }

        private void WifiNetworksComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, such as after an online refresh clears the list, disables the
            // password box and Connect.
            if (WifiNetworksComboBox.SelectedItem is not WifiNetworkInfo selectedNetwork)
            {
                WifiSecurityHintText.Text = string.Empty;
                WifiPasswordTextBox.IsEnabled = false;
                ConnectWifiButton.IsEnabled = false;
                return;
            }

            var requiresPassword = selectedNetwork.RequiresPassword;
            // RequiresPassword decides both the hint and whether the password box is usable.
            // Choosing an open network clears any typed password, so an empty string is passed on
            // connect.
            WifiSecurityHintText.Text = requiresPassword
                ? $"Security: {selectedNetwork.Authentication} / {selectedNetwork.Encryption}. Enter the Wi-Fi password to connect."
                : "Security: Open network. No password is required.";
            WifiPasswordTextBox.IsEnabled = requiresPassword;

            if (!requiresPassword)
            {
                WifiPasswordTextBox.Text = string.Empty;
            }

            ConnectWifiButton.IsEnabled = true;
        }

        private async void RefreshWifiButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshWifiUiAsync();
        }

        private async void ConnectWifiButton_Click(object sender, RoutedEventArgs e)
        {
            if (WifiNetworksComboBox.SelectedItem is not WifiNetworkInfo selectedNetwork)
            {
                WifiStatusText.Foreground = new SolidColorBrush(Color.FromRgb(204, 0, 0));
                WifiStatusText.Text = "Choose a Wi-Fi network first.";
                return;
            }

            // Both buttons stay disabled during the connect attempt. On failure they are
            // re-enabled; on success RefreshWifiUiAsync sets their state.
            RefreshWifiButton.IsEnabled = false;
            ConnectWifiButton.IsEnabled = false;
            WifiStatusText.Foreground = new SolidColorBrush(Color.FromRgb(85, 85, 85));
            WifiStatusText.Text = "Connecting to " + selectedNetwork.Ssid + "...";

            var result = await _wifiSetupService.ConnectToNetworkAsync(selectedNetwork, WifiPasswordTextBox.Text);
            if (result.IsSuccess)
            {
                WifiStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0, 102, 0));
                WifiStatusText.Text = result.Message + " You can now verify the organization ID.";
                await LoggerService.Instance.InfoAsync("Activation", "Wi-Fi connected on activation screen: " + selectedNetwork.Ssid);
                // The refresh re-checks the internet connection. If it is up, the panel hides; if
                // not yet, it rescans and keeps the success text as its status line.
                await RefreshWifiUiAsync(result.Message + " You can now verify the organization ID.");
            }
            else
            {
                WifiStatusText.Foreground = new SolidColorBrush(Color.FromRgb(204, 0, 0));
                WifiStatusText.Text = result.Message;
                RefreshWifiButton.IsEnabled = true;
                ConnectWifiButton.IsEnabled = true;
                await LoggerService.Instance.WarningAsync("Activation", "Wi-Fi connection failed on activation screen for SSID: " + selectedNetwork.Ssid);
            }
        }

        private void WifiPasswordTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Switches the shared keyboard to full text with no filter for the password. The org
            // ID box's focus handler restores digit mode.
            VKeyboard.TargetTextBox = WifiPasswordTextBox;
            VKeyboard.IsNumericOnly = false;
            VKeyboard.CharacterFilter = null;
            VKeyboard.IsKeyboardVisible = true;
        }

        /// <summary>
        /// Displays an error message to the user.
        /// </summary>
        private void ShowErrorMessage(string message)
        {
            // Reset the numeric-only filter so the keyboard works normally on the next field
            VKeyboard.IsKeyboardVisible = false;
            VKeyboard.CharacterFilter = null;
            
            // The inline panel is referenced directly. The overlay parts are looked up by name on
            // each access and skipped if they are missing.
            ErrorMessageText.Text = message;
            if (ErrorOverlayMessageTextElement != null)
            {
                ErrorOverlayMessageTextElement.Text = message;
            }
            ErrorMessagePanel.Visibility = Visibility.Visible;
            if (ErrorOverlayElement != null)
            {
                ErrorOverlayElement.Visibility = Visibility.Visible;
            }
            
            // Highlight the org ID border in red.
            if (OrgIdInputBorderElement != null)
            {
                OrgIdInputBorderElement.BorderBrush = new SolidColorBrush(Color.FromRgb(204, 0, 0)); // Red
                OrgIdInputBorderElement.BorderThickness = new Thickness(4);
            }
            
            // Focus goes to the dismiss button when present, otherwise to Verify. Dismissing
            // returns focus to the org ID box, which reopens the numeric keyboard through its
            // GotFocus handler.
            if (ErrorOverlayDismissButtonElement != null)
            {
                ErrorOverlayDismissButtonElement.Focus();
            }
            else
            {
                VerifyButton.Focus();
            }
            // The log call is not awaited; the discard keeps this method synchronous.
            _ = LoggerService.Instance.DebugAsync("Activation", "Validation error: " + message);
        }

        /// <summary>
        /// Shows or hides the loading indicator.
        /// This is a full-screen overlay that covers everything.
        /// </summary>
        private void ShowLoadingIndicator(bool show)
        {
            // Showing the loading overlay also hides the error overlay. Hiding the loading overlay
            // leaves the error state alone, so a ShowErrorMessage that follows can display it.
            LoadingOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show && ErrorOverlayElement != null)
            {
                ErrorOverlayElement.Visibility = Visibility.Collapsed;
            }
        }

        private void ErrorOverlayDismissButton_Click(object sender, RoutedEventArgs e)
        {
            if (ErrorOverlayElement != null)
            {
                ErrorOverlayElement.Visibility = Visibility.Collapsed;
            }
            OrgIdTextBox.Focus();
        }
    }
}
