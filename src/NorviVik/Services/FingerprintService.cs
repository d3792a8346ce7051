/*
 * Drives a SecuGen fingerprint scanner through one SDK manager object, from opening the device to
 * turning a finger press into a trimmed ISO 19794-2 template. InitializeDeviceAsync must succeed
 * before capture. It reads the image size, sets the template format and sizes the template buffer,
 * which CaptureFingerprintAsync then uses. Capture polls the scanner until one of four things
 * happens: a good enough image yields a template, the token is cancelled, the configured timeout
 * passes, or five hardware errors occur in a row. The shared _isDeviceOpen flag gates every
 * operation. Capture, VerifyConnectionAsync and failed initialization clear it, so the caller must
 * initialize again after a disconnect.
 */
using System;
using System.Threading.Tasks;
using System.Text;
using SecuGen.FDxSDKPro.Windows;
using NorviVik.Models;

namespace NorviVik.Services
{
    /// <summary>
    /// Manages SecuGen FDxSDKPro fingerprint scanner operations
    /// </summary>
    public class FingerprintService : IDisposable
    {
        /// <summary>
        /// Null when the SDK object could not be built; every public method checks for this and
        /// fails quietly instead of throwing.
        /// </summary>
        private readonly SGFingerPrintManager _fingerprintManager;
        /// <summary>
        /// Set only when GetDeviceInfo succeeds; the capture buffer holds one byte per pixel, so a
        /// 260x300 device gives a 78,000-byte image buffer.
        /// </summary>
        private int _imageWidth;
        private int _imageHeight;
        /// <summary>
        /// True only after initialization fully succeeds; cleared by any failed verify, five
        /// consecutive capture errors, an initialization exception or disposal.
        /// </summary>
        private bool _isDeviceOpen;
        /// <summary>
        /// Set to DEV_AUTO before Init; capture compares it against DEV_SG400 to choose which
        /// quality call to use.
        /// </summary>
        private SGFPMDeviceName _connectedDeviceName;
        private readonly AppConfiguration _config;
        private readonly LoggerService _logger;
        /// <summary>
        /// Length of the template buffer allocated for each capture; the ref call during
        /// initialization replaces the initial value.
        /// </summary>
        private int _maxTemplateSize = 1500; // Fallback; overwritten on connect via GetMaxTemplateSize (ISO 19794-2 format is ~530 bytes)

        public FingerprintService(AppConfiguration config)
        {
            // A null configuration fails construction immediately, because capture reads its
            // timeout and quality threshold on every call.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _logger = LoggerService.Instance;

            try
            {
                _fingerprintManager = new SGFingerPrintManager();
                // Constructors cannot await, so logging blocks synchronously here and in the catch
                // below.
                _logger.DebugAsync("FingerprintService", "SecuGen fingerprint manager created successfully").Wait();
            }
            catch (Exception ex)
            {
                _logger.ErrorAsync("FingerprintService", "Failed to create fingerprint manager - SDK may be missing or incompatible", ex).Wait();
                // Leaving the manager null lets the service still be constructed; later calls
                // report "not connected" rather than throwing.
                _fingerprintManager = null;
            }
        }

        /// <summary>
        /// Initialize and connect to the fingerprint scanner
        /// </summary>
        public async Task<bool> InitializeDeviceAsync()
        {
            if (_fingerprintManager == null)
            {
                await _logger.WarningAsync("Scanner", "Fingerprint manager not initialized. SDK may be missing.");
                return false;
            }

            try
            {
                await _logger.InfoAsync("Scanner", "Initializing fingerprint scanner device...");

                // Force close any existing device connection to prevent error 68 on reconnect
                // Error 68 (SGFDX_ERROR_DEVICE_ALREADY_OPEN) occurs when device wasn't properly closed
                try { _fingerprintManager.CloseDevice(); } catch { /* Ignore if not open */ }
                // Cleared up front so that every early return below leaves the service marked
                // closed.
                _isDeviceOpen = false;

                // Enumerate devices
                int errorCode = _fingerprintManager.EnumerateDevice();
                // Any nonzero SDK code is treated as failure; codes are only logged, never
                // retried.
                if (errorCode != (int)SGFPMError.ERROR_NONE)
                {
                    await _logger.WarningAsync("Scanner", $"Device enumeration failed. Error code: {errorCode}");
                    return false;
                }

                int numDevices = _fingerprintManager.NumberOfDevice;
                // Enumeration can succeed with zero devices, which is reported separately from an
                // SDK error.
                if (numDevices == 0)
                {
                    await _logger.WarningAsync("Scanner", "No SecuGen fingerprint scanners detected. Please connect a scanner.");
                    return false;
                }

                await _logger.InfoAsync("Scanner", $"Found {numDevices} SecuGen device(s)");

                // Initialize first device (let SDK auto-detect)
                // Use AUTO (0xFF = 255) so SDK can detect and set appropriate image dimensions for any device model
                _connectedDeviceName = SGFPMDeviceName.DEV_AUTO;
                // Init must succeed before the open call that follows.
                errorCode = _fingerprintManager.Init(_connectedDeviceName);
                if (errorCode != (int)SGFPMError.ERROR_NONE)
                {
                    await _logger.ErrorAsync("Scanner", $"Device initialization failed. Error code: {errorCode}", null);
                    return false;
                }

                // Open device (USB auto-detect port)
                errorCode = _fingerprintManager.OpenDevice(597);
                if (errorCode != (int)SGFPMError.ERROR_NONE)
                {
                    await _logger.ErrorAsync("Scanner", $"Device open failed. Error code: {errorCode}", null);
                    return false;
                }

                // Get device info to determine image dimensions
                SGFPMDeviceInfoParam deviceInfo = new SGFPMDeviceInfoParam();
                // Image size is known only from this call, so a failure here aborts initialization
                // even though the device is already open.
                errorCode = _fingerprintManager.GetDeviceInfo(deviceInfo);
                if (errorCode == (int)SGFPMError.ERROR_NONE)
                {
                    _imageWidth = deviceInfo.ImageWidth;
                    _imageHeight = deviceInfo.ImageHeight;

                    // Convert device serial number from byte array to readable string
                    string deviceSerial = Encoding.ASCII.GetString(deviceInfo.DeviceSN);

                    await _logger.InfoAsync("Scanner",
                        $"Device connected successfully - Model: {_connectedDeviceName}, " +
                        $"Image size: {_imageWidth}x{_imageHeight}px, Serial: {deviceSerial}");

                    // Set active template format to ISO 19794-2.
                    // Server expects ISO templates — SG400/HU20 default to ANSI which breaks matching.
                    int fmtErr = _fingerprintManager.SetTemplateFormat(SGFPMTemplateFormat.ISO19794);
                    // A format failure is logged but not fatal; initialization continues with
                    // whatever format the SDK has active.
                    if (fmtErr == (int)SGFPMError.ERROR_NONE)
                    {
                        await _logger.InfoAsync("Scanner", "Template format set to ISO 19794-2");
                    }
                    else
                    {
                        await _logger.WarningAsync("Scanner",
                            $"SetTemplateFormat to ISO 19794-2 failed (error code: {fmtErr}). " +
                            "Templates may not be compatible with the server.");
                    }

                    // Query actual max ISO 19794-2 template size from SDK after format is set.
                    // The SDK returns the exact byte count for the current SGFPMTemplateFormat —
                    // this ensures the buffer is always large enough without hardcoding.
                    int tplErr = _fingerprintManager.GetMaxTemplateSize(ref _maxTemplateSize);
                    // Both an SDK error and a non-positive size fall back to 1500 bytes, so the
                    // capture buffer is never zero-length.
                    if (tplErr != (int)SGFPMError.ERROR_NONE || _maxTemplateSize <= 0)
                    {
                        _maxTemplateSize = 1500; // Fallback: FDx Pro G ISO 19794-2 is ~530 bytes, 1500 leaves headroom
                        await _logger.WarningAsync("Scanner",
                            $"GetMaxTemplateSize failed (error: {tplErr}). " +
                            $"Using fallback buffer size: {_maxTemplateSize} bytes.");
                    }
                    else
                    {
                        await _logger.InfoAsync("Scanner",
                            $"Maximum ISO 19794-2 template buffer size: {_maxTemplateSize} bytes");
                    }

                    // This is the only place the open flag becomes true, after dimensions and
                    // buffer size are known.
                    _isDeviceOpen = true;
                    await _logger.InfoAsync("Scanner", "Scanner initialization complete and ready for use");
                    return true;
                }
                else
                {
                    await _logger.ErrorAsync("Scanner", $"Failed to get device info. Error code: {errorCode}", null);
                    return false;
                }
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("Scanner", "Exception during device initialization", ex);
                // An exception at any step leaves the device marked closed; the caller may retry
                // initialization.
                _isDeviceOpen = false;
                return false;
            }
        }

        /// <summary>
        /// Capture fingerprint and create secure template
        /// </summary>
        public async Task<FingerprintCaptureResult> CaptureFingerprintAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            // Starts unsuccessful with no data; each exit path below sets only the flags that
            // apply.
            var result = new FingerprintCaptureResult();

            // Checks the flag rather than the hardware, so a scanner that was unplugged but not
            // yet detected passes this check.
            if (_fingerprintManager == null || !_isDeviceOpen)
            {
                await _logger.WarningAsync("Scanner", "Capture attempt failed - Scanner not connected");
                result.IsSuccessful = false;
                result.ErrorMessage = "Scanner not connected. Please ensure the device is plugged in.";
                return result;
            }

            try
            {
                await _logger.DebugAsync("Scanner", "Starting fingerprint capture...");

                // Prepare buffers
                byte[] fingerprintImage = new byte[_imageWidth * _imageHeight];
                // Allocated at full buffer size and trimmed after creation using the length in the
                // template header.
                byte[] template = new byte[_maxTemplateSize];
                int imageQuality = 0;
                bool templateCreated = false;

                // Capture fingerprint until successful or timeout
                System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
                int timeoutMs = _config.FingerprintCaptureTimeoutMs;
                // Counts only hard errors; a successful read or a wrong-image result resets it, so
                // only an unbroken run of five ends the capture.
                int consecutiveHardwareErrors = 0;

                // Enable smart capture for better quality detection
                _fingerprintManager.EnableSmartCapture(true);

                // Paired with EndGetImage in the finally block so the scanner leaves image mode on
                // every exit, including exceptions.
                _fingerprintManager.BeginGetImage();
                await _logger.DebugAsync("Scanner", "Waiting for finger placement...");

                try
                {
                    // The loop ends on a template, a hardware disconnect, cancellation or timeout;
                    // low quality or a failed template just retries.
                    while (!templateCreated)
                    {
                        // Each call overwrites the same image buffer, so quality is always judged
                        // on the latest image.
                        int errorCode = _fingerprintManager.GetImage(fingerprintImage);

                        if (errorCode == (int)SGFPMError.ERROR_NONE)
                        {
                            // Hardware is responsive - reset failure counter
                            consecutiveHardwareErrors = 0;

                            // Get image quality
                            // SG400 uses GetLastImageQuality; other models use GetImageQuality(WIDTH, HEIGHT, img, ref quality)
                            if (_connectedDeviceName == SGFPMDeviceName.DEV_SG400)
                            {
                                _fingerprintManager.GetLastImageQuality(ref imageQuality);
                            }
                            else
                            {
                                _fingerprintManager.GetImageQuality(_imageWidth, _imageHeight, fingerprintImage, ref imageQuality);
                            }

                            // The threshold is inclusive: with a minimum of 50, a quality of 50
                            // proceeds to template creation.
                            if (imageQuality >= _config.MinimumFingerprintQuality)
                            {
                                // Create template from captured image
                                errorCode = _fingerprintManager.CreateTemplate(null, fingerprintImage, template);

                                // Template failures are logged and retried until timeout; they do
                                // not count as hardware errors.
                                if (errorCode == (int)SGFPMError.ERROR_NONE)
                                {
                                    // Defaults to the whole buffer when the header length cannot
                                    // be trusted.
                                    int templateSize = template.Length;

                                    // Attempt to read actual ISO template size from ISO 19794-2 header (bytes 8-11, big-endian)
                                    if (template.Length >= 12)
                                    {
                                        // Bytes 8 to 11 are read as a big-endian length; for
                                        // example, 00 00 02 12 gives 2*256+18 = 530.
                                        int isoSize = ((template[8] << 24) | (template[9] << 16) | (template[10] << 8) | template[11]);
                                        // A zero, negative or oversized value is ignored, and the
                                        // untrimmed buffer is returned instead.
                                        if (isoSize > 0 && isoSize <= template.Length)
                                        {
                                            templateSize = isoSize;
                                        }
                                    }

                                    // Copies only the meaningful prefix so the caller never
                                    // receives trailing buffer padding.
                                    if (templateSize < template.Length)
                                    {
                                        // Trim result to actual unpadded length
                                        byte[] trimmedTemplate = new byte[templateSize];
                                        Array.Copy(template, trimmedTemplate, templateSize);
                                        result.TemplateData = trimmedTemplate;
                                    }
                                    else
                                    {
                                        result.TemplateData = template;
                                    }

                                    await _logger.InfoAsync("Scanner",
                                        $"Fingerprint template created successfully - Quality: {imageQuality}, " +
                                        $"Template size: {templateSize} bytes");

                                    // Setting this flag is the only way the loop ends
                                    // successfully.
                                    templateCreated = true;
                                    result.IsSuccessful = true;
                                    result.QualityScore = imageQuality;
                                }
                                else
                                {
                                    await _logger.WarningAsync("Scanner", $"Template creation failed. Error code: {errorCode}");
                                }
                            }
                            else
                            {
                                await _logger.DebugAsync("Scanner",
                                    $"Image quality ({imageQuality}) below minimum ({_config.MinimumFingerprintQuality})");
                            }
                        }
                        else if (errorCode == (int)SGFPMError.ERROR_WRONG_IMAGE)
                        {
                            // No usable finger image — hardware is still responsive, reset failure counter
                            consecutiveHardwareErrors = 0;
                        }
                        else
                        {
                            // Hardware error (disconnect, initialization failure, etc.)
                            consecutiveHardwareErrors++;
                            await _logger.DebugAsync("Scanner", $"GetImage error: {errorCode} (consecutive: {consecutiveHardwareErrors})");

                            // Five consecutive failures at roughly 100 ms apart means about half a
                            // second of unresponsiveness before the scanner is declared gone.
                            if (consecutiveHardwareErrors >= 5)
                            {
                                await _logger.WarningAsync("Scanner",
                                    $"GetImage returned {consecutiveHardwareErrors} consecutive hardware errors " +
                                    $"(code: {errorCode}) — scanner hardware is no longer responding. " +
                                    "Marking device as disconnected.");

                                // Clearing the flag makes later captures fail fast until
                                // InitializeDeviceAsync runs again.
                                _isDeviceOpen = false;
                                result.IsHardwareDisconnection = true;
                                result.IsSuccessful = false;
                                result.ErrorMessage = "Scanner hardware disconnected during capture.";
                                break;
                            }
                        }

                        // Brief delay before retry
                        await Task.Delay(100);

                        // Check for cancellation (e.g., direction change)
                        if (cancellationToken.IsCancellationRequested)
                        {
                            // Cancellation is polled only after each delay, so it takes effect at
                            // the next iteration, not mid-read.
                            result.IsCancelled = true;
                            result.IsSuccessful = false;
                            await _logger.DebugAsync("Scanner", "Fingerprint capture cancelled by direction change");
                            break;
                        }

                        // Check timeout
                        if (stopwatch.ElapsedMilliseconds > timeoutMs)
                        {
                            // Timeout is checked after each attempt, so the loop can run past the
                            // limit by one GetImage call plus the delay; the result flags are set
                            // after the loop.
                            await _logger.DebugAsync("Scanner", $"Fingerprint capture timed out after {timeoutMs}ms");
                            // Timeout is a kiosk operational condition, NOT a device error
                            break;
                        }
                    }
                }
                finally
                {
                    // Runs on success, break or exception, so the scanner never stays in
                    // image-acquisition mode.
                    _fingerprintManager.EndGetImage();
                    stopwatch.Stop();
                }

                // If the last measured quality was positive but below the minimum, low quality is
                // reported; otherwise a timeout. For example, a last quality of 30 with a minimum
                // of 50 gives the low-quality message.
                if (!result.IsSuccessful && !result.IsCancelled)
                {
                    if (imageQuality > 0 && imageQuality < _config.MinimumFingerprintQuality)
                    {
                        result.ErrorMessage = $"Fingerprint quality too low ({imageQuality}). Please press finger firmly and try again.";
                        await _logger.DebugAsync("Scanner", result.ErrorMessage);
                    }
                    else
                    {
                        result.IsTimeout = true;
                        result.ErrorMessage = "Timeout waiting for fingerprint. Please try again.";
                        await _logger.DebugAsync("Scanner", result.ErrorMessage);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("Scanner", "Exception during fingerprint capture", ex);
                result.IsSuccessful = false;
                // Exceptions become a failed result with the message attached, so callers only
                // need to inspect the result object.
                result.ErrorMessage = $"Scanner error: {ex.Message}";
                return result;
            }
        }

        /// <summary>
        /// Check if device is connected and ready
        /// </summary>
        public bool IsDeviceConnected()
        {
            // Reflects only the stored flag; it sends nothing to the device, unlike
            // VerifyConnectionAsync.
            return _isDeviceOpen && _fingerprintManager != null;
        }

        /// <summary>
        /// Send a benign SDK command to keep the USB connection alive.
        /// Prevents Windows USB power management from suspending the device.
        /// </summary>
        public void KeepAlive()
        {
            // A closed or missing device is skipped silently, so a periodic timer can call this at
            // any time.
            if (!_isDeviceOpen || _fingerprintManager == null) return;

            try
            {
                // GetDeviceInfo is a lightweight query that keeps the USB connection active
                SGFPMDeviceInfoParam info = new SGFPMDeviceInfoParam();
                // The return code is ignored; only an exception is logged, and the open flag is
                // never changed here.
                _fingerprintManager.GetDeviceInfo(info);
            }
            catch (Exception ex)
            {
                // Blocks on logging because this method is synchronous.
                _logger.DebugAsync("Scanner", $"Keep-alive ping failed: {ex.Message}").Wait();
            }
        }

        /// <summary>
        /// Verify the scanner is physically reachable by sending a lightweight USB SDK command.
        /// Returns true if the device responds normally; marks device closed and returns false
        /// if the device fails to respond (i.e., it has been physically removed from USB).
        /// </summary>
        public async Task<bool> VerifyConnectionAsync()
        {
            if (!_isDeviceOpen || _fingerprintManager == null) return false;

            try
            {
                SGFPMDeviceInfoParam info = new SGFPMDeviceInfoParam();
                // A nonzero code counts as physical removal, just like a thrown exception.
                int result = _fingerprintManager.GetDeviceInfo(info);
                if (result != (int)SGFPMError.ERROR_NONE)
                {
                    await _logger.WarningAsync("Scanner", $"Scanner verify ping returned error code {result} — marking as disconnected");
                    _isDeviceOpen = false;
                    // Closes the handle so the next initialization does not hit a
                    // device-already-open error; close failures are ignored.
                    try { _fingerprintManager.CloseDevice(); } catch { }
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                await _logger.WarningAsync("Scanner", $"Scanner verify ping threw an exception — marking as disconnected: {ex.Message}");
                _isDeviceOpen = false;
                try { _fingerprintManager.CloseDevice(); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Cleanup and release device resources
        /// </summary>
        public void Dispose()
        {
            try
            {
                // The device is closed only if it is still marked open; the manager itself is
                // disposed in either case.
                if (_isDeviceOpen && _fingerprintManager != null)
                {
                    _fingerprintManager.CloseDevice();
                    _isDeviceOpen = false;
                    _logger.InfoAsync("Scanner", "Fingerprint scanner disconnected successfully").Wait();
                }
                _fingerprintManager?.Dispose();
            }
            catch (Exception ex)
            {
                // Errors during disposal are logged and swallowed so that Dispose never throws.
                _logger.ErrorAsync("Scanner", "Error during fingerprint service disposal", ex).Wait();
            }
        }
    }
}
