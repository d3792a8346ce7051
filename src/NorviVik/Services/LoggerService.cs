using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NorviVik.Services
{
    /// <summary>
    /// Thread-safe singleton logger service that writes to local text files
    /// with automatic retention cleanup on current user profile
    /// </summary>
    public sealed class LoggerService : IDisposable
    {
        /// <summary>
        /// A single permit makes this an async mutex serialising all file writes and header
        /// creation.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        private readonly string _logDirectory;
        private string _currentLogFilePath;
        private DateTime _currentLogFileDate;
        private bool _isInitialized;
        private bool _isDisposed;
        private const int LOG_RETENTION_DAYS = 30;

        private static readonly object _instanceLock = new object();
        private static LoggerService? _instance;

        /// <summary>
        /// Get singleton instance (thread-safe)
        /// </summary>
        public static LoggerService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            // Double-checked creation makes sure only one instance is built even
                            // if many threads race on the first access.
                            _instance = new LoggerService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private constructor for singleton
        /// </summary>
        private LoggerService()
        {
            // Use the current user's local profile only - no computer name or shared profiles
            // Path: C:\Users\{CurrentUser}\AppData\Local\AldeRo\BioGate\Logs
            var localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            
            _logDirectory = Path.Combine(localAppDataPath, "AldeRo", "BioGate", "Logs");
        }

        /// <summary>
        /// Initialize the logger - creates log folder, creates timestamped log,
        /// and cleans up logs older than 30 days.
        /// </summary>
        public async Task<bool> InitializeAsync()
        {
            // Not guarded by a lock; two concurrent first calls can each create a header file.
            if (_isInitialized)
            {
                return true; // Already initialized
            }

            try
            {
                // Create log directory if it doesn't exist
                if (!Directory.Exists(_logDirectory))
                {
                    Directory.CreateDirectory(_logDirectory);
                }

                await CreateNewLogFileAsync();

                // Cleanup runs after the new file exists, so the new file's path is already
                // excluded from deletion.
                var (deletedLogs, failedDeletions) = await CleanupOldLogFilesAsync();

                // Set before the startup entries because LogAsync drops everything while
                // _isInitialized is false. The header file is created before this point, so it
                // always exists first.
                _isInitialized = true;

                // Log initialization
                await LogAsync(LogLevel.INFO, "Application", "Logger initialized successfully");
                await LogAsync(LogLevel.INFO, "Application", $"Log directory: {_logDirectory}");
                await LogAsync(LogLevel.INFO, "Application", $"Log retention: {LOG_RETENTION_DAYS} days");
                await LogAsync(LogLevel.INFO, "Application", $"Log retention cleanup: {deletedLogs} deleted, {failedDeletions} could not be deleted");

                return true;
            }
            catch (Exception)
            {
                // Silently fail in production - don't crash the app
                return false;
            }
        }

        /// <summary>
        /// Creates a new timestamped log file and marks it read-only after header creation.
        /// </summary>
        private async Task CreateNewLogFileAsync()
        {
            var now = DateTime.Now;
            _currentLogFileDate = now.Date;
            // Seconds in the name separate restarts on the same day. The BioGate-*.log pattern
            // used for cleanup and reading depends on this prefix.
            var fileName = $"BioGate-{now:yyyyMMdd-HHmmss}.log";
            _currentLogFilePath = Path.Combine(_logDirectory, fileName);

            // The path and date fields are set before the lock is taken, so a concurrent writer
            // may already have appended to the new path and left it read-only; the header is
            // then appended after that entry instead of overwriting it.
            await _writeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                SetFileReadOnly(_currentLogFilePath, false);
                using (var writer = new StreamWriter(_currentLogFilePath, append: true, encoding: Encoding.UTF8))
                {
                    await writer.WriteLineAsync("================================================================================").ConfigureAwait(false);
                    await writer.WriteLineAsync("AldeRo BioGate - Biometric Authentication Kiosk").ConfigureAwait(false);
                    await writer.WriteLineAsync($"Log File Created: {now:yyyy-MM-dd HH:mm:ss.fff}").ConfigureAwait(false);
                    await writer.WriteLineAsync("================================================================================").ConfigureAwait(false);
                    await writer.WriteLineAsync().ConfigureAwait(false);
                }

                // Left read-only between writes; every later write must clear and restore this
                // flag.
                SetFileReadOnly(_currentLogFilePath, true);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        /// <summary>
        /// Rotates to a new file once per day to avoid skipping a whole day if the app stays open.
        /// </summary>
        private async Task EnsureLogFileForCurrentDayAsync()
        {
            // Compares local calendar dates, so a file created at 23:59 rotates at the next write
            // after midnight, not 24 hours later.
            if (DateTime.Now.Date == _currentLogFileDate)
            {
                return;
            }

            await CreateNewLogFileAsync().ConfigureAwait(false);
            await CleanupOldLogFilesAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes BioGate logs in the configured logs folder older than 30 days.
        /// </summary>
        private async Task<(int deletedLogs, int failedDeletions)> CleanupOldLogFilesAsync()
        {
            return await Task.Run(() =>
            {
                var deleted = 0;
                var failed = 0;

                try
                {
                    // The cutoff is compared against LastWriteTimeUtc, so age is counted from a
                    // file's last entry, not from its creation. A file last written 31 days ago is
                    // removed.
                    var cutoffDateUtc = DateTime.UtcNow.AddDays(-LOG_RETENTION_DAYS);
                    var staleFiles = Directory.GetFiles(_logDirectory, "BioGate-*.log")
                        .Where(file => !string.Equals(file, _currentLogFilePath, StringComparison.OrdinalIgnoreCase))
                        .Where(file =>
                        {
                        try
                        {
                            var modifiedUtc = new FileInfo(file).LastWriteTimeUtc;
                            return modifiedUtc < cutoffDateUtc;
                        }
                        catch
                        {
                            // A file whose timestamp cannot be read is kept rather than counted as
                            // a failure.
                            return false;
                        }
                    })
                    .ToList();

                    foreach (var file in staleFiles)
                    {
                        try
                        {
                            var attributes = File.GetAttributes(file);
                            if ((attributes & FileAttributes.ReadOnly) != 0)
                            {
                                // Cleared first because every log is left read-only, and
                                // File.Delete throws on a read-only file.
                                File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
                            }

                            File.Delete(file);
                            deleted++;
                        }
                        catch
                        {
                            failed++;
                        }
                    }
                }
                catch (Exception)
                {
                    // A failure listing the folder counts as a single failure, whatever the number
                    // of files.
                    failed++;
                }

                return (deleted, failed);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Core logging method - thread-safe file write
        /// </summary>
        private async Task LogAsync(LogLevel level, string category, string message, Exception? exception = null)
        {
            // Entries made before initialization or after disposal are dropped, not queued.
            if (!_isInitialized || _isDisposed || string.IsNullOrEmpty(_currentLogFilePath))
            {
                return; // Silent fail
            }

            try
            {
                // Rotation runs before the entry is built, so the first entry after midnight goes
                // into the new day's file. The check reads _currentLogFileDate outside the lock,
                // so two concurrent calls at the day change can each create a file.
                await EnsureLogFileForCurrentDayAsync().ConfigureAwait(false);

                var now = DateTime.Now; // Use local time for human readability
                // The zzz offset keeps entries comparable across daylight-saving changes even
                // though local time is used.
                var timestamp = now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz");
                var logEntry = new StringBuilder();
                logEntry.Append($"[{timestamp}] ");
                // Pads the level name to 7 characters, the length of WARNING, so the columns line
                // up.
                logEntry.Append($"[{level,-7}] ");
                logEntry.Append($"[{category}] ");
                logEntry.Append(message);

                if (exception != null)
                {
                    logEntry.AppendLine();
                    logEntry.Append($"    Exception: {exception.GetType().Name}: {exception.Message}");
                    
                    if (!string.IsNullOrEmpty(exception.StackTrace))
                    {
                        logEntry.AppendLine();
                        // Indents each stack line under the entry so multi-line traces read as one
                        // record.
                        logEntry.Append($"    Stack Trace: {exception.StackTrace.Replace("\n", "\n    ")}");
                    }

                    if (exception.InnerException != null)
                    {
                        logEntry.AppendLine();
                        logEntry.Append($"    Inner Exception: {exception.InnerException.GetType().Name}: {exception.InnerException.Message}");
                    }
                }

                await _writeLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Remove read-only flag temporarily for writing
                    SetFileReadOnly(_currentLogFilePath, false);

                    // Write to file with UTF-8 encoding
                    using (var writer = new StreamWriter(_currentLogFilePath, append: true, encoding: Encoding.UTF8))
                    {
                        await writer.WriteLineAsync(logEntry.ToString()).ConfigureAwait(false);
                    }

                    // Restore read-only flag after writing
                    SetFileReadOnly(_currentLogFilePath, true);
                }
                finally
                {
                    _writeLock.Release();
                }
            }
            catch (Exception)
            {
                // Silently fail - we don't want logging to crash the kiosk
            }
        }

        /// <summary>
        /// Log DEBUG level message
        /// </summary>
        public async Task DebugAsync(string category, string message)
        {
            await LogAsync(LogLevel.DEBUG, category, message).ConfigureAwait(false);
        }

        /// <summary>
        /// Log INFO level message
        /// </summary>
        public async Task InfoAsync(string category, string message)
        {
            await LogAsync(LogLevel.INFO, category, message).ConfigureAwait(false);
        }

        /// <summary>
        /// Log WARNING level message
        /// </summary>
        public async Task WarningAsync(string category, string message)
        {
            await LogAsync(LogLevel.WARNING, category, message).ConfigureAwait(false);
        }

        /// <summary>
        /// Log ERROR level message
        /// </summary>
        public async Task ErrorAsync(string category, string message, Exception? exception = null)
        {
            await LogAsync(LogLevel.ERROR, category, message, exception).ConfigureAwait(false);
        }

        /// <summary>
        /// Log FATAL level message
        /// </summary>
        public async Task FatalAsync(string category, string message, Exception? exception = null)
        {
            await LogAsync(LogLevel.FATAL, category, message, exception).ConfigureAwait(false);
        }

        /// <summary>
        /// Log navigation between screens
        /// </summary>
        public async Task LogNavigationAsync(string? fromView, string toView)
        {
            // A null fromView marks the first screen shown, not a transition.
            var message = fromView != null 
                ? $"Navigation: {fromView} → {toView}" 
                : $"Initial view: {toView}";
            await LogAsync(LogLevel.INFO, "Navigation", message).ConfigureAwait(false);
        }

        /// <summary>
        /// Log user activity (button click, input, etc.)
        /// </summary>
        public async Task LogActivityAsync(string activity, string? details = null)
        {
            var message = details != null ? $"{activity} - {details}" : activity;
            await LogAsync(LogLevel.INFO, "Activity", message).ConfigureAwait(false);
        }

        /// <summary>
        /// Log application start with system info
        /// </summary>
        public async Task LogApplicationStartAsync(string version)
        {
            // These lines go through LogAsync, so nothing is written if the logger was not
            // initialized first.
            await LogAsync(LogLevel.INFO, "Application", "========================================").ConfigureAwait(false);
            await LogAsync(LogLevel.INFO, "Application", $"Application started - Version {version}").ConfigureAwait(false);
            await LogAsync(LogLevel.INFO, "Application", $"Machine: {Environment.MachineName}").ConfigureAwait(false);
            await LogAsync(LogLevel.INFO, "Application", $"User: {Environment.UserName}").ConfigureAwait(false);
            await LogAsync(LogLevel.INFO, "Application", $"OS: {Environment.OSVersion}").ConfigureAwait(false);
            await LogAsync(LogLevel.INFO, "Application", "========================================").ConfigureAwait(false);
        }

        /// <summary>
        /// Log application shutdown
        /// </summary>
        public async Task LogApplicationShutdownAsync()
        {
            await LogAsync(LogLevel.INFO, "Application", "========================================").ConfigureAwait(false);
            await LogAsync(LogLevel.INFO, "Application", "Application shutting down").ConfigureAwait(false);
            await LogAsync(LogLevel.INFO, "Application", "========================================").ConfigureAwait(false);
        }

        public string GetLogDirectoryPath()
        {
            return _logDirectory;
        }

        public async Task<string> ReadRecentLogsAsync(int maxCharacters = 12000, int maxFiles = 3)
        {
            if (!Directory.Exists(_logDirectory))
            {
                return "No log directory exists yet.";
            }

            return await Task.Run(() =>
            {
                var files = Directory.GetFiles(_logDirectory, "BioGate-*.log")
                    .OrderByDescending(File.GetCreationTimeUtc)
                    .Take(Math.Max(1, maxFiles))
                    .Reverse()
                    .ToList();

                if (files.Count == 0)
                {
                    return "No log files found.";
                }

                var builder = new StringBuilder();
                foreach (var file in files)
                {
                    builder.AppendLine($"===== {Path.GetFileName(file)} =====");
                    // Shared for writing, so a log write in progress neither fails this read
                    // nor is refused while it runs.
                    using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        builder.AppendLine(reader.ReadToEnd());
                    }
                    builder.AppendLine();
                }

                var combined = builder.ToString().Trim();
                if (combined.Length <= maxCharacters)
                {
                    return combined;
                }

                // Tail slice keeps the newest text, so the start may cut mid-entry or mid-header.
                // Example: a 15000-char combined string with the default limit keeps the last
                // 12000, starting at index 3000.
                return combined[^maxCharacters..];
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets or removes the read-only flag on a file
        /// </summary>
        private void SetFileReadOnly(string filePath, bool isReadOnly)
        {
            try
            {
                // A missing file is skipped quietly; attribute errors are swallowed so logging
                // never throws.
                if (!File.Exists(filePath))
                {
                    return;
                }

                var attributes = File.GetAttributes(filePath);
                if (isReadOnly)
                {
                    attributes |= FileAttributes.ReadOnly;
                }
                else
                {
                    attributes &= ~FileAttributes.ReadOnly;
                }

                File.SetAttributes(filePath, attributes);
            }
            catch (Exception)
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Dispose of resources
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            try
            {
                // Releasing the semaphore while a write is pending can make that write's Release
                // throw. LogAsync catches this, so the error is not seen.
                _writeLock?.Dispose();
                // Set only after a successful dispose, so a throwing Dispose can be attempted
                // again.
                _isDisposed = true;
            }
            catch
            {
                // Silent fail
            }
        }
    }
}
