using System.Text.Json;

namespace NorviVik.Models
{
    /// <summary>
    /// Activation state of this kiosk, stored beside the server configuration
    /// </summary>
    public class ActivationConfigurationModel
    {
        /// <summary>
        /// True once an activation has been saved
        /// </summary>
        public bool IsActivated { get; set; }

        /// <summary>
        /// Organization ID entered on the activation screen
        /// </summary>
        public string OrganizationalId { get; set; } = string.Empty;

        /// <summary>
        /// Device id issued by the backend at registration
        /// </summary>
        public string DeviceUniqueId { get; set; } = string.Empty;

        public DateTime? DeviceRegisteredAt { get; set; }

        /// <summary>
        /// Windows time zone id chosen at activation
        /// </summary>
        public string TimeZoneId { get; set; } = string.Empty;

        /// <summary>
        /// Outcome of the last device command, kept until the backend has received it
        /// </summary>
        public string? PendingCommandResultName { get; set; }
        public string? PendingCommandResultStatus { get; set; }
        public string? PendingCommandResultMessage { get; set; }
        public DateTime? PendingCommandResultCompletedAt { get; set; }

        private static string GetConfigFilePath()
        {
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var configDir = Path.Combine(appDataPath, "AldeRo", "BioGate");

            if (!Directory.Exists(configDir))
                Directory.CreateDirectory(configDir);

            return Path.Combine(configDir, "activation-config.json");
        }

        /// <summary>
        /// Save activation state to file
        /// </summary>
        public bool SaveToFile()
        {
            try
            {
                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(GetConfigFilePath(), json);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Load activation state from file; a missing or unreadable file reads as not activated
        /// </summary>
        public static ActivationConfigurationModel LoadFromFile()
        {
            try
            {
                var configPath = GetConfigFilePath();
                if (!File.Exists(configPath))
                {
                    return new ActivationConfigurationModel();
                }

                return JsonSerializer.Deserialize<ActivationConfigurationModel>(File.ReadAllText(configPath))
                    ?? new ActivationConfigurationModel();
            }
            catch
            {
                return new ActivationConfigurationModel();
            }
        }

        public bool CheckIsActivated()
        {
            return IsActivated && !string.IsNullOrWhiteSpace(OrganizationalId);
        }

        /// <summary>
        /// Records the activation and saves it; returns the save result
        /// </summary>
        public bool Activate(string orgId, string deviceUniqueId, string timeZoneId)
        {
            IsActivated = true;
            OrganizationalId = orgId;
            DeviceUniqueId = deviceUniqueId;
            DeviceRegisteredAt = DateTime.Now;
            TimeZoneId = timeZoneId;
            return SaveToFile();
        }

        public void ClearPendingCommandResult()
        {
            PendingCommandResultName = null;
            PendingCommandResultStatus = null;
            PendingCommandResultMessage = null;
            PendingCommandResultCompletedAt = null;
        }
    }
}
