/*
 * Models the update server's replies. The base holds state, error text, link and Removed, which is
 * never read from or written to JSON, and each subclass maps the "version" or "checkSum" key to
 * its own field.
 */
using Newtonsoft.Json;

namespace SetupTool.Models
{
    public abstract class UpdateServerResponse
    {
        public VersionState State { get; set; }
        public string ErrorMessage { get; set; }

        [JsonProperty("link")]
        public string Link { get; set; }

        /// <summary>
        /// True when a file on release server no longer exists.
        /// </summary>
        [JsonIgnore]
        public bool Removed { get; set; }
    }

    public class UpdateServerVersion : UpdateServerResponse
    {
        /// <summary>
        /// Parsed as System.Version here, while the firmware and application replies keep the
        /// version as a string.
        /// </summary>
        [JsonProperty("version")]
        public System.Version Version { get; set; }
    }

    public class FirmwareUpdateResponse : UpdateServerResponse
    {
        [JsonProperty("version")]
        public string Version { get; set; }
    }

    public class AppicationUpdateResponse : UpdateServerResponse
    {
        [JsonProperty("version")]
        public string Version { get; set; }
    }

    public class ConfigurationUpdateResponse : UpdateServerResponse
    {
        [JsonProperty("checkSum")]
        public string CheckSum { get; set; }
    }
}
