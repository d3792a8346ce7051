using System.Text.Json.Serialization;

namespace NorviVik.Models
{
    /// <summary>
    /// Answer of the schedule endpoint and of the device sync endpoint
    /// </summary>
    public class ScheduleResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("schedules")]
        public List<ScheduleEntry>? Schedules { get; set; }

        /// <summary>
        /// Remote commands carried by a device sync answer
        /// </summary>
        [JsonPropertyName("commands")]
        public List<DeviceSyncCommand>? Commands { get; set; }

        /// <summary>
        /// Organization message shown on the home screen
        /// </summary>
        [JsonPropertyName("home_message")]
        public string? HomeMessage { get; set; }

        /// <summary>
        /// True when the server could not be reached at all
        /// </summary>
        [JsonIgnore]
        public bool IsServerDown { get; set; }
    }

    /// <summary>
    /// Answer of the device registration endpoint
    /// </summary>
    public class DeviceRegistrationResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("device_unique_id")]
        public string? DeviceUniqueId { get; set; }

        [JsonIgnore]
        public bool IsServerDown { get; set; }
    }

    /// <summary>
    /// Clock-in / clock-out request body, also used to answer a server question
    /// </summary>
    public class ClockRequest
    {
        [JsonPropertyName("Isotemplatebase64")]
        public string Isotemplatebase64 { get; set; } = string.Empty;

        [JsonPropertyName("org_pin")]
        public string OrgPin { get; set; } = string.Empty;

        [JsonPropertyName("in")]
        public bool In { get; set; }

        [JsonPropertyName("answered")]
        public bool Answered { get; set; }

        [JsonPropertyName("question")]
        public string QuestionField { get; set; } = string.Empty;

        [JsonPropertyName("response")]
        public bool? ResponseField { get; set; }
    }
}
