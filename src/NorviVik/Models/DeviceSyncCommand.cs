/*
 * A device command received from the server, with a free-form JSON payload that is read one key at
 * a time as text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorviVik.Models
{
    public class DeviceSyncCommand
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("payload")]
        public Dictionary<string, JsonElement>? Payload { get; set; }

        [JsonPropertyName("requested_at")]
        public string? RequestedAt { get; set; }

        /// <summary>
        /// Returns null when there is no payload, the key is absent, or the value is an object,
        /// array or JSON null.
        /// </summary>
        public string? GetString(string key)
        {
            if (Payload == null || !Payload.TryGetValue(key, out var value))
            {
                return null;
            }

            // Numbers keep their raw JSON text, so 5.0 stays "5.0". Booleans become "True" or
            // "False".
            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.ToString(),
                JsonValueKind.True => bool.TrueString,
                JsonValueKind.False => bool.FalseString,
                _ => null
            };
        }
    }
}
