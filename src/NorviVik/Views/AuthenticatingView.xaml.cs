/*
 * Shows the progress screen while a fingerprint is checked against the server. The host calls
 * StartAuthentication to record the start time and reset the display. It then moves through stages
 * with SetAuthenticationStep or sets text and progress directly. It has to call UpdateTimeElapsed
 * itself on a schedule, since the view runs no timer. GetFeedbackBorder exposes a border for the
 * host's flash effects.
 */
using System;
using System.Windows.Controls;
using System.Windows.Threading;
using NorviVik.Services;

namespace NorviVik.Views
{
    /// <summary>
    /// Interaction logic for AuthenticatingView.xaml
    /// Handles the authentication progress display UI
    /// </summary>
    public partial class AuthenticatingView : UserControl
    {
        /// <summary>
        /// Set only by StartAuthentication. If that was never called, it keeps the default DateTime
        /// value, and the elapsed time becomes very large.
        /// </summary>
        private DateTime _startTime;

        public AuthenticatingView()
        {
            InitializeComponent();
            // The logo is loaded once, when the view is built.
            LoadCompanyLogo();
            LanguageService.LanguageChanged += (_, _) => ApplyLanguage();
            ApplyLanguage();
        }

        /// <summary>
        /// Called when the view is built and again whenever the language changes.
        /// </summary>
        private void ApplyLanguage()
        {
            AuthenticatingText.Text      = LanguageService.Get("Authenticating");
            SecureTerminalText.Text      = LanguageService.Get("SecureKioskTerminalFooter2");
        }

        private void LoadCompanyLogo()
        {
            try
            {
                // A logo file next to the executable is tried first, then the copy packed into the
                // application. Any error leaves the image empty.
                var logoPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "AldeRo-icon.ico");
                if (System.IO.File.Exists(logoPath))
                {
                    HeaderLogoImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(logoPath, UriKind.Absolute));
                }
                else
                {
                    HeaderLogoImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/AldeRo-icon.ico", UriKind.Absolute));
                }
            }
            catch
            {
                // Ignore loading errors
            }
        }

        /// <summary>
        /// Updates the main status text
        /// </summary>
        public void UpdateStatus(string message)
        {
            StatusText.Text = message;
            // The automation name lets screen readers announce each status change.
            System.Windows.Automation.AutomationProperties.SetName(StatusText, $"Status: {message}");
        }

        /// <summary>
        /// Updates the detailed status text
        /// </summary>
        public void UpdateDetailedStatus(string details)
        {
            // Guards against the element being absent, so calls made before the layout exists do
            // nothing.
            if (DetailedStatusText != null)
            {
                DetailedStatusText.Text = details;
            }
        }

        /// <summary>
        /// Updates the progress bar percentage (0-100)
        /// </summary>
        public void UpdateProgress(int percentage)
        {
            // Clamp value between 0 and 100
            percentage = Math.Clamp(percentage, 0, 100);

            // Update progress bar value
            AuthProgressBar.Value = percentage;
            // Both bars and the text get the clamped value, so 150 shows as 100% and -5 shows as
            // 0%.
            TopProgressBar.Value = percentage;

            ProgressPercentageText.Text = $"{percentage}%";
            System.Windows.Automation.AutomationProperties.SetName(AuthProgressBar, $"Progress: {percentage} percent");
        }

        /// <summary>
        /// Updates both status and progress in one call
        /// </summary>
        public void UpdateStatusAndProgress(string message, int percentage)
        {
            UpdateStatus(message);
            UpdateProgress(percentage);
        }

        /// <summary>
        /// Starts the authentication progress (initializes timer)
        /// </summary>
        public void StartAuthentication()
        {
            // Restarts the elapsed-time clock and clears the previous run's progress and details.
            _startTime = DateTime.Now;
            UpdateProgress(0);
            UpdateStatus(LanguageService.Get("ConnectingToServer"));
            UpdateDetailedStatus("");
            TimeElapsedText.Text = LanguageService.Get("PleaseWait");
        }

        /// <summary>
        /// Updates the elapsed time display (should be called periodically)
        /// </summary>
        public void UpdateTimeElapsed()
        {
            // Uses local wall-clock time. At 3 s it shows PleaseWait, at 7 s ThisIsTakingAMoment,
            // and at 12.6 s the format string with 12, because the value is truncated.
            var elapsed = DateTime.Now - _startTime;
            if (elapsed.TotalSeconds < 5)
            {
                TimeElapsedText.Text = LanguageService.Get("PleaseWait");
            }
            else if (elapsed.TotalSeconds < 10)
            {
                TimeElapsedText.Text = LanguageService.Get("ThisIsTakingAMoment");
            }
            else
            {
                TimeElapsedText.Text = string.Format(LanguageService.Get("ElapsedSecondsFormat"), (int)elapsed.TotalSeconds);
            }
        }

        /// <summary>
        /// Sets the authentication step programmatically
        /// </summary>
        public void SetAuthenticationStep(AuthenticationStep step)
        {
            // Each stage has a fixed percentage from 10 to 100. A value not listed leaves the
            // display unchanged.
            switch (step)
            {
                case AuthenticationStep.Connecting:
                    UpdateStatusAndProgress(LanguageService.Get("ConnectingToServer"), 10);
                    UpdateDetailedStatus(LanguageService.Get("EstablishingEncryptedConn"));
                    break;

                case AuthenticationStep.SendingData:
                    UpdateStatusAndProgress(LanguageService.Get("SendingFingerprintData"), 30);
                    UpdateDetailedStatus(LanguageService.Get("UploadingEncryptedBiometric"));
                    break;

                case AuthenticationStep.Processing:
                    UpdateStatusAndProgress(LanguageService.Get("ProcessingVerification"), 50);
                    UpdateDetailedStatus(LanguageService.Get("ServerAnalyzingFingerprint"));
                    break;

                case AuthenticationStep.WaitingResponse:
                    UpdateStatusAndProgress(LanguageService.Get("WaitingForResponse"), 70);
                    UpdateDetailedStatus(LanguageService.Get("ServerPreparingResponse"));
                    break;

                case AuthenticationStep.ReceivingResult:
                    UpdateStatusAndProgress(LanguageService.Get("ReceivingResult"), 90);
                    UpdateDetailedStatus(LanguageService.Get("ProcessingServerResponse"));
                    break;

                case AuthenticationStep.Complete:
                    UpdateStatusAndProgress(LanguageService.Get("AuthComplete"), 100);
                    UpdateDetailedStatus("");
                    break;
            }
        }

        /// <summary>
        /// Gets the feedback border element for flash effects
        /// </summary>
        public Border GetFeedbackBorder()
        {
            // Returns the element itself, not a copy, so the caller can animate it directly.
            return FeedbackBorder;
        }
    }
}
