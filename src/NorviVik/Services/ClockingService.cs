/*
 * Talks to the clocking backend over HTTP: it fetches schedules, registers the device, reports
 * pending command results, submits fingerprint clock-ins and clock-outs, and sends answers to
 * server questions. One HttpClient and one loaded server configuration are shared by every
 * instance method. Both are rebuilt together by RefreshConfiguration and released by Dispose.
 * Schedule fetching first makes sure the device is registered, then tries the device-sync endpoint
 * and falls back to the plain schedule endpoint. Activation state is reloaded from file on each
 * use and written back when the device id or the pending command result changes. Most network,
 * timeout and parse failures come back as failure response objects instead of exceptions.
 */
using NorviVik.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace NorviVik.Services
{
    public class ClockingService : IDisposable
    {
        /// <summary>
        /// Not readonly because RefreshConfiguration swaps in a new client and disposes the old
        /// one. Code that keeps its own reference across a refresh would be holding a disposed
        /// client.
        /// </summary>
        private HttpClient _httpClient;
        private readonly AppConfiguration _config;
        /// <summary>
        /// Supplies the base URL, the endpoint paths and the timeout. It is read once in the
        /// constructor and again in RefreshConfiguration. Every URL built by the instance methods
        /// comes from whichever copy is current.
        /// </summary>
        private ServerConfigurationModel _serverConfig;
        private readonly LoggerService _logger;

        // Unified clock-in and clock-out JSON serialization options
        private readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = null, // Keep original casing for API consistency
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull // Skip null fields in request
        };

        /// <summary>
        /// Loads the server settings, builds the shared client with a bounded timeout and a
        /// User-Agent header, and logs start-up. It throws only when config is null.
        /// </summary>
        public ClockingService(AppConfiguration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _logger = LoggerService.Instance;
            
            // Load server configuration from file
            _serverConfig = ServerConfigurationModel.LoadFromFile();
            
            // Use the configured timeout capped at 30 seconds, or 15 seconds when none is configured.
            int configuredTimeout = _serverConfig.ConnectionTimeoutSeconds > 0
                ? Math.Min(_serverConfig.ConnectionTimeoutSeconds, 30)
                : 15;
            // Timeout examples: a configured 45 becomes 30, 10 stays 10, and 0 or any negative
            // value becomes 15. The same rule is repeated in RegisterDeviceAsync and
            // RefreshConfiguration.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(configuredTimeout)
            };
            
            // Set user agent for better server compatibility
            _httpClient.DefaultRequestHeaders.Add("User-Agent", 
                $"{_config.AppName}/{_config.AppVersion}");
                
            // Waits synchronously for the log write, so the constructor does not return until the
            // message has been handled.
            _logger.DebugAsync("ClockingService", "Clocking service initialized").Wait();
        }

        /// <summary>
        /// Fetches organization schedules from the server
        /// </summary>
        public async Task<ScheduleResponse> GetSchedulesAsync(bool skipDeviceSync = false)
        {
            // Gets schedules in this order: register the device if needed, try device sync, then
            // GET the schedule endpoint. Device sync wins whenever it returns anything non-null,
            // including a failure response. Only a null from sync, which TryGetDeviceSyncAsync
            // returns on a 404, or a missing device id leads to the plain endpoint. Exceptions are
            // turned into responses with IsServerDown set for network, timeout and unexpected
            // errors.
            try
            {
                // Passing true skips registration and sync entirely and goes straight to the plain
                // endpoint.
                if (!skipDeviceSync)
                {
                    string? deviceUniqueId = await EnsureDeviceRegistrationAsync();
                    if (!string.IsNullOrWhiteSpace(deviceUniqueId))
                    {
                        // A non-null result here is returned even when its Success is false. A
                        // failed sync is therefore not retried against the plain endpoint.
                        var deviceSyncResponse = await TryGetDeviceSyncAsync(deviceUniqueId);
                        if (deviceSyncResponse != null)
                        {
                            return deviceSyncResponse;
                        }
                    }
                }

                await _logger.InfoAsync("ClockingService", "Fetching organization schedules...");

                string scheduleUrl = _serverConfig.BuildFullUrl(_serverConfig.ScheduleEndpoint);
                await _logger.InfoAsync("ClockingService", $"Fetching schedules from: {scheduleUrl}");

                var response = await _httpClient.GetAsync(scheduleUrl);
                await _logger.DebugAsync("ClockingService", $"Schedules response status: {response.StatusCode}");

                var responseBody = await response.Content.ReadAsStringAsync();
                // Logs the full response body at info level.
                await _logger.InfoAsync("ClockingService", $"Schedules response data: {responseBody}");

                // Only 2xx bodies are parsed. Any other status returns a failure with IsServerDown
                // false, so callers can tell a rejected request from an unreachable server.
                if (response.IsSuccessStatusCode)
                {
                    // Handle both server formats:
                    // an object { "success": true, "schedules": [...] }
                    // or a raw JSON array [ {...}, {...}, ... ]
                    ScheduleResponse? result = null;
                    try
                    {
                        // Parses the object form first. A body whose root is an array makes this
                        // throw JsonException, which sends control to the array attempt below.
                        result = JsonSerializer.Deserialize<ScheduleResponse>(responseBody, _jsonOptions);
                    }
                    catch (JsonException)
                    {
                        // The backend returned a raw JSON array instead of an object
                        await _logger.DebugAsync("ClockingService", "Schedule JSON is not an object — trying raw array format");
                        try
                        {
                            // Wraps a bare array in a ScheduleResponse marked successful. For
                            // example, "[{...},{...}]" becomes Success true with two entries. A
                            // body of "null" yields a null list, so result stays null.
                            var rawSchedules = JsonSerializer.Deserialize<List<ScheduleEntry>>(responseBody, _jsonOptions);
                            if (rawSchedules != null)
                            {
                                result = new ScheduleResponse { Success = true, Schedules = rawSchedules };
                                await _logger.InfoAsync("ClockingService", "Parsed schedules from JSON array format (production fallback)");
                            }
                        }
                        catch (JsonException arrayEx)
                        {
                            await _logger.ErrorAsync("ClockingService", $"Failed to parse schedules as array: {arrayEx.Message}");
                            return new ScheduleResponse
                            {
                                Success = false,
                                Message = "Invalid JSON response from schedules server"
                            };
                        }
                    }

                    // A null result means the body was the JSON literal null. That case falls
                    // through to the generic invalid-response failure below.
                    if (result != null)
                    {
                        await _logger.InfoAsync("ClockingService", $"Retrieved {result.Schedules?.Count ?? 0} schedule entries");
                        return result;
                    }

                    return new ScheduleResponse
                    {
                        Success = false,
                        Message = "Invalid response from schedules server"
                    };
                }
                else
                {
                    await _logger.WarningAsync("ClockingService", $"Failed to retrieve schedules: {response.StatusCode}");
                    return new ScheduleResponse
                    {
                        Success = false,
                        Message = $"Failed to retrieve schedules: {response.ReasonPhrase}",
                        IsServerDown = false
                    };
                }
            }
            catch (HttpRequestException httpEx)
            {
                // HttpClient reports a timeout as TaskCanceledException, which is why it has its
                // own branch. Both this branch and the general one mark the server as down.
                await _logger.ErrorAsync("ClockingService", $"Network error retrieving schedules", httpEx);
                return new ScheduleResponse
                {
                    Success = false,
                    Message = "Unable to reach server for schedules.",
                    IsServerDown = true
                };
            }
            catch (TaskCanceledException timeoutEx)
            {
                await _logger.ErrorAsync("ClockingService", $"Schedules request timed out", timeoutEx);
                return new ScheduleResponse
                {
                    Success = false,
                    Message = "Server did not respond in time.",
                    IsServerDown = true
                };
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("ClockingService", $"Unexpected error retrieving schedules", ex);
                return new ScheduleResponse
                {
                    Success = false,
                    Message = $"Schedule retrieval error: {ex.Message}",
                    IsServerDown = true
                };
            }
        }

        /// <summary>
        /// Registers or updates a device with the central backend.
        /// </summary>
        public static async Task<DeviceRegistrationResponse> RegisterDeviceAsync(string orgPin, string? existingDeviceUniqueId = null)
        {
            // Static so it can run before any service instance exists. It builds its own
            // short-lived client with the same timeout rule, posts the organisation pin and
            // machine details, and returns the parsed reply. Exceptions come back as failure
            // responses rather than being thrown.
            LoggerService logger = LoggerService.Instance;
            try
            {
                ServerConfigurationModel serverConfig = ServerConfigurationModel.LoadFromFile();
                // Sets the pin only on this local copy of the configuration. It is not saved here.
                serverConfig.OrganizationPin = orgPin;

                int configuredTimeout = serverConfig.ConnectionTimeoutSeconds > 0
                    ? Math.Min(serverConfig.ConnectionTimeoutSeconds, 30)
                    : 15;

                using var httpClient = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(configuredTimeout)
                };

                // Creates a fresh AppConfiguration just for the name and version in the User-Agent
                // header and the payload.
                AppConfiguration appConfig = new();
                httpClient.DefaultRequestHeaders.Add("User-Agent", $"{appConfig.AppName}/{appConfig.AppVersion}");

                string registrationUrl = serverConfig.BuildFullUrl(serverConfig.DeviceRegistrationEndpoint);
                // A blank existing id is sent as JSON null, not as an empty string. The client id
                // comes from the local config-file scan below and may also be null.
                var payload = new Dictionary<string, object?>
                {
                    ["org_pin"] = orgPin,
                    ["existing_device_unique_id"] = string.IsNullOrWhiteSpace(existingDeviceUniqueId) ? null : existingDeviceUniqueId,
                    ["anydesk_id"] = ResolveAnyDeskClientId(),
                    ["machine_name"] = Environment.MachineName,
                    ["app_name"] = appConfig.AppName,
                    ["app_version"] = appConfig.AppVersion
                };

                string body = JsonSerializer.Serialize(payload);
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var response = await httpClient.PostAsync(registrationUrl, content);
                string responseBody = await response.Content.ReadAsStringAsync();

                DeviceRegistrationResponse? parsed = null;
                try
                {
                    // Uses default serializer options because the instance _jsonOptions cannot be
                    // reached from a static method. With default options, property matching is
                    // case-sensitive.
                    parsed = JsonSerializer.Deserialize<DeviceRegistrationResponse>(responseBody);
                }
                catch (JsonException)
                {
                    // Non-JSON body; the raw response is used as the message below.
                }

                // On success with a parsed body, the server's object is returned as is, including
                // its own Success flag.
                if (response.IsSuccessStatusCode && parsed != null)
                {
                    return parsed;
                }

                // On an error status, a parseable body is still returned as the result. Only when
                // parsing failed does a synthetic failure appear. That failure carries the raw
                // body as its message, or the reason phrase when the body is blank.
                return parsed ?? new DeviceRegistrationResponse
                {
                    Success = false,
                    Message = string.IsNullOrWhiteSpace(responseBody) ? $"Device registration failed: {response.ReasonPhrase}" : responseBody,
                    IsServerDown = false
                };
            }
            catch (HttpRequestException httpEx)
            {
                await logger.ErrorAsync("ClockingService", "Network error registering device", httpEx);
                return new DeviceRegistrationResponse
                {
                    Success = false,
                    Message = "Unable to reach server during device registration.",
                    IsServerDown = true
                };
            }
            catch (TaskCanceledException timeoutEx)
            {
                await logger.ErrorAsync("ClockingService", "Device registration timed out", timeoutEx);
                return new DeviceRegistrationResponse
                {
                    Success = false,
                    Message = "Server did not respond in time during device registration.",
                    IsServerDown = true
                };
            }
            catch (Exception ex)
            {
                // This also catches file errors from the config-file scan in
                // ResolveAnyDeskClientId, which happens inside this try block. Such errors are
                // reported with IsServerDown true.
                await logger.ErrorAsync("ClockingService", "Unexpected error registering device", ex);
                return new DeviceRegistrationResponse
                {
                    Success = false,
                    Message = $"Device registration error: {ex.Message}",
                    IsServerDown = true
                };
            }
        }

        /// <summary>
        /// Checks three fixed install locations and returns true if the executable exists in any of
        /// them. No configuration file is read here.
        /// </summary>
        public static bool IsAnyDeskInstalled()
        {
            string[] candidatePaths =
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AnyDesk", "AnyDesk.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "AnyDesk", "AnyDesk.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AnyDesk", "AnyDesk.exe")
            };

            return candidatePaths.Any(File.Exists);
        }

        /// <summary>
        /// Returns true only when a non-blank id was found. clientId is set either way and is null
        /// when nothing matched.
        /// </summary>
        public static bool TryGetAnyDeskClientId(out string? clientId)
        {
            clientId = ResolveAnyDeskClientId();
            return !string.IsNullOrWhiteSpace(clientId);
        }

        /// <summary>
        /// Scans up to four config files in a fixed order and returns the first non-blank value
        /// found after a matching key prefix. It returns null when no file exists or none matches.
        /// Read errors are not caught here and go to the caller.
        /// </summary>
        private static string? ResolveAnyDeskClientId()
        {
            string[] candidateFiles =
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AnyDesk", "service.conf"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AnyDesk", "system.conf"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AnyDesk", "service.conf"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AnyDesk", "system.conf")
            };

            // Files earlier in the array take priority. The first file holding a usable line ends
            // the search, even if later files hold other values.
            foreach (string candidateFile in candidateFiles.Where(File.Exists))
            {
                foreach (string line in File.ReadLines(candidateFile))
                {
                    if (line.StartsWith("ad.anynet.id=", StringComparison.OrdinalIgnoreCase) ||
                        line.StartsWith("ad.telemetry.last_cid=", StringComparison.OrdinalIgnoreCase))
                    {
                        // Takes the text after the first '=', which is the one ending the prefix.
                        // For example, "ad.anynet.id= abc=1 " gives "abc=1". A line with a
                        // matching prefix but a blank value is skipped and the scan continues.
                        string value = line[(line.IndexOf('=') + 1)..].Trim();
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            return value;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the device id to use for sync, or null when the app is not activated or
        /// registration failed. A stored id is reused; otherwise the device registers once and the
        /// new id is saved.
        /// </summary>
        private async Task<string?> EnsureDeviceRegistrationAsync()
        {
            ActivationConfigurationModel activationConfig = ActivationConfigurationModel.LoadFromFile();
            if (!activationConfig.CheckIsActivated())
            {
                return null;
            }

            // A stored id is trusted without contacting the backend. TryGetDeviceSyncAsync clears
            // it if the backend answers 404.
            if (!string.IsNullOrWhiteSpace(activationConfig.DeviceUniqueId))
            {
                return activationConfig.DeviceUniqueId.Trim();
            }

            // Registers with the activation file's organisational id. Other requests in this class
            // send the pin from _config instead.
            DeviceRegistrationResponse registration = await RegisterDeviceAsync(activationConfig.OrganizationalId);
            if (!registration.Success || string.IsNullOrWhiteSpace(registration.DeviceUniqueId))
            {
                await _logger.WarningAsync("ClockingService", $"Device auto-registration failed; falling back to legacy schedule endpoint. {registration.Message}");
                return null;
            }

            // The id is trimmed before it is saved, so later reads at the check above return the
            // same value.
            activationConfig.DeviceUniqueId = registration.DeviceUniqueId.Trim();
            activationConfig.DeviceRegisteredAt = DateTime.Now;

            // A failed save is only logged. The id is still returned and used for this call, but
            // the next call reloads the file, finds no id and registers again.
            if (!activationConfig.SaveToFile())
            {
                await _logger.WarningAsync("ClockingService", "Device registered with backend but failed to persist device_unique_id locally.");
            }

            return activationConfig.DeviceUniqueId;
        }

        /// <summary>
        /// Posts the device id, and any pending command result, to the sync endpoint. It returns
        /// null only on a 404, which tells GetSchedulesAsync to use the plain endpoint. Every other
        /// outcome, including failures, is a non-null response.
        /// </summary>
        private async Task<ScheduleResponse?> TryGetDeviceSyncAsync(string deviceUniqueId)
        {
            try
            {
                string syncUrl = _serverConfig.BuildFullUrl(_serverConfig.DeviceSyncEndpoint);
                // Reloaded here so the pending command fields reflect whatever was last written to
                // disk, such as by SubmitPendingCommandResultAsync.
                ActivationConfigurationModel activationConfig = ActivationConfigurationModel.LoadFromFile();
                var requestPayload = new Dictionary<string, object?>
                {
                    ["org_pin"] = _config.OrganizationPin,
                    ["device_unique_id"] = deviceUniqueId,
                    ["machine_name"] = Environment.MachineName,
                    ["app_name"] = _config.AppName,
                    ["app_version"] = _config.AppVersion
                };

                // Sends a pending command result along with the sync. Status defaults to "success"
                // when blank, and the message is included only if it is non-blank.
                if (!string.IsNullOrWhiteSpace(activationConfig.PendingCommandResultName))
                {
                    requestPayload["last_command_name"] = activationConfig.PendingCommandResultName.Trim();
                    requestPayload["last_command_status"] = string.IsNullOrWhiteSpace(activationConfig.PendingCommandResultStatus)
                        ? "success"
                        : activationConfig.PendingCommandResultStatus.Trim();

                    if (!string.IsNullOrWhiteSpace(activationConfig.PendingCommandResultMessage))
                    {
                        requestPayload["last_command_message"] = activationConfig.PendingCommandResultMessage.Trim();
                    }
                }

                string requestJson = JsonSerializer.Serialize(requestPayload);
                using var content = new StringContent(requestJson, Encoding.UTF8, "application/json");

                await _logger.InfoAsync("ClockingService", $"Syncing device schedules from: {syncUrl}");
                using var response = await _httpClient.PostAsync(syncUrl, content);
                string responseBody = await response.Content.ReadAsStringAsync();

                // A 404 is taken to mean the stored id is no longer known to the backend. Clearing
                // it and saving makes the next EnsureDeviceRegistrationAsync register again. The
                // return value of SaveToFile is not checked here.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    await _logger.WarningAsync("ClockingService", "Stored device_unique_id was rejected by the backend; clearing local device registration and falling back to legacy schedule endpoint.");
                    activationConfig.DeviceUniqueId = string.Empty;
                    activationConfig.DeviceRegisteredAt = null;
                    activationConfig.SaveToFile();
                    return null;
                }

                // A body that is not valid JSON throws JsonException from the next line. No parse
                // catch exists in this method, so it lands in the general catch and comes back
                // with IsServerDown true.
                if (response.IsSuccessStatusCode)
                {
                    ScheduleResponse? result = JsonSerializer.Deserialize<ScheduleResponse>(responseBody, _jsonOptions);
                    if (result != null)
                    {
                        // The pending result is cleared only after a parsed success. After a
                        // failed sync it stays on disk and is sent again next time.
                        if (!string.IsNullOrWhiteSpace(activationConfig.PendingCommandResultName))
                        {
                            activationConfig.ClearPendingCommandResult();
                            activationConfig.SaveToFile();
                        }

                        return result;
                    }

                    return new ScheduleResponse
                    {
                        Success = false,
                        Message = "Invalid device sync response from server"
                    };
                }

                // Non-404 error statuses return a failure with IsServerDown false.
                // GetSchedulesAsync passes that failure straight to its caller.
                return new ScheduleResponse
                {
                    Success = false,
                    Message = $"Device sync failed: {response.ReasonPhrase}",
                    IsServerDown = false
                };
            }
            catch (HttpRequestException httpEx)
            {
                await _logger.ErrorAsync("ClockingService", "Network error during device sync", httpEx);
                return new ScheduleResponse
                {
                    Success = false,
                    Message = "Unable to reach server for device sync.",
                    IsServerDown = true
                };
            }
            catch (TaskCanceledException timeoutEx)
            {
                await _logger.ErrorAsync("ClockingService", "Device sync timed out", timeoutEx);
                return new ScheduleResponse
                {
                    Success = false,
                    Message = "Server did not respond in time during device sync.",
                    IsServerDown = true
                };
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("ClockingService", "Unexpected error during device sync", ex);
                return new ScheduleResponse
                {
                    Success = false,
                    Message = $"Device sync error: {ex.Message}",
                    IsServerDown = true
                };
            }
        }

        /// <summary>
        /// Sends the pending command result on its own, without a schedule sync. It returns false
        /// and does nothing when the endpoint is not configured, no result is pending or no device
        /// id is available. Network, timeout and JSON errors return false, but other exception
        /// types reach the caller.
        /// </summary>
        public async Task<bool> SubmitPendingCommandResultAsync()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_serverConfig.DeviceCommandResultEndpoint))
                {
                    return false;
                }

                ActivationConfigurationModel activationConfig = ActivationConfigurationModel.LoadFromFile();
                if (string.IsNullOrWhiteSpace(activationConfig.PendingCommandResultName))
                {
                    return false;
                }

                // This may register the device as a side effect when no id is stored yet.
                string? deviceUniqueId = await EnsureDeviceRegistrationAsync();
                if (string.IsNullOrWhiteSpace(deviceUniqueId))
                {
                    return false;
                }

                string resultUrl = _serverConfig.BuildFullUrl(_serverConfig.DeviceCommandResultEndpoint);
                // Completion time is written in round-trip "O" format, or null when absent. Status
                // defaults to "success", and a blank message becomes null.
                var requestPayload = new Dictionary<string, object?>
                {
                    ["org_pin"] = _config.OrganizationPin,
                    ["device_unique_id"] = deviceUniqueId,
                    ["command_name"] = activationConfig.PendingCommandResultName.Trim(),
                    ["status"] = string.IsNullOrWhiteSpace(activationConfig.PendingCommandResultStatus)
                        ? "success"
                        : activationConfig.PendingCommandResultStatus.Trim(),
                    ["message"] = string.IsNullOrWhiteSpace(activationConfig.PendingCommandResultMessage)
                        ? null
                        : activationConfig.PendingCommandResultMessage.Trim(),
                    ["completed_at_utc"] = activationConfig.PendingCommandResultCompletedAt?.ToString("O"),
                    ["machine_name"] = Environment.MachineName,
                    ["app_name"] = _config.AppName,
                    ["app_version"] = _config.AppVersion
                };

                string requestJson = JsonSerializer.Serialize(requestPayload, _jsonOptions);
                using var content = new StringContent(requestJson, Encoding.UTF8, "application/json");

                await _logger.InfoAsync("ClockingService", $"Submitting backend command result immediately to: {resultUrl}");
                using var response = await _httpClient.PostAsync(resultUrl, content);
                string responseBody = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    await _logger.WarningAsync("ClockingService", $"Immediate command-result submission failed with status {response.StatusCode}: {responseBody}");
                    return false;
                }

                // The pending result is cleared and saved only after a 2xx reply. Any failure
                // leaves it in place, so a later sync can still carry it.
                activationConfig.ClearPendingCommandResult();
                activationConfig.SaveToFile();
                await _logger.InfoAsync("ClockingService", "Immediate backend command-result submission succeeded.");
                return true;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                // The response body is not parsed on this path. The JsonException case can come
                // only from serialising the request.
                await _logger.WarningAsync("ClockingService", $"Immediate backend command-result submission failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Submit clock-in or clock-out attempt to server
        /// </summary>
        public async Task<ApiResponse> SubmitClockingAsync(
            byte[] fingerprintTemplate,
            bool isClockIn)
        {
            // Sends one fingerprint scan to the clock-in or clock-out endpoint with Answered
            // false. The template bytes are sent as base64. The parsed reply may carry a question
            // that the caller answers through SubmitQuestionAnswerAsync or SubmitAnswerAsync.
            // Every failure path returns Status "error" with a message meant for display.
            try
            {
                // Select endpoint based on clock-in or clock-out
                string endpoint = isClockIn ? _serverConfig.ClockInEndpoint : _serverConfig.ClockOutEndpoint;
                string fullUrl = _serverConfig.BuildFullUrl(endpoint);
                
                // Logs the endpoint path, not the full URL, and never logs the template itself.
                await _logger.InfoAsync("ClockingService", $"Submitting {(isClockIn ? "clock-in" : "clock-out")} to {endpoint}");

                // Convert fingerprint to base64 string (not byte array)
                string fingerprintBase64 = Convert.ToBase64String(fingerprintTemplate);
                
                // Unified request format for both clock-in and clock-out
                var requestBody = new ClockRequest
                {
                    Isotemplatebase64 = fingerprintBase64,
                    OrgPin = _config.OrganizationPin,
                    In = isClockIn, // Explicitly true for clock-in, false for clock-out
                    Answered = false, // Initial scan - no question being answered
                    QuestionField = string.Empty
                };
                
                string jsonBody = JsonSerializer.Serialize(requestBody, _jsonOptions);
                var httpContent = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                
                await _logger.DebugAsync("ClockingService", $"Sending request body size: {jsonBody.Length} characters");
                await _logger.InfoAsync("ClockingService", $"Request data sent to {endpoint}");

                // The content objects created by this method and the two answer methods below are
                // not wrapped in using, unlike the device methods above.
                var response = await _httpClient.PostAsync(fullUrl, httpContent);
                await _logger.DebugAsync("ClockingService", $"Clock response status: {response.StatusCode}");

                var responseBody = await response.Content.ReadAsStringAsync();
                await _logger.InfoAsync("ClockingService", $"Response data received from {endpoint}: {responseBody}");

                // On success the reply must be valid JSON. A parse failure returns a generic error
                // rather than falling back to the raw body.
                if (response.IsSuccessStatusCode)
                {
                    // Try to parse JSON response
                    ApiResponse? result = null;
                    try
                    {
                        result = JsonSerializer.Deserialize<ApiResponse>(responseBody, _jsonOptions);
                    }
                    catch (JsonException jsonEx)
                    {
                        await _logger.ErrorAsync("ClockingService", $"Failed to parse response JSON: {jsonEx.Message}");
                        return new ApiResponse
                        {
                            Status = "error",
                            Message = "Invalid JSON response from server"
                        };
                    }

                    // A null result, from a body of "null", drops to the invalid-response error
                    // below.
                    if (result != null)
                    {
                        await _logger.InfoAsync("ClockingService", $"Unified clock response - Status: {result.EffectiveStatus}, Has Question: {result.HasInteractiveQuestion}");
                        
                        // Log question details if any
                        if (result.HasInteractiveQuestion)
                        {
                            await _logger.InfoAsync("ClockingService", $"Server returned a question: {result.Question?.QuestionText}");
                        }
                        
                        return result;
                    }
                    
                    return new ApiResponse
                    {
                        Status = "error",
                        Message = "Invalid response from clock server"
                    };
                }
                else
                {
                    await _logger.WarningAsync("ClockingService", $"Unified clock failed with status: {response.StatusCode}");

                    // Try to extract a readable error message from the response body
                    string displayMessage = response.ReasonPhrase ?? "Unknown error";
                    // On error statuses, the reason phrase is the default message. A non-blank
                    // "message" string in the body replaces it; otherwise a non-blank "html"
                    // string is used after its tags are stripped.
                    if (!string.IsNullOrWhiteSpace(responseBody))
                    {
                        try
                        {
                            // The bare catch below also covers a non-string "message" or "html"
                            // value, whose GetString call throws, and a body that is not JSON. In
                            // those cases the reason phrase is kept.
                            using var errJson = System.Text.Json.JsonDocument.Parse(responseBody);
                            if (errJson.RootElement.TryGetProperty("message", out var msgProp) &&
                                !string.IsNullOrWhiteSpace(msgProp.GetString()))
                            {
                                displayMessage = msgProp.GetString()!;
                            }
                            else if (errJson.RootElement.TryGetProperty("html", out var htmlProp))
                            {
                                string? html = htmlProp.GetString();
                                // Tag stripping example: "<p>Card <b>not</b> found</p>" becomes
                                // "Card not found". Entities such as &amp; are left as they are.
                                if (!string.IsNullOrWhiteSpace(html))
                                {
                                    // Strip HTML tags to get plain message text
                                    displayMessage = System.Text.RegularExpressions.Regex.Replace(html, "<[^>]+>", "").Trim();
                                }
                            }
                        }
                        catch { /* keep ReasonPhrase as fallback */ }
                    }

                    await _logger.DebugAsync("ClockingService", $"Error response body: {responseBody}");
                    return new ApiResponse
                    {
                        Status = "error",
                        Message = displayMessage
                    };
                }
            }
            catch (HttpRequestException httpEx)
            {
                await _logger.ErrorAsync("ClockingService", $"Network error during unified clock request", httpEx);
                return new ApiResponse
                {
                    Status = "error",
                    Message = "Unable to reach clocking server. Please check network connection."
                };
            }
            catch (TaskCanceledException timeoutEx)
            {
                await _logger.ErrorAsync("ClockingService", $"Unified clock request timed out", timeoutEx);
                return new ApiResponse
                {
                    Status = "error",
                    Message = "Clocking server did not respond in time."
                };
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("ClockingService", $"Unexpected error during unified clock request", ex);
                return new ApiResponse
                {
                    Status = "error",
                    Message = $"Clock error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Submit answer to server question
        /// </summary>
        public async Task<ApiResponse> SubmitAnswerAsync(
            string answerUrl,
            string responseValue)
        {
            // Posts a single "response" field to a URL supplied by the caller, such as one taken
            // from a question the server returned. The reply is handled like a clock reply. A
            // blank answer is rejected before any request is made.
            try
            {
                if (string.IsNullOrWhiteSpace(responseValue))
                {
                    return new ApiResponse
                    {
                        Status = "error",
                        Message = "Answer submission failed: selected response value is empty"
                    };
                }

                await _logger.InfoAsync("ClockingService", $"Submitting answer to server question - Response value: {responseValue}");
                await _logger.InfoAsync("ClockingService", $"Sending answer request to: {answerUrl}");
                
                // Serialised with default options, so the property name stays "response" as
                // written.
                var payload = new { response = responseValue };
                string jsonBody = JsonSerializer.Serialize(payload);
                var httpContent = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                
                await _logger.DebugAsync("ClockingService", $"Answer request body: {jsonBody}");

                var response = await _httpClient.PostAsync(answerUrl, httpContent);
                await _logger.DebugAsync("ClockingService", $"Answer response status: {response.StatusCode}");

                var responseBody = await response.Content.ReadAsStringAsync();
                await _logger.InfoAsync("ClockingService", $"Answer response data: {responseBody}");

                if (response.IsSuccessStatusCode)
                {
                    ApiResponse? result = null;
                    try
                    {
                        result = JsonSerializer.Deserialize<ApiResponse>(responseBody, _jsonOptions);
                    }
                    catch (JsonException jsonEx)
                    {
                        await _logger.ErrorAsync("ClockingService", $"Failed to parse answer response JSON: {jsonEx.Message}");
                        return new ApiResponse
                        {
                            Status = "error",
                            Message = "Invalid JSON response from answer server"
                        };
                    }

                    // The reply may hold a follow-up question. The caller has to check it and
                    // answer again.
                    if (result != null)
                    {
                        await _logger.InfoAsync("ClockingService", $"Answer response - Status: {result.EffectiveStatus}, Has Question: {result.HasInteractiveQuestion}");
                        
                        // Log follow-up question if any
                        if (result.HasInteractiveQuestion)
                        {
                            await _logger.InfoAsync("ClockingService", $"Server asked a follow-up question: {result.Question?.QuestionText}");
                        }
                        
                        return result;
                    }
                    
                    return new ApiResponse
                    {
                        Status = "error",
                        Message = "Invalid response from answer server"
                    };
                }
                else
                {
                    await _logger.WarningAsync("ClockingService", $"Answer submission failed with status: {response.StatusCode}");
                    // The error body is not inspected here, unlike in SubmitClockingAsync. Only
                    // the reason phrase is reported.
                    return new ApiResponse
                    {
                        Status = "error",
                        Message = $"Answer submission failed: {response.ReasonPhrase}"
                    };
                }
            }
            catch (HttpRequestException httpEx)
            {
                await _logger.ErrorAsync("ClockingService", $"Network error during answer submission", httpEx);
                return new ApiResponse
                {
                    Status = "error",
                    Message = "Unable to reach server for answer submission."
                };
            }
            catch (TaskCanceledException timeoutEx)
            {
                await _logger.ErrorAsync("ClockingService", $"Answer submission timed out", timeoutEx);
                return new ApiResponse
                {
                    Status = "error",
                    Message = "Server did not respond to answer in time."
                };
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("ClockingService", $"Unexpected error during answer submission", ex);
                return new ApiResponse
                {
                    Status = "error",
                    Message = $"Answer submission error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Submit answer using production server format (Isotemplatebase64, answered=true, question, response as boolean).
        /// Used when the server returns a fresh UID template along with the question data.
        /// </summary>
        public async Task<ApiResponse> SubmitQuestionAnswerAsync(
            string uidIsotemplate,
            string questionText,
            bool responseValue,
            bool isClockIn)
        {
            // Re-posts to the same clock-in or clock-out endpoint with Answered true, the question
            // text and a boolean response. The template string is sent exactly as received and is
            // not re-encoded. As in the other clock calls, the reply may contain another question.
            try
            {
                await _logger.InfoAsync("ClockingService", $"Submitting question answer (production format) - Response: {responseValue}");

                string endpoint = isClockIn ? _serverConfig.ClockInEndpoint : _serverConfig.ClockOutEndpoint;
                string fullUrl = _serverConfig.BuildFullUrl(endpoint);

                // isClockIn must match the original scan, because it picks both the endpoint and
                // the In flag.
                var requestBody = new ClockRequest
                {
                    Isotemplatebase64 = uidIsotemplate,
                    OrgPin = _config.OrganizationPin,
                    In = isClockIn,
                    Answered = true,
                    QuestionField = questionText,
                    ResponseField = responseValue
                };

                string requestJson = JsonSerializer.Serialize(requestBody, _jsonOptions);
                await _logger.InfoAsync("ClockingService", $"Question answer request data sent to {endpoint}");

                var content = new StringContent(requestJson, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(fullUrl, content);

                await _logger.DebugAsync("ClockingService", $"Question answer response status: {response.StatusCode}");
                string responseBody = await response.Content.ReadAsStringAsync();
                await _logger.InfoAsync("ClockingService", $"Question answer response data: {responseBody}");

                if (response.IsSuccessStatusCode)
                {
                    ApiResponse? result = null;
                    try
                    {
                        result = JsonSerializer.Deserialize<ApiResponse>(responseBody, _jsonOptions);
                    }
                    catch (JsonException ex)
                    {
                        await _logger.ErrorAsync("ClockingService", $"Failed to parse question answer response JSON: {ex.Message}");
                        return new ApiResponse { Status = "error", Message = "Invalid JSON response from server after answering question" };
                    }

                    if (result != null)
                    {
                        await _logger.InfoAsync("ClockingService", $"Question answer result - Status: {result.EffectiveStatus}, " +
                            $"Has Follow-up: {result.HasInteractiveQuestion}");
                        return result;
                    }

                    return new ApiResponse { Status = "error", Message = "Invalid response from server after answering question" };
                }

                // As with SubmitAnswerAsync, only the reason phrase is reported on error statuses;
                // the body is ignored.
                await _logger.WarningAsync("ClockingService", $"Question answer failed with status: {response.StatusCode}");
                return new ApiResponse
                {
                    Status = "error",
                    Message = $"Answer submission failed: {response.ReasonPhrase}"
                };
            }
            catch (HttpRequestException httpEx)
            {
                await _logger.ErrorAsync("ClockingService", "Network error during question answer", httpEx);
                return new ApiResponse { Status = "error", Message = "Unable to reach server for answer submission." };
            }
            catch (TaskCanceledException timeoutEx)
            {
                await _logger.ErrorAsync("ClockingService", "Question answer timed out", timeoutEx);
                return new ApiResponse { Status = "error", Message = "Server did not respond to answer in time." };
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("ClockingService", "Unexpected error during question answer", ex);
                return new ApiResponse { Status = "error", Message = $"Answer submission error: {ex.Message}" };
            }
        }

        /// <summary>
        /// Refresh configuration and update HTTP client accordingly
        /// </summary>
        public void RefreshConfiguration()
        {
            // Reloads the server settings and replaces the shared client so new URLs and timeouts
            // take effect. An HttpClient's Timeout cannot be changed once it has sent a request,
            // which is why a new client is built instead of editing the old one.
            _serverConfig = ServerConfigurationModel.LoadFromFile();
            
            // Update timeout from refreshed configuration, capped at 30 seconds
            // with a 15-second default when none is configured.
            int configuredTimeout = _serverConfig.ConnectionTimeoutSeconds > 0
                ? Math.Min(_serverConfig.ConnectionTimeoutSeconds, 30)
                : 15;

            // The new client is built and assigned before the old one is disposed. Calls that
            // start after the swap use the new client.
            var oldClient = _httpClient;
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(configuredTimeout)
            };
            
            // Re-add user agent
            _httpClient.DefaultRequestHeaders.Add("User-Agent",
                $"{_config.AppName}/{_config.AppVersion}");
            
            // Dispose old client
            oldClient?.Dispose();
            
            // Blocks until the log write finishes, as in the constructor.
            _logger.InfoAsync("ClockingService", 
                $"Configuration reloaded - Base URL: {_serverConfig.BaseApiUrl}, Timeout: {configuredTimeout}s").Wait();
        }

        /// <summary>
        /// Quick check if server is reachable (for fast offline fallback)
        /// </summary>
        public async Task<bool> ProbeServerAsync()
        {
            // Returns true as soon as response headers arrive from the schedule endpoint, whatever
            // the status code, so a 500 still counts as reachable. It returns false on any
            // exception.
            try
            {
                // Use a simple GET to a known endpoint with quick timeout
                string testUrl = _serverConfig.BuildFullUrl(_serverConfig.ScheduleEndpoint);
                // The two-second token and the client's own timeout both apply, and whichever runs
                // out first cancels the request.
                using var probeCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(2));
                // Reading only the headers avoids downloading the schedule body. Disposing the
                // response then releases the connection.
                using var response = await _httpClient.GetAsync(testUrl, HttpCompletionOption.ResponseHeadersRead, probeCts.Token);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Dispose()
        {
            // Disposes only the current client. Clients replaced earlier were already disposed by
            // RefreshConfiguration.
            _httpClient?.Dispose();
            _logger.InfoAsync("ClockingService", "Clocking service disposed").Wait();
        }
    }
}
