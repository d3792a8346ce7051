namespace NorviVik.Services
{
    /// <summary>
    /// Severity of a log entry, written as its name
    /// </summary>
    public enum LogLevel
    {
        DEBUG,
        INFO,
        WARNING,
        ERROR,
        FATAL
    }
}
