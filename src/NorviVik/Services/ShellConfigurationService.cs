/*
 * Reads and switches the Windows logon shell, the Shell value under the local machine Winlogon
 * key, between the kiosk executable expected under Program Files and a desktop shell.
 * IsInstalledShellActive compares the configured shell with that install path after trimming
 * whitespace and quotes. TryRestoreOriginalShell writes back a shell saved under the application's
 * own registry key, falling back to explorer.exe, while TrySetExplorerShell writes explorer.exe
 * directly. Two launch helpers start an elevated PowerShell removal script or a plain explorer
 * process. Each Try method reports failure through its return value and an error message instead
 * of throwing.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System;

namespace NorviVik.Services;

internal static class ShellConfigurationService
{
    /// <summary>
    /// The application's own key, where the pre-kiosk shell command is read from under
    /// OriginalShell.
    /// </summary>
    private const string BioGateRegistryPath = @"SOFTWARE\AldeRo\BioGate";
    private const string WinlogonRegistryPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
    private const string ShellValueName = "Shell";
    private const string OriginalShellValueName = "OriginalShell";
    private const string AppExeName = "norravan-sys.exe";
    /// <summary>
    /// Resolved against the running application's base directory, not the Program Files install
    /// path.
    /// </summary>
    private const string RemovalScriptRelativePath = @"Scripts\Remove-KioskLockdown.ps1";

    public static string GetInstalledAppPath()
    {
        // The expected install location, used as the comparison target in IsInstalledShellActive
        // regardless of where the current process runs from.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "AldeRo",
            "BioGate",
            AppExeName);
    }

    public static string GetRemovalScriptPath()
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RemovalScriptRelativePath);
    }

    public static string? GetConfiguredShellCommand()
    {
        // Opened read-only; a missing key, a missing value or a non-string value all yield null.
        using var key = Registry.LocalMachine.OpenSubKey(WinlogonRegistryPath, false);
        return key?.GetValue(ShellValueName) as string;
    }

    public static string? GetConfiguredOriginalShellCommand()
    {
        using var key = Registry.LocalMachine.OpenSubKey(BioGateRegistryPath, false);
        return key?.GetValue(OriginalShellValueName) as string;
    }

    public static string NormalizeShellCommand(string? shellCommand)
    {
        // Only surrounding whitespace and quotes are removed: "  \"C:\\x\\norravan-sys.exe\" "
        // becomes C:\x\norravan-sys.exe, while a command with arguments after the path keeps them
        // and so will not equal a bare path.
        return (shellCommand ?? string.Empty).Trim().Trim('"');
    }

    public static bool IsInstalledShellActive()
    {
        var configuredShell = NormalizeShellCommand(GetConfiguredShellCommand());
        var installedAppPath = NormalizeShellCommand(GetInstalledAppPath());
        // An empty Shell value counts as inactive; paths are compared case-insensitively.
        return !string.IsNullOrWhiteSpace(configuredShell) &&
               string.Equals(configuredShell, installedAppPath, StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryRestoreOriginalShell(out string errorMessage)
    {
        errorMessage = string.Empty;

        try
        {
            var originalShell = GetConfiguredOriginalShellCommand();
            if (string.IsNullOrWhiteSpace(originalShell))
            {
                // With no saved original shell, or a blank one, the standard desktop shell is
                // restored.
                originalShell = "explorer.exe";
            }

            // Opening for writing under the local machine hive needs administrative rights; denial
            // surfaces as an exception and is returned as its message.
            using var winlogonKey = Registry.LocalMachine.OpenSubKey(WinlogonRegistryPath, true);
            if (winlogonKey == null)
            {
                errorMessage = "Windows shell settings could not be opened for update.";
                return false;
            }

            winlogonKey.SetValue(ShellValueName, originalShell, RegistryValueKind.String);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    public static bool TrySetExplorerShell(out string errorMessage)
    {
        errorMessage = string.Empty;

        try
        {
            // Same write as the restore path, but it ignores any saved original shell.
            using var winlogonKey = Registry.LocalMachine.OpenSubKey(WinlogonRegistryPath, true);
            if (winlogonKey == null)
            {
                errorMessage = "Windows shell settings could not be opened for update.";
                return false;
            }

            winlogonKey.SetValue(ShellValueName, "explorer.exe", RegistryValueKind.String);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    public static bool TryLaunchElevatedDesktopRestore(out string errorMessage)
    {
        errorMessage = string.Empty;

        try
        {
            var scriptPath = GetRemovalScriptPath();
            // The script is checked first so a missing file gives a readable message instead of a
            // PowerShell failure.
            if (!File.Exists(scriptPath))
            {
                errorMessage = $"Desktop restore helper script was not found: {scriptPath}";
                return false;
            }

            // The "runas" verb with UseShellExecute requests elevation; if the prompt is declined,
            // Process.Start throws and the catch returns its message.
            var psi = new ProcessStartInfo("powershell.exe")
            {
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\"",
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };

            var process = Process.Start(psi);
            if (process == null)
            {
                errorMessage = "Desktop restore helper could not be started.";
                return false;
            }

            // Success means only that the script process started; it is not awaited and its exit
            // code is not checked.
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    public static bool TryLaunchExplorerFallback(out string errorMessage)
    {
        errorMessage = string.Empty;

        try
        {
            var psi = new ProcessStartInfo("explorer.exe")
            {
                UseShellExecute = true
            };

            // Explorer starts without elevation, and the returned process is not checked.
            Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }
}
