/*
 * Tests the updater's handoff by starting the built updater DLL with dotnet, using small shell
 * scripts as the installer and the kiosk. Each script writes its arguments or a marker into the
 * test's temp folder. After each run the test checks the updater's exit code, the JSON result file
 * and the log, both of which are given through --log-path and --result-path.
 */
using System.Diagnostics;
using System.Text.Json;

namespace NorviVik.Tests;

/// <summary>
/// Runs the built updater as its own process, the way the kiosk hands over to it, with shell
/// scripts standing for the installer and the kiosk.
/// </summary>
public sealed class UpdaterHandoffTests : IDisposable
{
    /// <summary>
    /// Scripts, markers, the log and the result file all live here, and Dispose deletes the whole
    /// folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("updater-").FullName;

    private string LogPath => Path.Combine(_folder, "update.log");
    private string ResultPath => Path.Combine(_folder, "result.json");
    private string KioskMarker => Path.Combine(_folder, "kiosk-args.txt");

    public void Dispose() => Directory.Delete(_folder, true);

    private string WriteScript(string name, string body)
    {
        string path = Path.Combine(_folder, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // Owner read, write and execute are set so the script can run through its shebang line;
        // this call is available only on Unix.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    /// <summary>A kiosk that records its arguments and then runs for the given seconds.</summary>
    private string WriteKiosk(int runSeconds) =>
        WriteScript("kiosk.sh", $"echo \"args:$*\" > '{KioskMarker}'\nsleep {runSeconds}");

    private int RunUpdater(params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        // The updater DLL is expected to be copied into the test output folder.
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "norravan-updater.dll"));
        foreach (string argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        // The log and result paths are added after the case's own arguments, so every run writes
        // to the same two files.
        startInfo.ArgumentList.Add("--log-path");
        startInfo.ArgumentList.Add(LogPath);
        startInfo.ArgumentList.Add("--result-path");
        startInfo.ArgumentList.Add(ResultPath);

        using Process process = Process.Start(startInfo)!;
        // The test fails if the updater has not finished within 60 seconds.
        Assert.True(process.WaitForExit(60_000), "the updater did not finish");
        return process.ExitCode;
    }

    private (string Command, string Status, int ExitCode) ReadResult()
    {
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(ResultPath));
        JsonElement root = document.RootElement;
        return (root.GetProperty("CommandName").GetString()!, root.GetProperty("Status").GetString()!, root.GetProperty("ExitCode").GetInt32());
    }

    [Fact]
    public void InstallHandoff_RunsInstallerAndRelaunchesKioskWithUpdateFlag()
    {
        string installerMarker = Path.Combine(_folder, "installer-ran.txt");
        string installer = WriteScript("setup.sh", $"echo \"$*\" > '{installerMarker}'");
        // The kiosk keeps running for 15 seconds, long enough that the updater sees it start and
        // stay up.
        string kiosk = WriteKiosk(15);

        int exitCode = RunUpdater("--installer-path", installer, "--application-path", kiosk);

        Assert.Equal(0, exitCode);
        Assert.Contains("/VERYSILENT", File.ReadAllText(installerMarker));
        // After an install, the relaunched kiosk receives exactly one argument, the update restart
        // flag.
        Assert.Equal("args:--shell-restart-required=update", File.ReadAllText(KioskMarker).Trim());
        Assert.Equal(("install_update", "success", 0), ReadResult());
        Assert.Contains("Update completed successfully.", File.ReadAllText(LogPath));
    }

    [Fact]
    public void RestartOnlyHandoff_RelaunchesKioskWithoutArguments()
    {
        string kiosk = WriteKiosk(15);

        int exitCode = RunUpdater("--restart-only", "--application-path", kiosk);

        Assert.Equal(0, exitCode);
        Assert.Equal("args:", File.ReadAllText(KioskMarker).Trim());
        Assert.Equal(("restart_app", "success", 0), ReadResult());

        // A relaunched kiosk that blocks the result file: the handoff still succeeded, and no
        // second kiosk is started beside it.
        string launches = Path.Combine(_folder, "launches.txt");
        // This kiosk replaces the result file with a directory, so the updater cannot write its
        // result there.
        string blockingKiosk = WriteScript("blocking-kiosk.sh",
            $"echo launched >> '{launches}'\nrm -f '{ResultPath}'\nmkdir -p '{ResultPath}'\nsleep 15");

        Assert.Equal(0, RunUpdater("--restart-only", "--application-path", blockingKiosk));
        // A single line in launches.txt shows the kiosk was not started a second time when writing
        // the result failed.
        Assert.Single(File.ReadAllLines(launches));
    }

    [Fact]
    public void FailedHandoffs_EndWithTheirExitCodeAndAFailedResult()
    {
        string kiosk = WriteKiosk(15);
        string installer = WriteScript("setup.sh", "exit 0");
        string failingInstaller = WriteScript("failing-setup.sh", "exit 3");
        string crashingKiosk = WriteScript("crashing-kiosk.sh", "exit 0");
        string missing = Path.Combine(_folder, "missing");

        // The expected codes are 2 with no installer path, 3 with no application path, 4 with a
        // missing installer, 5 when the installer exits with 3, 7 with a missing kiosk, and 11
        // when the kiosk exits at once.
        var cases = new (int Expected, string[] Arguments)[]
        {
            (2, ["--application-path", kiosk]),
            (3, ["--installer-path", installer]),
            (4, ["--installer-path", missing + ".sh", "--application-path", kiosk]),
            (5, ["--installer-path", failingInstaller, "--application-path", kiosk]),
            (7, ["--installer-path", installer, "--application-path", missing]),
            (11, ["--installer-path", installer, "--application-path", crashingKiosk]),
        };

        foreach (var (expected, arguments) in cases)
        {
            // Deleting the result file first keeps the previous case's file from satisfying this
            // case's check.
            File.Delete(ResultPath);

            int exitCode = RunUpdater(arguments);

            Assert.Equal(expected, exitCode);
            var result = ReadResult();
            Assert.Equal(("install_update", "failed", expected), result);
        }
    }
}
