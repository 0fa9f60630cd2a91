/*
 * Builds the settings model sent to the UI. The device settings are copied into an
 * ExtendedDeviceSettings, phone names and voice prompt languages are fetched from the device data
 * provider only when the matching setting is present, and the saved server config for the serial
 * is attached.
 */
using DeviceDataProvider;
using SetupTool.Helpers;
using System.Collections.Generic;

namespace SetupTool.Models
{
    /// <summary>
    /// This class represent data model, which will be send to UI.
    /// </summary>
    public class ExtendedDeviceSettings : DeviceSettings
    {
        public List<string> PhoneNames { get; set; }
        public List<int> VoicePromptLanguages { get; set; }
        public ConfigFromUpdateServer ConfigFromServer { get; set; }
    }

    /// <summary>
    /// This class is device specific, because it works with device info, which is send to UI. (ExtendedDeviceSettings)
    /// </summary>
    public static class DeviceSettingsExtender
    {
        public static ExtendedDeviceSettings AddExtendedInfo(this DeviceSettings deviceSettings,
            string serialKey, IDeviceDataProvider deviceDataProvider)
        {
            logger.Trace("Entered the function, serialKey:{0}", serialKey);
            // A null input becomes empty settings, so the copy and the checks below always have an
            // object to read.
            deviceSettings = deviceSettings ?? new DeviceSettings();
            // The JSON round trip copies the base class values by matching property names; the
            // added lists start null.
            var extendedDeviceSettings = JsonHelper.FromJson<ExtendedDeviceSettings>(JsonHelper.ToJson(deviceSettings));
            if (deviceSettings?.General?.EHSSettings != null && (deviceSettings.General.EHSSettings.PhoneName != null))
            {
                extendedDeviceSettings.PhoneNames = deviceDataProvider.GetPhoneNames();
            }

            if (deviceSettings?.AudioPrompt != null && deviceSettings.AudioPrompt.VoicePromptLanguage != null)
            {
                extendedDeviceSettings.VoicePromptLanguages = deviceDataProvider.GetVoicePromptLanguages(serialKey);
            }

            // Never null: an unknown serial gets an empty config with an empty model dictionary.
            extendedDeviceSettings.ConfigFromServer = ConfigsHelper.GetSavedServerConfig(serialKey);
            logger.Trace("Leave function");
            return extendedDeviceSettings;
        }
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
