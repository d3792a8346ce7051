using System.Threading.Tasks;

namespace NorviVik.Services
{
    /// <summary>
    /// Plays the access granted / denied tones. The kiosk has no vibration device, so the haptic
    /// calls only record the feedback in the activity log.
    /// </summary>
    public class AudioService
    {
        public Task PlayAccessGrantedToneAsync() => PlayToneAsync(1000, 150, 2);

        public Task PlayAccessDeniedToneAsync() => PlayToneAsync(400, 500, 1);

        public void TriggerAccessGrantedHaptic()
        {
            LoggerService.Instance.LogActivityAsync("Haptic feedback", "access granted").Wait();
        }

        public void TriggerAccessDeniedHaptic()
        {
            LoggerService.Instance.LogActivityAsync("Haptic feedback", "access denied").Wait();
        }

        private static Task PlayToneAsync(int frequency, int durationMs, int repeat)
        {
            // The system beep exists only on Windows; elsewhere the tone is skipped.
            if (!OperatingSystem.IsWindows())
            {
                return Task.CompletedTask;
            }

            return Task.Run(() =>
            {
                for (int i = 0; i < repeat; i++)
                {
                    Console.Beep(frequency, durationMs);
                }
            });
        }
    }

    /// <summary>
    /// Visual feedback hook handed to ResponseHandler
    /// </summary>
    public class VisualFeedbackService
    {
    }

    /// <summary>
    /// Translation hook handed to ResponseHandler; texts come from LanguageService
    /// </summary>
    public class TranslationService
    {
    }
}
