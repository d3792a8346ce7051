using System.Reflection;

namespace NorviVik.Models
{
    /// <summary>
    /// Application-wide settings: the name and version sent to the server, the organization PIN
    /// from the saved server settings, and the scanner and question timeouts.
    /// </summary>
    public class AppConfiguration
    {
        /// <summary>
        /// Product name used in User-Agent headers and device payloads
        /// </summary>
        public string AppName { get; } = "AldeRo-BioGate";

        /// <summary>
        /// The assembly's informational version without any "+commit" suffix
        /// </summary>
        public string AppVersion { get; } = typeof(AppConfiguration).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0.0.0";

        /// <summary>
        /// Organization PIN read from the saved server configuration when this object is created
        /// </summary>
        public string OrganizationPin { get; } = ServerConfigurationModel.LoadFromFile().OrganizationPin;

        /// <summary>
        /// How long one capture waits for a usable finger
        /// </summary>
        public int FingerprintCaptureTimeoutMs { get; set; } = 10000;

        /// <summary>
        /// Lowest image quality (0-100) accepted for a template
        /// </summary>
        public int MinimumFingerprintQuality { get; set; } = 50;

        /// <summary>
        /// How long a server question waits for an answer before the clocking is cancelled
        /// </summary>
        public int QuestionResponseTimeoutMs { get; set; } = 30000;
    }
}
