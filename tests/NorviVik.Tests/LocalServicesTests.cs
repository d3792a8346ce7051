/*
 * Tests the kiosk's local services: fingerprint capture, logging, language switching, Wi-Fi setup
 * and activation. Each test runs against the temp data folder set up by TestEnvironment and,
 * through the shared collection, never alongside another kiosk test. Fingerprint tests write PGM
 * images into a per-test scanner folder named by an environment variable, then run capture through
 * FingerprintService.
 */
using NorviVik.Models;
using NorviVik.Services;
using SecuGen.FDxSDKPro.Windows;

namespace NorviVik.Tests;

/// <summary>
/// The logger, language and activation tests write the same settings files under
/// LocalApplicationData, so they must not overlap.
/// </summary>
[Collection("Kiosk settings")]
public sealed class LocalServicesTests : IDisposable
{
    private const int Width = 260;
    private const int Height = 300;
    private readonly string _scannerFolder = Directory.CreateTempSubdirectory("scanner-").FullName;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty scanner folder.
    /// </summary>
    public LocalServicesTests() => Environment.SetEnvironmentVariable(SGFingerPrintManager.ImageFolderVariable, _scannerFolder);

    public void Dispose()
    {
        // Clearing the variable before deleting the folder keeps a later test from seeing this
        // test's folder.
        Environment.SetEnvironmentVariable(SGFingerPrintManager.ImageFolderVariable, null);
        Directory.Delete(_scannerFolder, true);
    }

    /// <summary>A binary PGM: a 100-pixel square of 4-pixel stripes in two grey levels on a light background.</summary>
    private void PlaceFinger(string name, byte dark, byte light)
    {
        // The "P5" binary header is followed by one byte per pixel, 260 × 300 = 78000 bytes in
        // all.
        byte[] header = System.Text.Encoding.ASCII.GetBytes($"P5\n{Width} {Height}\n255\n");
        byte[] pixels = new byte[Width * Height];
        for (int i = 0; i < pixels.Length; i++)
        {
            int x = i % Width, y = i / Width;
            // Columns 0–3 of the square are dark, 4–7 light, 8–11 dark again (x=5 gives 5/4=1,
            // odd, so light), and everything outside the square is light.
            pixels[i] = x < 100 && y < 100 && x / 4 % 2 == 0 ? dark : light;
        }

        File.WriteAllBytes(Path.Combine(_scannerFolder, name + ".pgm"), [.. header, .. pixels]);
    }

    private static async Task<FingerprintCaptureResult> CaptureAsync()
    {
        // The 600 ms timeout keeps the timeout case below quick.
        using var service = new FingerprintService(new AppConfiguration { FingerprintCaptureTimeoutMs = 600 });
        bool connected = await service.InitializeDeviceAsync();
        // InitializeDeviceAsync's result must agree with IsDeviceConnected whether or not a
        // scanner folder exists.
        Assert.Equal(connected, service.IsDeviceConnected());
        return await service.CaptureFingerprintAsync();
    }

    [Fact]
    public async Task FingerprintCapture_ReturnsTheTemplateTrimmedToItsIsoLength()
    {
        PlaceFinger("a", 20, 230);

        FingerprintCaptureResult result = await CaptureAsync();

        Assert.True(result.IsSuccessful, result.ErrorMessage);
        Assert.InRange(result.QualityScore, 50, 100);
        byte[] template = result.TemplateData!;
        Assert.Equal("FMR", System.Text.Encoding.ASCII.GetString(template, 0, 3));
        // Bytes 8–11 hold the record length, big-endian: 0,0,1,0x20 would mean 288 bytes, which
        // must equal the array's length.
        Assert.Equal(template.Length, (template[8] << 24) | (template[9] << 16) | (template[10] << 8) | template[11]);
        int maxSize = 0;
        new SGFingerPrintManager().GetMaxTemplateSize(ref maxSize);
        // A template shorter than the SDK's maximum size shows that the padding beyond the record
        // length was cut off.
        Assert.True(template.Length < maxSize);

        PlaceFinger("b", 20, 230);
        // An identical image must yield a byte-for-byte identical template, so capture is
        // deterministic.
        Assert.Equal(template, (await CaptureAsync()).TemplateData);
    }

    [Fact]
    public async Task FingerprintCapture_EndsVisiblyOnLowQualityTimeoutOrMissingScanner()
    {
        // Grey levels 120 and 140 give too little contrast to pass the quality check.
        PlaceFinger("faint", 120, 140);
        FingerprintCaptureResult lowQuality = await CaptureAsync();
        // No new image is placed, so this capture is expected to end by timing out after 600 ms.
        FingerprintCaptureResult timeout = await CaptureAsync();
        // Pointing the variable at an existing folder lets InitializeDeviceAsync find a scanner.
        string pluggedIn = Directory.CreateDirectory(Path.Combine(_scannerFolder, "usb")).FullName;
        Environment.SetEnvironmentVariable(SGFingerPrintManager.ImageFolderVariable, pluggedIn);
        using var scanner = new FingerprintService(new AppConfiguration { FingerprintCaptureTimeoutMs = 5000 });
        await scanner.InitializeDeviceAsync();
        // The capture is left running, not awaited, so the folder is removed while it is still
        // waiting.
        Task<FingerprintCaptureResult> unplugging = scanner.CaptureFingerprintAsync();
        Directory.Delete(pluggedIn);
        FingerprintCaptureResult unplugged = await unplugging;
        // The variable still names the deleted folder, so this capture finds no scanner at all.
        FingerprintCaptureResult noDevice = await CaptureAsync();

        Assert.False(lowQuality.IsSuccessful);
        Assert.Contains("quality too low", lowQuality.ErrorMessage);
        Assert.False(lowQuality.IsTimeout);
        Assert.True(timeout.IsTimeout);
        Assert.True(unplugged.IsHardwareDisconnection);
        Assert.False(scanner.IsDeviceConnected());
        Assert.False(noDevice.IsSuccessful);
        Assert.Contains("Scanner not connected", noDevice.ErrorMessage);
    }

    [Fact]
    public async Task Logger_CreatesADailyFileWithHeaderAndRemovesLogsOlderThan30Days()
    {
        string logFolder = Path.Combine(TestEnvironment.BioGateFolder, "Logs");
        Directory.CreateDirectory(logFolder);
        // Both names carry the same old date, so only the write times set below tell them apart:
        // age is judged by last write time.
        string stale = Path.Combine(logFolder, "BioGate-20000101-000000.log");
        string recent = Path.Combine(logFolder, "BioGate-20000102-000000.log");
        File.WriteAllText(stale, "old");
        File.WriteAllText(recent, "recent");
        File.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddDays(-31));
        // One day either side of the 30-day limit: 31 days must be removed and 29 kept.
        File.SetLastWriteTimeUtc(recent, DateTime.UtcNow.AddDays(-29));

        Assert.True(await LoggerService.Instance.InitializeAsync());
        await LoggerService.Instance.WarningAsync("Test", "scanner unplugged");

        Assert.False(File.Exists(stale));
        Assert.True(File.Exists(recent));
        // The current file is matched by today's local date, with any time part after it.
        string current = Directory.GetFiles(logFolder, $"BioGate-{DateTime.Now:yyyyMMdd}-*.log").Single();
        string text = File.ReadAllText(current);
        Assert.StartsWith("=====", text);
        Assert.Contains("AldeRo BioGate - Biometric Authentication Kiosk", text);
        Assert.Contains("[WARNING] [Test] scanner unplugged", text);
    }

    [Fact]
    public void Language_SwitchRaisesChangedAndTheSavedPreferenceIsLoaded()
    {
        int changes = 0;
        EventHandler onChanged = (_, _) => changes++;
        LanguageService.LanguageChanged += onChanged;
        try
        {
            // The language is set twice in a row, and only two LanguageChanged events are expected
            // across all the calls below.
            LanguageService.SetLanguage(AppLanguage.Yiddish);
            LanguageService.SetLanguage(AppLanguage.Yiddish);
            Assert.True(LanguageService.SavePreference());
            string scanTitle = string.Format(LanguageService.Get("ScanNof3"), 2);
            // Initialize brings back the English texts, which the next line checks.
            LanguageService.Initialize();
            string english = LanguageService.Get("PlaceRightIndexFinger");
            // LoadPreference must restore the Yiddish saved above, which IsYiddish confirms.
            LanguageService.LoadPreference();

            Assert.Equal(2, changes);
            Assert.True(LanguageService.IsYiddish);
            Assert.Equal("סריקה 2 פֿון 3", scanTitle);
            Assert.Equal("PLACE YOUR RIGHT INDEX FINGER", english);
        }
        finally
        {
            // Unsubscribing and saving English again leaves the shared settings as the other tests
            // expect.
            LanguageService.LanguageChanged -= onChanged;
            LanguageService.SetLanguage(AppLanguage.English);
            LanguageService.SavePreference();
        }
    }

    [Fact]
    public void Language_EveryKeyTheKioskAsksForHasBothTextsWithTheSamePlaceholders()
    {
        // Five levels up from the build output folder (framework, configuration, bin, test
        // project, tests) is the repository root.
        string kioskFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/NorviVik"));
        // Only keys passed as literal strings are found; keys built at run time are not covered.
        var keys = Directory.GetFiles(kioskFolder, "*.cs", SearchOption.AllDirectories)
            .SelectMany(file => System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(file), @"LanguageService\.Get\(""(\w+)""\)"))
            .Select(match => match.Groups[1].Value)
            .ToHashSet();

        try
        {
            foreach (string key in keys)
            {
                LanguageService.SetLanguage(AppLanguage.English);
                string english = LanguageService.Get(key);
                LanguageService.SetLanguage(AppLanguage.Yiddish);
                string yiddish = LanguageService.Get(key);

                // A key missing from both languages comes back as itself in both.
                Assert.NotEqual(english, yiddish);
                // Placeholders are compared as sorted lists, so "{1} of {0}" and "{0} {1}" both
                // give "{0},{1}" and a translation may reorder them. Only single-digit
                // placeholders are matched.
                Assert.Equal(Placeholders(english), Placeholders(yiddish));
            }
        }
        finally
        {
            LanguageService.SetLanguage(AppLanguage.English);
        }

        // Checking the count keeps an empty key scan, for example from a wrong folder, from
        // passing unnoticed.
        Assert.True(keys.Count > 100);

        static string Placeholders(string text) =>
            string.Join(",", System.Text.RegularExpressions.Regex.Matches(text, @"\{\d\}").Select(m => m.Value).Order());
    }

    [Fact]
    public async Task WifiSetup_WithoutNetshFindsNoNetworksAndFailsWithAMessage()
    {
        // The test expects to run where netsh does not exist, so scanning returns nothing and
        // connecting cannot succeed.
        var wifi = new WifiSetupService();
        var secured = new WifiNetworkInfo { Ssid = "Office", Authentication = "WPA2-Personal", Encryption = "CCMP" };

        List<WifiNetworkInfo> networks = await wifi.GetAvailableNetworksAsync();
        // With an empty password for a WPA2 network, the message must mention the password.
        WifiConnectResult noPassword = await wifi.ConnectToNetworkAsync(secured, string.Empty);
        WifiConnectResult noNetsh = await wifi.ConnectToNetworkAsync(secured, "secret");

        Assert.Empty(networks);
        Assert.False(noPassword.IsSuccess);
        Assert.Contains("password", noPassword.Message);
        Assert.False(noNetsh.IsSuccess);
        Assert.Contains("netsh is not available", noNetsh.Message);
    }

    [Fact]
    public void Activation_IsSavedAndLoadedAndOnlyThenCounts()
    {
        // Saving a blank model resets the activation that earlier tests may have left.
        new ActivationConfigurationModel().SaveToFile();
        Assert.False(ActivationConfigurationModel.LoadFromFile().CheckIsActivated());

        // Activate is called on a loaded copy and the next load must see its values, so Activate
        // must write the file itself.
        Assert.True(ActivationConfigurationModel.LoadFromFile().Activate("4321", "dev-1", "Europe/London"));

        ActivationConfigurationModel loaded = ActivationConfigurationModel.LoadFromFile();
        Assert.True(loaded.CheckIsActivated());
        Assert.Equal(("4321", "dev-1", "Europe/London"), (loaded.OrganizationalId, loaded.DeviceUniqueId, loaded.TimeZoneId));
        Assert.True(File.Exists(Path.Combine(TestEnvironment.BioGateFolder, "activation-config.json")));
    }
}
