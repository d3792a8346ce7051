/*
 * Runs as a separate process that waits for a running kiosk process to exit, optionally runs an
 * installer silently with elevation, then relaunches the kiosk and watches it for a short health
 * check. Main parses "--name value" switches, resolves default log and result paths, and moves
 * through fixed stages, giving each failure its own exit code. Every failure goes through Fail,
 * which logs it, tries recovery only once the parent is known to have exited, and writes a JSON
 * result. The result file is replaced through a temporary file, while the log is appended with
 * timestamps. With "--restart-only" the installer stages are skipped and only the relaunch runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace NorravanUpdater;

internal static class Program
{
    /// <summary>
    /// Passed to the relaunched kiosk when no "--restart-args" is given in update mode; TryRecover
    /// compares against this exact string to drop it.
    /// </summary>
    private const string DefaultRestartArguments = "--shell-restart-required=update";
    private const string InstallerArguments =
        "/SP- /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /UPDATEINSTALL";
    /// <summary>
    /// If the relaunched kiosk exits within this many seconds, Main reports failure 11 instead of
    /// success.
    /// </summary>
    private const int RestartHealthCheckSeconds = 10;
    /// <summary>
    /// CleanupOldUpdateLogs deletes handoff logs whose last write time is older than this many
    /// days.
    /// </summary>
    private const int LogRetentionDays = 30;

    [STAThread]
    private static int Main(string[] args)
    {
        Dictionary<string, string> options = ParseArguments(args);
        string logPath = GetOptionOrDefault(options, "log-path", GetDefaultLogPath());
        string resultPath = GetOptionOrDefault(options, "result-path", GetDefaultResultPath());
        string applicationPath = GetOptionOrDefault(options, "application-path", string.Empty);
        bool restartOnly = options.ContainsKey("restart-only");

        // An explicit "--restart-args" always wins, even when it is empty, for example when it is
        // followed directly by another switch. Otherwise restart-only mode passes no arguments and
        // update mode passes the default.
        string restartArguments = options.TryGetValue("restart-args", out string? supplied)
            ? supplied
            : restartOnly ? string.Empty : DefaultRestartArguments;

        string commandName = restartOnly ? "restart_app" : "install_update";
        // While this is false, Fail and the outer catch skip recovery and report that the original
        // kiosk process is still running.
        bool parentExited = false;

        try
        {
            // Runs before validation, so old logs are pruned even when the arguments are rejected.
            CleanupOldUpdateLogs(logPath);

            string installerPath = GetOptionOrDefault(options, "installer-path", string.Empty);

            // Exit codes 2 and 3 are returned before "Updater started" is logged, and parentExited
            // is still false, so neither code starts any recovery.
            if (!restartOnly && string.IsNullOrWhiteSpace(installerPath))
            {
                return Fail(2, "Installer path was not supplied.", logPath, resultPath, applicationPath, restartArguments, parentExited, commandName);
            }

            if (string.IsNullOrWhiteSpace(applicationPath))
            {
                return Fail(3, "Application path was not supplied.", logPath, resultPath, applicationPath, restartArguments, parentExited, commandName);
            }

            // A missing, unparsable, zero or negative value falls back: parent-pid 0 selects
            // standalone mode, and the wait defaults to 120 seconds.
            int parentProcessId = ParsePositiveInteger(options, "parent-pid", 0);
            int waitSeconds = ParsePositiveInteger(options, "wait-seconds", 120);

            WriteLog(logPath, "Updater started.");
            WriteLog(logPath, restartOnly ? "Mode: application restart handoff." : "Installer file: " + Path.GetFileName(installerPath));
            WriteLog(logPath, "Application file: " + Path.GetFileName(applicationPath));
            // The "started" status is written before any waiting, so a reader of the result file
            // can see that the handoff began while later stages are still running.
            WriteResult(resultPath, commandName, "started", "Updater handoff started.", 0);

            if (!restartOnly && !File.Exists(installerPath))
            {
                return Fail(4, "Installer path does not exist.", logPath, resultPath, applicationPath, restartArguments, parentExited, commandName);
            }

            if (parentProcessId > 0)
            {
                try
                {
                    using Process parentProcess = Process.GetProcessById(parentProcessId);
                    WriteLog(logPath, $"Waiting for parent PID {parentProcessId} to exit.");

                    // The checked multiplication turns 120 into 120000 ms. Values above 2147483
                    // overflow and throw OverflowException, which only the outer catch handles,
                    // with parentExited still false.
                    if (!parentProcess.WaitForExit(checked(waitSeconds * 1000)))
                    {
                        return Fail(9, "Parent process did not exit before the update timeout.", logPath, resultPath, applicationPath, restartArguments, parentExited, commandName);
                    }

                    parentExited = true;
                }
                catch (ArgumentException)
                {
                    // GetProcessById throws ArgumentException when no process has that id, so the
                    // parent is treated as gone and recovery becomes allowed.
                    parentExited = true;
                    WriteLog(logPath, "Parent process already exited.");
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
                {
                    // parentExited stays false here, so Fail reports the original kiosk as still
                    // running and starts nothing.
                    return Fail(10, "Could not confirm parent process exit: " + ex.Message, logPath, resultPath, applicationPath, restartArguments, parentExited, commandName);
                }
            }
            else
            {
                parentExited = true;
                WriteLog(logPath, "No parent PID was supplied; continuing in standalone mode.");
            }

            if (!restartOnly)
            {
                try
                {
                    using Process installerProcess = StartInstaller(installerPath);
                    WriteLog(logPath, $"Installer started. PID: {installerProcess.Id}");

                    // Waits with no timeout, so the updater stays blocked for as long as the
                    // installer runs.
                    installerProcess.WaitForExit();
                    WriteLog(logPath, $"Installer exited with code {installerProcess.ExitCode}.");

                    if (installerProcess.ExitCode != 0)
                    {
                        return Fail(5, $"Installer exited with code {installerProcess.ExitCode}.", logPath, resultPath, applicationPath, restartArguments, parentExited, commandName);
                    }
                }
                catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
                {
                    // Only native error 1223 is mapped to a cancelled elevation prompt; any other
                    // exception from starting the installer reaches the outer catch.
                    return Fail(6, "The administrator canceled the installer elevation prompt.", logPath, resultPath, applicationPath, restartArguments, parentExited, commandName);
                }
            }

            // Checked after the installer step, so in update mode it confirms the executable
            // exists once installation has finished.
            if (!File.Exists(applicationPath))
            {
                string message = restartOnly
                    ? "Application executable was not found before restart."
                    : "Updated application executable was not found after installation.";

                return Fail(7, message, logPath, resultPath, applicationPath, restartArguments, parentExited, commandName);
            }

            // With UseShellExecute, Process.Start can return null without throwing, which maps to
            // exit code 8. A thrown exception goes to the outer catch, which recovers because
            // parentExited is true by now.
            Process? restartedProcess = StartApplication(applicationPath, restartArguments);

            if (restartedProcess is null)
            {
                return Fail(8, "Failed to relaunch the kiosk application.", logPath, resultPath, applicationPath, restartArguments, parentExited, commandName);
            }

            // From here on the kiosk runs, so a failed log or result write must not reach the
            // outer catch, whose recovery would start a second kiosk.
            WriteLogSafely(logPath, $"Kiosk relaunched. PID: {restartedProcess.Id}");

            // The final argument false makes TryRecover skip relaunching the kiosk that just
            // exited and go straight to the Explorer fallback.
            if (restartedProcess.WaitForExit(RestartHealthCheckSeconds * 1000))
            {
                // ExitCode is read before Dispose releases the process handle.
                int exitCode = restartedProcess.ExitCode;
                restartedProcess.Dispose();

                return Fail(
                    11,
                    $"Relaunched kiosk exited during the {RestartHealthCheckSeconds}-second health check " +
                    $"with code {exitCode}.",
                    logPath,
                    resultPath,
                    applicationPath,
                    restartArguments,
                    parentExited,
                    commandName,
                    false);
            }

            restartedProcess.Dispose();

            string successMessage = restartOnly
                ? "The kiosk restarted and remained running through the startup health check."
                : "Installer completed and the kiosk remained running through the startup health check.";

            WriteResultSafely(resultPath, commandName, "success", successMessage, 0, logPath);
            WriteLogSafely(logPath, restartOnly ? "Application restart completed successfully." : "Update completed successfully.");
            // Zero is returned only when the kiosk survived the health check; every other path
            // returns the code of the stage that failed, or 1.
            return 0;
        }
        catch (Exception ex)
        {
            // Catches anything the stages above did not handle, including log or result write
            // errors raised before the relaunch. Recovery here may relaunch the kiosk, but only
            // when the parent has exited.
            WriteLogSafely(logPath, "FATAL: " + ex);
            WriteResultSafely(resultPath, commandName, "failed", "Updater failed unexpectedly: " + ex.Message, 1, logPath);

            if (parentExited)
            {
                TryRecover(applicationPath, restartArguments, logPath, true);
            }

            return 1;
        }
    }

    /// <summary>
    /// Logs first, then runs recovery, then writes the result, so the result message ends with the
    /// recovery outcome sentence. It returns exitCode so callers can write "return Fail(...)".
    /// </summary>
    private static int Fail(
        int exitCode,
        string message,
        string logPath,
        string resultPath,
        string applicationPath,
        string restartArguments,
        bool parentExited,
        string commandName,
        bool relaunchApplication = true)
    {
        WriteLogSafely(logPath, "ERROR: " + message);
        string recoveryMessage = parentExited
            ? TryRecover(applicationPath, restartArguments, logPath, relaunchApplication)
            : "The original kiosk process is still running.";
        WriteResultSafely(resultPath, commandName, "failed", message + " " + recoveryMessage, exitCode, logPath);
        return exitCode;
    }

    /// <summary>
    /// Returns a sentence that Fail appends to the result message. It tries a kiosk relaunch when
    /// allowed and the file exists, then falls back to starting explorer.exe, and finally to a
    /// message that points the operator to the log.
    /// </summary>
    private static string TryRecover(
        string applicationPath,
        string restartArguments,
        string logPath,
        bool relaunchApplication)
    {
        if (relaunchApplication && File.Exists(applicationPath))
        {
            try
            {
                // When the arguments equal the default update flag, the recovery launch gets no
                // arguments; any other arguments, including a custom "--restart-args", pass
                // through unchanged.
                string recoveryArguments = string.Equals(
                    restartArguments,
                    DefaultRestartArguments,
                    StringComparison.Ordinal)
                        ? string.Empty
                        : restartArguments;

                using Process? recoveredProcess = StartApplication(applicationPath, recoveryArguments);

                // A null result means no process was started, so control falls through to the
                // Explorer fallback.
                if (recoveredProcess is not null)
                {
                    WriteLog(logPath, $"Recovery kiosk launch started. PID: {recoveredProcess.Id}");
                    return "The kiosk recovery launch was started.";
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
                WriteLogSafely(logPath, "WARNING: Kiosk recovery launch failed: " + ex.Message);
            }
        }

        try
        {
            using Process? shellProcess = Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                UseShellExecute = true
            });

            if (shellProcess is not null)
            {
                WriteLog(logPath, "Explorer recovery shell started.");
                return "Windows Explorer was started for operator recovery.";
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            WriteLogSafely(logPath, "ERROR: Explorer recovery failed: " + ex.Message);
        }

        return "Automatic recovery could not be started; use the update log for operator recovery.";
    }

    /// <summary>
    /// The installer runs elevated through the shell; the runas verb requires UseShellExecute.
    /// Only Windows knows that verb, so elsewhere the installer is started plainly.
    /// </summary>
    private static Process StartInstaller(string installerPath)
    {
        // The hidden window applies to the installer's own window. The working directory falls
        // back to the updater's base directory when GetDirectoryName returns null, as it does for
        // a root path.
        ProcessStartInfo startInfo = new()
        {
            FileName = installerPath,
            Arguments = InstallerArguments,
            UseShellExecute = true,
            Verb = OperatingSystem.IsWindows() ? "runas" : string.Empty,
            WorkingDirectory = Path.GetDirectoryName(installerPath) ?? AppDomain.CurrentDomain.BaseDirectory,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        // Turning a null return into an exception sends it past Main's 1223-only catch to the
        // outer catch.
        return Process.Start(startInfo) ?? throw new InvalidOperationException("Installer process could not be started.");
    }

    private static Process? StartApplication(string applicationPath, string restartArguments)
    {
        // Returns null when the shell starts no new process; callers treat that as a failed
        // launch.
        return Process.Start(new ProcessStartInfo
        {
            FileName = applicationPath,
            Arguments = restartArguments,
            WorkingDirectory = Path.GetDirectoryName(applicationPath) ?? AppDomain.CurrentDomain.BaseDirectory,
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Normal
        });
    }

    /// <summary>
    /// Keys are case-insensitive. A switch takes the next token as its value unless that token
    /// starts with "--", loose tokens are skipped, and a repeated switch keeps its last value. For
    /// example, ["--restart-only", "--parent-pid", "42"] gives restart-only="" and parent-pid="42".
    /// </summary>
    private static Dictionary<string, string> ParseArguments(string[] args)
    {
        Dictionary<string, string> options = new(StringComparer.OrdinalIgnoreCase);

        for (int index = 0; index < args.Length; index++)
        {
            string argument = args[index];

            if (!argument.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            string name = argument[2..];
            string value = string.Empty;

            if (index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal))
            {
                value = args[++index];
            }

            options[name] = value;
        }

        return options;
    }

    private static int ParsePositiveInteger(
        Dictionary<string, string> options,
        string name,
        int fallback)
    {
        // For example, "0", "-5" and "abc" all return the fallback, as does a switch given with no
        // value.
        return options.TryGetValue(name, out string? value)
            && int.TryParse(value, out int parsed)
            && parsed > 0
                ? parsed
                : fallback;
    }

    private static string GetOptionOrDefault(
        Dictionary<string, string> options,
        string name,
        string fallback)
    {
        // An empty or whitespace-only value counts as missing, so "--log-path" with no value keeps
        // the default path.
        return options.TryGetValue(name, out string? value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : fallback;
    }

    private static string GetDefaultLogPath()
    {
        // Produces one log per UTC day; the name matches the "update-handoff*.log" pattern that
        // CleanupOldUpdateLogs scans.
        return Path.Combine(
            GetUpdateFolderPath(),
            $"update-handoff-{DateTime.UtcNow:yyyyMMdd}.log");
    }

    private static string GetDefaultResultPath()
    {
        return Path.Combine(
            GetUpdateFolderPath(),
            "update-result.json");
    }

    /// <summary>
    /// Default log and result files share this folder under the user's local application data.
    /// </summary>
    private static string GetUpdateFolderPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AldeRo",
            "BioGate",
            "Updates");
    }

    private static void WriteResult(
        string resultPath,
        string commandName,
        string status,
        string message,
        int exitCode)
    {
        string? directoryPath = Path.GetDirectoryName(resultPath);

        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        // The JSON is written to a sibling ".tmp" file and then moved over resultPath with
        // overwrite, so the result file is replaced in one step rather than rewritten in place.
        string temporaryPath = resultPath + ".tmp";

        UpdateResult result = new(
            commandName,
            status,
            message,
            exitCode,
            DateTime.UtcNow);

        // Default serializer options keep the record's property names as written, such as
        // "CommandName" and "CompletedAtUtc".
        string json = JsonSerializer.Serialize(result);
        File.WriteAllText(temporaryPath, json);
        File.Move(temporaryPath, resultPath, true);
    }

    private static void WriteResultSafely(
        string resultPath,
        string commandName,
        string status,
        string message,
        int exitCode,
        string logPath)
    {
        // Only IO and access errors are turned into a log line; other exceptions still reach the
        // caller.
        try
        {
            WriteResult(resultPath, commandName, status, message, exitCode);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            WriteLogSafely(logPath, "ERROR: Could not persist update result: " + ex.Message);
        }
    }

    private static void WriteLogSafely(string logPath, string message)
    {
        // Logging errors are swallowed so that a failed log write never changes which path Main
        // takes or which exit code it returns.
        try
        {
            WriteLog(logPath, message);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
    }

    /// <summary>
    /// Pruning is best-effort: a failure on one file skips only that file, and a folder-level
    /// failure skips the whole cleanup. The log in use is excluded by a case-insensitive path
    /// comparison.
    /// </summary>
    private static void CleanupOldUpdateLogs(string currentLogPath)
    {
        try
        {
            string? folderPath = Path.GetDirectoryName(currentLogPath);

            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                return;
            }

            // Both the cutoff and the last write times are in UTC; for example, a log last written
            // 31 days ago is deleted.
            DateTime cutoffUtc = DateTime.UtcNow.AddDays(-LogRetentionDays);

            foreach (string candidate in Directory.GetFiles(folderPath, "update-handoff*.log"))
            {
                if (string.Equals(candidate, currentLogPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    if (File.GetLastWriteTimeUtc(candidate) < cutoffUtc)
                    {
                        File.Delete(candidate);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
    }

    private static void WriteLog(string logPath, string message)
    {
        string? directoryPath = Path.GetDirectoryName(logPath);

        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        // The timestamp uses local time, while the default log file name uses the UTC date.
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        File.AppendAllText(logPath, $"[{timestamp}] {message}{Environment.NewLine}");
    }

    /// <summary>
    /// Serialized as the result JSON. CompletedAtUtc is stamped on every write, including the
    /// initial "started" status.
    /// </summary>
    private sealed record UpdateResult(
        string CommandName,
        string Status,
        string Message,
        int ExitCode,
        DateTime CompletedAtUtc);
}
