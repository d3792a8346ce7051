using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using NorviVik.Services;
using NorviVik.Models;

namespace NorviVik
{
    public partial class App : Application
    {
        private LoggerService _logger;
        private static Mutex _singleInstanceMutex;
        private static int _restartCount = 0;
        private const int MAX_RESTART_ATTEMPTS = 3; // maximum restart attempts - prevents infinite loops
        private const int RESTART_WINDOW_MINUTES = 5; // time window for restart counting (5 minutes)
        private DateTime _applicationStartTime;
        private static bool _isRestartingAfterUnexpectedExit;

        /// <summary>
        /// True once App shuts itself down; MainWindow then closes with no close password and
        /// starts no replacement copy.
        /// </summary>
        public static bool IsShutdownByApp { get; private set; }

        // Every Shutdown() call in App goes through here; MainWindow's handoffs call the base one.
        private new void Shutdown()
        {
            IsShutdownByApp = true;
            base.Shutdown();
        }

        /// <summary>
        /// OnStartup is async void, so everything after the first await runs later on the UI
        /// thread. The global handlers are registered only after logging setup completes, so an
        /// exception thrown before that point is not seen by them.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            _applicationStartTime = DateTime.Now;

            // TryRestartApplication hands its count to the new copy, so a restart loop is seen
            // across processes.
            if (e.Args.Length == 2 && e.Args[0] == "--restart-count")
            {
                int.TryParse(e.Args[1], out _restartCount);
            }

            LanguageService.Initialize();
            LanguageService.LoadPreference();

            const string mutexName = "NorviVik_SingleInstance_Mutex_282821488"; // unique identifier for the mutex
            // Passing true for initiallyOwned grants ownership only when this call creates the
            // mutex, which createdNew reports. The first instance then holds it until exit, and
            // any later instance sees createdNew as false.
            _singleInstanceMutex = new Mutex(true, mutexName, out bool createdNew);

            if (!createdNew)
            {
                // another instance is already running - show message and shutdown
                MessageBox.Show(
                    LanguageService.Get("PopupAlreadyRunning"),
                    LanguageService.Get("PopupTitleAlreadyRunning"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // This instance does not own the mutex when createdNew is false, so the handle is
                // only closed, not released.
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;

                Shutdown();
                return;
            }

            try
            {
                // initialize logging service first
                _logger = LoggerService.Instance;
                // When initialization fails, the start entries are skipped, but _logger stays
                // assigned and later log calls still go to it.
                bool logInitialized = await _logger.InitializeAsync();

                if (logInitialized)
                {
                    var config = new AppConfiguration();
                    await _logger.LogApplicationStartAsync(config.AppVersion);
                    await _logger.InfoAsync("Application", $"Restart count: {_restartCount}");
                }

                // set up global exception handlers to catch all unhandled exceptions
                SetupGlobalExceptionHandlers();

                // The handler is attached only when the startup block succeeds. If startup fails,
                // session ending is not guarded by the password.
                SessionEnding += OnSessionEnding;
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    await _logger.FatalAsync("Application", "Critical error during application startup", ex);
                }
                HandleCriticalError(ex, "Critical startup error");
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_logger != null)
            {
                _logger.LogApplicationShutdownAsync().Wait();
                _logger.Dispose();
            }

            // release mutex when application exits
            if (_singleInstanceMutex != null)
            {
                // ReleaseMutex must run on the thread that acquired the mutex. The handle is set
                // to null afterwards so a later release path skips it.
                _singleInstanceMutex.ReleaseMutex();
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
            }

            base.OnExit(e);
        }

        private async void OnSessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            // When MainWindow is not that window type, the session end goes ahead without any
            // password check.
            if (MainWindow is MainWindow mainWindow)
            {
                // Setting Cancel asks Windows to keep the session open. The session only ends when
                // the close password is approved.
                if (!mainWindow.TryAuthorizeWindowsSessionEnding())
                {
                    e.Cancel = true;
                    if (_logger != null)
                    {
                        await _logger.WarningAsync("Security", "Windows session ending was cancelled because the close password was not approved.");
                    }
                    return;
                }

                if (_logger != null)
                {
                    await _logger.InfoAsync("Security", "Windows session ending approved by close password.");
                }
            }
        }

        private void SetupGlobalExceptionHandlers()
        {
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnTaskSchedulerUnobservedTaskException;
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // log the unhandled exception from ui thread; waited on, so Handled is set before
            // the dispatcher reads it
            if (_logger != null)
            {
                _logger.FatalAsync("Application", $"Unhandled UI thread exception: {e.Exception.Message}", e.Exception).Wait();
            }

            // check if this is a critical exception that should prevent normal shutdown
            if (IsCriticalException(e.Exception))
            {
                // The null-coalescing to a completed task lets this wait run even when no logger
                // exists.
                (_logger?.ErrorAsync("Application", "Critical exception detected - attempting automatic restart") ?? Task.CompletedTask).Wait();
                HandleCriticalError(e.Exception, "Critical UI thread exception");
                // The restart path has already shut this copy down; an unhandled exception would
                // reach OnAppDomainUnhandledException and restart a second time.
                e.Handled = true;
            }
            else
            {
                // for non-critical exceptions, show error dialog and continue
                MessageBox.Show(
                    string.Format(LanguageService.Get("PopupAppError"), e.Exception.Message),
                    LanguageService.Get("PopupTitleAppError"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                
                // Marking the exception handled keeps the dispatcher and the application running.
                e.Handled = true; // prevent application crash
            }
        }

        private void OnAppDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            // ExceptionObject may be a non-Exception object. In that case nothing is logged and no
            // restart is attempted.
            if (e.ExceptionObject is Exception ex)
            {
                if (_logger != null)
                {
                    // Waited on: the runtime ends the process once this handler returns.
                    _logger.FatalAsync("Application", $"Unhandled background thread exception: {ex.Message}", ex).Wait();
                    _logger.ErrorAsync("Application", "Background thread exception detected - attempting automatic restart").Wait();
                }

                // handle background thread exceptions on the UI thread, which owns the mutex,
                // the message boxes and Shutdown
                Dispatcher.Invoke(() => HandleCriticalError(ex, "Critical background thread exception"));
            }
        }

        private async void OnTaskSchedulerUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // log unobserved task exceptions
            if (_logger != null)
            {
                if (e.Exception != null)
                {
                    await _logger.ErrorAsync("Application", $"Unobserved task exception: {e.Exception.Message}", e.Exception);
                }
            }

            // observe the exception to prevent it from being re-thrown
            e.SetObserved();
        }

        /// <summary>
        /// Only these types lead to a restart. Any other UI exception is shown to the user and the
        /// application keeps running.
        /// </summary>
        private bool IsCriticalException(Exception exception)
        {
            // define critical exception types that should trigger automatic restart
            return exception is OutOfMemoryException ||
                   exception is StackOverflowException ||
                   exception is System.TypeInitializationException ||
                   exception is ThreadAbortException;
        }

        private void HandleCriticalError(Exception exception, string errorContext)
        {
            try
            {
                // synchronous logging for critical errors to ensure it's recorded before restart
                _logger?.FatalAsync("Application", $"{errorContext}: {exception.Message}", exception).Wait();

                // show user-friendly error message
                MessageBox.Show(
                    string.Format(LanguageService.Get("PopupCriticalError"), exception.Message),
                    LanguageService.Get("PopupTitleCriticalError"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // attempt automatic restart if we haven't exceeded the retry limit
                TryRestartApplication();
            }
            catch
            {
                // if even error handling fails, shutdown silently
                try
                {
                    // This is reached when logging, the message box or the restart throws.
                    // Environment.Exit is used only if Shutdown itself throws.
                    Shutdown();
                }
                catch
                {
                    // if we can't even shutdown properly, force exit
                    Environment.Exit(1);
                }
            }
        }

        private void TryRestartApplication()
        {
            try
            {
                // check if we're within the restart time window
                if ((DateTime.Now - _applicationStartTime).TotalMinutes > RESTART_WINDOW_MINUTES)
                {
                    // reset counter if enough time has passed since last restart
                    _restartCount = 0;
                    _logger?.InfoAsync("Application", "Restart counter reset - sufficient time has passed since last restart").Wait();
                }

                // With a limit of 3, restarts numbered 1 to 3 are allowed. A critical error after
                // the third restart shuts down instead of launching again.
                if (_restartCount >= MAX_RESTART_ATTEMPTS)
                {
                    // maximum restart attempts reached - show error and exit
                    _logger?.FatalAsync("Application", 
                        $"Restart loop detected - {_restartCount} restarts within {RESTART_WINDOW_MINUTES} minutes. " +
                        "Automatic restart disabled.", null).Wait();
                    
                    MessageBox.Show(
                        LanguageService.Get("PopupRestartLoop"),
                        LanguageService.Get("PopupTitleRestartLoop"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    
                    Shutdown();
                    return;
                }

                _restartCount++;
                _logger?.InfoAsync("Application", $"Attempting automatic restart (restart #{_restartCount} of {MAX_RESTART_ATTEMPTS})").Wait();

                // release mutex before restarting
                if (_singleInstanceMutex != null)
                {
                    // The mutex is released before Process.Start so the new instance gets
                    // createdNew true and does not show the already-running message and quit.
                    _singleInstanceMutex.ReleaseMutex();
                    _singleInstanceMutex.Dispose();
                    _singleInstanceMutex = null;
                }

                // get current executable path
                string executablePath = Process.GetCurrentProcess().MainModule?.FileName ?? 
                                       Assembly.GetExecutingAssembly().Location;

                // create new process info
                var startInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    Arguments = $"--restart-count {_restartCount}",
                    UseShellExecute = true,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                };

                // start new instance of the application
                Process.Start(startInfo);

                // log the restart attempt
                _logger?.InfoAsync("Application", "New application instance started - shutting down current instance").Wait();

                // shutdown current instance
                Shutdown();
            }
            catch (Exception ex)
            {
                // if restart fails, log it and exit
                _logger?.FatalAsync("Application", "Failed to restart application", ex).Wait();
                
                MessageBox.Show(
                    LanguageService.Get("PopupRestartFailed"),
                    LanguageService.Get("PopupTitleRestartFailed"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                
                Shutdown();
            }
        }

        public static void TryRestartAfterUnexpectedExit()
        {
            // The flag stops repeated calls from launching more than one replacement process. It
            // is cleared in the catch so a failed launch can be attempted again.
            if (_isRestartingAfterUnexpectedExit)
            {
                return;
            }

            try
            {
                _isRestartingAfterUnexpectedExit = true;

                if (_singleInstanceMutex != null)
                {
                    _singleInstanceMutex.ReleaseMutex();
                    _singleInstanceMutex.Dispose();
                    _singleInstanceMutex = null;
                }

                string executablePath = Process.GetCurrentProcess().MainModule?.FileName ??
                                        Assembly.GetExecutingAssembly().Location;

                var startInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    UseShellExecute = true,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                };

                // UseShellExecute together with the base directory starts the copy with the same
                // working folder, whatever directory this process was started from.
                Process.Start(startInfo);
            }
            catch
            {
                // The flag is cleared only on failure. After a successful launch it stays set, so
                // this process never starts a second copy.
                _isRestartingAfterUnexpectedExit = false;
            }
        }
    }
}
