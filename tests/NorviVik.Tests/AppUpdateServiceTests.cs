/*
 * Tests AppUpdateService in three areas: reading the version answer from /api/version, downloading
 * an installer through redirects with checks on origin and file type, and reading and deleting the
 * updater's result file once it reports a final status.
 */
using System.Text.Json;
using NorviVik.Services;

namespace NorviVik.Tests;

[Collection("Kiosk settings")]
public sealed class AppUpdateServiceTests
{
    [Fact]
    public async Task VersionCheck_ReadsTheLatestVersionAndForcedUpdate()
    {
        // force_update is sent as the string "yes", and the version carries a leading "v"; the
        // asserts below expect both to be understood.
        using var server = new TestServer(_ => new(200,
            """{"latest_version":"v2.1.0","download_url":"https://u.example/setup.exe","force_update":"yes","update_message":"Required"}"""));

        var info = await AppUpdateService.GetLatestVersionInfoAsync(server.BaseUrl);

        server.Single("/api/version");
        Assert.NotNull(info);
        Assert.Equal("https://u.example/setup.exe", info.InstallerUrl);
        Assert.True(info.ForceUpdate);
        Assert.Equal("Required", info.ForceUpdateMessage);
        // The server's "v2.1.0" counts as newer than 2.0.9 but not newer than an equal 2.1.0.
        Assert.True(AppUpdateService.IsVersionNewerThan("2.0.9", info.Version));
        Assert.False(AppUpdateService.IsVersionNewerThan("2.1.0", info.Version));
    }

    [Fact]
    public async Task InstallerDownload_AcceptsOnlyAnExecutableFromTheSameOrigin()
    {
        // The bytes start with "MZ", the header of a Windows executable, which the download is
        // expected to check for.
        byte[] executable = [0x4D, 0x5A, 0x90, 0x00];
        // The handler reads port later, after the server has started, so the redirect can name the
        // server's real port.
        int port = 0;
        using var server = new TestServer(r => r.Path switch
        {
            "/setup.exe" => new(200, "") { Bytes = executable },
            "/moved.exe" => new(302, "", Location: "/setup.exe"),
            "/elsewhere.exe" => new(302, "", Location: $"http://localhost:{port}/setup.exe"),
            _ => new(200, "<html>not an installer</html>", ContentType: "text/html")
        });
        port = server.Port;
        var service = new AppUpdateService();
        var stages = new List<string>();

        // A relative redirect on the same server is followed to /setup.exe, and the saved file
        // must match its bytes.
        string path = await service.DownloadInstallerAsync(server.BaseUrl + "moved.exe", new Progress<DownloadProgressUpdate>(p => stages.Add(p.Stage)));

        Assert.Equal(executable, File.ReadAllBytes(path));
        var notExecutable = await Assert.ThrowsAsync<InvalidOperationException>(() => service.DownloadInstallerAsync(server.BaseUrl + "page.exe"));
        Assert.Contains("MZ", notExecutable.Message);
        // The redirect goes to the same port under the host name "localhost", which the test
        // expects to be rejected as an unapproved origin.
        var otherOrigin = await Assert.ThrowsAsync<InvalidOperationException>(() => service.DownloadInstallerAsync(server.BaseUrl + "elsewhere.exe"));
        Assert.Contains("unapproved origin", otherOrigin.Message);
        // A URL on another host fails with ArgumentException rather than the
        // InvalidOperationException of the cases above.
        await Assert.ThrowsAsync<ArgumentException>(() => service.DownloadInstallerAsync("http://u.example/setup.exe"));
    }

    [Fact]
    public void UpdaterResult_IsReadOnlyOnceFinal()
    {
        // The result file lives in the Updates folder under TestEnvironment.BioGateFolder.
        string resultPath = Path.Combine(TestEnvironment.BioGateFolder, "Updates", "update-result.json");
        Directory.CreateDirectory(Path.GetDirectoryName(resultPath)!);

        // A "started" status is not final, so the result must not be reported yet.
        File.WriteAllText(resultPath, JsonSerializer.Serialize(new { CommandName = "install_update", Status = "started", Message = "", ExitCode = 0 }));
        Assert.False(AppUpdateService.TryReadCompletedUpdateResult(out _, out _, out _));

        File.WriteAllText(resultPath, JsonSerializer.Serialize(new { CommandName = "restart_app", Status = "failed", Message = "Kiosk missing", ExitCode = 7 }));
        Assert.True(AppUpdateService.TryReadCompletedUpdateResult(out var result, out var path, out _));
        Assert.Equal(("restart_app", "failed", 7), (result!.CommandName, result.Status, result.ExitCode));
        // Deletion uses the path returned by the read, and the file must be gone afterwards.
        Assert.True(AppUpdateService.TryDeleteCompletedUpdateResult(path, out _));
        Assert.False(File.Exists(resultPath));
    }
}
