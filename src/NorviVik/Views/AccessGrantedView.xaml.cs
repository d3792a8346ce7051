/*
 * Shows an access-granted screen with a welcome line, an authentication timestamp and an optional
 * clock-in badge, all worded through LanguageService. The last user name and clock-in time are
 * kept in fields so that ApplyLanguage, run on each LanguageChanged event, can redraw the texts in
 * the new language by calling UpdateUserInfo and ShowClockInConfirmation again.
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
    public partial class AccessGrantedView : UserControl
    {
        private string? _lastUserName;
        private DateTime? _lastClockTime;
        /// <summary>
        /// Kept with _lastClockTime so a redraw passes null when the badge was shown without a
        /// time.
        /// </summary>
        private bool _hasClockTime;

        public AccessGrantedView()
        {
            InitializeComponent();
            LoadCompanyLogo();
            LanguageService.LanguageChanged += (_, _) => ApplyLanguage();
        }

        private void ApplyLanguage()
        {
            AccessGrantedText.Text  = LanguageService.Get("AccessGranted");
            VerifiedBadgeText.Text  = LanguageService.Get("Verified");
            // Calling UpdateUserInfo again also restamps TimestampText with the current time.
            UpdateUserInfo(_lastUserName);
            // The badge is redrawn only while visible, so a hidden badge stays hidden after a
            // language change.
            if (ClockInConfirmation.Visibility == Visibility.Visible)
                ShowClockInConfirmation(_hasClockTime ? _lastClockTime : null);
        }

        /// <summary>
        /// Loads the company ICO logo from the application's Resources folder.
        /// </summary>
        private void LoadCompanyLogo()
        {
            try
            {
                string icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "AldeRo-icon.ico");
                
                // An icon file beside the executable is preferred, else the embedded resource;
                // load errors are swallowed below.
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
                // Logo not critical - don't show error
            }
        }

        /// <summary>
        /// Updates the access granted display with employee information.
        /// </summary>
        /// <param name="userName">Employee's name</param>
        public void UpdateUserInfo(string? userName)
        {
            _lastUserName = userName;
            string currentTime = DateTime.Now.ToString("h:mm tt");
            string currentDate = DateTime.Now.ToString("dddd, MMMM d, yyyy");
            
            // A null or empty name gives the generic AuthSuccessful text; otherwise the name
            // follows WelcomePrefix and ends with an exclamation mark.
            if (!string.IsNullOrEmpty(userName))
            {
                SuccessMessageText.Text = $"{LanguageService.Get("WelcomePrefix")}{userName}!";
            }
            else
            {
                SuccessMessageText.Text = LanguageService.Get("AuthSuccessful");
            }
            
            // Time goes to {0} and date to {1} of the localized format, both read from the clock
            // at this call.
            TimestampText.Text = string.Format(LanguageService.Get("AuthenticatedAtFormat"), currentTime, currentDate);
            
            // Set AutomationProperties for screen readers
            AutomationProperties.SetName(this, $"Access Granted - {SuccessMessageText.Text} - {TimestampText.Text}");
        }

        /// <summary>
        /// Shows the clock-in confirmation badge.
        /// </summary>
        /// <param name="clockTime">Optional time the clock-in was recorded</param>
        public void ShowClockInConfirmation(DateTime? clockTime = null)
        {
            _lastClockTime = clockTime;
            _hasClockTime  = clockTime.HasValue;
            ClockInConfirmation.Visibility = Visibility.Visible;
            // With a time, only hour, minute and AM/PM designator are passed to ClockedInAtFormat;
            // without one a fixed confirmation text is used.
            if (clockTime.HasValue)
                ClockInText.Text = string.Format(LanguageService.Get("ClockedInAtFormat"), clockTime.Value.ToString("h:mm tt"));
            else
                ClockInText.Text = LanguageService.Get("ClockedInSuccessfully");
        }

        /// <summary>
        /// Hides the clock-in confirmation badge.
        /// </summary>
        public void HideClockInConfirmation()
        {
            // The stored clock time is left in place for a later ShowClockInConfirmation call.
            ClockInConfirmation.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Returns the feedback border.
        /// </summary>
        public Border GetFeedbackBorder()
        {
            return FeedbackBorder;
        }
    }
}
