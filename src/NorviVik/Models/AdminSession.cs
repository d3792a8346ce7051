namespace NorviVik.Models
{
    /// <summary>
    /// An admin session that expires after a period without activity
    /// </summary>
    public class AdminSession
    {
        private static readonly TimeSpan SessionTimeout = TimeSpan.FromMinutes(5);
        private DateTime _expiresAt;

        public AdminSession(string adminName)
        {
            AdminName = adminName;
            RefreshSession();
        }

        public string AdminName { get; }

        public bool IsValid => DateTime.Now < _expiresAt;

        public TimeSpan TimeRemaining => IsValid ? _expiresAt - DateTime.Now : TimeSpan.Zero;

        /// <summary>
        /// Restarts the timeout from now
        /// </summary>
        public void RefreshSession()
        {
            _expiresAt = DateTime.Now + SessionTimeout;
        }
    }
}
