using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorviVik.Models
{
    /// <summary>
    /// API response model for clocking endpoints
    /// </summary>
    public class ApiResponse
    {
        /// <summary>
        /// Response status: "success", "error", "confirm", "prompt", etc.
        /// </summary>
        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// Human-readable message from the server
        /// </summary>
        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Additional info message from legacy/new backends
        /// </summary>
        [JsonPropertyName("additional_message")]
        public string? AdditionalMessage { get; set; }

        /// <summary>
        /// Background color indicator used by new backend responses (e.g. green/red/orange)
        /// </summary>
        [JsonPropertyName("background")]
        public string? Background { get; set; }

        /// <summary>
        /// Optional rich-text content returned by the backend
        /// </summary>
        [JsonPropertyName("html")]
        public string? Html { get; set; }

        /// <summary>
        /// Dialog flag indicating confirm button should be shown
        /// </summary>
        [JsonPropertyName("showConfirmButton")]
        public bool ShowConfirmButton { get; set; }

        /// <summary>
        /// Confirm button label text
        /// </summary>
        [JsonPropertyName("confirmButtonText")]
        public string? ConfirmButtonText { get; set; }

        /// <summary>
        /// Dialog flag indicating cancel button should be shown
        /// </summary>
        [JsonPropertyName("showCancelButton")]
        public bool ShowCancelButton { get; set; }

        /// <summary>
        /// Cancel button label text
        /// </summary>
        [JsonPropertyName("cancelButtonText")]
        public string? CancelButtonText { get; set; }

        /// <summary>
        /// Dialog flag indicating deny button should be shown
        /// </summary>
        [JsonPropertyName("showDenyButton")]
        public bool ShowDenyButton { get; set; }

        /// <summary>
        /// Deny button label text
        /// </summary>
        [JsonPropertyName("denyButtonText")]
        public string? DenyButtonText { get; set; }

        /// <summary>
        /// User identifier returned by the backend
        /// </summary>
        [JsonPropertyName("user")]
        public string? User { get; set; }

        /// <summary>
        /// Organization identifier returned by the backend
        /// </summary>
        [JsonPropertyName("org_id")]
        public string? OrgId { get; set; }

        /// <summary>
        /// ISO fingerprint template returned by the backend
        /// </summary>
        [JsonPropertyName("uid_isotemplate")]
        public string? UidIsotemplate { get; set; }

        /// <summary>
        /// Action taken when the user denies the prompt
        /// </summary>
        [JsonPropertyName("deniedAction")]
        public string? DeniedAction { get; set; }

        /// <summary>
        /// Optional success flag; false forces an error status
        /// </summary>
        [JsonPropertyName("success")]
        public bool? Success { get; set; }

        /// <summary>
        /// Alternate question payload used by the new backend
        /// </summary>
        [JsonPropertyName("question")]
        public JsonElement? QuestionRaw { get; set; }

        /// <summary>
        /// This is rebuilt on every access, so each read parses the raw JSON again and returns a
        /// new instance.
        /// </summary>
        [JsonIgnore]
        public Question? Question => BuildQuestionFromRaw();

        /// <summary>
        /// Status after normalization. An explicit success of false beats everything, and a colour
        /// name in the status is mapped the same way as the background.
        /// </summary>
        [JsonIgnore]
        public string EffectiveStatus
        {
            get
            {
                if (Success == false)
                {
                    return "error";
                }

                // Any other non-blank status is passed through with its original casing. Only the
                // colour names are lowercased to match.
                if (!string.IsNullOrWhiteSpace(Status))
                {
                    return Status.ToLowerInvariant() switch
                    {
                        "green" => "success",
                        "red" => "error",
                        "orange" => "warning",
                        _ => Status
                    };
                }

                // When both status and background are blank or unknown, the result falls back to
                // "error".
                return Background?.ToLowerInvariant() switch
                {
                    "green" => "success",
                    "red" => "error",
                    "orange" => "warning",
                    _ => "error"
                };
            }
        }

        /// <summary>
        /// Plain message if there is one, otherwise the HTML body returned as is, without stripping
        /// tags.
        /// </summary>
        [JsonIgnore]
        public string EffectiveMessage
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Message))
                {
                    return Message;
                }

                if (!string.IsNullOrWhiteSpace(Html))
                {
                    return Html;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// True when the response carries a question for action confirmation
        /// </summary>
        [JsonIgnore]
        public bool HasInteractiveQuestion => Question != null;

        /// <summary>
        /// Turns the "question" field into a Question. The field can be a full object or a plain
        /// string combined with the top-level button settings.
        /// </summary>
        private Question? BuildQuestionFromRaw()
        {
            if (QuestionRaw is null || QuestionRaw.Value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            {
                return null;
            }

            if (QuestionRaw.Value.ValueKind == JsonValueKind.Object)
            {
                // A malformed question object is ignored rather than failing the whole response.
                try
                {
                    return JsonSerializer.Deserialize<Question>(QuestionRaw.Value.GetRawText());
                }
                catch
                {
                    return null;
                }
            }

            if (QuestionRaw.Value.ValueKind == JsonValueKind.String)
            {
                var questionText = QuestionRaw.Value.GetString();
                if (string.IsNullOrWhiteSpace(questionText))
                {
                    return null;
                }

                // A string question with neither a confirm nor a deny button has no answer to
                // offer, so it is not treated as interactive.
                if (!ShowConfirmButton && !ShowDenyButton)
                {
                    return null;
                }

                // Confirm, deny and cancel map to buttons 1, 2 and 3 in that order. A string
                // question has no answer URL.
                return new Question
                {
                    QuestionText = questionText,
                    ButtonText1 = ConfirmButtonText,
                    ButtonText2 = DenyButtonText,
                    ButtonText3 = CancelButtonText,
                    AnswerUrl = string.Empty
                };
            }

            return null;
        }
    }

    /// <summary>
    /// Question model for user action prompts
    /// </summary>
    public class Question
    {
        /// <summary>
        /// Primary button text
        /// </summary>
        [JsonPropertyName("button_text_1")]
        public string? ButtonText1 { get; set; }

        /// <summary>
        /// Secondary button text  
        /// </summary>
        [JsonPropertyName("button_text_2")]
        public string? ButtonText2 { get; set; }

        /// <summary>
        /// Tertiary button text
        /// </summary>
        [JsonPropertyName("button_text_3")]
        public string? ButtonText3 { get; set; }

        /// <summary>
        /// Question text displayed to user
        /// </summary>
        [JsonPropertyName("question_text")]
        public string QuestionText { get; set; } = string.Empty;

        /// <summary>
        /// Answer URL/action to send user response
        /// </summary>
        [JsonPropertyName("answer_url")]
        public string AnswerUrl { get; set; } = string.Empty;
    }
}
