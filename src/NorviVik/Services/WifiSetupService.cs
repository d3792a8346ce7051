/*
 * Finds and joins Wi-Fi networks by running Windows' netsh tool and parsing its text output.
 * GetAvailableNetworksAsync turns the network list into WifiNetworkInfo records. Their
 * Authentication and Encryption text later decides what BuildProfile writes. ConnectToNetworkAsync
 * saves that profile XML to a temporary file, has netsh add it, then connects by the same SSID,
 * and deletes the file on every path. Every netsh call goes through RunNetshAsync, which returns
 * an exit code and output instead of throwing when netsh cannot start, so callers only check exit
 * codes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Xml.Linq;

namespace NorviVik.Services
{
    /// <summary>
    /// A Wi-Fi network seen by the wireless adapter
    /// </summary>
    public class WifiNetworkInfo
    {
        public string Ssid { get; set; } = string.Empty;
        public string Authentication { get; set; } = string.Empty;
        public string Encryption { get; set; } = string.Empty;
        /// <summary>
        /// Any text other than "Open" in any letter case counts as secured, including an empty
        /// Authentication left when netsh printed no Authentication line for the network.
        /// </summary>
        public bool RequiresPassword => !string.Equals(Authentication, "Open", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// IsSuccess stays false unless set, so failure results only need a Message.
    /// </summary>
    public class WifiConnectResult
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Lists and joins Wi-Fi networks through Windows' own "netsh wlan" commands
    /// </summary>
    public class WifiSetupService
    {
        public bool HasInternetConnection()
        {
            // This reports whether .NET sees any usable network interface, not whether the
            // internet can actually be reached.
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// Networks from "netsh wlan show networks"; none when netsh is absent or fails
        /// </summary>
        public async Task<List<WifiNetworkInfo>> GetAvailableNetworksAsync()
        {
            var networks = new List<WifiNetworkInfo>();
            // A non-zero code, including the -1 from RunNetshAsync when netsh cannot be started,
            // gives an empty list rather than an error.
            var (exitCode, output) = await RunNetshAsync("wlan", "show", "networks");
            if (exitCode != 0)
            {
                return networks;
            }

            // Holds the network that following Authentication and Encryption lines belong to;
            // lines before the first SSID line are skipped because it is still null.
            WifiNetworkInfo? current = null;
            // Splitting on '\n' leaves a trailing '\r' on Windows output, which the Trim calls
            // below remove.
            foreach (var rawLine in output.Split('\n'))
            {
                // Only the first colon splits, so a value that contains colons stays whole; for
                // example "SSID 1 : Cafe" gives name "SSID 1" and value "Cafe".
                var separator = rawLine.IndexOf(':');
                if (separator < 0)
                {
                    continue;
                }

                var name = rawLine[..separator].Trim();
                var value = rawLine[(separator + 1)..].Trim();

                // StartsWith is used because netsh numbers the lines ("SSID 1", "SSID 2"), and
                // each such line starts a new network.
                if (name.StartsWith("SSID", StringComparison.OrdinalIgnoreCase))
                {
                    // A network with an empty SSID still becomes current even though it is not
                    // listed, so its Authentication and Encryption lines land on the dropped
                    // record instead of overwriting the previous network's.
                    current = new WifiNetworkInfo { Ssid = value };
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        networks.Add(current);
                    }
                }
                else if (current != null && name.StartsWith("Authentication", StringComparison.OrdinalIgnoreCase))
                {
                    current.Authentication = value;
                }
                else if (current != null && name.StartsWith("Encryption", StringComparison.OrdinalIgnoreCase))
                {
                    current.Encryption = value;
                }
            }

            return networks;
        }

        /// <summary>
        /// Adds a profile for the network and connects to it
        /// </summary>
        public async Task<WifiConnectResult> ConnectToNetworkAsync(WifiNetworkInfo network, string password)
        {
            // Open networks may connect with an empty password; secured ones are refused before
            // any file is written.
            if (network.RequiresPassword && string.IsNullOrEmpty(password))
            {
                return new WifiConnectResult { Message = "Enter the Wi-Fi password first." };
            }

            // A fresh GUID per call keeps simultaneous connections from writing to the same
            // profile file.
            var profilePath = Path.Combine(Path.GetTempPath(), $"wifi-profile-{Guid.NewGuid():N}.xml");
            try
            {
                // If Save or a netsh call throws, the exception reaches the caller, but the
                // finally block still removes the file.
                BuildProfile(network, password).Save(profilePath);

                var (addExit, addOutput) = await RunNetshAsync("wlan", "add", "profile", $"filename={profilePath}");
                if (addExit != 0)
                {
                    return new WifiConnectResult { Message = "Could not save the Wi-Fi profile. " + addOutput.Trim() };
                }

                // BuildProfile names the profile after the SSID, so name= finds the profile that
                // was just added.
                var (connectExit, connectOutput) = await RunNetshAsync("wlan", "connect", $"name={network.Ssid}", $"ssid={network.Ssid}");
                if (connectExit != 0)
                {
                    return new WifiConnectResult { Message = "Could not connect to " + network.Ssid + ". " + connectOutput.Trim() };
                }

                return new WifiConnectResult { IsSuccess = true, Message = "Connected to " + network.Ssid + "." };
            }
            finally
            {
                // Runs after early returns too; an IOException while deleting is swallowed so
                // cleanup cannot replace the real result.
                try { File.Delete(profilePath); } catch (IOException) { }
            }
        }

        private static XDocument BuildProfile(WifiNetworkInfo network, string password)
        {
            // This is the namespace of the Windows WLAN profile schema, and every element below
            // must carry it.
            XNamespace ns = "http://www.microsoft.com/networking/WLAN/profile/v1";
            // Order matters because "WPA2" and "WPA3" also start with "WPA". For example,
            // "WPA2-Personal" becomes "WPA2-PERSONAL" and then "WPA2PSK". Anything unmatched,
            // including "Open", becomes "open".
            var authentication = network.Authentication.ToUpperInvariant() switch
            {
                var a when a.StartsWith("WPA3") => "WPA3SAE",
                var a when a.StartsWith("WPA2") => "WPA2PSK",
                var a when a.StartsWith("WPA") => "WPAPSK",
                _ => "open"
            };
            // Only exact cipher names match, so "CCMP" gives "AES", while any other text gives
            // "none".
            var encryption = network.Encryption.ToUpperInvariant() switch
            {
                "CCMP" or "GCMP" => "AES",
                "TKIP" => "TKIP",
                "WEP" => "WEP",
                _ => "none"
            };

            var security = new XElement(ns + "security",
                new XElement(ns + "authEncryption",
                    new XElement(ns + "authentication", authentication),
                    new XElement(ns + "encryption", encryption),
                    new XElement(ns + "useOneX", "false")));
            // protected=false tells netsh that keyMaterial holds the passphrase as typed rather
            // than encrypted.
            if (network.RequiresPassword)
            {
                security.Add(new XElement(ns + "sharedKey",
                    new XElement(ns + "keyType", "passPhrase"),
                    new XElement(ns + "protected", "false"),
                    new XElement(ns + "keyMaterial", password)));
            }

            // connectionMode "auto" lets Windows rejoin this network by itself later.
            return new XDocument(new XElement(ns + "WLANProfile",
                new XElement(ns + "name", network.Ssid),
                new XElement(ns + "SSIDConfig", new XElement(ns + "SSID", new XElement(ns + "name", network.Ssid))),
                new XElement(ns + "connectionType", "ESS"),
                new XElement(ns + "connectionMode", "auto"),
                new XElement(ns + "MSM", security)));
        }

        /// <summary>
        /// Runs netsh; exit code -1 with a message when netsh cannot be started
        /// </summary>
        private static async Task<(int ExitCode, string Output)> RunNetshAsync(params string[] arguments)
        {
            // Output can only be redirected with UseShellExecute off; CreateNoWindow keeps a
            // console window from flashing up.
            var startInfo = new ProcessStartInfo("netsh")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            // ArgumentList passes each argument separately, so an SSID containing spaces is quoted
            // as one argument.
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            try
            {
                using var process = Process.Start(startInfo)!;
                // Output is read to the end before waiting for exit, so netsh can never block on a
                // full output pipe while this code waits for it.
                var output = await process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync();
                return (process.ExitCode, output);
            }
            catch (Win32Exception ex)
            {
                // Win32Exception is what Process.Start throws when the netsh executable cannot be
                // found or started.
                return (-1, "netsh is not available: " + ex.Message);
            }
        }
    }
}
