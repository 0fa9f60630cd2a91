using System.Collections.Generic;

namespace SetupTool.Models
{
    /// <summary>
    /// This class represent data model, which will be send to UI.
    /// </summary>
    public class ApplicationSettings
    {
        public string Version { get; set; }
        public string BuildDate { get; set; }
        public string UpdateServerUrl { get; set; }
        public string NewApplicationVersion { get; set; }
        public string NewApplicationVersionUrl { get; set; }
        /// <summary>
        /// Holds the string form of the interval setting, e.g. "Hour_6", as it is stored in user
        /// settings.
        /// </summary>
        public string UpdatesCheckInterval { get; set; }
        public string SelectedDeviceSerialKey { get; set; }
        public string TargetSoftphone { get; set; }
        /// <summary>
        /// One entry per softphone, with its connection state and whether the user may disable it.
        /// </summary>
        public List<Softphone> Softphones { get; set; }
        public string ApplicationLanguage { get; set; }
    }

    /// <summary>
    /// This class represent data model, which will be send to UI.
    /// </summary>
    public class Softphone
    {
        public string Name { get; set; }
        public bool Connected { get; set; }
        public bool Enabled { get; set; }
        public bool CanBeDisabled { get; set; }
    }
}
