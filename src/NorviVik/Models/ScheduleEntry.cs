using System.Text.Json.Serialization;

namespace NorviVik.Models
{
    #region Schedule Models

    /// <summary>
    /// Represents a schedule entry from the server API
    /// </summary>
    public class ScheduleEntry
    {
        /// <summary>
        /// Unique identifier for this schedule entry
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// User ID this schedule applies to
        /// </summary>
        [JsonPropertyName("user_id")]
        public string UserId { get; set; } = string.Empty;

        /// <summary>
        /// User name for display purposes
        /// </summary>
        [JsonPropertyName("user_name")]
        public string UserName { get; set; } = string.Empty;

        /// <summary>
        /// Start time in seconds since midnight (server format)
        /// Converted to TimeSpan for C# usage
        /// </summary>
        [JsonPropertyName("start")]
        public int StartTimeSeconds { get; set; }

        /// <summary>
        /// End time in seconds since midnight (server format)
        /// Converted to TimeSpan for C# usage
        /// </summary>
        [JsonPropertyName("end")]
        public int EndTimeSeconds { get; set; }

        /// <summary>
        /// Day of week (0 = Sunday, 1 = Monday, etc.)
        /// </summary>
        [JsonPropertyName("day_of_week")]
        public int DayOfWeek { get; set; }

        /// <summary>
        /// Optional description for this schedule entry
        /// </summary>
        [JsonPropertyName("description")]
        public string? Description { get; set; }

        /// <summary>
        /// Convert start time seconds to TimeSpan for C# usage
        /// </summary>
        [JsonIgnore]
        public TimeSpan StartTime => TimeSpan.FromSeconds(StartTimeSeconds);

        /// <summary>
        /// Convert end time seconds to TimeSpan for C# usage
        /// </summary>
        [JsonIgnore]
        public TimeSpan EndTime => TimeSpan.FromSeconds(EndTimeSeconds);

        /// <summary>
        /// Formatted start time for display (12-hour format)
        /// </summary>
        [JsonIgnore]
        public string StartTimeFormatted => ConvertSecondsToTimeString(StartTimeSeconds);

        /// <summary>
        /// Formatted end time for display (12-hour format)
        /// </summary>
        [JsonIgnore]
        public string EndTimeFormatted => ConvertSecondsToTimeString(EndTimeSeconds);

        /// <summary>
        /// Day of week name for display
        /// </summary>
        [JsonIgnore]
        public string DayOfWeekName => ((DayOfWeek)DayOfWeek).ToString();

        /// <summary>
        /// Convert seconds since midnight to readable time format
        /// </summary>
        /// <param name="seconds">Seconds since midnight</param>
        /// <returns>Time string in 12-hour format (e.g., "1:05:12 PM")</returns>
        private static string ConvertSecondsToTimeString(int seconds)
        {
            // Ensure seconds is within valid range (0-86399)
            seconds = Math.Clamp(seconds, 0, 86399);

            // Clamping keeps this within one day; 90000 would otherwise print as 1:00 AM through
            // the DateTime wrap, not as 11:59:59 PM.
            var timeSpan = TimeSpan.FromSeconds(seconds);
            // Only the time part is formatted, so today's date is an arbitrary anchor for the
            // DateTime format strings.
            var dateTime = DateTime.Today.Add(timeSpan);

            // Use 12-hour format with the culture's AM/PM designator
            if (timeSpan.Seconds == 0)
            {
                // If no seconds, use h:mm format
                return dateTime.ToString("h:mm tt");
            }
            else
            {
                // Include seconds if they exist
                return dateTime.ToString("h:mm:ss tt");
            }
        }

        /// <summary>
        /// Check if the given time of day falls within this schedule entry
        /// </summary>
        /// <param name="currentSeconds">Current time in seconds since midnight</param>
        /// <returns>True if current time falls within this schedule</returns>
        public bool IsTimeWithinSchedule(int currentSeconds)
        {
            // Equal start and end is not treated as a wrap: it matches only that single second.
            if (EndTimeSeconds < StartTimeSeconds)
            {
                // Schedule crosses midnight (e.g. 22:00 → 02:00).
                // A time is within this window if it is at/after the start
                // OR at/before the end (i.e. outside the gap in between).
                return currentSeconds >= StartTimeSeconds || currentSeconds <= EndTimeSeconds;
            }
            // Both ends are inclusive, so a start of 32400 and an end of 61200 accept exactly
            // 9:00:00 through 17:00:00.
            return currentSeconds >= StartTimeSeconds && currentSeconds <= EndTimeSeconds;
        }

        /// <summary>
        /// Returns true if the given time-of-day (in seconds since midnight) falls
        /// within [start − earlyCheckIn, end + lateCheckOut].
        /// Wrap-aware: if the widened window crosses midnight, the check is
        /// non-contiguous. Window bounds are normalized to [0, 86399].
        /// </summary>
        public bool IsTimeWithinScheduleWindow(int currentSeconds, int earlyCheckInMinutes, int lateCheckOutMinutes)
        {
            // Negative allowances are treated as zero, so the widened window can never be narrower
            // than the schedule itself.
            int checkInOffset  = Math.Max(0, earlyCheckInMinutes)  * 60;
            int checkOutOffset = Math.Max(0, lateCheckOutMinutes) * 60;

            // Widening can push the bounds past midnight: a start of 600 (0:10) with 30 early
            // minutes gives -1200, normalized to 85200 (23:40).
            int windowStart = NormalizeToDaySeconds(StartTimeSeconds - checkInOffset);
            // Widening the end by enough can lap the start, for example a full-day allowance, and
            // then the window shrinks instead of growing.
            int windowEnd   = NormalizeToDaySeconds(EndTimeSeconds   + checkOutOffset);

            // If expanded window crosses midnight, use the same non-contiguous check
            // as IsTimeWithinSchedule's wrap branch.
            if (windowEnd < windowStart)
                return currentSeconds >= windowStart || currentSeconds <= windowEnd;
            // Both ends are inclusive, as in IsTimeWithinSchedule.
            return currentSeconds >= windowStart && currentSeconds <= windowEnd;
        }

        /// <summary>
        /// Normalize any integer seconds value into the valid [0, 86399] range
        /// using modular arithmetic.
        /// </summary>
        private static int NormalizeToDaySeconds(int seconds)
        {
            // The C# % operator keeps the sign of the dividend, so -1200 % 86400 is -1200. The
            // correction below turns it into 85200.
            int r = seconds % 86400;
            return r < 0 ? r + 86400 : r;
        }
    }

    #endregion
}
