/*
 * Turns a server ApiResponse for a clocking attempt into a (status, message, optionalMessage)
 * tuple for the caller, playing access tones and haptics on the way. HandleResponseAsync is the
 * entry point. A response carrying an interactive question goes first to
 * HandleQuestionResponseAsync, which puts the question view into the supplied content area and
 * waits for a button press or a configured timeout. It then submits the answer through
 * ClockingService and feeds the server's reply back into HandleResponseAsync. Other responses are
 * routed by their lower-cased status, and all server text is cleaned by NormalizeServerMessage
 * before it is returned.
 */
using System;
using System.Threading.Tasks;
using NorviVik.Models;
using NorviVik.Views;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Net;

namespace NorviVik.Services
{
    /// <summary>
    /// Handles different API response types and displays appropriate UI
    /// </summary>
    public class ResponseHandler
    {
        private readonly LoggerService _logger;
        /// <summary>
        /// Used only on the question path, to submit the chosen answer.
        /// </summary>
        private readonly ClockingService _clockingService;
        /// <summary>
        /// Optional and may be null; every call on it is null-conditional, so a missing service
        /// skips tones and haptics.
        /// </summary>
        private readonly AudioService _audioService;
        private readonly VisualFeedbackService _visualFeedbackService;
        private readonly TranslationService _translationService;
        /// <summary>
        /// Supplies QuestionResponseTimeoutMs, the ceiling on waiting for a question answer.
        /// </summary>
        private readonly AppConfiguration _config;

        // Views will be injected
        private AccessGrantedView? _accessGrantedView;
        private AccessDeniedView? _accessDeniedView;
        /// <summary>
        /// The only view this class reads; it stays null until InitializeViews runs, and the
        /// question path returns an error until then.
        /// </summary>
        private QuestionResponseView? _questionResponseView;

        /// <summary>
        /// The clocking service, configuration and translation service are required and throw
        /// ArgumentNullException when null; audio and visual feedback may be omitted.
        /// </summary>
        public ResponseHandler(ClockingService clockingService, AppConfiguration config, TranslationService translationService, AudioService? audioService = null, VisualFeedbackService? visualFeedbackService = null)
        {
            // The logger is taken from the shared LoggerService instance, not passed in.
            _logger = LoggerService.Instance;
            _clockingService = clockingService ?? throw new ArgumentNullException(nameof(clockingService));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _translationService = translationService ?? throw new ArgumentNullException(nameof(translationService));
            _audioService = audioService;
            _visualFeedbackService = visualFeedbackService;
        }

        /// <summary>
        /// Initializes the response views that will be shown
        /// </summary>
        public void InitializeViews(AccessGrantedView accessGrantedView, AccessDeniedView accessDeniedView, 
            QuestionResponseView questionResponseView)
        {
            // Each call overwrites all three views, so calling again swaps them.
            _accessGrantedView = accessGrantedView;
            _accessDeniedView = accessDeniedView;
            _questionResponseView = questionResponseView;
        }

        /// <summary>
        /// Handles an API response and displays appropriate UI
        /// </summary>
        public async Task<(string status, string message, string? optionalMessage)> HandleResponseAsync(ApiResponse response, ContentControl contentArea, string? userName = null, DateTime? clockTime = null, bool isClockIn = true)
        {
            // Exceptions raised here, including from the nested handlers, become a generic error
            // tuple instead of reaching the caller.
            try
            {
                await _logger.InfoAsync("ResponseHandler", $"Processing API response - Status: {response.EffectiveStatus}, Has Question: {response.HasInteractiveQuestion}");
                
                // Lower-casing lets "SUCCESS" or "Warning" match the cases below; a null status is
                // handled as "error".
                var status = response.EffectiveStatus?.ToLowerInvariant() ?? "error";

                // If response has a question, handle it regardless of status
                if (response.HasInteractiveQuestion)
                {
                    await _logger.InfoAsync("ResponseHandler", "Response contains a question - showing question screen");
                    // The question check runs before the status switch, so a question sent with
                    // status "error" still shows the question screen.
                    return await HandleQuestionResponseAsync(response, contentArea, isClockIn);
                }

                switch (status)
                {
                    case "success":
                        await _logger.InfoAsync("ResponseHandler", "Success response - returning success result");
                        return await HandleSuccessResponseAsync(response, userName, clockTime);

                    case "warning":
                        // Warning without question - still return warning result
                        await _logger.InfoAsync("ResponseHandler", "Warning response without question - returning as warning");
                        // Unlike the success and error paths, the warning path plays no tone and
                        // returns no secondary message.
                        return ("warning", NormalizeServerMessage(response.EffectiveMessage) ?? "Please see the message on screen.", null);

                    case "error":
                        await _logger.InfoAsync("ResponseHandler", "Error response - returning error result");
                        return await HandleErrorResponseAsync(response);

                    default:
                        // The raw, un-lowered status is logged; an unknown status then gets the
                        // same result and denied tone as an error.
                        await _logger.WarningAsync("ResponseHandler", $"Unknown response status: {response.Status}");
                        return await HandleErrorResponseAsync(response);
                }
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("ResponseHandler", "Error handling API response", ex);
                return ("error", "An error occurred while processing the server response.", null);
            }
        }

        /// <summary>
        /// Handles successful clocking response
        /// </summary>
        private async Task<(string status, string message, string? optionalMessage)> HandleSuccessResponseAsync(
            ApiResponse response, string? userName, DateTime? clockTime)
        {
            // A failure here still returns a success tuple, because the server has already
            // accepted the clocking.
            try
            {
                // Handle HTML response if present (for success, we ignore HTML)
                var htmlMessage = response.AdditionalMessage ?? response.Html;
                // Html is only measured for the log and is not returned; AdditionalMessage takes
                // precedence over Html when both are set.
                if (!string.IsNullOrWhiteSpace(htmlMessage))
                {
                    await _logger.InfoAsync("ResponseHandler", $"HTML message present (length: {htmlMessage.Length} chars)");
                }

                // Play success tone and haptic feedback
                try
                {
                    // Awaiting the tone before the haptic call makes the haptic follow the tone;
                    // with no audio service this awaits an already completed task.
                    await (_audioService?.PlayAccessGrantedToneAsync() ?? Task.CompletedTask);

                    // Trigger haptic once the tone has finished
                    _audioService?.TriggerAccessGrantedHaptic();
                }
                catch (Exception audioEx)
                {
                    // Audio failures are logged and swallowed so feedback problems cannot change
                    // the result.
                    await _logger.ErrorAsync("ResponseHandler", "Error playing success audio", audioEx);
                }

                // CRITICAL: Do NOT modify any screens or UI elements here
                // This method should only extract messages and return the result

                var primaryMsg = NormalizeServerMessage(response.EffectiveMessage) ?? "Clocked successfully";
                // The secondary message comes from AdditionalMessage only, never from Html.
                var secondaryMsg = NormalizeServerMessage(response.AdditionalMessage);
                // An exact duplicate is dropped: primary "Welcome" and secondary "Welcome" give
                // ("success", "Welcome", null), while "welcome" versus "Welcome" keeps both
                // because the comparison is ordinal.
                if (!string.IsNullOrWhiteSpace(secondaryMsg) &&
                    string.Equals(primaryMsg, secondaryMsg, StringComparison.Ordinal))
                {
                    secondaryMsg = null;
                }

                return ("success", primaryMsg, secondaryMsg);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("ResponseHandler", "Error in HandleSuccessResponseAsync", ex);
                return ("success", NormalizeServerMessage(response.EffectiveMessage) ?? "Clocked successfully", null);
            }
        }

        /// <summary>
        /// Handles error/denied response
        /// </summary>
        private async Task<(string status, string message, string? optionalMessage)> HandleErrorResponseAsync(ApiResponse response)
        {
            try
            {
                // On the normal path a missing server message yields an empty string; the "Access
                // denied" text is used only when an exception occurs.
                var deniedMessage = NormalizeServerMessage(response.EffectiveMessage) ?? string.Empty;

                // Play access denied tone and haptic feedback
                try
                {
                    // Same ordering as the success path: denied tone first, then haptic, with
                    // failures logged and ignored.
                    await (_audioService?.PlayAccessDeniedToneAsync() ?? Task.CompletedTask);

                    // Trigger haptic once the tone has finished
                    _audioService?.TriggerAccessDeniedHaptic();
                }
                catch (Exception audioEx)
                {
                    await _logger.ErrorAsync("ResponseHandler", "Error playing error audio", audioEx);
                }

                // CRITICAL: Do NOT modify any screens or UI elements here
                // This method should only extract messages and return the result

                return ("error", deniedMessage, null);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("ResponseHandler", "Error in HandleErrorResponseAsync", ex);
                return ("error", NormalizeServerMessage(response.EffectiveMessage) ?? "Access denied", null);
            }
        }

        /// <summary>
        /// Handles quiz/question response
        /// </summary>
        private async Task<(string status, string message, string? optionalMessage)> HandleQuestionResponseAsync(ApiResponse response, ContentControl contentArea, bool isClockIn)
        {
            try
            {
                // The two guards return an error tuple before anything is shown, so the content
                // area is left unchanged in these cases.
                if (_questionResponseView == null)
                {
                    await _logger.ErrorAsync("ResponseHandler", "QuestionResponseView is not initialized");
                    return ("error", "Internal error: question screen not available.", null);
                }

                if (response.Question == null)
                {
                    await _logger.ErrorAsync("ResponseHandler", "Question object is null");
                    return ("error", "Internal error: question data missing.", null);
                }

                var question = response.Question;
                // Blank or markup-only heading and question text become empty strings rather than
                // null for the view.
                var questionHeading = NormalizeServerMessage(response.EffectiveMessage) ?? string.Empty;
                var questionText = NormalizeServerMessage(question.QuestionText) ?? string.Empty;

                // Only button 1 gets a default label; buttons 2 and 3 are passed to the view as
                // they are, possibly null.
                var button1Text = question.ButtonText1 ?? "Continue";
                var button2Text = question.ButtonText2;
                var button3Text = question.ButtonText3;

                _questionResponseView.SetQuestion(
                    questionHeading,
                    questionText,
                    button1Text,
                    button2Text,
                    button3Text);

                // Wait for user to select an answer
                var completionSource = new TaskCompletionSource<int>();
                
                // TrySetResult lets only the first press complete the wait; later presses do
                // nothing.
                void OnButtonSelected(object? sender, ButtonSelectedEventArgs e)
                {
                    completionSource.TrySetResult(e.ButtonNumber);
                }

                // The handler is attached before the view is shown, so an immediate press is not
                // missed.
                _questionResponseView.ButtonSelected += OnButtonSelected;

                // Show question view
                contentArea.Content = _questionResponseView;

                // Integer division truncates the logged seconds, e.g. 90500 ms is logged as 90s.
                await _logger.InfoAsync("ResponseHandler", $"Waiting for user to select an answer (timeout: {_config.QuestionResponseTimeoutMs / 1000}s)...");

                // Wait with a ceiling so a user who walks away doesn't leave the system stuck
                // on the question screen indefinitely. On timeout the clock-in is cancelled.
                int selectedButton;
                // The token source cancels itself once the configured milliseconds have passed.
                using (var questionTimeoutCts = new System.Threading.CancellationTokenSource(
                    TimeSpan.FromMilliseconds(_config.QuestionResponseTimeoutMs)))
                {
                    // On timeout the wait task is cancelled, and awaiting it throws an exception
                    // derived from OperationCanceledException; if a button was already pressed,
                    // TrySetCanceled does nothing.
                    questionTimeoutCts.Token.Register(() => completionSource.TrySetCanceled());

                    try
                    {
                        selectedButton = await completionSource.Task;
                    }
                    catch (OperationCanceledException)
                    {
                        // The handler is detached on timeout as well, so this call's handler
                        // cannot complete a later question's wait.
                        _questionResponseView.ButtonSelected -= OnButtonSelected;
                        await _logger.WarningAsync("ResponseHandler",
                            $"Question screen timed out after {_config.QuestionResponseTimeoutMs / 1000}s — no user response");
                        return ("error", "Session timed out. Please scan your fingerprint again.", null);
                    }
                }

                _questionResponseView.ButtonSelected -= OnButtonSelected;

                await _logger.InfoAsync("ResponseHandler", $"User selected button {selectedButton}, submitting answer to server...");

                // Submit answer to server
                // Check if answer URL is provided (for URL format)
                ApiResponse answerResponse;
                
                // With an AnswerUrl the selected button's text is posted to that URL; without one
                // the legacy yes/no form below is used.
                if (!string.IsNullOrWhiteSpace(question.AnswerUrl))
                {
                    // Use URL format (for new server with signed URLs)
                    await _logger.DebugAsync("ResponseHandler", "Using signed answer URL format");
                    
                    // Button 1 uses the defaulted label, so "Continue" is sent when the server
                    // gave none; buttons 2 and 3 use the raw labels, so choosing button 3 while
                    // ButtonText3 is null returns "Invalid answer option selected."
                    var buttonText = selectedButton switch
                    {
                        1 => button1Text,
                        2 => question.ButtonText2,
                        3 => question.ButtonText3,
                        _ => null
                    };
                    
                    if (string.IsNullOrWhiteSpace(buttonText))
                    {
                        await _logger.ErrorAsync("ResponseHandler", $"Selected button {selectedButton} has no response text value");
                        return ("error", "Invalid answer option selected. Please try again.", null);
                    }
                    
                    answerResponse = await _clockingService.SubmitAnswerAsync(question.AnswerUrl, buttonText);
                }
                else
                {
                    // Use old format (for backward compatibility)
                    await _logger.DebugAsync("ResponseHandler", "Using production answer format");
                    
                    // The legacy form carries only a boolean: button 1 sends true and any other
                    // button, e.g. 3, sends false.
                    var answerAsBoolean = selectedButton == 1;
                    answerResponse = await _clockingService.SubmitQuestionAnswerAsync(
                        uidIsotemplate: response.UidIsotemplate ?? string.Empty,
                        questionText: question.QuestionText,
                        responseValue: answerAsBoolean,
                        isClockIn: isClockIn);
                }

                await _logger.InfoAsync("ResponseHandler", "Processing server response to answer...");

                // Process the response from the answer submission
                return await HandleResponseAsync(answerResponse, contentArea, isClockIn: isClockIn);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("ResponseHandler", "Error in HandleQuestionResponseAsync", ex);
                // This also covers failures while submitting the answer to the server.
                return ("error", "An error occurred while processing your answer.", null);
            }
        }

        /// <summary>
        /// Converts server message text to clean UI text.
        /// Decodes HTML entities, strips tags, and normalizes whitespace.
        /// </summary>
        private static string? NormalizeServerMessage(string? text)
        {
            // Blank input returns null, which lets callers supply their own fallback text with the
            // null-coalescing operator.
            if (string.IsNullOrWhiteSpace(text))
                return null;

            var normalized = text;

            // First, handle common HTML line break tags by converting them to newlines
            normalized = Regex.Replace(normalized, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
            // Line-break and block-closing tags become newlines before all tags are stripped;
            // otherwise they would vanish without leaving a break.
            normalized = Regex.Replace(normalized, @"</div\s*>", "\n", RegexOptions.IgnoreCase);
            normalized = Regex.Replace(normalized, @"</p\s*>", "\n", RegexOptions.IgnoreCase);

            // Remove HTML tags
            normalized = Regex.Replace(normalized, "<[^>]+>", string.Empty);

            // Decode HTML entities
            normalized = WebUtility.HtmlDecode(normalized);

            // Collapse multiple spaces
            normalized = Regex.Replace(normalized, @"[ \t]+", " ");

            // Collapse multiple newlines to at most 2
            normalized = Regex.Replace(normalized, @"\n{3,}", "\n\n");

            // Markup or entities alone leave nothing to show, which is blank input too.
            return string.IsNullOrWhiteSpace(normalized) ? null : normalized.Trim();
        }
    }
}
