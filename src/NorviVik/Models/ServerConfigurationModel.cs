using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorviVik.Models
{
    /// <summary>
    /// Configuration model for server settings
    /// </summary>
    public class ServerConfigurationModel
    {
        /// <summary>
        /// Base URL for the API server
        /// </summary>
        public string BaseApiUrl { get; set; } = "https://clock-server.example/";

        /// <summary>
        /// Optional fallback base URL used when the primary API host is unreachable.
        /// </summary>
        public string FalloverServerUrl { get; set; } = string.Empty;

        /// <summary>
        /// Organization PIN for API endpoints
        /// </summary>
        public string OrganizationPin { get; set; } = "ORGANIZATION_PIN";

        /// <summary>
        /// Endpoint for clock in operations (supports {org_pin} template)
        /// </summary>
        public string ClockInEndpoint { get; set; } = "api/clock";

        /// <summary>
        /// Endpoint for clock out operations (supports {org_pin} template)
        /// </summary>
        public string ClockOutEndpoint { get; set; } = "api/clock";

        /// <summary>
        /// Endpoint for schedule queries (supports {org_pin} template)
        /// </summary>
        public string ScheduleEndpoint { get; set; } = "/api/{org_pin}/schedules";

        /// <summary>
        /// Endpoint for user management operations (supports {org_pin} template)
        /// </summary>
        public string UserManagementEndpoint { get; set; } = "/api/users";

        /// <summary>
        /// Endpoint for enrollment operations (supports {org_pin} template)
        /// </summary>
        public string EnrollmentEndpoint { get; set; } = "api/clock/register";

        /// <summary>
        /// Endpoint used to register the device with the central server and receive the device id.
        /// </summary>
        public string DeviceRegistrationEndpoint { get; set; } = "/api/devices/register";

        /// <summary>
        /// Polling endpoint used to retrieve device commands from the central server.
        /// </summary>
        public string DeviceSyncEndpoint { get; set; } = "/api/devices/sync";

        /// <summary>
        /// Endpoint used to report results for commands executed by the device app.
        /// </summary>
        public string DeviceCommandResultEndpoint { get; set; } = "/api/devices/command-result";

        /// <summary>
        /// API secret key for authentication headers
        /// </summary>
        public string ApiSecretKey { get; set; } = string.Empty;

        /// <summary>
        /// OAuth client ID for X-Client-ID header
        /// </summary>
        public string OAuthClientId { get; set; } = string.Empty;

        /// <summary>
        /// Close application password for admin authentication
        /// </summary>
        public string CloseApplicationPassword { get; set; } = string.Empty;



        /// <summary>
        /// Connection timeout in seconds
        /// </summary>
        public int ConnectionTimeoutSeconds { get; set; } = 15;

        /// <summary>
        /// Maximum retry attempts for failed requests
        /// </summary>
        public int MaxRetryAttempts { get; set; } = 3;

        /// <summary>
        /// Indicates if the last connection test was successful
        /// </summary>
        [JsonIgnore]
        public bool LastConnectionTestSucceeded { get; set; } = false;

        /// <summary>
        /// Timestamp of last successful connection test
        /// </summary>
        [JsonIgnore]
        public DateTime? LastConnectionTestTime { get; set; }

        /// <summary>
        /// Gets the full configuration file path
        /// </summary>
        private static string GetConfigFilePath()
        {
            // Settings are stored per user under local app data, not next to the executable.
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var configDir = Path.Combine(appDataPath, "AldeRo", "BioGate");

            // Creates the folder on first use so that both saving and loading can assume it
            // exists.
            if (!Directory.Exists(configDir))
                Directory.CreateDirectory(configDir);

            return Path.Combine(configDir, "server-config.json");
        }

        /// <summary>
        /// Save configuration to file
        /// </summary>
        public bool SaveToFile()
        {
            // Any failure to write, such as a locked file or a denied path, only makes this return
            // false.
            try
            {
                var configPath = GetConfigFilePath();
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true
                };

                var json = JsonSerializer.Serialize(this, options);
                // This overwrites the whole file. Properties marked JsonIgnore (the connection
                // test state) are never written.
                File.WriteAllText(configPath, json);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Load configuration from file
        /// </summary>
        public static ServerConfigurationModel LoadFromFile()
        {
            try
            {
                var configPath = GetConfigFilePath();

                // The first run writes a default file so there is something on disk to edit.
                if (!File.Exists(configPath))
                {
                    // Create and save default configuration
                    var defaultConfig = new ServerConfigurationModel();
                    // The save result is ignored, so defaults are returned even when they could
                    // not be written.
                    defaultConfig.SaveToFile();
                    return defaultConfig;
                }

                var json = File.ReadAllText(configPath);
                // Keys missing from the file keep their property initializer defaults.
                var config = JsonSerializer.Deserialize<ServerConfigurationModel>(json);

                if (config == null)
                {
                    return new ServerConfigurationModel(); // Return defaults if deserialization fails
                }

                // Migrate old self-service endpoints to the clocking endpoints
                // that the current server API actually serves. Without
                // this, stale config files created before the server change keep
                // POSTing to dead routes and clock-ins silently fail.
                if (MigrateOldEndpoints(config))
                {
                    config.SaveToFile(); // Persist the corrected endpoints
                }

                return config;
            }
            catch
            {
                // A corrupt or unreadable file falls back to defaults in memory and leaves the
                // file untouched.
                return new ServerConfigurationModel(); // Return defaults on any error
            }
        }

        /// <summary>
        /// Migrate endpoints and timeouts saved by older app builds.
        /// Returns true if anything was changed and the config should be re-saved.
        /// </summary>
        private static bool MigrateOldEndpoints(ServerConfigurationModel config)
        {
            // Only exact matches of the old values are rewritten, so custom endpoints are
            // preserved.
            bool changed = false;

            if (config.ClockInEndpoint == "api/clocking/clock-in-user")
            {
                config.ClockInEndpoint = "api/clock";
                changed = true;
            }

            if (config.ClockOutEndpoint == "api/clocking/clock-out-user")
            {
                config.ClockOutEndpoint = "api/clock";
                changed = true;
            }

            // A timeout of zero or less would make requests fail at once, so it is forced back to
            // the default.
            if (config.ConnectionTimeoutSeconds <= 0)
            {
                config.ConnectionTimeoutSeconds = 15;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Reset configuration to default values
        /// </summary>
        public void ResetToDefaults()
        {
            // These values must stay in step with the property initializers above.
            BaseApiUrl = "https://clock-server.example/";
            FalloverServerUrl = string.Empty;
            OrganizationPin = "ORGANIZATION_PIN";
            ClockInEndpoint = "api/clock";
            ClockOutEndpoint = "api/clock";
            ScheduleEndpoint = "/api/{org_pin}/schedules";
            UserManagementEndpoint = "/api/users";
            EnrollmentEndpoint = "api/clock/register";
            DeviceRegistrationEndpoint = "/api/devices/register";
            DeviceSyncEndpoint = "/api/devices/sync";
            DeviceCommandResultEndpoint = "/api/devices/command-result";
            // CloseApplicationPassword and FalloverServerUrl handling differ here: the password is
            // not reset, while the fallback URL is cleared above.
            ApiSecretKey = string.Empty;
            OAuthClientId = string.Empty;

            ConnectionTimeoutSeconds = 15;
            MaxRetryAttempts = 3;
        }

        /// <summary>
        /// Build complete URL from endpoint template
        /// </summary>
        /// <param name="endpoint">Endpoint with {org_pin} template</param>
        /// <returns>Complete URL</returns>
        public string BuildFullUrl(string endpoint)
        {
            // Every "{org_pin}" occurrence is substituted before the slashes are joined.
            var processedEndpoint = endpoint.Replace("{org_pin}", OrganizationPin);
            var baseUrl = BaseApiUrl.TrimEnd('/');
            var cleanEndpoint = processedEndpoint.StartsWith("/") ? processedEndpoint : "/" + processedEndpoint;

            return baseUrl + cleanEndpoint;
        }
    }
}
