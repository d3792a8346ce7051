/*
 * Finds a PowerShell lockdown script shipped next to the application and starts it in a separate
 * elevated process without waiting for it.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace NorviVik.Services;

public sealed class KioskLockdownSetupService
{
    private const string ScriptRelativePath = @"Scripts\Configure-KioskLockdown.ps1";

    public string GetBundledScriptPath()
    {
        // The path is resolved from the application's base directory, not the current working
        // directory.
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ScriptRelativePath);
    }

    public void LaunchSetupScript()
    {
        string scriptPath = GetBundledScriptPath();
        // A missing script throws before any process starts.
        if (!File.Exists(scriptPath))
        {
            throw new FileNotFoundException("Kiosk lockdown setup script was not found.", scriptPath);
        }

        // Elevation through the runas verb requires UseShellExecute, so the output cannot be
        // redirected.
        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + scriptPath + "\"",
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = Path.GetDirectoryName(scriptPath) ?? AppDomain.CurrentDomain.BaseDirectory
        };

        // Returns immediately; the script's exit code and any elevation refusal are not observed
        // here.
        Process.Start(startInfo);
    }
}
