/*
 * Sends user administration requests to a remote HTTP server: enrollment, update, deletion, paged
 * listing and a connection check. The constructor loads server settings from file, optionally
 * overrides the organization PIN, and builds one HttpClient that every request method shares;
 * RefreshConfiguration later replaces both the settings and the client. Enrollment validates its
 * input, reduces the phone number to digits, and posts three base64 fingerprint templates. It then
 * reads the body once and decides success from both the status code and a JSON "background" flag.
 * The request methods catch exceptions and report failure through result objects or false. The two
 * sealed classes at the end describe download progress and update handoff outcomes and are not
 * used by AdminService itself.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using NorviVik.Models;

namespace NorviVik.Services
{
    /// <summary>
    /// Administrative service for managing user enrollment and authentication
    /// </summary>
    public class AdminService : IDisposable
    {
        /// <summary>
        /// Not readonly because RefreshConfiguration swaps in a new client. Dispose releases
        /// whichever instance is current at that moment.
        /// </summary>
        private HttpClient _httpClient;
        /// <summary>
        /// Supplies the organization PIN, base URL, endpoints and timeout, and receives the outcome
        /// of TestConnectionAsync. RefreshConfiguration reloads it from file, so a PIN given to the
        /// constructor is not reapplied after a refresh.
        /// </summary>
        private ServerConfigurationModel _serverConfig;
        private readonly LoggerService _logger;
        /// <summary>
        /// camelCase names with nulls skipped. Used by UpdateUserAsync and GetUsersAsync; the
        /// enrollment payload is serialized without these options.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;

        /// <summary>
        /// A null, empty or whitespace organizationPin keeps whatever PIN the settings file holds.
        /// </summary>
        public AdminService(string organizationPin)
        {
            _logger = LoggerService.Instance;
            
            // Load configuration from settings file
            _serverConfig = ServerConfigurationModel.LoadFromFile();
            
            // Override organization PIN if provided directly
            if (!string.IsNullOrWhiteSpace(organizationPin))
            {
                // The override only changes the in-memory configuration object loaded just above.
                _serverConfig.OrganizationPin = organizationPin;
            }
            
            // Create HTTP client with configured timeout (capped at 30 seconds)
            var timeoutSeconds = _serverConfig.ConnectionTimeoutSeconds > 0 
                ? Math.Min(_serverConfig.ConnectionTimeoutSeconds, 30)
                : 15;
            // Worked values: a configured 60 becomes 30, 20 stays 20, and 0 or any negative value
            // falls back to 15 seconds. RefreshConfiguration repeats the same rule.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            // AppConfiguration is created only to read the version for this header.
            // RefreshConfiguration sets the identical header on its new client, so the two must
            // stay in step.
            _httpClient.DefaultRequestHeaders.Add("User-Agent", $"AldeRo-BioGate/{new AppConfiguration().AppVersion}");
            
            // Configure JSON serialization options
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            };
        }

        #region User Management

        /// <summary>
        /// Enroll a new user in the system
        /// </summary>
        public async Task<AdminOperationResult> EnrollUserAsync(UserEnrollmentData enrollmentData)
        {
            try
            {
                // A null enrollmentData throws here, and the outer catch turns that into an
                // "Enrollment error" result.
                await _logger.InfoAsync("AdminService", $"Enrolling new user: {enrollmentData.UserId} (Phone: {enrollmentData.PhoneNumber})");

                // Validate required fields
                if (string.IsNullOrWhiteSpace(enrollmentData.PhoneNumber))
                {
                    // Checks run in a fixed order (phone, organization ID, then the three
                    // templates), and the first failure returns. The caller therefore sees only
                    // one message at a time.
                    return new AdminOperationResult 
                    { 
                        Success = false, 
                        Message = "Phone number is required for enrollment" 
                    };
                }

                // OrganizationId is only checked for presence. The payload identifies the
                // organization by the configured PIN instead.
                if (string.IsNullOrWhiteSpace(enrollmentData.OrganizationId))
                {
                    return new AdminOperationResult 
                    { 
                        Success = false, 
                        Message = "Organization ID is required for enrollment" 
                    };
                }

                // Validate all three fingerprint scans have been provided
                if (enrollmentData.FingerprintTemplate == null || enrollmentData.FingerprintTemplate.Length == 0)
                {
                    return new AdminOperationResult
                    {
                        Success = false,
                        Message = "Fingerprint data is required for enrollment"
                    };
                }

                // An empty array counts as missing, just like null, for each of the three scans.
                if (enrollmentData.VerificationTemplate == null || enrollmentData.VerificationTemplate.Length == 0)
                {
                    return new AdminOperationResult
                    {
                        Success = false,
                        Message = "Second fingerprint scan (f2) is required for enrollment"
                    };
                }

                if (enrollmentData.ThirdTemplate == null || enrollmentData.ThirdTemplate.Length == 0)
                {
                    return new AdminOperationResult
                    {
                        Success = false,
                        Message = "Third fingerprint scan (f3) is required for enrollment"
                    };
                }

                // Strip all formatting from the phone number, keeping digits only
                string sanitizedPhoneNumber = SanitizePhoneNumber(enrollmentData.PhoneNumber);
                
                // Example: "+1 (555) 010-0199" becomes "15550100199". The leading plus sign is
                // dropped along with the other punctuation.
                await _logger.DebugAsync("AdminService", $"Phone number sanitized: {enrollmentData.PhoneNumber} → {sanitizedPhoneNumber}");

                // Reject phone numbers that contain no digits at all
                if (string.IsNullOrEmpty(sanitizedPhoneNumber))
                {
                    // Reached when the input had text but no digits, for example "N/A" sanitizes
                    // to an empty string.
                    await _logger.WarningAsync("AdminService", $"Phone number '{enrollmentData.PhoneNumber}' contains no digits after sanitization — enrollment rejected");
                    return new AdminOperationResult
                    {
                        Success = false,
                        Message = "Phone number must contain at least one digit. Please re-enter the phone number using digits only."
                    };
                }

                // Prepare request payload.
                // Send all three scans in the requested order: f1, f2, f3.
                var request = new
                {
                    OrganizationPin = _serverConfig.OrganizationPin,
                    PhoneNumber = sanitizedPhoneNumber,
                    f1 = new { template = Convert.ToBase64String(enrollmentData.FingerprintTemplate), quality = enrollmentData.FirstTemplateQuality },
                    f2 = new { template = Convert.ToBase64String(enrollmentData.VerificationTemplate), quality = enrollmentData.SecondTemplateQuality },
                    f3 = new { template = Convert.ToBase64String(enrollmentData.ThirdTemplate), quality = enrollmentData.ThirdTemplateQuality }
                };

                // Send request
                var url = _serverConfig.BuildFullUrl(_serverConfig.EnrollmentEndpoint);
                await _logger.DebugAsync("AdminService", $"Sending enrollment request to: {url}");

                // Uses default serializer options, so the property names go out exactly as
                // declared: OrganizationPin, PhoneNumber and f1 to f3, each holding template and
                // quality. A null PIN is written as null rather than skipped.
                var jsonContent = JsonSerializer.Serialize(request);
                var httpContent = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                await _logger.DebugAsync("AdminService", $"Request body size: {jsonContent.Length} characters");

                // Declared outside the try so the code after the catch blocks can use it; both
                // catch blocks return early.
                HttpResponseMessage response;
                try
                {
                    await _logger.DebugAsync("AdminService", $"Executing HTTP POST request...");
                    // A client timeout surfaces as TaskCanceledException. Other failures, such as
                    // a malformed URL, are not caught by the two handlers below and fall through
                    // to the outer catch.
                    response = await _httpClient.PostAsync(url, httpContent);
                    await _logger.DebugAsync("AdminService", $"Received HTTP response with status code: {(int)response.StatusCode} {response.StatusCode}");
                }
                catch (TaskCanceledException timeoutEx)
                {
                    // Covers both the HttpClient.Timeout expiry and explicit cancellation, since
                    // both raise the same exception type.
                    await _logger.ErrorAsync("AdminService", "Enrollment request timed out or was cancelled", timeoutEx);
                    return new AdminOperationResult
                    {
                        Success = false,
                        Message = "Request timed out. The server may be slow or unreachable. Please try again."
                    };
                }
                catch (HttpRequestException networkEx)
                {
                    // Raised for connection-level failures such as DNS or refused connections.
                    // HTTP error status codes do not throw here.
                    await _logger.ErrorAsync("AdminService", "Network error during enrollment request", networkEx);
                    return new AdminOperationResult
                    {
                        Success = false,
                        Message = "Network error: Unable to reach the server. Please check your connection."
                    };
                }

                // Read the response content once before branching so we can inspect it
                // (JSON "background":"red" and HTTP error paths both need it)
                string rawResponseContent = string.Empty;
                // If reading fails, rawResponseContent stays empty. The outcome then rests on the
                // status code alone, and the default failure message is used.
                try
                {
                    rawResponseContent = await response.Content.ReadAsStringAsync();
                    await _logger.DebugAsync("AdminService", $"Raw response content length: {rawResponseContent.Length} bytes");

                    // Bodies longer than 1000 characters are only reported by length, which keeps
                    // large responses out of the log.
                    if (!string.IsNullOrWhiteSpace(rawResponseContent) && rawResponseContent.Length <= 1000) // Only log small responses
                    {
                        await _logger.DebugAsync("AdminService", $"Raw response content: {rawResponseContent}");
                    }
                }
                catch (Exception readEx)
                {
                    await _logger.ErrorAsync("AdminService", "Could not read response content", readEx);
                }

                // Detect server-side JSON background hint (e.g. "background: 'red'")
                bool isRedBackground = false;
                // A body that is not JSON only leaves the flag false. Only a string "background"
                // equal to red, in any letter case, sets it.
                if (!string.IsNullOrWhiteSpace(rawResponseContent))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(rawResponseContent);
                        if (doc.RootElement.TryGetProperty("background", out var bgProp) &&
                            string.Equals(bgProp.GetString(), "red", StringComparison.OrdinalIgnoreCase))
                        {
                            isRedBackground = true;
                        }
                    }
                    catch (JsonException) { /* not JSON or no "background" key – ignore */ }
                }

                // Both conditions must hold. Example: HTTP 200 with
                // {"background":"red","error":"x"} goes to the failure branch and yields
                // "Enrollment failed: x".
                if (response.IsSuccessStatusCode && !isRedBackground)
                {
                    // RecordId echoes the caller's UserId. No identifier is read from the server
                    // response.
                    await _logger.InfoAsync("AdminService", $"User enrolled successfully: {enrollmentData.UserId}");
                    return new AdminOperationResult
                    {
                        Success = true,
                        Message = $"User '{enrollmentData.UserId}' enrolled successfully",
                        RecordId = enrollmentData.UserId
                    };
                }
                else
                {
                    await _logger.WarningAsync("AdminService", $"Enrollment failed with status {(int)response.StatusCode} {response.StatusCode}");

                    if (!string.IsNullOrWhiteSpace(rawResponseContent))
                    {
                        await _logger.DebugAsync("AdminService", $"Error response body: {rawResponseContent}");
                    }

                    // Build a friendly failure message from the already-read content
                    string failureMessage = "Enrollment failed: " + (response.ReasonPhrase ?? response.StatusCode.ToString());

                    // Message precedence: a JSON "error" property, then a "message" property, then
                    // a short non-JSON body. If none of these applies, the default built from
                    // ReasonPhrase (or the status code name) remains.
                    if (!string.IsNullOrWhiteSpace(rawResponseContent))
                    {
                        string? serverError = null;
                        try
                        {
                            using var doc = JsonDocument.Parse(rawResponseContent);
                            // A non-string "error" value, such as an object, is kept as its raw
                            // JSON text, so structured errors still reach the message.
                            if (doc.RootElement.TryGetProperty("error", out var errProp))
                            {
                                serverError = errProp.ValueKind == JsonValueKind.String
                                    ? errProp.GetString()
                                    : errProp.GetRawText();
                            }
                            else if (doc.RootElement.TryGetProperty("message", out var msgProp))
                            {
                                serverError = msgProp.ValueKind == JsonValueKind.String
                                    ? msgProp.GetString()
                                    : msgProp.GetRawText();
                            }
                        }
                        catch (JsonException)
                        {
                            // Response was not JSON — only include if reasonably short
                            if (rawResponseContent.Length <= 300)
                            {
                                // Longer non-JSON bodies, for example a full HTML error page, are
                                // ignored and the default message stays.
                                serverError = rawResponseContent.Trim();
                            }
                        }

                        // A whitespace-only server error is treated as absent and keeps the
                        // default message.
                        if (!string.IsNullOrWhiteSpace(serverError))
                        {
                            // Detect "person already registered" error and surface a clear, actionable message
                            if (serverError.Contains("already registered", StringComparison.OrdinalIgnoreCase))
                            {
                                failureMessage = "This person already has fingerprints registered on the server (possibly from a different device). " +
                                                  "The existing records must be deleted from the Kollelsys admin portal before re-enrolling on this kiosk.";

                                await _logger.WarningAsync("AdminService",
                                    $"Enrollment blocked: server already has fingerprint data for this phone number. " +
                                    $"The organization admin must delete the existing record from the Kollelsys portal, then re-enroll the user through this kiosk.");
                            }
                            else
                            {
                                failureMessage = $"Enrollment failed: {serverError}";
                            }
                        }
                    }

                    return new AdminOperationResult
                    {
                        Success = false,
                        Message = failureMessage
                    };
                }
            }
            catch (Exception ex)
            {
                // Catches everything not handled above, including null input, URL building and
                // serialization errors. The exception message is passed straight to the caller.
                await _logger.ErrorAsync("AdminService", "Error during user enrollment", ex);
                return new AdminOperationResult
                {
                    Success = false,
                    Message = $"Enrollment error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Update an existing user
        /// </summary>
        public async Task<AdminOperationResult> UpdateUserAsync(ManagedUser user)
        {
            try
            {
                await _logger.InfoAsync("AdminService", $"Updating user: {user.UserId} ({user.FullName})");

                // Enum fields are sent by name via ToString. lastModified comes from the local UTC
                // clock, and any null field is omitted because of WhenWritingNull.
                var updateData = new
                {
                    userId = user.UserId,
                    fullName = user.FullName,
                    department = user.Department,
                    role = user.Role.ToString(),
                    status = user.Status.ToString(),
                    email = user.Email,
                    collegeId = user.CollegeId,
                    organizationPin = _serverConfig.OrganizationPin,
                    lastModified = DateTime.UtcNow
                };

                // The user ID is placed into the path as-is, without escaping.
                var url = _serverConfig.BuildFullUrl($"{_serverConfig.UserManagementEndpoint}/{user.UserId}");
                // Uses the shared options, so the anonymous object's property names go out exactly
                // as written.
                var response = await _httpClient.PutAsJsonAsync(url, updateData, _jsonOptions);
                
                if (response.IsSuccessStatusCode)
                {
                    await _logger.InfoAsync("AdminService", $"User updated successfully: {user.UserId}");
                    return new AdminOperationResult
                    {
                        Success = true,
                        Message = $"User '{user.FullName}' updated successfully"
                    };
                }
                else
                {
                    // The server's error body is only logged; the caller sees just the
                    // ReasonPhrase.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    await _logger.WarningAsync("AdminService", $"Update failed: {response.StatusCode} - {errorContent}");
                    
                    return new AdminOperationResult
                    {
                        Success = false,
                        Message = $"Update failed: {response.ReasonPhrase}"
                    };
                }
            }
            catch (HttpRequestException ex)
            {
                // Only connection failures get the generic network message. A timeout throws
                // TaskCanceledException instead, which falls to the next catch and reports its own
                // message.
                await _logger.ErrorAsync("AdminService", "Network error during user update", ex);
                return new AdminOperationResult
                {
                    Success = false,
                    Message = "Network error: Unable to reach the server."
                };
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("AdminService", "Error during user update", ex);
                return new AdminOperationResult
                {
                    Success = false,
                    Message = $"Update error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Delete a user from the system
        /// </summary>
        public async Task<AdminOperationResult> DeleteUserAsync(string userId)
        {
            try
            {
                await _logger.InfoAsync("AdminService", $"Deleting user: {userId}");

                // DELETE carries no body, so the PIN travels as a query parameter. The user ID and
                // the PIN are inserted without escaping.
                var url = _serverConfig.BuildFullUrl($"{_serverConfig.UserManagementEndpoint}/{userId}?organizationPin={_serverConfig.OrganizationPin}");
                var response = await _httpClient.DeleteAsync(url);
                
                if (response.IsSuccessStatusCode)
                {
                    await _logger.InfoAsync("AdminService", $"User deleted successfully: {userId}");
                    return new AdminOperationResult
                    {
                        Success = true,
                        Message = "User deleted successfully"
                    };
                }
                else
                {
                    // As in UpdateUserAsync, the error body is logged and the caller gets only the
                    // ReasonPhrase.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    await _logger.WarningAsync("AdminService", $"Delete failed: {response.StatusCode} - {errorContent}");
                    
                    return new AdminOperationResult
                    {
                        Success = false,
                        Message = $"Delete failed: {response.ReasonPhrase}"
                    };
                }
            }
            catch (HttpRequestException ex)
            {
                await _logger.ErrorAsync("AdminService", "Network error during user deletion", ex);
                return new AdminOperationResult
                {
                    Success = false,
                    Message = "Network error: Unable to reach the server."
                };
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("AdminService", "Error during user deletion", ex);
                return new AdminOperationResult
                {
                    Success = false,
                    Message = $"Delete error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Get list of users with optional filtering
        /// </summary>
        public async Task<UserListResult> GetUsersAsync(
            UserStatus? statusFilter = null, 
            string? departmentFilter = null,
            string? searchQuery = null,
            int page = 1, 
            int pageSize = 10)
        {
            try
            {
                await _logger.DebugAsync("AdminService", "Fetching user list...");

                // page and pageSize are passed through without range checks. Example: page 2 with
                // department "R&D" gives "organizationPin=…&page=2&pageSize=10&department=R%26D".
                var queryParams = new List<string>
                {
                    $"organizationPin={_serverConfig.OrganizationPin}",
                    $"page={page}",
                    $"pageSize={pageSize}"
                };

                // The status filter is sent as the enum member name.
                if (statusFilter.HasValue)
                    queryParams.Add($"status={statusFilter.Value}");

                // "All Departments" acts as a sentinel meaning no department filter.
                if (!string.IsNullOrWhiteSpace(departmentFilter) && departmentFilter != "All Departments")
                    queryParams.Add($"department={Uri.EscapeDataString(departmentFilter)}");

                if (!string.IsNullOrWhiteSpace(searchQuery))
                    queryParams.Add($"search={Uri.EscapeDataString(searchQuery)}");

                var queryString = string.Join("&", queryParams);
                var url = _serverConfig.BuildFullUrl($"{_serverConfig.UserManagementEndpoint}?{queryString}");

                var response = await _httpClient.GetAsync(url);
                
                if (response.IsSuccessStatusCode)
                {
                    // A JSON literal null yields a default UserListResult, which reports success
                    // with an empty list. A body that cannot be parsed throws and lands in the
                    // catch with Success false.
                    var responseData = await response.Content.ReadFromJsonAsync<UserListResult>(_jsonOptions);
                    return responseData ?? new UserListResult();
                }
                else
                {
                    await _logger.WarningAsync("AdminService", $"Failed to fetch users: {response.StatusCode}");
                    return new UserListResult 
                    { 
                        Success = false, 
                        Message = "Failed to fetch users" 
                    };
                }
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("AdminService", "Error fetching user list", ex);
                return new UserListResult 
                { 
                    Success = false, 
                    Message = ex.Message 
                };
            }
        }

        #endregion

        #region Connection Testing
        
        /// <summary>
        /// Test connection to the admin server
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            try
            {
                await _logger.InfoAsync("AdminService", $"Testing connection to: {_serverConfig.BaseApiUrl}");

                // Only wait for the response headers, not the body
                using var response = await _httpClient.GetAsync(_serverConfig.BaseApiUrl, HttpCompletionOption.ResponseHeadersRead);

                // Only 2xx counts as success. A reachable server that returns 404 for the base URL
                // still records a failed test.
                bool success = response.IsSuccessStatusCode;
                _serverConfig.LastConnectionTestSucceeded = success;
                _serverConfig.LastConnectionTestTime = DateTime.UtcNow;

                await _logger.InfoAsync("AdminService", $"Connection test result: {(success ? "SUCCESS" : "FAILED")}");
                return success;
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("AdminService", "Connection test failed", ex);
                // An exception, including a timeout, records a failed test with the current time,
                // the same as a non-success status does.
                _serverConfig.LastConnectionTestSucceeded = false;
                _serverConfig.LastConnectionTestTime = DateTime.UtcNow;
                return false;
            }
        }

        #endregion

        #region Configuration and Management

        /// <summary>
        /// Refresh service configuration from settings file
        /// </summary>
        public void RefreshConfiguration()
        {
            // Replaces the whole configuration object, which drops a PIN passed to the constructor
            // and any recorded connection test result held on the old object.
            _serverConfig = ServerConfigurationModel.LoadFromFile();
            
            // Timeout is capped at 30 seconds
            var timeoutSeconds = _serverConfig.ConnectionTimeoutSeconds > 0 
                ? Math.Min(_serverConfig.ConnectionTimeoutSeconds, 30)
                : 15;
            
            // Recreate HTTP client with new timeout
            var oldClient = _httpClient;
            // The new client is fully built before the field changes, using the same timeout rule
            // and User-Agent as the constructor.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            _httpClient.DefaultRequestHeaders.Add("User-Agent", $"AldeRo-BioGate/{new AppConfiguration().AppVersion}");
            // The old client is disposed only after the swap, so the field never refers to a
            // disposed client.
            oldClient?.Dispose();
        }

        #endregion

        #region Enrollment Validation

        /// <summary>
        /// Sanitize phone number for server validation.
        /// Strips everything except digits (removing spaces, dashes, plus signs, parentheses).
        /// </summary>
        private string SanitizePhoneNumber(string phoneNumber)
        {
            // Example: "(212) 555-0147" becomes "2125550147". char.IsDigit also accepts decimal
            // digits from other scripts, so those are kept as well.
            if (string.IsNullOrWhiteSpace(phoneNumber))
                return string.Empty;

            var sb = new StringBuilder();
            foreach (char c in phoneNumber)
            {
                if (char.IsDigit(c))
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        #endregion

        /// <summary>
        /// Only the current HttpClient is released. The logger is a shared instance and is left
        /// alone.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }

    /// <summary>
    /// Result of an admin operation
    /// </summary>
    public class AdminOperationResult
    {
        /// <summary>
        /// Set true only on success paths. Every failure path in AdminService leaves it false with
        /// a readable Message.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Filled only by a successful enrollment, with the caller's UserId.
        /// </summary>
        public string? RecordId { get; set; }
    }

    /// <summary>
    /// Result of a user list query
    /// </summary>
    public class UserListResult
    {
        /// <summary>
        /// Defaults to true, so a deserialized server response without a success field counts as
        /// successful.
        /// </summary>
        public bool Success { get; set; } = true;
        public string? Message { get; set; }
        public List<ManagedUser> Users { get; set; } = new();
        public int TotalCount { get; set; }
        /// <summary>
        /// CurrentPage and TotalPages default to 1, so an empty result still describes a single
        /// page.
        /// </summary>
        public int CurrentPage { get; set; } = 1;
        public int TotalPages { get; set; } = 1;
    }

    /// <summary>
    /// Download progress update for update UI
    /// </summary>
    public sealed class DownloadProgressUpdate
    {
        public string Stage { get; init; } = string.Empty;
        public long BytesDownloaded { get; init; }
        /// <summary>
        /// Nullable so progress can be reported when the total length is unknown. In that case
        /// Percent may also be null.
        /// </summary>
        public long? TotalBytes { get; init; }
        public int? Percent { get; init; }
    }

    /// <summary>
    /// Result returned after sending update handoff command to watchdog
    /// </summary>
    public sealed class UpdateHandoffResult
    {
        public string Status { get; init; } = string.Empty;
        public string Message { get; init; } = string.Empty;
        public int ExitCode { get; init; }
        public DateTime CompletedAtUtc { get; init; }
        /// <summary>
        /// Defaults to install_update when no command name is set.
        /// </summary>
        public string CommandName { get; init; } = "install_update";
    }
}
