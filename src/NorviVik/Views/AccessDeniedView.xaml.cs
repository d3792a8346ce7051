/*
 * Shows an access-denied screen that turns an optional HTTP-style status code and a raw error
 * message into a localized plain-language explanation, a technical-details line, a failure
 * timestamp and a retry counter. Callers push state in through UpdateError and the retry-counter
 * methods. The last code, message, attempt and limit are kept in fields so that ApplyLanguage can
 * rebuild the texts whenever LanguageService raises LanguageChanged. The screen-reader name set in
 * UpdateError reads the retry counter text as it stands, so updating the counter first keeps the
 * announced attempt current.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using NorviVik.Services;

namespace NorviVik.Views
{
    public partial class AccessDeniedView : UserControl
    {
        /// <summary>
        /// Null until UpdateError stores a code; ApplyLanguage feeds this and _lastErrorMessage
        /// back into GetPlainLanguageMessage to re-translate the message.
        /// </summary>
        private int? _lastErrorCode;
        /// <summary>
        /// Attempts count from 1, the value ResetRetryCounter returns to.
        /// </summary>
        private int _currentAttempt = 1;
        private int _maxAttempts = 3;
        private string _lastErrorMessage = string.Empty;

        public AccessDeniedView()
        {
            InitializeComponent();
            LoadCompanyLogo();
            PlainLanguageErrorText.Text = LanguageService.Get("ErrorMsg403");
            LanguageService.LanguageChanged += (_, _) => ApplyLanguage();
        }

        private void ApplyLanguage()
        {
            AccessDeniedText.Text        = LanguageService.Get("AccessDenied");
            NoMatchBadgeText.Text        = LanguageService.Get("NoMatch");
            NeedHelpText.Text            = LanguageService.Get("NeedHelp");
            ContactFrontDeskText.Text    = LanguageService.Get("ContactFrontDesk");
            
            // The message is rebuilt only when one is showing or a code was recorded, so a blank
            // message stays blank.
            if (PlainLanguageErrorText.Text != string.Empty || _lastErrorCode.HasValue)
            {
                PlainLanguageErrorText.Text = GetPlainLanguageMessage(_lastErrorCode, _lastErrorMessage);
            }
            // Re-formatting with the stored values picks up the new language's attempt formats.
            UpdateRetryCounter(_currentAttempt, _maxAttempts);
        }

        /// <summary>
        /// Loads the company ICO logo from the application's Resources folder.
        /// </summary>
        private void LoadCompanyLogo()
        {
            // Any failure loading either source is swallowed, leaving the image unchanged.
            try
            {
                string icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "AldeRo-icon.ico");
                
                // An icon file beside the executable takes precedence; otherwise the copy in the
                // application resources is used.
                if (File.Exists(icoPath))
                {
                    HeaderLogoImage.Source = new BitmapImage(new Uri(icoPath, UriKind.Absolute));
                }
                else
                {
                    // Fallback - try loading from pack URI
                    HeaderLogoImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/AldeRo-icon.ico", UriKind.Absolute));
                }
            }
            catch
            {
                // Logo not critical
            }
        }

        /// <summary>
        /// Updates the error state with plain-language messages.
        /// </summary>
        /// <param name="errorCode">Error code, if any</param>
        /// <param name="message">Original error message</param>
        public void UpdateError(int? errorCode, string message)
        {
            // Stored first so a later language change can rebuild the same message.
            _lastErrorCode = errorCode;
            _lastErrorMessage = message;
            
            // Both strings come from the clock when UpdateError runs and are formatted in the
            // current culture.
            string currentTime = DateTime.Now.ToString("h:mm tt");
            string currentDate = DateTime.Now.ToString("MMM d, yyyy");
            
            // Update plain-language error message
            PlainLanguageErrorText.Text = GetPlainLanguageMessage(errorCode, message);
            
            // Show/hide technical details
            if (errorCode.HasValue && !string.IsNullOrEmpty(message))
            {
                // Details show only when a code and a non-empty message are both given; code 403
                // with "Forbidden" shows the TechnicalDetails label then "Forbidden", while a null
                // code hides the line.
                ErrorMessageText.Text = $"{LanguageService.Get("TechnicalDetails")} {message}";
                ErrorMessageText.Visibility = Visibility.Visible;
            }
            else
            {
                ErrorMessageText.Visibility = Visibility.Collapsed;
            }
            
            // The localized format receives the time as {0} and the date as {1}.
            ErrorTimestampText.Text = string.Format(LanguageService.Get("FailedAtFormat"), currentTime, currentDate);
            
            // Set AutomationProperties for screen readers
            AutomationProperties.SetName(this, $"Access Denied - {PlainLanguageErrorText.Text} - {RetryCounterText.Text}");
        }

        /// <summary>
        /// Converts error codes to plain-language messages.
        /// </summary>
        private string GetPlainLanguageMessage(int? errorCode, string technicalMessage)
        {
            // Listed codes map straight to their own keys; any other code, or null, falls back to
            // scanning the message, so 418 with "no match found" gives ErrorMsgNoMatch because
            // case is ignored, and a null message gives ErrorMsgDefault.
            return errorCode switch
            {
                400 => LanguageService.Get("ErrorMsg400"),
                401 => LanguageService.Get("ErrorMsg401"),
                403 => LanguageService.Get("ErrorMsg403"),
                404 => LanguageService.Get("ErrorMsg404"),
                408 => LanguageService.Get("ErrorMsg408"),
                500 => LanguageService.Get("ErrorMsg500"),
                502 => LanguageService.Get("ErrorMsg502"),
                503 => LanguageService.Get("ErrorMsg503"),
                _ => technicalMessage?.Contains("No Match", StringComparison.OrdinalIgnoreCase) == true
                    ? LanguageService.Get("ErrorMsgNoMatch")
                    : LanguageService.Get("ErrorMsgDefault")
            };
        }

        /// <summary>
        /// Updates the retry counter display.
        /// </summary>
        public void UpdateRetryCounter(int currentAttempt, int maxAttempts = 3)
        {
            _currentAttempt = currentAttempt;
            _maxAttempts = maxAttempts;
            // The normal text is written first and replaced once the limit is reached: 2 of 3
            // keeps AttemptOfFormat, while 3 of 3 or 4 of 3 switches to FinalAttemptOfFormat.
            RetryCounterText.Text = string.Format(LanguageService.Get("AttemptOfFormat"), currentAttempt, maxAttempts);
            
            if (currentAttempt >= maxAttempts)
            {
                RetryCounterText.Text = string.Format(LanguageService.Get("FinalAttemptOfFormat"), currentAttempt, maxAttempts);
            }
        }

        /// <summary>
        /// Increments the class-level attempt counter and updates the display.
        /// </summary>
        public int IncrementRetryCounter()
        {
            // The counter is not capped, so going from 3 to 4 with a limit of 3 still counts as
            // reached.
            _currentAttempt++;
            UpdateRetryCounter(_currentAttempt, _maxAttempts);
            return _currentAttempt;
        }

        /// <summary>
        /// Resets the class-level attempt counter.
        /// </summary>
        public void ResetRetryCounter()
        {
            // The limit is kept; only the attempt number goes back to 1.
            _currentAttempt = 1;
            UpdateRetryCounter(_currentAttempt, _maxAttempts);
        }

        /// <summary>
        /// Gets the current retry attempt number.
        /// </summary>
        public int CurrentAttempt => _currentAttempt;

        /// <summary>
        /// Gets whether the maximum number of attempts has been reached.
        /// </summary>
        public bool IsMaxAttemptsReached => _currentAttempt >= _maxAttempts;

        /// <summary>
        /// Hands the FeedbackBorder element to callers.
        /// </summary>
        public Border GetFeedbackBorder()
        {
            return FeedbackBorder;
        }
    }
}
