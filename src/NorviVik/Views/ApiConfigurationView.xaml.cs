/*
 * Provides the admin page for viewing, testing and saving the server address and endpoint
 * settings. The host calls LoadCurrentConfiguration to fill the five input boxes from the stored
 * configuration. The test button sends a short GET to the typed URL. The save button checks the
 * URL, merges the form values into the stored configuration, writes it to disk and raises
 * ConfigurationSaved. Sidebar events are raised again as this view's own events, so the host only
 * subscribes here. An on-screen keyboard types into whichever input last got focus.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Net.Http;
using NorviVik.Services;
using NorviVik.Models;
using NorviVik.Controls;
using NorviVik.Views;

namespace NorviVik.Views
{
    public partial class ApiConfigurationView : UserControl
    {

        /// <summary>
        /// Taken from the shared LoggerService.Instance in the constructor, so all views log
        /// through one logger.
        /// </summary>
        private readonly LoggerService _logger;

        /// <summary>
        /// These events are raised again from the sidebar with this view as the sender, so the host
        /// does not need to reach into SidebarControl.
        /// </summary>
        public event EventHandler<AdminNavigationEventArgs>? NavigationRequested;
        public event EventHandler? ExitRequested;
        public event EventHandler? ResetAppRequested;
        public event EventHandler? SetTimeZoneRequested;
        public event EventHandler? UserActivity;
        /// <summary>
        /// Raised only after SaveToFile returns true, never on validation failure or a failed
        /// write.
        /// </summary>
        public event EventHandler? ConfigurationSaved;

        public ApiConfigurationView()
        {
            InitializeComponent();
            _logger = LoggerService.Instance;
            // ApplyLanguage runs once now and again on every LanguageChanged, so the labels follow
            // the current language without reloading the view.
            LanguageService.LanguageChanged += (_, _) => ApplyLanguage();
            ApplyLanguage();
            // Each handler replaces the sidebar as sender with this view but passes the sidebar's
            // event args through unchanged.
            SidebarControl.NavigationRequested += (s, e) => NavigationRequested?.Invoke(this, e);
            SidebarControl.ExitRequested += (s, e) => ExitRequested?.Invoke(this, e);
            SidebarControl.ResetAppRequested += (s, e) => ResetAppRequested?.Invoke(this, e);
            SidebarControl.SetTimeZoneRequested += (s, e) => SetTimeZoneRequested?.Invoke(this, e);
            SidebarControl.UserActivity += (s, e) => UserActivity?.Invoke(this, e);

            // Marks this page as the current one in the sidebar's navigation.
            SidebarControl.SetCurrentPage(NorviVik.Controls.AdminPage.ApiConfiguration);

            // Hook VKeyboard into configuration input fields
            var targetInputs = new[] { PrimaryServerUrlInput, EnrollmentEndpointInput, ClockInEndpointInput, ClockOutEndpointInput, ClosePasswordInput };
            // Each focus change points the keyboard at the box that got focus. Keys therefore go
            // to the last focused field, and Done only hides the keyboard without clearing that
            // target.
            foreach (var tb in targetInputs)
            {
                tb.GotFocus += (s, e) =>
                {
                    VKeyboard.TargetTextBox = s as TextBox;
                    VKeyboard.IsKeyboardVisible = true;
                };
            }
            VKeyboard.DonePressed += (s, e) =>
            {
                VKeyboard.IsKeyboardVisible = false;
            };
        }

        /// <summary>
        /// Only the static labels and button captions are translated. Texts shown through
        /// ShowMessage are fixed English strings and are not updated when the language changes.
        /// </summary>
        private void ApplyLanguage()
        {
            BreadcrumbAdminText.Text         = LanguageService.Get("Administration");
            BreadcrumbApiConfigText.Text     = LanguageService.Get("ApiConfiguration");
            ApiConfigTitleText.Text          = LanguageService.Get("ApiConfigTitle");
            ServerEndpointsHeader.Text       = LanguageService.Get("ServerEndpoints");
            PrimaryServerUrlLabel.Text       = LanguageService.Get("PrimaryServerUrl");
            EnrollmentEndpointLabel.Text     = LanguageService.Get("EnrollmentEndpoint");
            ClockInEndpointLabel.Text        = LanguageService.Get("ClockInEndpoint");
            ClockOutEndpointLabel.Text       = LanguageService.Get("ClockOutEndpoint");
            TestConnectionBtnText.Text       = LanguageService.Get("TestConnection");
            SaveSettingsBtnText.Text         = LanguageService.Get("SaveSettings");
        }

        /// <summary>
        /// The view keeps no session itself; it hands the session to the sidebar, and
        /// RefreshSession below does the same.
        /// </summary>
        public void SetSession(AdminSession session)
        {
            SidebarControl.SetSession(session);
        }

        public void RefreshSession()
        {
            SidebarControl.RefreshSession();
        }

        /// <summary>
        /// The constructor does not call this, so the host must call it to fill the fields. Null
        /// values become empty boxes, and a visible message is hidden. Logging is awaited with
        /// Wait, so this method returns only after the log call finishes.
        /// </summary>
        public void LoadCurrentConfiguration()
        {
            try
            {
                var config = ServerConfigurationModel.LoadFromFile();
                PrimaryServerUrlInput.Text = config.BaseApiUrl ?? string.Empty;
                EnrollmentEndpointInput.Text = config.EnrollmentEndpoint ?? string.Empty;
                ClockInEndpointInput.Text = config.ClockInEndpoint ?? string.Empty;
                ClockOutEndpointInput.Text = config.ClockOutEndpoint ?? string.Empty;
                ClosePasswordInput.Text = config.CloseApplicationPassword ?? string.Empty;
                MessageBar.Visibility = Visibility.Collapsed;
                _logger.InfoAsync("ApiConfig", "Configuration loaded into form fields").Wait();
            }
            catch (Exception ex)
            {
                _logger.ErrorAsync("ApiConfig", "Error loading configuration", ex).Wait();
                ShowMessage("Failed to load current configuration.", true);
            }
        }

        /// <summary>
        /// The button stays disabled until the finally block, which also runs on the early return
        /// for an empty URL. The test uses the URL typed in the box, not the saved configuration.
        /// </summary>
        private async void TestConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseUserActivity();
            try
            {
                TestConnectionButton.IsEnabled = false;
                ShowMessage("Testing connection...", false);

                // Null text counts as empty, and surrounding spaces are removed before the
                // emptiness check.
                string serverUrl = PrimaryServerUrlInput.Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(serverUrl))
                {
                    ShowMessage("Please enter a Primary Server URL first.", true);
                    return;
                }

                await _logger.InfoAsync("ApiConfig", $"Testing connection to: {serverUrl}");

                bool success = false;
                
                // Use a temporary HttpClient for manual diagnostic test
                using (var testClient = new HttpClient())
                {
                    // A new client with its own 5 second limit is used for the test. Running past
                    // that limit surfaces as the TaskCanceledException caught below.
                    testClient.Timeout = TimeSpan.FromSeconds(5); // Short 5 second timeout for diagnostics
                    try
                    {
                        // ResponseHeadersRead lets the call finish once the headers arrive,
                        // without reading the body. Any response at all sets success, so a 404 or
                        // 500 still reports the server as reachable; only the status code is
                        // logged.
                        var response = await testClient.GetAsync(serverUrl, HttpCompletionOption.ResponseHeadersRead);
                        success = true;
                        await _logger.InfoAsync("ApiConfig", $"Connection test result: {response.StatusCode}");
                    }
                    catch (TaskCanceledException)
                    {
                        await _logger.WarningAsync("ApiConfig", "Connection test timed out (5s)");
                    }
                    catch (HttpRequestException hre)
                    {
                        await _logger.WarningAsync("ApiConfig", $"Connection test failed: {hre.Message}");
                    }
                }

                if (success)
                {
                    ShowMessage("Connection successful! The server is reachable.", false);
                }
                else
                {
                    ShowMessage("Connection failed. The server is not reachable. Please check the URL.", true);
                }
            }
            catch (Exception ex)
            {
                // Exceptions other than the two caught inside end up here, such as an address
                // HttpClient cannot send to, and their message is shown to the user.
                await _logger.ErrorAsync("ApiConfig", "Error during connection test", ex);
                ShowMessage($"Connection test error: {ex.Message}", true);
            }
            finally
            {
                TestConnectionButton.IsEnabled = true;
            }
        }

        private async void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseUserActivity();
            try
            {
                string serverUrl = PrimaryServerUrlInput.Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(serverUrl))
                {
                    ShowMessage("Primary Server URL is required.", true);
                    return;
                }

                // Simple URL format validation
                if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var uriResult) || (uriResult.Scheme != "https" && uriResult.Scheme != "http"))
                {
                    ShowMessage("Primary Server URL must be a valid web address (starting with https:// or http://).", true);
                    return;
                }

                // Load current configuration first to preserve unmodified settings
                var currentConfig = ServerConfigurationModel.LoadFromFile();
                // The activation file is read only for its organisational ID. When that ID is
                // blank, the Organization PIN already stored is kept.
                var activationConfig = ActivationConfigurationModel.LoadFromFile();

                // Prefer the organisational ID from activation, falling back to the stored Organization PIN
                string orgPin = !string.IsNullOrWhiteSpace(activationConfig.OrganizationalId)
                    ? activationConfig.OrganizationalId
                    : (currentConfig.OrganizationPin ?? string.Empty);

                // Build the new updated configuration object
                var updatedConfig = new ServerConfigurationModel
                {
                    BaseApiUrl = serverUrl.EndsWith("/") ? serverUrl : serverUrl + "/",
                    EnrollmentEndpoint = EnrollmentEndpointInput.Text?.Trim() ?? string.Empty,
                    ClockInEndpoint = ClockInEndpointInput.Text?.Trim() ?? string.Empty,
                    ClockOutEndpoint = ClockOutEndpointInput.Text?.Trim() ?? string.Empty,
                    CloseApplicationPassword = ClosePasswordInput.Text?.Trim() ?? string.Empty,
                    OrganizationPin = orgPin,
                    ConnectionTimeoutSeconds = currentConfig.ConnectionTimeoutSeconds,
                    MaxRetryAttempts = currentConfig.MaxRetryAttempts,
                    ScheduleEndpoint = currentConfig.ScheduleEndpoint,
                    UserManagementEndpoint = currentConfig.UserManagementEndpoint,
                    FalloverServerUrl = currentConfig.FalloverServerUrl,
                    DeviceRegistrationEndpoint = currentConfig.DeviceRegistrationEndpoint,
                    DeviceSyncEndpoint = currentConfig.DeviceSyncEndpoint,
                    DeviceCommandResultEndpoint = currentConfig.DeviceCommandResultEndpoint,
                    ApiSecretKey = currentConfig.ApiSecretKey,
                    OAuthClientId = currentConfig.OAuthClientId
                };

                // Save configuration to file
                if (updatedConfig.SaveToFile())
                {
                    // The close password is left out of this log line; only the URL and the three
                    // endpoints are recorded.
                    await _logger.InfoAsync("ApiConfig", $"Configuration saved - Base URL: {updatedConfig.BaseApiUrl}, " +
                        $"Clock-In: {updatedConfig.ClockInEndpoint}, " +
                        $"Clock-Out: {updatedConfig.ClockOutEndpoint}, " +
                        $"Enrollment: {updatedConfig.EnrollmentEndpoint}");

                    ShowMessage("Settings saved successfully! Changes will take effect immediately.", false);
                    // The success message is shown before listeners run, so a listener can replace
                    // it.
                    ConfigurationSaved?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    // No exception exists here because SaveToFile only reported false, so null is
                    // passed.
                    await _logger.ErrorAsync("ApiConfig", "Failed to save configuration file", null);
                    ShowMessage("Failed to save settings to disk. Please try again.", true);
                }
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("ApiConfig", "Error saving configuration", ex);
                ShowMessage($"Error saving settings: {ex.Message}", true);
            }
        }

        /// <summary>
        /// The bar stays visible until another message replaces it or LoadCurrentConfiguration
        /// collapses it. Red marks an error and green marks success, and the text is white in both
        /// cases.
        /// </summary>
        public void ShowMessage(string message, bool isError)
        {
            // Set background based on error status
            MessageBar.Background = isError 
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xCC, 0x00, 0x00))  // Red (#CC0000)
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x17, 0xBF, 0x63)); // Green (#17bf63)

            MessageText.Text = message;
            MessageText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            MessageBar.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Both button handlers call this first, before any validation, so even a rejected click
        /// counts as user activity for the host.
        /// </summary>
        private void RaiseUserActivity()
        {
            UserActivity?.Invoke(this, EventArgs.Empty);
        }
    }
}
