/*
 * Checks a server's version endpoint for a newer release, downloads the installer it names, and
 * hands installation or restart to a separate updater process that runs from its own staging copy.
 * Version data comes from loosely keyed JSON. The installer URL is normalized to HTTPS, or HTTP on
 * loopback only. Redirects are followed by hand within the original origin, and the body is
 * streamed to a timestamped file under local app data with a size cap, then checked for an MZ
 * header. The scheduling methods copy the updater files into a fresh staging directory and launch
 * it with the installer, log and result paths and this process's id. The updater writes a JSON
 * result file, which later runs read and delete through the result methods, with a common-app-data
 * location as fallback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NorviVik.Services;

public sealed class AppUpdateService
{
    /// <summary>
    /// Default restart arguments handed to the updater so it can relaunch the application after an
    /// install.
    /// </summary>
    private const string ShellRestartRequiredArgument = "--shell-restart-required=update";
    /// <summary>
    /// A 512 MiB cap, enforced both against the declared Content-Length and against the running
    /// count of streamed bytes.
    /// </summary>
    private const long MaximumInstallerBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Redirect hops allowed per installer download: five redirects are followed, and a sixth
    /// redirect response throws.
    /// </summary>
    private const int MaximumInstallerRedirects = 5;
    /// <summary>
    /// Before each new staging, staging directories last written more than this many days ago are
    /// deleted.
    /// </summary>
    private const int UpdaterStagingRetentionDays = 30;
    /// <summary>
    /// These files are copied as a set into each staging directory, and if any one is missing,
    /// staging fails.
    /// </summary>
    private static readonly string[] UpdaterArtifactNames =
    [
        "norravan-updater.exe",
        "norravan-updater.dll",
        "norravan-updater.deps.json",
        "norravan-updater.runtimeconfig.json"
    ];
    /// <summary>
    /// Shared client with automatic redirects off, so GetInstallerResponseAsync can check every
    /// hop's origin. The version check uses the same client, so a redirected version endpoint gets
    /// a non-success status and returns null.
    /// </summary>
    private static readonly HttpClient HttpClient = new(new HttpClientHandler
    {
        AllowAutoRedirect = false
    })
    {
        // Ten-minute timeout for each request sent through the shared client.
        Timeout = TimeSpan.FromMinutes(10)
    };

    /// <summary>
    /// Returns true only when the candidate is strictly newer after normalization. Example:
    /// "v1.2.10-beta" against current "1.2.9" normalizes to 1.2.10 and 1.2.9, both parse, and 10
    /// &gt; 9 gives true. A blank input on either side gives false.
    /// </summary>
    public static bool IsVersionNewerThan(string currentVersion, string candidateVersion)
    {
        if (string.IsNullOrWhiteSpace(currentVersion) || string.IsNullOrWhiteSpace(candidateVersion))
        {
            return false;
        }

        var normalizedCurrent = NormalizeVersion(currentVersion);
        var normalizedCandidate = NormalizeVersion(candidateVersion);
        if (string.IsNullOrWhiteSpace(normalizedCurrent) || string.IsNullOrWhiteSpace(normalizedCandidate))
        {
            return false;
        }

        // Both sides must parse as System.Version. Otherwise an ordinal string comparison decides,
        // so candidate "1.10a" against current "1.9a" compares '1' with '9' and returns false.
        if (Version.TryParse(normalizedCurrent, out var currentParsed) &&
            Version.TryParse(normalizedCandidate, out var candidateParsed))
        {
            return candidateParsed > currentParsed;
        }

        return string.CompareOrdinal(normalizedCandidate, normalizedCurrent) > 0;
    }

    /// <summary>
    /// Trims whitespace and every leading v or V, then cuts at the first '+', '-', space or tab. So
    /// "v2.0.1-rc1+abc" becomes "2.0.1" and "vv3" becomes "3".
    /// </summary>
    private static string NormalizeVersion(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return string.Empty;
        }

        var normalized = version.Trim();
        normalized = normalized.TrimStart('v', 'V');

        var metadataAndPrereleaseIndex = normalized.IndexOfAny(['+', '-', ' ', '\t']);
        if (metadataAndPrereleaseIndex >= 0)
        {
            normalized = normalized[..metadataAndPrereleaseIndex];
        }

        return normalized.Trim();
    }

    /// <summary>
    /// Result of a version check. Its string fields are never null; they are empty when the server
    /// omitted them.
    /// </summary>
    public sealed class VersionCheckInfo
    {
        public string Version { get; init; } = string.Empty;
        public string InstallerUrl { get; init; } = string.Empty;
        public bool ForceUpdate { get; init; }
        public string ForceUpdateMessage { get; init; } = string.Empty;
    }

    /// <summary>
    /// Returns null for an unusable base URL, a non-success status, an empty or non-object JSON
    /// body, a missing version, or any exception including cancellation. Callers cannot tell these
    /// cases apart.
    /// </summary>
    public static async Task<VersionCheckInfo?> GetLatestVersionInfoAsync(string serverBaseUrl, CancellationToken cancellationToken = default)
    {
        var endpoint = ResolveVersionEndpoint(serverBaseUrl);
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return null;
        }

        try
        {
            using var response = await HttpClient.GetAsync(endpoint, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var raw = await response.Content.ReadAsStringAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            // Malformed JSON throws JsonException here, and the catch below turns it into null.
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Each field accepts several key spellings, tried in order. A key holding the wrong
            // JSON kind is skipped in favour of the later ones.
            var version = GetStringFromJson(root, "version", "latest_version", "app_version", "current_version");
            var installerUrl = GetStringFromJson(root, "installer_url", "installerUrl", "download_url", "downloadUrl");
            var forceUpdate = GetBoolFromJson(root, "force_update", "forceUpdate", "mandatory_update");
            var forceUpdateMessage = GetStringFromJson(root, "force_update_message", "forceUpdateMessage", "update_message");

            // Only the version is required. A missing installer URL gives an empty InstallerUrl,
            // not a failure.
            if (string.IsNullOrWhiteSpace(version))
            {
                return null;
            }

            return new VersionCheckInfo
            {
                Version = version.Trim(),
                InstallerUrl = string.IsNullOrWhiteSpace(installerUrl) ? string.Empty : installerUrl.Trim(),
                ForceUpdate = forceUpdate,
                ForceUpdateMessage = string.IsNullOrWhiteSpace(forceUpdateMessage) ? string.Empty : forceUpdateMessage.Trim()
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the version URL from the base. A blank base falls back to a built-in default. A base
    /// whose path ends in /api gets /version appended, and any other base gets /api/version, so a
    /// path of /svc becomes /svc/api/version.
    /// </summary>
    private static string ResolveVersionEndpoint(string serverBaseUrl)
    {
        var baseUrl = serverBaseUrl?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            baseUrl = "https://updates.example/";
        }

        // A relative or malformed base gives an empty endpoint, which the caller turns into null.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
        {
            return string.Empty;
        }

        // Trailing slashes are removed first, so the appended path never produces a double slash.
        var normalizedBase = uri.AbsoluteUri.TrimEnd('/');
        if (normalizedBase.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
        {
            return $"{normalizedBase}/version";
        }

        return $"{normalizedBase}/api/version";
    }

    /// <summary>
    /// Returns the value of the first candidate key that holds a JSON string. Keys with other kinds
    /// are skipped, and if nothing matches the result is empty.
    /// </summary>
    private static string GetStringFromJson(JsonElement root, params string[] candidateNames)
    {
        foreach (var name in candidateNames)
        {
            if (!root.TryGetProperty(name, out var value))
            {
                continue;
            }

            if (value.ValueKind == JsonValueKind.String)
            {
                return value.GetString() ?? string.Empty;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Reads a flag leniently: JSON booleans as-is, whole numbers as nonzero, and strings as
    /// true/false, integer text, or yes/on in any case. A non-Int32 number such as 1.5, or a null,
    /// object or array, moves on to the next key. A string that matches none of these returns false
    /// at once, without checking later keys.
    /// </summary>
    private static bool GetBoolFromJson(JsonElement root, params string[] candidateNames)
    {
        foreach (var name in candidateNames)
        {
            if (!root.TryGetProperty(name, out var value))
            {
                continue;
            }

            switch (value.ValueKind)
            {
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Number:
                    if (value.TryGetInt32(out var numberValue))
                    {
                        return numberValue != 0;
                    }

                    break;
                case JsonValueKind.String:
                    {
                        var text = value.GetString()?.Trim() ?? string.Empty;
                        if (bool.TryParse(text, out var parsed))
                        {
                            return parsed;
                        }

                        if (int.TryParse(text, out var parsedNumber))
                        {
                            return parsedNumber != 0;
                        }

                        return string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(text, "on", StringComparison.OrdinalIgnoreCase);
                    }
            }
        }

        return false;
    }

    /// <summary>
    /// Validates the URL and follows redirects within its origin. It then streams the body to a new
    /// timestamped file in the updates folder and returns that path after checking the file is
    /// non-empty and starts with MZ. Any failure during streaming or validation deletes the partial
    /// file before the exception propagates.
    /// </summary>
    public async Task<string> DownloadInstallerAsync(string installerUrl, IProgress<DownloadProgressUpdate>? progress = null, CancellationToken cancellationToken = default)
    {
        if (!TryNormalizeInstallerUrl(installerUrl, out var originalUri) || originalUri is null)
        {
            throw new ArgumentException("An HTTPS installer URL is required. HTTP is allowed only for loopback testing.", nameof(installerUrl));
        }

        progress?.Report(new DownloadProgressUpdate { Stage = "Connecting to update server" });
        var updatesFolder = GetUpdatesFolderPath();
        Directory.CreateDirectory(updatesFolder);
        // The name comes from the URL's last path segment, without the query. A name not ending in
        // .exe is replaced by a fixed name, so the destination always ends in .exe.
        var fileName = Path.GetFileName(originalUri.LocalPath);
        if (string.IsNullOrWhiteSpace(fileName) || !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            fileName = "AldeRo-BioGate-Update.exe";
        }

        // The UTC timestamp prefix has one-second resolution, giving names like
        // yyyyMMddHHmmss-setup.exe.
        var destinationPath = Path.Combine(updatesFolder, $"{DateTime.UtcNow:yyyyMMddHHmmss}-{fileName}");

        // The response here is the first one that is not a redirect. EnsureSuccessStatusCode then
        // rejects any non-2xx code, such as 404 or 304.
        using var response = await GetInstallerResponseAsync(originalUri, cancellationToken);
        response.EnsureSuccessStatusCode();

        var totalBytes = response.Content.Headers.ContentLength;
        // A declared length over the cap fails before the file is created. A missing header leaves
        // the check to the streaming loop.
        if (totalBytes.HasValue && totalBytes.Value > MaximumInstallerBytes)
        {
            throw new InvalidOperationException($"The installer exceeds the {MaximumInstallerBytes / (1024 * 1024)} MB download limit.");
        }

        progress?.Report(new DownloadProgressUpdate
        {
            Stage = "Downloading update package",
            BytesDownloaded = 0,
            TotalBytes = totalBytes,
            Percent = totalBytes.HasValue && totalBytes.Value > 0 ? 0 : null
        });

        try
        {
            await using (var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: true))
            {
                var bytesDownloaded = 0L;
                // Starting at -1 makes sure the first computed percent, even 0, gets reported.
                var lastReportedPercent = -1;
                var buffer = new byte[81920];
                while (true)
                {
                    var read = await responseStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                    if (read == 0)
                    {
                        break;
                    }

                    await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    bytesDownloaded += read;
                    // This check runs after the write, so the file can hold up to one buffer past
                    // the cap before the catch deletes it.
                    if (bytesDownloaded > MaximumInstallerBytes)
                    {
                        throw new InvalidOperationException($"The installer exceeds the {MaximumInstallerBytes / (1024 * 1024)} MB download limit.");
                    }
                    int? percent = null;
                    if (totalBytes.HasValue && totalBytes.Value > 0)
                    {
                        // Whole-number percent from byte counts: 40,960 of 81,920 bytes gives 50.
                        // The clamp holds it at 100 if more bytes arrive than the header
                        // announced.
                        percent = (int)Math.Clamp(bytesDownloaded * 100 / totalBytes.Value, 0, 100);
                    }

                    if (percent.HasValue)
                    {
                        // Reports only when the whole percent changes, so a known length produces
                        // at most 101 reports. Reporting is the last step of the loop, so this
                        // continue skips nothing else.
                        if (percent.Value == lastReportedPercent)
                            continue;
                        lastReportedPercent = percent.Value;
                        progress?.Report(new DownloadProgressUpdate
                        {
                            Stage = "Downloading update package",
                            BytesDownloaded = bytesDownloaded,
                            TotalBytes = totalBytes,
                            Percent = percent
                        });
                    }
                    else
                    {
                        // With no usable length, every chunk is reported with its byte count only.
                        progress?.Report(new DownloadProgressUpdate
                        {
                            Stage = "Downloading update package",
                            BytesDownloaded = bytesDownloaded,
                            TotalBytes = null,
                            Percent = null
                        });
                    }
                }
                await fileStream.FlushAsync(cancellationToken);
            }
        }
        catch
        {
            // Covers cancellation, I/O failures and the size limit: the partial file is removed
            // and the original exception is rethrown.
            TryDeleteIncompleteDownload(destinationPath);
            throw;
        }

        var fileInfo = new FileInfo(destinationPath);
        // A success response with an empty body leaves a zero-length file, which is rejected here.
        if (fileInfo.Length <= 0)
        {
            TryDeleteIncompleteDownload(destinationPath);
            throw new InvalidOperationException("The downloaded installer file is empty.");
        }

        progress?.Report(new DownloadProgressUpdate
        {
            Stage = "Validating update package",
            BytesDownloaded = fileInfo.Length,
            TotalBytes = totalBytes,
            Percent = 100
        });

        // The first two bytes must be 0x4D 0x5A, the DOS header signature that Windows PE
        // executables start with.
        using (var probeStream = new FileStream(destinationPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (probeStream.Length < 2)
            {
                // The stream is closed before deleting because this open handle, shared for
                // reading only, would make File.Delete fail.
                probeStream.Close();
                TryDeleteIncompleteDownload(destinationPath);
                throw new InvalidOperationException("Downloaded file is not a valid Windows executable.");
            }

            var firstByte = probeStream.ReadByte();
            var secondByte = probeStream.ReadByte();
            if (firstByte != 0x4D || secondByte != 0x5A)
            {
                probeStream.Close();
                TryDeleteIncompleteDownload(destinationPath);
                throw new InvalidOperationException("Downloaded file is not a valid executable (missing MZ signature). Please verify the update URL.");
            }
        }

        progress?.Report(new DownloadProgressUpdate
        {
            Stage = "Update package validated",
            BytesDownloaded = fileInfo.Length,
            TotalBytes = totalBytes,
            Percent = 100
        });
        return destinationPath;
    }

    /// <summary>
    /// Follows redirects by hand. Each hop's Location is resolved against the current URI, must
    /// pass TryNormalizeInstallerUrl, and must keep the original scheme, IDN host and port.
    /// Repeated URIs and more than five hops throw. Redirect responses are disposed in finally,
    /// while the final response is returned undisposed for the caller to own.
    /// </summary>
    private static async Task<HttpResponseMessage> GetInstallerResponseAsync(
        Uri originalUri,
        CancellationToken cancellationToken)
    {
        var currentUri = originalUri;
        // Seeded with the start URI, so a redirect back to it counts as a loop.
        var visited = new HashSet<string>(StringComparer.Ordinal) { currentUri.AbsoluteUri };
        var redirectCount = 0;

        while (true)
        {
            var response = await HttpClient.GetAsync(
                currentUri,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            if (!IsInstallerRedirect(response.StatusCode))
            {
                return response;
            }

            try
            {
                if (redirectCount >= MaximumInstallerRedirects || response.Headers.Location is null)
                {
                    throw new InvalidOperationException(
                        "The update server sent too many redirects or omitted a destination.");
                }

                // Resolving against currentUri lets relative Location values such as
                // /files/setup.exe work.
                var nextUri = new Uri(currentUri, response.Headers.Location);
                // Every hop is compared with originalUri, not the previous hop. So an HTTPS start
                // on port 443 cannot move to port 8443 on the same host, even in several steps.
                if (!TryNormalizeInstallerUrl(nextUri.AbsoluteUri, out var normalizedNext) ||
                    normalizedNext is null ||
                    !string.Equals(originalUri.Scheme, normalizedNext.Scheme, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(originalUri.IdnHost, normalizedNext.IdnHost, StringComparison.OrdinalIgnoreCase) ||
                    originalUri.Port != normalizedNext.Port)
                {
                    throw new InvalidOperationException(
                        "The update server redirected the installer request to an unapproved origin.");
                }

                if (!visited.Add(normalizedNext.AbsoluteUri))
                {
                    throw new InvalidOperationException("The update server sent a redirect loop.");
                }

                currentUri = normalizedNext;
                redirectCount++;
            }
            finally
            {
                // Runs on both outcomes, so a followed redirect and a rejected one each release
                // their response.
                response.Dispose();
            }
        }
    }

    /// <summary>
    /// Covers 301, 302, 303, 307 and 308. Other 3xx codes such as 300 or 304 are returned as final
    /// and then fail EnsureSuccessStatusCode.
    /// </summary>
    private static bool IsInstallerRedirect(HttpStatusCode statusCode)
    {
        return statusCode is HttpStatusCode.Moved or HttpStatusCode.Redirect or
            HttpStatusCode.RedirectKeepVerb or HttpStatusCode.RedirectMethod or
            HttpStatusCode.PermanentRedirect;
    }

    /// <summary>
    /// Best-effort removal. I/O and access errors are swallowed so that the caller's original
    /// exception is the one that surfaces.
    /// </summary>
    private static void TryDeleteIncompleteDownload(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Starts the staged updater hidden, passing the installer, application, daily log and result
    /// paths, the restart arguments, this process id and a 120-second wait. It returns the staged
    /// executable path without waiting for the updater. The installer and application path are
    /// checked before anything is staged.
    /// </summary>
    public string ScheduleSilentInstallAndRestart(string installerPath, string applicationPath, string restartArguments = ShellRestartRequiredArgument)
    {
        if (!File.Exists(installerPath))
        {
            throw new FileNotFoundException("Installer file was not found.", installerPath);
        }

        if (string.IsNullOrWhiteSpace(applicationPath))
        {
            throw new ArgumentException("Application path is required.", nameof(applicationPath));
        }

        Directory.CreateDirectory(GetUpdateLogsFolderPath());
        var stagedUpdaterPath = CreateStagedUpdaterCopy();
        var logFileName = $"update-handoff-{DateTime.UtcNow:yyyyMMdd}.log";
        var logPath = Path.Combine(GetUpdateLogsFolderPath(), logFileName);
        var resultPath = GetUpdateResultPath();

        var startInfo = new ProcessStartInfo
        {
            FileName = stagedUpdaterPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // ArgumentList passes each value as a separate argument, so paths with spaces need no
        // manual quoting.
        startInfo.ArgumentList.Add("--installer-path");
        startInfo.ArgumentList.Add(installerPath);
        startInfo.ArgumentList.Add("--application-path");
        startInfo.ArgumentList.Add(applicationPath);
        startInfo.ArgumentList.Add("--restart-args");
        // A null value is sent as an empty string so the option still has a value after it.
        startInfo.ArgumentList.Add(restartArguments ?? string.Empty);
        startInfo.ArgumentList.Add("--log-path");
        startInfo.ArgumentList.Add(logPath);
        startInfo.ArgumentList.Add("--result-path");
        startInfo.ArgumentList.Add(resultPath);
        startInfo.ArgumentList.Add("--parent-pid");
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        startInfo.ArgumentList.Add("--wait-seconds");
        startInfo.ArgumentList.Add("120");

        // Disposing the Process object releases only this process's handle; the updater keeps
        // running.
        using var process = Process.Start(startInfo);
        if (process is null)
        {
            throw new InvalidOperationException("Failed to start the updater process.");
        }

        return stagedUpdaterPath;
    }

    /// <summary>
    /// The same handoff without an installer: --restart-only with the application path, log and
    /// result paths, parent id and wait. Unlike the install handoff, staging happens before the
    /// logs folder is created, and no restart arguments are passed.
    /// </summary>
    public string ScheduleApplicationRestart(string applicationPath)
    {
        if (string.IsNullOrWhiteSpace(applicationPath))
        {
            throw new ArgumentException("Application path is required.", nameof(applicationPath));
        }

        var stagedUpdaterPath = CreateStagedUpdaterCopy();
        Directory.CreateDirectory(GetUpdateLogsFolderPath());
        var logFileName = $"update-handoff-{DateTime.UtcNow:yyyyMMdd}.log";
        var logPath = Path.Combine(GetUpdateLogsFolderPath(), logFileName);

        var startInfo = new ProcessStartInfo
        {
            FileName = stagedUpdaterPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        startInfo.ArgumentList.Add("--restart-only");
        startInfo.ArgumentList.Add("--application-path");
        startInfo.ArgumentList.Add(applicationPath);
        startInfo.ArgumentList.Add("--log-path");
        startInfo.ArgumentList.Add(logPath);
        startInfo.ArgumentList.Add("--result-path");
        startInfo.ArgumentList.Add(GetUpdateResultPath());
        startInfo.ArgumentList.Add("--parent-pid");
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        startInfo.ArgumentList.Add("--wait-seconds");
        startInfo.ArgumentList.Add("120");

        using var process = Process.Start(startInfo);
        if (process is null)
        {
            throw new InvalidOperationException("Failed to start the restart handoff process.");
        }

        return stagedUpdaterPath;
    }

    // Every updater artifact is copied from the updater source directory into a
    // fresh, uniquely named staging directory, and the staged copy is launched.
    private static string CreateStagedUpdaterCopy()
    {
        var sourceDirectory = GetUpdaterSourceDirectory();
        var sourceExecutablePath = Path.Combine(sourceDirectory, "norravan-updater.exe");
        // Checked up front so a missing executable fails before old staging directories are pruned
        // or a new one is created.
        if (!File.Exists(sourceExecutablePath))
        {
            throw new FileNotFoundException(
                "Updater executable was not found. Ensure norravan-updater.exe is deployed with the kiosk app.",
                sourceExecutablePath);
        }

        var stagingRoot = GetUpdaterStagingRootPath();
        Directory.CreateDirectory(stagingRoot);
        // Pruning happens before the new directory exists, so the new directory is never a
        // deletion candidate.
        CleanupOldUpdaterStagingDirectories(stagingRoot);

        // A millisecond timestamp plus a GUID makes each name unique, so the copy with overwrite:
        // false never meets an existing file.
        var executionDirectory = Path.Combine(
            stagingRoot,
            $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(executionDirectory);
        try
        {
            foreach (var artifactName in UpdaterArtifactNames)
            {
                var sourcePath = Path.Combine(sourceDirectory, artifactName);
                if (!File.Exists(sourcePath))
                {
                    throw new FileNotFoundException(
                        "Required updater artifact was not found: " + artifactName,
                        sourcePath);
                }
                File.Copy(sourcePath, Path.Combine(executionDirectory, artifactName), overwrite: false);
            }

            return Path.Combine(executionDirectory, "norravan-updater.exe");
        }
        catch
        {
            // A missing artifact or a failed copy removes the partly filled directory before
            // rethrowing.
            TryDeleteStagingDirectory(executionDirectory);
            throw;
        }
    }

    /// <summary>
    /// True if a result file exists in either location, whatever its contents or status.
    /// </summary>
    public static bool HasPendingUpdateResult()
    {
        return File.Exists(GetUpdateResultPath()) || File.Exists(GetLegacyUpdateResultPath());
    }

    /// <summary>
    /// Prefers the current result path and uses the legacy one only when the current file is
    /// absent. Returns true only for a parsed result whose status is non-blank and not "started",
    /// and only then sets resultPath. A "started" result returns false with result set and error
    /// null.
    /// </summary>
    public static bool TryReadCompletedUpdateResult(out UpdateHandoffResult? result, out string? resultPath, out string? error)
    {
        result = null;
        resultPath = null;
        error = null;

        var path = GetUpdateResultPath();
        if (!File.Exists(path))
        {
            var legacyPath = GetLegacyUpdateResultPath();
            if (!File.Exists(legacyPath))
            {
                return false;
            }

            path = legacyPath;
        }

        try
        {
            var json = File.ReadAllText(path);
            result = JsonSerializer.Deserialize<UpdateHandoffResult>(json);
            if (result is null || string.IsNullOrWhiteSpace(result.Status))
            {
                error = "The updater result file did not contain a status.";
                return false;
            }

            // A result with status "started" is intermediate; wait for a
            // terminal status before treating the result as final.
            if (string.Equals(result.Status, "started", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            resultPath = path;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Deletes only a path equal, ignoring case, to the current or legacy result path, so callers
    /// should pass the resultPath from TryReadCompletedUpdateResult. A null or unrecognized path
    /// returns false. An already absent file returns true, since File.Delete does not throw for a
    /// missing file in an existing folder.
    /// </summary>
    public static bool TryDeleteCompletedUpdateResult(string? resultPath, out string? error)
    {
        error = null;

        var currentResultPath = GetUpdateResultPath();
        var legacyResultPath = GetLegacyUpdateResultPath();
        if (!string.Equals(resultPath, currentResultPath, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(resultPath, legacyResultPath, StringComparison.OrdinalIgnoreCase))
        {
            error = "The updater result path was not recognized.";
            return false;
        }

        try
        {
            File.Delete(resultPath!);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Uses the application base directory unless an UpdaterPackages subfolder exists. In that case
    /// the updater comes from the subfolder named after this assembly's informational version with
    /// any +metadata removed, so 1.4.2+abc123 selects UpdaterPackages/1.4.2. A version that
    /// Version.TryParse rejects, such as 1.4.2-beta, throws.
    /// </summary>
    private static string GetUpdaterSourceDirectory()
    {
        var appBaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        var updaterPackagesDirectory = Path.Combine(appBaseDirectory, "UpdaterPackages");
        if (!Directory.Exists(updaterPackagesDirectory))
        {
            return appBaseDirectory;
        }

        var informationalVersion = typeof(AppUpdateService).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            ?.Split('+')[0];
        if (string.IsNullOrWhiteSpace(informationalVersion) ||
            !Version.TryParse(informationalVersion, out _))
        {
            throw new InvalidOperationException(
                "The application version cannot identify its updater package.");
        }
        return Path.Combine(updaterPackagesDirectory, informationalVersion);
    }

    /// <summary>
    /// Staging and downloads live under the per-user local application data folder.
    /// </summary>
    private static string GetUpdaterStagingRootPath()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "AldeRo", "BioGate", "UpdaterStaging");
    }

    private static string GetUpdatesFolderPath()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "AldeRo", "BioGate", "Updates");
    }

    /// <summary>
    /// Logs and the result file share the updates folder with downloaded installers.
    /// </summary>
    private static string GetUpdateLogsFolderPath()
    {
        return GetUpdatesFolderPath();
    }

    private static string GetUpdateResultPath()
    {
        return Path.Combine(GetUpdateLogsFolderPath(), "update-result.json");
    }

    /// <summary>
    /// Machine-wide common application data location. It is read and deleted as a fallback but
    /// never passed to the updater as a result path.
    /// </summary>
    private static string GetLegacyUpdateResultPath()
    {
        var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(commonAppData, "AldeRo", "BioGate", "Updates", "update-result.json");
    }

    /// <summary>
    /// Deletes staging subfolders whose last write time is older than the retention cutoff. A
    /// failure on one directory, for example files still in use, skips only that directory. An
    /// unreadable root skips the cleanup entirely.
    /// </summary>
    private static void CleanupOldUpdaterStagingDirectories(string stagingRoot)
    {
        try
        {
            var cutoffUtc = DateTime.UtcNow.AddDays(-UpdaterStagingRetentionDays);
            foreach (var directory in Directory.GetDirectories(stagingRoot))
            {
                try
                {
                    if (Directory.GetLastWriteTimeUtc(directory) < cutoffUtc)
                    {
                        Directory.Delete(directory, recursive: true);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Best-effort cleanup. Errors are swallowed so that the copy failure rethrown by the caller is
    /// preserved.
    /// </summary>
    private static void TryDeleteStagingDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Returns only the scheme, host and any non-default port, dropping path, query and user info.
    /// Input that fails normalization yields a fixed placeholder.
    /// </summary>
    public static string GetSafeUrlForLogging(string installerUrl)
    {
        if (!TryNormalizeInstallerUrl(installerUrl, out var normalizedUri) || normalizedUri is null)
        {
            return "invalid update URL";
        }

        return normalizedUri.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped);
    }

    public static bool TryNormalizeInstallerUrl(string installerUrl, out Uri? normalizedUri)
    {
        normalizedUri = null;
        var trimmed = (installerUrl ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return false;
        }

        // Keep backward compatibility for records saved as "host/path".
        if (!trimmed.Contains("://", StringComparison.Ordinal))
        {
            trimmed = $"https://{trimmed}";
        }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Scheme != Uri.UriSchemeHttps &&
            !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
        {
            return false;
        }

        normalizedUri = uri;
        return true;
    }
}
