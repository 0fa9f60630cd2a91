/*
 * Simulates a device data provider over the three entries of TestDevices, keeping per-serial-key
 * settings, registrations and firmware updaters in dictionaries that FactoryReset fills for every
 * device in the constructor. Most device methods first call GetDevice, which throws
 * DeviceDataProviderException for a key that is not plugged in. An unplugged device's settings and
 * registrations therefore stay stored but cannot be read or changed until PlugInDevice brings it
 * back. Plugging, unplugging, Restart and ToggleSR raise the provider's events synchronously on
 * the caller's thread.
 */
using DeviceDataProvider;
using NLog;
using SetupTool.Helpers;
using System;
using System.Collections.Generic;
using System.IO;

namespace SetupTool
{
    /// <summary>
    /// Device data provider over in-memory test base stations, all plugged in at the start. Settings
    /// and registrations live in memory; plugging, unplugging and smart release toggles raise the
    /// same events a real device does. The audio endpoint of a device is named "Headset (model)".
    /// </summary>
    public class TestDeviceDataProvider : IDeviceDataProvider
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Serial keys (serialKeyFP) of the test devices currently plugged in; GetDevices filters
        /// TestDevices by this set.
        /// </summary>
        private readonly HashSet<string> pluggedIn = new HashSet<string>();
        private readonly Dictionary<string, DeviceSettings> settings = new Dictionary<string, DeviceSettings>();
        private readonly Dictionary<string, List<Registration>> registrations = new Dictionary<string, List<Registration>>();
        /// <summary>
        /// At most one updater per serial key; StartFirmwareUpdate replaces it and
        /// StopFirmwareUpdate removes it.
        /// </summary>
        private readonly Dictionary<string, TestFirmwareUpdator> updators = new Dictionary<string, TestFirmwareUpdator>();

        /// <summary>
        /// The 7113 entry has no headset model, so its headset fields stay null and it gets no
        /// registration; the other two have one headset each.
        /// </summary>
        public List<Device> TestDevices { get; } = new List<Device>
        {
            NewDevice("7113", null, "TEST711300010001", SmartReleaseHeadsetType.None),
            NewDevice("7431", "7431", "TEST743100020002", SmartReleaseHeadsetType.Mono),
            NewDevice("3741", "3741", "TEST374100030003", SmartReleaseHeadsetType.Stereo),
        };

        public event ConfigMessageHandler OnConfigMessage;
        public event CallControlMessageHandler OnCallControlMessage;
        public event UpdateHeadsetStatusMessageHandler OnUpdateHeadsetStatusMessage;
        public event UsbDeviceEventHandler OnDeviceInserted;
        public event UsbDeviceEventHandler OnDeviceRemoved;

        public TestDeviceDataProvider()
        {
            foreach (var device in TestDevices)
            {
                // The key has to be in pluggedIn before FactoryReset, because FactoryReset goes
                // through GetDevice, which would throw for an unplugged key.
                pluggedIn.Add(device.serialKeyFP);
                FactoryReset(device.serialKeyFP);
            }
        }

        /// <summary>
        /// Example: "TEST743100020002" gives serial key "TEST74310002" and headset IPUI
        /// "01-2A-FF-00-02" from its last two characters.
        /// </summary>
        private static Device NewDevice(string modelNameFP, string modelNamePP, string serialNumber, SmartReleaseHeadsetType smartRelease)
        {
            return new Device
            {
                // The serial key is the serial number without its last 4 characters, as for real devices.
                serialKeyFP = serialNumber.Substring(0, serialNumber.Length - 4),
                serialNumberFP = serialNumber,
                modelNameFP = modelNameFP,
                modelNamePP = modelNamePP,
                firmwareVersionFP = "10.1",
                firmwareVersionPP = modelNamePP == null ? null : "10.1",
                firmwareBuildDateFP = "2024-03-15 09:30",
                firmwareBuildDatePP = modelNamePP == null ? null : "2024-03-15 09:30",
                ipuiPP = modelNamePP == null ? null : "01-2A-FF-00-" + serialNumber.Substring(serialNumber.Length - 2),
                smartReleaseHeadset = smartRelease,
                batteryCharging = modelNamePP == null ? (bool?)null : false,
                batteryLevel = modelNamePP == null ? (BatteryLevel?)null : BatteryLevel.Eighty,
            };
        }

        public bool IsDevicePluggedIn(string serialKey)
        {
            return pluggedIn.Contains(serialKey);
        }

        public void UnplugDevice(string serialKey)
        {
            // HashSet.Remove returns false for a key that is not plugged in, so a repeated unplug
            // raises no second removal event.
            if (pluggedIn.Remove(serialKey))
            {
                OnDeviceRemoved?.Invoke(this, new UsbDeviceEventArgs(serialKey));
            }
        }

        public void PlugInDevice(string serialKey)
        {
            // Only keys of the known test devices are accepted, and Add returns false when the key
            // is already plugged in, so no duplicate insertion event is raised.
            if (TestDevices.Exists(d => d.serialKeyFP == serialKey) && pluggedIn.Add(serialKey))
            {
                OnDeviceInserted?.Invoke(this, new UsbDeviceEventArgs(serialKey));
            }
        }

        public bool IsSmartRelease(string serialKey)
        {
            // Throws through GetDevice when the device is not plugged in.
            return GetDevice(serialKey).smartReleaseHeadset != SmartReleaseHeadsetType.None;
        }

        /// <summary>
        /// Swaps the smart release headset between mono and stereo.
        /// </summary>
        public void ToggleSR(string serialKey)
        {
            var device = GetDevice(serialKey);
            // Anything but Mono becomes Mono, so a device of type None also becomes Mono and then
            // counts as smart release.
            device.smartReleaseHeadset = device.smartReleaseHeadset == SmartReleaseHeadsetType.Mono ? SmartReleaseHeadsetType.Stereo : SmartReleaseHeadsetType.Mono;
            OnConfigMessage?.Invoke(this, new ConfigMessageArgs(serialKey, ConfigMessageType.SmartReleaseStatus));
        }

        public List<DeviceLite> GetDevicesLite()
        {
            return GetDevices().ConvertAll(d => new DeviceLite { serialKey = d.serialKeyFP, serialNumber = d.serialNumberFP, modelName = d.modelNameFP });
        }

        public List<Device> GetDevices()
        {
            // Keeps the order of TestDevices, which GetDefaultAudioDevice relies on to pick the
            // first device.
            return TestDevices.FindAll(d => IsDevicePluggedIn(d.serialKeyFP));
        }

        public Device GetDevice(string serialKey)
        {
            var device = GetDevices().Find(d => d.serialKeyFP == serialKey);
            if (device == null)
            {
                throw new DeviceDataProviderException("Device not found", $"Test device {serialKey} is not plugged in", ErrorType.ERROR_DEVICE_NOT_FOUND);
            }
            return device;
        }

        public DeviceSettings GetSettings(string serialKey)
        {
            // Called only for its check: it throws when the device is not plugged in.
            GetDevice(serialKey);
            // The stored settings go through a JSON round trip, so the caller gets a separate
            // object and not the one kept in the dictionary.
            return JsonHelper.FromJson<DeviceSettings>(JsonHelper.ToJson(settings[serialKey]));
        }

        /// <summary>
        /// Only the settings that are not null are changed.
        /// </summary>
        public DeviceSettings UpdateSettings(string serialKey, DeviceSettings newSettings)
        {
            GetDevice(serialKey);
            // Serializing newSettings and populating the stored object merges it into the current
            // settings instead of replacing them.
            JsonHelper.Populate(JsonHelper.ToJson(newSettings), settings[serialKey]);
            // Returns the merged result as a separate object, as GetSettings does.
            return GetSettings(serialKey);
        }

        public void ClearRegistrations(string serialKey)
        {
            GetDevice(serialKey);
            registrations[serialKey].Clear();
        }

        public void FactoryReset(string serialKey)
        {
            var device = GetDevice(serialKey);
            settings[serialKey] = new DeviceSettings
            {
                General = new GeneralSettings { AutoAnswer = false, AutoMute = true, RingerVolumeBase = 5 },
                AudioPrompt = new AudioPromptSettings { VoicePromptLanguage = 1033, AudioPromptLevel = AudioPromptLevelType.All },
            };
            // A device with a headset model gets one connected registration for that headset; a
            // base-only device gets an empty list.
            registrations[serialKey] = device.modelNamePP == null ? new List<Registration>()
                : new List<Registration> { new Registration { modelNamePP = device.modelNamePP, IPUI = device.ipuiPP, isConnected = true } };
        }

        /// <summary>
        /// The device leaves and comes back, as a real one does when it restarts.
        /// </summary>
        public void Restart(string serialKey)
        {
            // Throws for an unplugged device before any event, so a successful Restart always
            // raises a removal event and then an insertion event, in that order.
            GetDevice(serialKey);
            UnplugDevice(serialKey);
            PlugInDevice(serialKey);
        }

        public void StartFirmwareUpdate(string serialKey, string fwuFilePath)
        {
            GetDevice(serialKey);
            // A new updater replaces any earlier one for this key, so status queries see only the
            // latest update.
            updators[serialKey] = new TestFirmwareUpdator();
            updators[serialKey].StartUpdate(serialKey, this);
        }

        public FirmwareUpdateStatus GetFirmwareUpdateStatus(string serialKey)
        {
            TestFirmwareUpdator updator;
            // Needs no plugged-in device; with no updater for the key it returns a default status.
            return updators.TryGetValue(serialKey, out updator) ? updator.GetUpdateState() : new FirmwareUpdateStatus();
        }

        public void StopFirmwareUpdate(string serialKey)
        {
            TestFirmwareUpdator updator;
            if (updators.TryGetValue(serialKey, out updator))
            {
                updator.StopUpdate(serialKey);
                // Removing the updater makes later status queries return the default status.
                updators.Remove(serialKey);
            }
        }

        /// <summary>
        /// The model name is the file name without its extension.
        /// </summary>
        public FirmwareInfo GetFirmwareInfo(string fwuFilePath)
        {
            // Example: "C:\fw\7431.fwu" gives model name "7431" and the file's last write time as
            // the build time.
            return new FirmwareInfo
            {
                deviceId = string.Empty,
                modelName = Path.GetFileNameWithoutExtension(fwuFilePath),
                buildTime = File.GetLastWriteTime(fwuFilePath).ToString("yyyy-MM-dd HH:mm"),
            };
        }

        public List<string> GetPhoneNames()
        {
            return new List<string> { "-" };
        }

        public string GetSerialKeyFromFriendlyName(string friendlyName, AudioDeviceType deviceType)
        {
            // Matches names built by FriendlyName, such as "Headset (7431)", against plugged-in
            // devices only; gives an empty string when none matches.
            return GetDevices().Find(d => FriendlyName(d) == friendlyName)?.serialKeyFP ?? string.Empty;
        }

        public string GetDefaultAudioDevice(AudioDeviceType deviceType)
        {
            var devices = GetDevices();
            // The first plugged-in device in TestDevices order, or an empty string when none is
            // plugged in.
            return devices.Count == 0 ? string.Empty : FriendlyName(devices[0]);
        }

        private static string FriendlyName(Device device)
        {
            return $"Headset ({device.modelNameFP})";
        }

        public List<int> GetVoicePromptLanguages(string serialKey)
        {
            GetDevice(serialKey);
            // The same list for every device; it includes 1033, the value FactoryReset sets.
            return new List<int> { 1033, 1031, 1036 };
        }

        public List<Registration> GetRegistrations(string serialKey)
        {
            GetDevice(serialKey);
            // A new list holding the same Registration objects, so adding or removing entries does
            // not change the stored list.
            return new List<Registration>(registrations[serialKey]);
        }

        public void InformHsSetupToolStarted(string serialKey)
        {
            // Only logs; the test devices keep no state for this call.
            logger.Debug("Test device {0} informed about the start", serialKey);
        }

        // Call control commands only go to the log; test devices have no calls.
        public void RingOn(string serialKey, uint callId) { logger.Debug("RingOn {0} {1}", serialKey, callId); }
        public void RingOff(string serialKey, uint callId) { logger.Debug("RingOff {0} {1}", serialKey, callId); }
        public void HookOn(string serialKey, uint callId) { logger.Debug("HookOn {0} {1}", serialKey, callId); }
        public void HookOff(string serialKey, uint callId) { logger.Debug("HookOff {0} {1}", serialKey, callId); }
        public void MuteOn(string serialKey, uint callId) { logger.Debug("MuteOn {0} {1}", serialKey, callId); }
        public void MuteOff(string serialKey, uint callId) { logger.Debug("MuteOff {0} {1}", serialKey, callId); }
        public void Hold(string serialKey, uint callId) { logger.Debug("Hold {0} {1}", serialKey, callId); }
        public void Unhold(string serialKey, uint callId) { logger.Debug("Unhold {0} {1}", serialKey, callId); }
    }
}
