using System.Collections.Generic;
using DeviceDataProvider;

namespace SetupTool.Models
{
    /// <summary>
    /// This class is data model, which representing the device configuration,
    /// whic was get from update server.
    /// </summary>
    public class ConfigFromUpdateServer
    {
        /// <summary>
        /// Serial is the key by which ConfigsHelper replaces and looks up saved configurations.
        /// </summary>
        public string Serial { get; set; }
        public DeviceSettings DeviceSettings { get; set; }
        /// <summary>
        /// A null or empty dictionary counts as no configuration in ConfigsHelper.IsEmpty.
        /// </summary>
        public Dictionary<string, ModelConfigFromUpdateServer> ModelConfigs { get; set; }
    }

    /// <summary>
    /// This class represent part of data model, which contains configuration of particular device model.
    /// </summary>
    public class ModelConfigFromUpdateServer
    {
        public string CheckSum { get; set; }
        public DeviceSettings ModelSetting { get; set; }
    }
}
