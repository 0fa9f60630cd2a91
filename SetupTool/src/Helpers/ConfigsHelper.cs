using DeviceDataProvider;
using SetupTool.Models;
using SetupTool.Updates;
using System.Collections.Generic;

namespace SetupTool.Helpers
{
    /// <summary>
    /// This class provides static function which works with configs of device's model - from update server or 
    /// from UI (passed) and configs of the whole device - combination of model configs.
    /// </summary>
    public static class ConfigsHelper
    {
        public const string EMPTY_CHECKSUM = "no-checksum";

        /// <summary>
        /// Saving configuration from update server to application settings
        /// </summary>
        /// <param name="serverConfig">New configurations from update server</param>
        public static void SaveServerConfig(ConfigFromUpdateServer serverConfig)
        {
            List<ConfigFromUpdateServer> currentList;
            var json = Properties.Settings.Default.UpdateServerConfigs;
            if (string.IsNullOrEmpty(json))
            {
                currentList = new List<ConfigFromUpdateServer>();
            }
            else
            {
                currentList = JsonHelper.FromJson<List<ConfigFromUpdateServer>>(json);
            }

            // Removing first also drops duplicates, so the list holds one entry per serial, and
            // the new entry goes to the end.
            currentList.RemoveAll(c => c.Serial == serverConfig.Serial);
            currentList.Add(serverConfig);

            Properties.Settings.Default.UpdateServerConfigs = JsonHelper.ToJson(currentList);
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Controls of if is configuration empty or is null.
        /// </summary>
        /// <param name="configFromServer">Configuration received from UI.</param>
        /// <returns>True if configuration is empty or is null.</param>
        public static bool IsEmpty(ConfigFromUpdateServer configFromServer)
        {
            return configFromServer == null || configFromServer.ModelConfigs == null ||
                   configFromServer.ModelConfigs.Count == 0;
        }

        /// <summary>
        /// Gets empty device configuration.
        /// </summary>
        /// <param name="serialKey">Device serial key.</param>
        /// <returns>Empty device configuration.</param>
        public static ConfigFromUpdateServer EmptyConfig(string serialKey)
        {
            var result = new ConfigFromUpdateServer();
            result.DeviceSettings = new DeviceSettings();
            result.ModelConfigs = new Dictionary<string, ModelConfigFromUpdateServer>();
            result.Serial = serialKey;
            return result;
        }

        /// <summary>
        /// Clears the saved configurations of device.
        /// </summary>
        /// <param name="serialKey">Device serial key.</param>
        public static void ClearServerConfig(string serialKey)
        {
            var currentConfig = EmptyConfig(serialKey);
            SaveServerConfig(currentConfig);
        }

        /// <summary>
        /// Gathers saved configurations for a device, from saved application configs.
        /// </summary>
        /// <param name="serialKey">Desired device serial key.</param>
        public static ConfigFromUpdateServer GetSavedServerConfig(string serialKey)
        {
            List<ConfigFromUpdateServer> currentList;
            var json = Properties.Settings.Default.UpdateServerConfigs;
            if (string.IsNullOrEmpty(json))
            {
                currentList = new List<ConfigFromUpdateServer>();
            }
            else
            {
                currentList = JsonHelper.FromJson<List<ConfigFromUpdateServer>>(json);
            }

            // An unknown serial gets a fresh empty config, which is not saved.
            var currentServerConfig = currentList.Find(c => c.Serial == serialKey) ?? EmptyConfig(serialKey);
            currentServerConfig.ModelConfigs = currentServerConfig.ModelConfigs ?? new Dictionary<string, ModelConfigFromUpdateServer>();
            // Without model configs, any stored device settings are replaced by an empty instance,
            // which matches what IsEmpty reports.
            if(currentServerConfig.ModelConfigs.Count == 0)
            {
                currentServerConfig.DeviceSettings = new DeviceSettings();
            }
            return currentServerConfig;
        }
    }
}
