/*
 * Keeps the kiosk's display language as one static value, English or Yiddish, and turns text keys
 * into strings for it through two fixed dictionaries. Callers read texts with Get, switch with
 * SetLanguage, and subscribe to LanguageChanged to redraw after a switch. The choice is stored as
 * a small JSON file in the same LocalApplicationData AldeRo\BioGate folder that the activation
 * configuration uses. SavePreference writes that file, and LoadPreference reads it back through
 * SetLanguage, so loading raises the event only when the saved language differs from the current
 * one. Initialize resets to English directly and raises nothing, so calling it after
 * LoadPreference discards the loaded choice.
 */
using System.Text.Json;

namespace NorviVik.Services
{
    /// <summary>
    /// The member names are stored on disk: SavePreference writes ToString() of the value and
    /// LoadPreference parses it back by name. Renaming English or Yiddish therefore makes existing
    /// preference files match nothing, and the kiosk stays on its current language.
    /// </summary>
    public enum AppLanguage
    {
        English,
        Yiddish
    }

    /// <summary>
    /// Display language of the kiosk: English and Yiddish texts by key, and the saved preference
    /// </summary>
    public static class LanguageService
    {
        /// <summary>
        /// One process-wide language shared by every caller of Get. Outside this class it can only
        /// be observed through IsYiddish. It is English as soon as the type is first used, before
        /// Initialize or LoadPreference run.
        /// </summary>
        private static AppLanguage _currentLanguage = AppLanguage.English;

        /// <summary>
        /// Raised after SetLanguage switched to another language
        /// </summary>
        public static event EventHandler? LanguageChanged;

        /// <summary>
        /// Get uses this to decide whether the Yiddish table is consulted at all; any other value
        /// falls straight to English.
        /// </summary>
        public static bool IsYiddish => _currentLanguage == AppLanguage.Yiddish;

        /// <summary>
        /// Starts in English until a saved preference is loaded
        /// </summary>
        public static void Initialize()
        {
            // Assigns the field directly instead of going through SetLanguage, so LanguageChanged
            // is not raised even when this moves the kiosk from Yiddish back to English. Views
            // already showing Yiddish text must refresh themselves after calling it.
            _currentLanguage = AppLanguage.English;
        }

        /// <summary>
        /// Besides Initialize, this is the only place the language changes; LoadPreference also
        /// goes through here rather than touching the field.
        /// </summary>
        public static void SetLanguage(AppLanguage language)
        {
            // Setting the language already in effect returns here, so repeated calls cause no
            // redraw. This includes LoadPreference reading a file that matches the current
            // language.
            if (_currentLanguage == language)
            {
                return;
            }

            _currentLanguage = language;
            // The event is static, so sender is null and the arguments carry nothing; handlers
            // must query IsYiddish or Get to learn the new state. Handlers run synchronously on
            // the caller's thread before SetLanguage returns. Because the static event holds its
            // subscribers, a subscriber that never unsubscribes stays referenced for the life of
            // the process.
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Text for the key in the current language; English when the language lacks it, the key
        /// itself when neither has it
        /// </summary>
        public static string Get(string key)
        {
            // Lookup uses the default ordinal, case-sensitive string comparison, and a null key
            // throws ArgumentNullException from TryGetValue. Example: with Yiddish active,
            // Get("Cancel") returns the Yiddish entry, while a key found only in English falls
            // through to the next line.
            if (IsYiddish && Yiddish.TryGetValue(key, out var yiddish))
            {
                return yiddish;
            }

            // Example: Get("NoSuchKey") returns "NoSuchKey" in either language, so a missing entry
            // shows its key on screen instead of failing. Entries ending in Format hold
            // placeholders for string.Format. The key fallback holds none, so formatting it
            // returns the key unchanged.
            return English.TryGetValue(key, out var english) ? english : key;
        }

        /// <summary>
        /// Resolves and ensures the folder on every call instead of caching the path, so a folder
        /// deleted while running is recreated on the next save or load.
        /// </summary>
        private static string GetPreferenceFilePath()
        {
            // Same folder as activation-config.json in ActivationConfigurationModel, so both files
            // sit side by side and removing that folder drops the language choice along with the
            // activation.
            var configDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AldeRo", "BioGate");
            // CreateDirectory creates every missing level and does nothing when the folder already
            // exists. A failure here throws, and both callers sit inside try blocks, so it ends as
            // a false return or an unchanged language.
            Directory.CreateDirectory(configDir);
            return Path.Combine(configDir, "language.json");
        }

        /// <summary>
        /// Returns whether the file was written; the language in memory is already set either way,
        /// so a false only affects what the next start loads.
        /// </summary>
        public static bool SavePreference()
        {
            try
            {
                // Example: with Yiddish active the file holds {"Language":"Yiddish"}. The whole
                // file is replaced on each save and holds only this one entry.
                File.WriteAllText(GetPreferenceFilePath(),
                    JsonSerializer.Serialize(new Dictionary<string, string> { ["Language"] = _currentLanguage.ToString() }));
                return true;
            }
            catch
            {
                // Any failure, from creating the folder to writing the file, ends here without
                // retrying.
                return false;
            }
        }

        /// <summary>
        /// Applies the saved language; a missing or unreadable file keeps the current one
        /// </summary>
        public static void LoadPreference()
        {
            // This try also wraps SetLanguage. An exception thrown by a LanguageChanged handler
            // during loading is swallowed by the catch below, and handlers after it in the
            // invocation list do not run.
            try
            {
                var path = GetPreferenceFilePath();
                // No file means no preference was ever saved; the current language stays as it is
                // and no event fires.
                if (!File.Exists(path))
                {
                    return;
                }

                // Malformed JSON, or a Language value that is not a JSON string, makes Deserialize
                // throw a JsonException, which the catch turns into no change. A file containing
                // only null deserializes to null, which the next check handles.
                var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
                // This Enum.TryParse overload is case-sensitive, so "yiddish" is ignored. It also
                // accepts numeric text, so "1" selects Yiddish and "0" selects English, following
                // the enum's declaration order.
                if (saved != null && saved.TryGetValue("Language", out var name) &&
                    Enum.TryParse(name, out AppLanguage language))
                {
                    // Going through SetLanguage instead of assigning the field is what lets views
                    // that are already subscribed redraw when the saved language differs.
                    SetLanguage(language);
                }
            }
            catch
            {
                // Keep the current language
            }
        }

        /// <summary>
        /// Fallback table for every lookup: Get reads it whenever English is active or the Yiddish
        /// table lacks a key. Format entries use numbered placeholders, such as {0} and {1} in
        /// AttemptOfFormat for the attempt number and the total. The same key in the Yiddish table
        /// uses the same placeholders, so callers pass the same arguments in either language.
        /// </summary>
        private static readonly Dictionary<string, string> English = new()
        {
            ["AccessDenied"] = "Access Denied",
            ["AccessGranted"] = "Access Granted",
            ["ActivationSaveFailed"] = "The activation could not be saved. Please try again.",
            ["ActivationServerValidationCheckConnection"] = "Could not reach the server. Check the internet connection and try again.",
            ["ActivationServerValidationFailed"] = "The server could not validate the organization ID. Please try again later.",
            ["ActivationUnexpectedError"] = "An unexpected error occurred during activation. Please try again.",
            ["AdminEnrollNewUser"] = "Enroll New User",
            ["AdminPanelAuthenticated"] = "Admin Panel Authenticated",
            ["AdminPrefix"] = "Admin: ",
            ["Administration"] = "Administration",
            ["Administrator"] = "Administrator",
            ["ApiConfigTitle"] = "API Configuration Settings",
            ["ApiConfiguration"] = "API Configuration",
            ["AttemptOfFormat"] = "Attempt {0} of {1}",
            ["AuthComplete"] = "Authentication complete",
            ["AuthSuccessful"] = "Authentication successful",
            ["AuthenticatedAtFormat"] = "Authenticated at {0} on {1}",
            ["Authenticating"] = "Authenticating",
            ["BiometricEnrollment"] = "Biometric Enrollment",
            ["Cancel"] = "Cancel",
            ["Captured"] = "Captured",
            ["ClockIn"] = "CLOCK IN",
            ["ClockInArrow"] = "Tap to clock in →",
            ["ClockInEndpoint"] = "Clock-In Endpoint",
            ["ClockOut"] = "CLOCK OUT",
            ["ClockOutArrow"] = "Tap to clock out →",
            ["ClockOutEndpoint"] = "Clock-Out Endpoint",
            ["ClockedInAtFormat"] = "Clocked in at {0}",
            ["ClockedInSuccessfully"] = "Clocked in successfully",
            ["ClockingInPlaceFinger"] = "Clocking in – place your finger on the scanner",
            ["ClockingOutPlaceFinger"] = "Clocking out – place your finger on the scanner",
            ["Connected"] = "Connected",
            ["ConnectingToServer"] = "Connecting to server...",
            ["ContactFrontDesk"] = "Please contact the front desk.",
            ["Denied"] = "Denied",
            ["ElapsedSecondsFormat"] = "{0} seconds elapsed",
            ["EnrollDescription"] = "Enter the user's phone number, then scan the right index finger three times.",
            ["EnrollmentEndpoint"] = "Enrollment Endpoint",
            ["EnsureFingerFlat"] = "Make sure your finger lies flat on the scanner.",
            ["ErrorMsg400"] = "The request was not accepted. Please try again.",
            ["ErrorMsg401"] = "This kiosk is not authorized. Please contact an administrator.",
            ["ErrorMsg403"] = "Access is not permitted for this fingerprint.",
            ["ErrorMsg404"] = "Your fingerprint was not found. Please contact the front desk.",
            ["ErrorMsg408"] = "The server took too long to respond. Please try again.",
            ["ErrorMsg500"] = "The server had a problem. Please try again shortly.",
            ["ErrorMsg502"] = "The server is temporarily unavailable. Please try again shortly.",
            ["ErrorMsg503"] = "The service is temporarily down. Please try again later.",
            ["ErrorMsgDefault"] = "Something went wrong. Please try again.",
            ["ErrorMsgNoMatch"] = "Fingerprint not recognized. Please try again.",
            ["EstablishingEncryptedConn"] = "Establishing an encrypted connection",
            ["ExitAdminPanel"] = "Exit Admin Panel",
            ["FailedAtFormat"] = "Failed at {0} on {1}",
            ["FinalAttemptOfFormat"] = "Final attempt ({0} of {1})",
            ["FingerprintCaptured"] = "Fingerprint Captured",
            ["FingerprintCapturedSuccess"] = "Fingerprint captured successfully",
            ["FingerprintReaderConnected"] = "Fingerprint reader connected",
            ["FingerprintScannerNotConnected"] = "The fingerprint scanner is not connected.",
            ["HardwareStatus"] = "Hardware status",
            ["HoldFingerSteady"] = "Hold your finger steady",
            ["IdentityInformation"] = "Identity Information",
            ["LiftAndReplaceFingerShort"] = "LIFT AND REPLACE YOUR FINGER",
            ["ModeClockIn"] = "CLOCK IN",
            ["ModeClockOut"] = "CLOCK OUT",
            ["ModeSelectClockInOrOut"] = "Select Clock In Or Clock Out",
            ["NeedHelp"] = "Need help?",
            ["NoMatch"] = "No Match",
            ["OrgIdNotConfigured"] = "The organization ID is not configured. Activate the kiosk first.",
            ["PhoneInputHint"] = "Digits only, 7 to 15 digits",
            ["PhoneInvalidRange"] = "The phone number must have 7 to 15 digits.",
            ["PhoneNumber"] = "Phone Number",
            ["PhoneRequiredBeforeCapture"] = "Enter a phone number before starting the capture.",
            ["PhoneTooShort"] = "The phone number is too short (at least 7 digits).",
            ["PlaceRightIndexFinger"] = "PLACE YOUR RIGHT INDEX FINGER",
            ["PleaseAnswerQuestion"] = "Please answer the following question:",
            ["PleaseEnterValidOrgId"] = "Please enter a valid organization ID.",
            ["PleaseWait"] = "Please wait...",
            ["PopupAlreadyRunning"] = "The application is already running.",
            ["PopupAppError"] = "An error occurred: {0}",
            ["PopupCriticalError"] = "A critical error occurred: {0}\n\nThe application will restart.",
            ["PopupResetConfirm"] = "Reset the application? The activation and server settings will be cleared.",
            ["PopupRestartFailed"] = "The application could not restart. Please start it again.",
            ["PopupRestartLoop"] = "The application stopped after repeated errors. Please contact support.",
            ["PopupTitleAlreadyRunning"] = "Already Running",
            ["PopupTitleAppError"] = "Application Error",
            ["PopupTitleCriticalError"] = "Critical Error",
            ["PopupTitleResetConfirm"] = "Confirm Reset",
            ["PopupTitleRestartFailed"] = "Restart Failed",
            ["PopupTitleRestartLoop"] = "Restart Stopped",
            ["PrimaryServerUrl"] = "Primary Server URL",
            ["ProceedingToAuthenticate"] = "Proceeding to authenticate...",
            ["ProcessingServerResponse"] = "Processing server response",
            ["ProcessingVerification"] = "Processing verification",
            ["QualityNA"] = "Quality: N/A",
            ["QualityScoreLabel"] = "Quality score",
            ["ReceivingResult"] = "Receiving result",
            ["ResetApp"] = "Reset App",
            ["SaveSettings"] = "Save Settings",
            ["ScanLabel1"] = "Scan 1",
            ["ScanLabel2"] = "Scan 2",
            ["ScanLabel3"] = "Scan 3",
            ["ScanNof3"] = "Scan {0} of 3",
            ["ScannerNotConnectedBase"] = "Scanner not connected",
            ["Scanning"] = "Scanning...",
            ["ScheduleNoSchedules"] = "No schedule for today",
            ["ScheduleServerUnreachable"] = "Server unreachable",
            ["SecureKioskTerminalFooter2"] = "Secure kiosk terminal",
            ["SendingFingerprintData"] = "Sending fingerprint data",
            ["ServerAnalyzingFingerprint"] = "The server is analyzing the fingerprint",
            ["ServerEndpoints"] = "Server Endpoints",
            ["ServerPreparingResponse"] = "The server is preparing its response",
            ["SessionExpires"] = "Session expires in",
            ["SetTimeZone"] = "Set Time Zone",
            ["StartCapture"] = "Start Capture",
            ["StatusAuthenticated"] = "Authenticated",
            ["StepEnterPhoneNumber"] = "Enter the phone number",
            ["StepPhoneCompleteSection1"] = "Complete section 1 first",
            ["StepPlaceFingerOnScanner"] = "Place the finger on the scanner",
            ["Success"] = "Success",
            ["TechnicalDetails"] = "Technical details:",
            ["TestConnection"] = "Test Connection",
            ["ThisIsTakingAMoment"] = "This is taking a moment...",
            ["TodaysSchedulePrefix"] = "Today's Schedule: ",
            ["UploadingEncryptedBiometric"] = "Uploading encrypted biometric data",
            ["UserEnrollment"] = "User Enrollment",
            ["Verified"] = "Verified",
            ["WaitingForFinger"] = "Waiting for finger",
            ["WaitingForResponse"] = "Waiting for response",
            ["Warning"] = "Warning",
            ["WelcomePrefix"] = "Welcome, "
        };

        /// <summary>
        /// Consulted only while IsYiddish is true, and only for keys it contains; a key added to
        /// English but not here shows the English text in Yiddish mode. Each format entry keeps the
        /// placeholders of its English counterpart, so a string.Format call written for English
        /// fills it the same way. The arrow entries point the opposite way to their English
        /// counterparts, matching the right-to-left direction of the text.
        /// </summary>
        private static readonly Dictionary<string, string> Yiddish = new()
        {
            ["AccessDenied"] = "צוטריט אָפּגעזאָגט",
            ["AccessGranted"] = "צוטריט דערלויבט",
            ["ActivationSaveFailed"] = "די אַקטיוואַציע האָט נישט געקענט ווערן געהיט. ביטע פּרובירט נאָכאַמאָל.",
            ["ActivationServerValidationCheckConnection"] = "מע קען נישט דערגרייכן דעם סערווער. קאָנטראָלירט די אינטערנעט פֿאַרבינדונג און פּרובירט נאָכאַמאָל.",
            ["ActivationServerValidationFailed"] = "דער סערווער האָט נישט געקענט באַשטעטיקן די אָרגאַניזאַציע נומער. ביטע פּרובירט שפּעטער.",
            ["ActivationUnexpectedError"] = "אַן אומגעריכטער טעות ביי דער אַקטיוואַציע. ביטע פּרובירט נאָכאַמאָל.",
            ["AdminEnrollNewUser"] = "רעגיסטרירן אַ נײַעם באַנוצער",
            ["AdminPanelAuthenticated"] = "אַדמיניסטראַציע באַשטעטיקט",
            ["AdminPrefix"] = "אַדמין: ",
            ["Administration"] = "אַדמיניסטראַציע",
            ["Administrator"] = "אַדמיניסטראַטאָר",
            ["ApiConfigTitle"] = "API קאָנפֿיגוראַציע",
            ["ApiConfiguration"] = "API קאָנפֿיגוראַציע",
            ["AttemptOfFormat"] = "פּרוּוו {0} פֿון {1}",
            ["AuthComplete"] = "באַשטעטיקונג פֿאַרענדיקט",
            ["AuthSuccessful"] = "באַשטעטיקונג געלונגען",
            ["AuthenticatedAtFormat"] = "באַשטעטיקט אום {0}, {1}",
            ["Authenticating"] = "באַשטעטיקט",
            ["BiometricEnrollment"] = "פֿינגער רעגיסטראַציע",
            ["Cancel"] = "אָפּזאָגן",
            ["Captured"] = "אויפֿגענומען",
            ["ClockIn"] = "אַרײַנקלאַפּן",
            ["ClockInArrow"] = "דריקט צו אַרײַנקלאַפּן ←",
            ["ClockInEndpoint"] = "אַרײַנקלאַפּן ענדפּונקט",
            ["ClockOut"] = "אַרויסקלאַפּן",
            ["ClockOutArrow"] = "דריקט צו אַרויסקלאַפּן ←",
            ["ClockOutEndpoint"] = "אַרויסקלאַפּן ענדפּונקט",
            ["ClockedInAtFormat"] = "אַרײַנגעקלאַפּט אום {0}",
            ["ClockedInSuccessfully"] = "הצלחה אַרײַנגעקלאַפּט",
            ["ClockingInPlaceFinger"] = "אַרײַנקלאַפּן – לייגט דעם פֿינגער אויפֿן סקענער",
            ["ClockingOutPlaceFinger"] = "אַרויסקלאַפּן – לייגט דעם פֿינגער אויפֿן סקענער",
            ["Connected"] = "פֿאַרבונדן",
            ["ConnectingToServer"] = "פֿאַרבינדט זיך מיטן סערווער...",
            ["ContactFrontDesk"] = "ביטע ווענדט זיך צום אָפֿיס.",
            ["Denied"] = "אָפּגעזאָגט",
            ["ElapsedSecondsFormat"] = "{0} סעקונדעס אַריבער",
            ["EnrollDescription"] = "לייגט אַרײַן דעם באַנוצערס טעלעפֿאָן נומער, דערנאָך סקענט דעם רעכטן טײַטפֿינגער דרײַ מאָל.",
            ["EnrollmentEndpoint"] = "רעגיסטראַציע ענדפּונקט",
            ["EnsureFingerFlat"] = "מאַכט זיכער אַז דער פֿינגער ליגט גלײַך אויפֿן סקענער.",
            ["ErrorMsg400"] = "די בקשה איז נישט אָנגענומען געוואָרן. ביטע פּרובירט נאָכאַמאָל.",
            ["ErrorMsg401"] = "דער קיאָסק איז נישט באַרעכטיקט. ביטע ווענדט זיך צום אַדמיניסטראַטאָר.",
            ["ErrorMsg403"] = "צוטריט איז נישט דערלויבט פֿאַר דעם פֿינגער.",
            ["ErrorMsg404"] = "אײַער פֿינגער איז נישט געפֿונען געוואָרן. ביטע ווענדט זיך צום אָפֿיס.",
            ["ErrorMsg408"] = "דער סערווער האָט צו לאַנג געדויערט. ביטע פּרובירט נאָכאַמאָל.",
            ["ErrorMsg500"] = "דער סערווער האָט אַ פּראָבלעם. ביטע פּרובירט באַלד נאָכאַמאָל.",
            ["ErrorMsg502"] = "דער סערווער איז צײַטווײַליק נישט בנימצא. ביטע פּרובירט באַלד נאָכאַמאָל.",
            ["ErrorMsg503"] = "די סערוויס איז צײַטווײַליק אַראָפּ. ביטע פּרובירט שפּעטער.",
            ["ErrorMsgDefault"] = "עפּעס איז נישט געגאַנגען. ביטע פּרובירט נאָכאַמאָל.",
            ["ErrorMsgNoMatch"] = "דער פֿינגער איז נישט דערקענט געוואָרן. ביטע פּרובירט נאָכאַמאָל.",
            ["EstablishingEncryptedConn"] = "שטעלט אויף אַ פֿאַרשלאָסענע פֿאַרבינדונג",
            ["ExitAdminPanel"] = "אַרויס פֿון אַדמיניסטראַציע",
            ["FailedAtFormat"] = "דורכגעפֿאַלן אום {0}, {1}",
            ["FinalAttemptOfFormat"] = "לעצטער פּרוּוו ({0} פֿון {1})",
            ["FingerprintCaptured"] = "פֿינגער אויפֿגענומען",
            ["FingerprintCapturedSuccess"] = "דער פֿינגער איז הצלחה אויפֿגענומען",
            ["FingerprintReaderConnected"] = "פֿינגער לייענער פֿאַרבונדן",
            ["FingerprintScannerNotConnected"] = "דער פֿינגער סקענער איז נישט פֿאַרבונדן.",
            ["HardwareStatus"] = "מאַשין סטאַטוס",
            ["HoldFingerSteady"] = "האַלט דעם פֿינגער רויִק",
            ["IdentityInformation"] = "אידענטיטעט אינפֿאָרמאַציע",
            ["LiftAndReplaceFingerShort"] = "הייבט אויף און לייגט צוריק דעם פֿינגער",
            ["ModeClockIn"] = "אַרײַנקלאַפּן",
            ["ModeClockOut"] = "אַרויסקלאַפּן",
            ["ModeSelectClockInOrOut"] = "קלײַבט אַרײַנקלאַפּן אָדער אַרויסקלאַפּן",
            ["NeedHelp"] = "דאַרפֿט איר הילף?",
            ["NoMatch"] = "נישט געפּאַסט",
            ["OrgIdNotConfigured"] = "די אָרגאַניזאַציע נומער איז נישט אײַנגעשטעלט. אַקטיווירט ערשט דעם קיאָסק.",
            ["PhoneInputHint"] = "נאָר ציפֿערן, 7 ביז 15 ציפֿערן",
            ["PhoneInvalidRange"] = "דער טעלעפֿאָן נומער מוז האָבן 7 ביז 15 ציפֿערן.",
            ["PhoneNumber"] = "טעלעפֿאָן נומער",
            ["PhoneRequiredBeforeCapture"] = "לייגט אַרײַן אַ טעלעפֿאָן נומער פֿאַרן סקענען.",
            ["PhoneTooShort"] = "דער טעלעפֿאָן נומער איז צו קורץ (כאָטש 7 ציפֿערן).",
            ["PlaceRightIndexFinger"] = "לייגט אַוועק דעם רעכטן טײַטפֿינגער",
            ["PleaseAnswerQuestion"] = "ביטע ענטפֿערט אויף דער פֿראַגע:",
            ["PleaseEnterValidOrgId"] = "ביטע לייגט אַרײַן אַ גילטיקע אָרגאַניזאַציע נומער.",
            ["PleaseWait"] = "ביטע וואַרט...",
            ["PopupAlreadyRunning"] = "די פּראָגראַם לויפֿט שוין.",
            ["PopupAppError"] = "אַ טעות איז פֿאָרגעקומען: {0}",
            ["PopupCriticalError"] = "אַן ערנסטער טעות איז פֿאָרגעקומען: {0}\n\nדי פּראָגראַם וועט זיך איבערשטאַרטן.",
            ["PopupResetConfirm"] = "איבערשטעלן די פּראָגראַם? די אַקטיוואַציע און סערווער אײַנשטעלונגען וועלן ווערן אויסגעמעקט.",
            ["PopupRestartFailed"] = "די פּראָגראַם האָט זיך נישט געקענט איבערשטאַרטן. ביטע שטאַרט זי ווידער.",
            ["PopupRestartLoop"] = "די פּראָגראַם האָט זיך אָפּגעשטעלט נאָך איבערגעחזרטע טעותים. ביטע ווענדט זיך צו הילף.",
            ["PopupTitleAlreadyRunning"] = "לויפֿט שוין",
            ["PopupTitleAppError"] = "פּראָגראַם טעות",
            ["PopupTitleCriticalError"] = "ערנסטער טעות",
            ["PopupTitleResetConfirm"] = "באַשטעטיקט איבערשטעלן",
            ["PopupTitleRestartFailed"] = "איבערשטאַרטן דורכגעפֿאַלן",
            ["PopupTitleRestartLoop"] = "איבערשטאַרטן אָפּגעשטעלט",
            ["PrimaryServerUrl"] = "הויפּט סערווער אַדרעס",
            ["ProceedingToAuthenticate"] = "גייט ווײַטער צו באַשטעטיקן...",
            ["ProcessingServerResponse"] = "באַאַרבעט דעם סערווערס ענטפֿער",
            ["ProcessingVerification"] = "באַאַרבעט די באַשטעטיקונג",
            ["QualityNA"] = "קוואַליטעט: נישטאָ",
            ["QualityScoreLabel"] = "קוואַליטעט",
            ["ReceivingResult"] = "באַקומט דעם רעזולטאַט",
            ["ResetApp"] = "איבערשטעלן",
            ["SaveSettings"] = "היטן אײַנשטעלונגען",
            ["ScanLabel1"] = "סריקה 1",
            ["ScanLabel2"] = "סריקה 2",
            ["ScanLabel3"] = "סריקה 3",
            ["ScanNof3"] = "סריקה {0} פֿון 3",
            ["ScannerNotConnectedBase"] = "סקענער נישט פֿאַרבונדן",
            ["Scanning"] = "סקענט...",
            ["ScheduleNoSchedules"] = "קיין סדר פֿאַר היינט",
            ["ScheduleServerUnreachable"] = "סערווער נישט דערגרייכבאַר",
            ["SecureKioskTerminalFooter2"] = "זיכערער קיאָסק טערמינאַל",
            ["SendingFingerprintData"] = "שיקט די פֿינגער דאַטן",
            ["ServerAnalyzingFingerprint"] = "דער סערווער פּרובירט דעם פֿינגער",
            ["ServerEndpoints"] = "סערווער ענדפּונקטן",
            ["ServerPreparingResponse"] = "דער סערווער גרייט צו דעם ענטפֿער",
            ["SessionExpires"] = "סעסיע ענדיקט זיך אין",
            ["SetTimeZone"] = "שטעלן צײַט זאָנע",
            ["StartCapture"] = "אָנהייבן סקענען",
            ["StatusAuthenticated"] = "באַשטעטיקט",
            ["StepEnterPhoneNumber"] = "לייגט אַרײַן דעם טעלעפֿאָן נומער",
            ["StepPhoneCompleteSection1"] = "פֿאַרענדיקט ערשט טייל 1",
            ["StepPlaceFingerOnScanner"] = "לייגט דעם פֿינגער אויפֿן סקענער",
            ["Success"] = "הצלחה",
            ["TechnicalDetails"] = "טעכנישע פּרטים:",
            ["TestConnection"] = "פּרובירן פֿאַרבינדונג",
            ["ThisIsTakingAMoment"] = "דאָס נעמט אַ רגע...",
            ["TodaysSchedulePrefix"] = "היינטיקער סדר: ",
            ["UploadingEncryptedBiometric"] = "שיקט פֿאַרשלאָסענע ביאָמעטרישע דאַטן",
            ["UserEnrollment"] = "באַנוצער רעגיסטראַציע",
            ["Verified"] = "באַשטעטיקט",
            ["WaitingForFinger"] = "וואַרט אויפֿן פֿינגער",
            ["WaitingForResponse"] = "וואַרט אויפֿן ענטפֿער",
            ["Warning"] = "וואָרענונג",
            ["WelcomePrefix"] = "ברוך הבא, "
        };
    }
}
