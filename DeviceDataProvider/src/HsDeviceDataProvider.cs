/*
 * Wraps a set of headset libraries behind one IDeviceDataProvider. HID insert and removal
 * callbacks build and tear down a per-device context: configuration, call control, status and
 * trace handles plus a ping timer. Contexts are keyed by the serial number minus its last four
 * characters. Most public methods look the context up by that key, refuse to run while that device
 * is under firmware update, call the library and turn a non-success status into a
 * DeviceDataProviderException. Settings are read by loading the device configuration and
 * range-checking each raw value; they are written by setting values, sending the configuration,
 * then sending the phone name separately. Firmware update runs under one lock with one selected
 * device, pauses that device's ping and maps callback progress to a state and percent band.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Timers;
using HeadsetApi;
using HsHid;
using NLog;
using DeviceDataProvider.Properties;
using static HeadsetApi.HsCommunication;
using Timer = System.Timers.Timer;

namespace DeviceDataProvider
{
    /// <summary>
    /// Creating an instance starts HID monitoring at once, so device contexts begin to fill while
    /// the constructor returns; every event below carries a serial key built by MakeSerialKey, not
    /// the full serial number the libraries report.
    /// </summary>
    public class HsDeviceDataProvider : IDeviceDataProvider
    {
        // Events and delegates.
        public event ConfigMessageHandler OnConfigMessage;

        /// <summary>
        /// Raised by OnHeadsetCcEvent; args are built only for MMI requests, command responses and
        /// command rejects, and are null for any other callback type.
        /// </summary>
        public event CallControlMessageHandler OnCallControlMessage;

        /// <summary>
        /// Raised by OnHeadsetStatusEvent for every status callback, with the raw event byte cast
        /// to HeadsetStatusEventType.
        /// </summary>
        public event UpdateHeadsetStatusMessageHandler OnUpdateHeadsetStatusMessage;

        /// <summary>
        /// Raised only at the end of the insert handler, after every library handle, the ping timer
        /// and the tool info steps are done, and only when hidEventArgs.enumDone is true.
        /// </summary>
        public event UsbDeviceEventHandler OnDeviceInserted;

        /// <summary>
        /// Raised on every removal callback, including one for a key that had no context in
        /// connectedDevices.
        /// </summary>
        public event UsbDeviceEventHandler OnDeviceRemoved;


        /// <summary>
        /// Handle to a manual reset event for device enumeration.
        /// </summary>
        private ManualResetEvent enumDoneEvent;

        /// <summary>
        /// serial key <-> HsDeviceContext
        /// </summary>
        private ConcurrentDictionary<string, HsDeviceContext> connectedDevices;

        /// <summary>
        /// Serial number of the last device which was selected for FWU purpose.
        /// </summary>
        private string lastFWUSerialKey = string.Empty;

        /// <summary>
        /// Object for locking the FWU API.
        /// </summary>
        private readonly object fwuApiLock = new object();

        /// <summary>
        /// Default value for "PhoneName".
        /// </summary>
        public string DEFAULT_PHONE_NAME = "-";

        /// <summary>
        /// Default value for "SliderPosition".
        /// </summary>
        public string DEFAULT_SLIDER_POSITION = "-";

        /// <summary>
        /// Interval in milliseconds for each device's ping timer. It is read when a device is
        /// inserted, so changing it affects only devices inserted afterwards; at 5000 each
        /// connected device is pinged every five seconds.
        /// </summary>
        public int PING_TIMEOUT = 5000;

        /// <summary>
        /// One static logger shared by all instances of the provider.
        /// </summary>
        protected static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Firmware update handle.
        /// </summary>
        private readonly HsFirmwareUpdate _HsFirmwareUpdate;

        /// <summary>
        /// Media Status handle.
        /// </summary>
        private HsMediaStatus _hsMedia;
        /// <summary>
        /// Hid Monitor Handle
        /// </summary>
        private HsHidMonitor _HsHidMonitor;

        /// <summary>
        /// Receives the firmware update callbacks and holds the FWU enabled flag, the current file
        /// path and the last reported status; IsFWUEnabled, StartFirmwareUpdate, StopFirmwareUpdate
        /// and GetFirmwareUpdateStatus all read or change it.
        /// </summary>
        private HsCallBackHandler _callbackHandler;

        /// <summary>
        /// Info of the file given to the last started update, null between updates.
        /// GetFirmwareUpdateStatus compares its deviceId with 0D9AFFFF to choose the two-stage
        /// progress path and the split percent.
        /// </summary>
        private FirmwareInfo firmwareFileInfo;

        /// <summary>
        /// Passed, with the two fields below, to HsFirmwareUpdate.RegisterForEvents in
        /// SelectFWUDevice each time the update library is rebuilt for a device; MarshalAs marks
        /// each field as an unmanaged function pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.FunctionPtr)]
        private HsFirmwareUpdate.NotifyCallbackType _notifyCallback;

        [MarshalAs(UnmanagedType.FunctionPtr)]
        private HsFirmwareUpdate.ProgressCallbackType _progressCallback;

        [MarshalAs(UnmanagedType.FunctionPtr)]
        private HsFirmwareUpdate.StatusCallbackType _statusCallback;

        /// <summary>
        /// This delegate and the one below target the same handler methods as the registered
        /// callbacks but are attached as events on the _HsFirmwareUpdate instance, so updates
        /// raised through that object reach the handler as well.
        /// </summary>
        private HsFirmwareUpdate.ProgressCallbackType _progressCallbackPP;

        private HsFirmwareUpdate.StatusCallbackType _statusCallbackPP;

        /// <summary>
        /// The length of the serial number suffix.
        /// </summary>
        private static readonly int serialSuffixLength = 4;

        public HsDeviceDataProvider()
        {
            // Starts unsignaled, so GetDevicesLite blocks until the monitor reports that the first
            // enumeration is done.
            enumDoneEvent = new ManualResetEvent(false);
            connectedDevices = new ConcurrentDictionary<string, HsDeviceContext>();
            _HsFirmwareUpdate = new HsFirmwareUpdate();
            _hsMedia = new HsMediaStatus();
            // The same monitor instance lives for the whole provider; only the handlers attached
            // below connect it to the device contexts.
            _HsHidMonitor = new HsHidMonitor(true);
            _callbackHandler = new HsCallBackHandler();

            // Ensure that firmware update callback functions survive the garbage collection
            // events after the local callback function tables have gone out of scope.
            this._notifyCallback = new HsFirmwareUpdate.NotifyCallbackType(_callbackHandler.fwuNotifyCallback);
            this._progressCallback = new HsFirmwareUpdate.ProgressCallbackType(_callbackHandler.fwuProgressCallback);
            this._statusCallback = new HsFirmwareUpdate.StatusCallbackType(_callbackHandler.fwuStatusCallback);

            _progressCallbackPP = new HsFirmwareUpdate.ProgressCallbackType(_callbackHandler.fwuProgressCallback);
            _statusCallbackPP = new HsFirmwareUpdate.StatusCallbackType(_callbackHandler.fwuStatusCallback);
            // Both event subscriptions stay for the provider's lifetime; no code in this class
            // removes them.
            _HsFirmwareUpdate.ProgressCallbackEvent += _progressCallbackPP;
            _HsFirmwareUpdate.StatusCallbackEvent += _statusCallbackPP;

            // Handlers are attached before Start so that any insert, removal or enumeration-done
            // event raised once monitoring begins reaches them.
            _HsHidMonitor.OnHidDeviceInserted += OnHidDeviceInsertedFunc;
            _HsHidMonitor.OnHidDeviceRemoved += OnHidDeviceRemovedFunc;
            _HsHidMonitor.OnHidEnumerationDone += OnHidEnumerationDoneFunc;

            // Start observing of HID events.
            _HsHidMonitor.Start();
        }

        /// <summary>
        /// Static, so it changes the culture of the Resources class for the whole process; every
        /// exception message and error string built afterwards, by any instance, uses that culture.
        /// </summary>
        public static void SetCultureInfo(CultureInfo cultureInfo)
        {
            Resources.Culture = cultureInfo;
        }

        /// <summary>
        /// This function is used for test purpose only.
        /// </summary>
        static private void Main()
        {
            // Manual test run: lists devices twice with both list methods, then reads and rewrites
            // settings per device. An exception outside the inner update blocks ends the whole run
            // through the outer catch.
            try
            {
                logger.Info("------------------------------Start...");
                logger.Info("------------------------------");

                logger.Info(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " Start...");
                // Creating the provider starts HID monitoring; GetDevices below does not wait on
                // enumDoneEvent, unlike GetDevicesLite, so the two loops can see a different
                // device set on their first pass.
                IDeviceDataProvider deviceDataProvider = new HsDeviceDataProvider();
                logger.Info("deviceDataProvider instantiated...");
                logger.Info(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " deviceDataProvider instantiated");

                // Test GetDevices().
                for (int i = 0; i < 2; ++i)
                {
                    // Get the list.
                    List<Device> list = deviceDataProvider.GetDevices();
                    if (list == null)
                    {
                        logger.Error("list is null!");
                        logger.Error(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " list is null!");
                        return;
                    }

                    // Print info about the devices.
                    logger.Info("Number of devices = " + list.Count);
                    logger.Debug(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " Number of devices = " + list.Count);
                    for (int j = 0; j < list.Count; j++)
                    {
                        logger.Debug("devs[{0}]: ", j);
                        logger.Debug(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + String.Format(" devs[{0}]:", j));
                        logger.Debug("serialNumberFP = {0}", list[j].serialNumberFP);
                        logger.Debug(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + String.Format(" serialNumberFP = {0}", list[j].serialNumberFP));
                        logger.Debug("modelNameFP = {0}", list[j].modelNameFP);
                        logger.Debug(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + String.Format(" modelNameFP = {0}", list[j].modelNameFP));
                        logger.Debug("modelNamePP = {0}", list[j].modelNamePP);
                        logger.Debug(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + String.Format(" modelNamePP = {0}", list[j].modelNamePP));
                        logger.Debug("firmwareVersionFP = {0}", list[j].firmwareVersionFP);
                        logger.Debug(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + String.Format(" firmwareVersionFP = {0}", list[j].firmwareVersionFP));
                        logger.Debug("firmwareVersionPP = {0}", list[j].firmwareVersionPP);
                        logger.Debug(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + String.Format(" firmwareVersionPP = {0}", list[j].firmwareVersionPP));
                        logger.Debug("firmwareBuildDateFP = {0}", list[j].firmwareBuildDateFP);
                        logger.Debug(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + String.Format(" firmwareBuilddateFP = {0}", list[j].firmwareBuildDateFP));
                        logger.Debug("firmwareBuildDatePP = {0}", list[j].firmwareBuildDatePP);
                        logger.Debug(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + String.Format(" firmwareBuilddatePP = {0}", list[j].firmwareBuildDatePP));
                    }
                    logger.Debug("Stop.");
                    logger.Debug(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " Stop.");
                    Thread.Sleep(1000);
                }

                logger.Debug("Testing of GetDevices() completed.");
                logger.Debug(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " Testing of GetDevices() completed.");

                Thread.Sleep(3000);
                // Each GetDevicesLite call waits on enumDoneEvent; after the first enumeration the
                // event stays set, so only the first call can block.
                for (int i = 0; i < 2; ++i)
                {
                    // Get the list.
                    List<DeviceLite> list = deviceDataProvider.GetDevicesLite();
                    if (list == null)
                    {
                        logger.Error("list is null!");
                        logger.Error(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " list is null!");
                        return;
                    }

                    // Print info about the devices.
                    logger.Debug("Number of devices = " + list.Count);
                    logger.Debug(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " Number of devices = " + list.Count);
                    for (int j = 0; j < list.Count; j++)
                    {
                        logger.Debug("devs[{0}]: ", j);
                        logger.Debug(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + String.Format(" devs[{0}]:", j));
                        logger.Debug("serialNumber = {0}", list[j].serialNumber);
                        logger.Debug(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + String.Format(" serialNumber = {0}", list[j].serialNumber));
                        logger.Debug("modelName = {0}", list[j].modelName);
                        logger.Debug(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + String.Format(" modelName = {0}", list[j].modelName));
                    }
                    logger.Debug("Stop.");
                    logger.Debug(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " Stop.");
                    Thread.Sleep(1000);
                }

                logger.Debug("Testing of GetDevicesLite() completed.");
                logger.Debug(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " Testing of GetDevicesLite() completed.");

                // Test GetSettings().
                Thread.Sleep(3000);
                // This list is reused by both the GetSettings and UpdateSettings loops; a device
                // removed in between makes GetSettings throw DeviceNotFound, which the outer catch
                // logs before ending the run.
                List<DeviceLite> devicesLite = deviceDataProvider.GetDevicesLite();
                foreach (DeviceLite deviceLite in devicesLite)
                {
                    DeviceSettings settings = deviceDataProvider.GetSettings(deviceLite.serialNumber);
                    logger.Debug("GetSettings({0}):", deviceLite.serialNumber);
                    // General is null when none of its raw values passed the range checks in
                    // GetSettings, so every group is tested before use.
                    if (settings.General != null)
                    {
                        logger.Debug("Auto mute = {0}", settings.General.AutoMute);
                        logger.Debug("Power Mode = {0}", settings.General.PowerMode);
                        logger.Debug("Auto answer = {0}", settings.General.AutoAnswer);
                        logger.Debug("Secondary deregister at hook-on = {0}", settings.General.SecondaryDeregisterAtHookon);
                        logger.Debug("Power levels (FP) = {0}", settings.General.PowerLevelsFP);
                        logger.Debug("ANC = {0}", settings.General.ANC);
                        logger.Debug("Noise reduction = {0}", settings.General.NoiseReduction);
                        logger.Debug("Silent mode = {0}", settings.General.SilentMode);
                        logger.Debug("Silent charging = {0}", settings.General.SilentCharging);
                        logger.Debug("Equalizer = {0}", settings.General.Equalizer);
                        logger.Debug("Ring tone (base) = {0}", settings.General.RingToneBase);
                        logger.Debug("Ringer volume (base) = {0}", settings.General.RingerVolumeBase);
                        // EHSSettings cannot be null here: GetSettings creates it in every branch
                        // of the phone name lookup, and General survives only when something in it
                        // was valid.
                        logger.Debug("Ring tone (headset) = {0}", settings.General.EHSSettings.RingToneHeadset);
                        logger.Debug("Ringer volume (headset) = {0}", settings.General.EHSSettings.RingerVolumeHeadset);
                        logger.Debug("Phone name = {0}", settings.General.EHSSettings.PhoneName);
                        logger.Debug("Slider position = {0}", settings.General.EHSSettings.SliderPosition);
                        logger.Debug("Announce new conference member = {0}", settings.General.AnnounceNewConferenceMember);
                        logger.Debug("Audio feedback = {0}", settings.General.AudioFeedback);
                    }
                    if (settings.AudioPrompt != null)
                    {
                        logger.Debug("\"Headset subscribed\" voice prompt = {0}", settings.AudioPrompt.HeadsetSubscribedVoicePrompt);
                        logger.Debug("\"Registering\" voice prompt = {0}", settings.AudioPrompt.RegisteringVoicePrompt);
                        logger.Debug("\"Mute deactivated\" voice prompt = {0}", settings.AudioPrompt.MuteDeactivatedVoicePrompt);
                        logger.Debug("\"Coverage warning\" voice prompt = {0}", settings.AudioPrompt.CoverageWarningVoicePrompt);
                        logger.Debug("\"Language\" voice prompt = {0}", settings.AudioPrompt.VoicePromptLanguage);
                    }
                    if (settings.LEDSettings != null)
                    {
                        // WiredHSLED is created together with LEDSettings in GetSettings, so it is
                        // present whenever LEDSettings is not null.
                        logger.Debug("Call LED = {0}", settings.LEDSettings.WiredHSLED.CallLED);
                        logger.Debug("Mute LED = {0}", settings.LEDSettings.WiredHSLED.MuteLED);
                    }
                }
                logger.Debug("Testing of GetSettings(serial) completed.");

                // Test UpdateSettings().
                Thread.Sleep(3000);
                logger.Debug("-------------------------");
                logger.Debug("BEGIN UpdateSettings test");
                logger.Debug("-------------------------");
                foreach (DeviceLite deviceLite in devicesLite)
                {
                    logger.Debug("GetSettings({0}):", deviceLite.serialNumber);
                    DeviceSettings settings = deviceDataProvider.GetSettings(deviceLite.serialNumber);
                    if (settings.General != null)
                    {
                        if (settings.General.EHSSettings != null)
                        {
                            logger.Debug("Get Phone name = {0}", settings.General.EHSSettings.PhoneName);
                            logger.Debug("Get Slider position = {0}", settings.General.EHSSettings.SliderPosition);

                            // Setting a phone name goes through SendXmlConfigToDevice, which
                            // throws when no slider position is known for the name; the numeric
                            // settings have already been sent by then, and the catch only logs the
                            // error.
                            try
                            {
                                logger.Debug("--------");
                                settings.General.EHSSettings.PhoneName = "Test_Full";
                                logger.Debug("Update Phone name = {0}", settings.General.EHSSettings.PhoneName);
                                deviceDataProvider.UpdateSettings(deviceLite.serialNumber, settings);
                            }
                            catch (Exception ex)
                            {
                                logger.Error(ex);
                            }
                            // Re-reading shows what the device now holds rather than the local
                            // object, which UpdateSettings may have changed only in
                            // SliderPosition.
                            settings = deviceDataProvider.GetSettings(deviceLite.serialNumber);
                            logger.Debug("Get Phone name = {0}", settings.General.EHSSettings.PhoneName);
                            logger.Debug("Get Slider position = {0}", settings.General.EHSSettings.SliderPosition);

                            Thread.Sleep(3000);

                            // 2. Set Phone name only (use existing slider position).
                            try
                            {
                                logger.Debug("--------");
                                // The object from the last GetSettings is reused, so every other
                                // value is written back unchanged along with the new name.
                                settings.General.EHSSettings.PhoneName = "Test_Subset";
                                logger.Debug("Update Phone name = {0}", settings.General.EHSSettings.PhoneName);
                                deviceDataProvider.UpdateSettings(deviceLite.serialNumber, settings);
                            }
                            catch (Exception ex)
                            {
                                logger.Error(ex);
                            }
                            settings = deviceDataProvider.GetSettings(deviceLite.serialNumber);
                            logger.Debug("Get Phone name = {0}", settings.General.EHSSettings.PhoneName);
                            logger.Debug("Get Slider position = {0}", settings.General.EHSSettings.SliderPosition);
                        }
                    }
                }
                logger.Debug("-----------------------");
                logger.Debug("END UpdateSettings test");
                logger.Debug("-----------------------");
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// This function is used for finding devices.
        /// Only the serial numbers, device types and firmware versions are returned.
        /// (It might take some time to execute the function the first time after a device has been attached.)
        /// </summary>
        /// <returns>The list of devices.</returns>
        public List<DeviceLite> GetDevicesLite()
        {
            logger.Trace("Enter function");

            // Blocks without timeout. The event is manual-reset and nothing in this class resets
            // it, so once OnHidEnumerationDoneFunc has signaled, later calls pass straight
            // through.
            enumDoneEvent.WaitOne();
            logger.Debug("wait done for device enumeration");

            List<DeviceLite> devices = new List<DeviceLite>();

            List<DeviceInfo> compatibleDevices;
            // The device set comes from the library scan, not from connectedDevices, so a device
            // can be listed here before or without its context being ready.
            HsConfiguration.FindCompatibleDevicesLite(out compatibleDevices);

            // Devices under firmware update are left out.
            foreach (DeviceInfo compatibleDevice in compatibleDevices.Where(d => !IsFWUEnabled(MakeSerialKey(d.SerialNumber))))
            {
                // IsFWUEnabled compares serial keys, so the raw serial is cut the same way before
                // the test; a device is left out only when it is the selected FWU device and the
                // handler's flag is on.
                string serialKey = MakeSerialKey(compatibleDevice.SerialNumber);

                DeviceLite device = new DeviceLite();
                // serialKey is the handle every other method expects, while serialNumber keeps the
                // full value. Example: serial ABCDEF1234 gives key ABCDEF.
                device.serialKey = serialKey;
                device.serialNumber = compatibleDevice.SerialNumber;
                device.modelName = compatibleDevice.DeviceType;
                devices.Add(device);
            }
            logger.Trace("Leave function");
            return devices;
        }

        /// <summary>
        /// This function is used for finding devices.
        /// (It might take some time to execute the function the first time after a device has been attached.)
        /// </summary>
        /// <returns>The list of devices.</returns>
        public List<Device> GetDevices()
        {
            logger.Debug("Entered the function");

            // Unlike GetDevicesLite this does not wait for enumeration, and it reads more detail
            // for each device, including battery and smart release data.
            List<Device> devices = new List<Device>();

            // FindCompatibleDevices() takes time to execute if called the first time after a device has been attached.
            List<DeviceInfo> compatibleDevices;
            // The predicate lets the library ask, by raw serial number, whether a device is the
            // one under firmware update; the serial is turned into a key first because
            // IsFWUEnabled compares keys.
            HsConfiguration.FindCompatibleDevices(out compatibleDevices, s => IsFWUEnabled(MakeSerialKey(s)));

            foreach (DeviceInfo compatibleDevice in compatibleDevices)
            {
                string serialKey = MakeSerialKey(compatibleDevice.SerialNumber);

                Device device = new Device();
                device.serialKeyFP = serialKey;
                device.serialNumberFP = compatibleDevice.SerialNumber;
                device.ipuiPP = compatibleDevice.ipuiPP;
                device.modelNameFP = compatibleDevice.DeviceType;
                device.modelNamePP = compatibleDevice.DeviceTypePP;
                device.modelNameSpeakerphone = compatibleDevice.DeviceTypeSpeakerphone;
                device.firmwareVersionFP = compatibleDevice.firmwareVersion;
                device.firmwareVersionPP = compatibleDevice.firmwareVersionPP;
                device.firmwareBuildDateFP = compatibleDevice.firmwareBuilddate;
                device.firmwareBuildDatePP = compatibleDevice.firmwareBuilddatePP;
                device.batteryCharging = compatibleDevice.batteryCharging;
                // An unmatched or null battery status becomes null rather than a level, so callers
                // have to handle a missing battery level.
                device.batteryLevel = GetBatteryLevel(compatibleDevice.batteryLevel);
                device.smartReleaseHeadset = GetSmartReleaseHeadsetType(compatibleDevice.SmartReleaseHeadset);

                // Get IPUI of first registration and update device object if needed
                try
                {
                    // GetRegistrations throws when the device has no context yet or is under
                    // update; the catch keeps the device in the list with the ipuiPP copied from
                    // DeviceInfo.
                    string ipui = GetRegistrations(device.serialKeyFP).FirstOrDefault()?.IPUI;
                    // IPUIs are built as dash-separated hex bytes by GetRegistrations, and the
                    // all-zero string is treated like no registration, so the value from
                    // DeviceInfo is kept in that case.
                    if (!string.IsNullOrEmpty(ipui) && ipui != "00-00-00-00-00")
                    {
                        device.ipuiPP = ipui;
                    }

                }
                catch
                {
                    logger.Error("Could not get registrations for device {0}", device.serialKeyFP);
                }

                devices.Add(device);
            }
            logger.Trace("Leaving function, returning " + devices.Count + " devices");

            return devices;
        }

        /// <summary>
        /// This function is used for finding a device.
        /// </summary>
        /// <param name="serialKey">Serial number of the device to find.</param>
        /// <returns>The found device.</returns>
        /// <exception cref="DeviceDataProviderException"></exception>
        public Device GetDevice(string serialKey)
        {
            logger.Debug("Entered the function; serialKey={0}", serialKey);

            // The busy check comes before the context lookup, so a device under update reports
            // busy even if its context is incomplete.
            ContinueOnlyIfFWUNotEnabled(serialKey);

            // config can be null because the insert handler adds the context to connectedDevices
            // before it creates config, and an early return there can leave it unset.
            var config = GetDeviceContext(serialKey).config;
            if (config == null)
            {
                throw new DeviceDataProviderException(Resources.UnknownErrorEncountered, string.Format(Resources.ConfigForDeviceWithSerialKeyIsNull, serialKey), ErrorType.ERROR_UNKNOWN);
            }

            DeviceInfo deviceInfo = null;
            config.GetHeadsetDeviceInfo(out deviceInfo);

            var device = new Device();
            // An empty serial number, or none when no device could be selected, is reported as
            // device not found.
            string serialNumber = string.Copy(deviceInfo.SerialNumber ?? string.Empty);
            if (string.IsNullOrEmpty(serialNumber))
            {
                throw new DeviceDataProviderException(Resources.DeviceNotFound, string.Format(Resources.DeviceWithSerialKeyWasNotFound, serialKey), ErrorType.ERROR_DEVICE_NOT_FOUND);
            }
            device.serialNumberFP = serialNumber;
            // The key is rebuilt from the serial the device reports, not copied from the argument,
            // so it matches what GetDevices gives for the same device.
            device.serialKeyFP = MakeSerialKey(serialNumber);
            device.modelNameFP = deviceInfo.DeviceType;
            device.modelNamePP = deviceInfo.DeviceTypePP;
            device.modelNameSpeakerphone = deviceInfo.DeviceTypeSpeakerphone;
            device.firmwareVersionFP = deviceInfo.firmwareVersion;
            device.firmwareVersionPP = deviceInfo.firmwareVersionPP;
            device.firmwareBuildDateFP = deviceInfo.firmwareBuilddate;
            device.firmwareBuildDatePP = deviceInfo.firmwareBuilddatePP;
            device.batteryCharging = deviceInfo.batteryCharging;
            device.batteryLevel = GetBatteryLevel(deviceInfo.batteryLevel);
            device.smartReleaseHeadset = GetSmartReleaseHeadsetType(deviceInfo.SmartReleaseHeadset);

            // Get IPUI of first registration and update device object if needed
            try
            {
                // Unlike GetDevices, ipuiPP is not copied from deviceInfo here, so it is set only
                // from the first registration when that one has a non-zero IPUI.
                string ipui = GetRegistrations(device.serialKeyFP).FirstOrDefault()?.IPUI;
                if (!string.IsNullOrEmpty(ipui) && ipui != "00-00-00-00-00")
                {
                    device.ipuiPP = ipui;
                }

            }
            catch
            {
                logger.Error("Could not get registrations for device {0}", device.serialKeyFP);
            }
            logger.Trace("Leaving function, returning result = " + device);
            return device;
        }

        /// <summary>
        /// This function is used for getting the settings of a device.
        /// </summary>
        /// <param name="serialKey">Serial number of the device to get settings for.</param>
        /// <returns>The device settings.</returns>
        /// <exception cref="DeviceDataProviderException"></exception>
        public DeviceSettings GetSettings(string serialKey)
        {
            logger.Debug("Entered the function; serialKey={0}", serialKey);

            // Each of the three reads below throws on a non-success status, so the individual
            // settings are read only after all three have succeeded.
            ContinueOnlyIfFWUNotEnabled(serialKey);

            GetConfigFromDevice(serialKey);

            GetEhsInfo(serialKey);

            GetLanguageIdsFromDevice(serialKey);

            // Every value is range-checked against an upper bound; a value at or above the bound,
            // such as the 0xFE the variable starts with, leaves the property at its default and
            // does not mark the group as present.
            int value = 0xFE;
            var settings = new DeviceSettings();
            settings.General = new GeneralSettings();
            settings.AudioPrompt = new AudioPromptSettings();
            var settingsExist = false;
            var audioPromptSettingsExist = false;
            var ledSettingsExist = false;

            var config = GetDeviceContext(serialKey).config;

            // General settings.
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.AUTO_MUTE);
            // On/off settings accept 0 or 1 and go through Convert.ToBoolean, so 0 gives false and
            // 1 gives true.
            if (value < 2)
            {
                settings.General.AutoMute = Convert.ToBoolean(value);
                settingsExist = true;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.POWER_MODE);
            // The bound decides which raw values reach the cast: for POWER_MODE, 0 to 3 become
            // PowerModeType values and 4 or more are dropped.
            if (value < 4)
            {
                settings.General.PowerMode = (PowerModeType)value;
                settingsExist = true;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.BASE_TIME_FORMAT);
            if (value < 4)
            {
                settings.General.BaseTimeFormat = (BaseTimeFormat)value;
                settingsExist = true;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.AUTO_ANSWER);
            if (value < 2)
            {
                settings.General.AutoAnswer = Convert.ToBoolean(value);
                settingsExist = true;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.DEREGISTER_AT_HOOK_ON);
            if (value < 2)
            {
                settings.General.SecondaryDeregisterAtHookon = Convert.ToBoolean(value);
                settingsExist = true;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.POWER_LEVELS_FP);
            // POWER_LEVELS_FP has the widest general range, accepting 0 to 6.
            if (value < 7)
            {
                settings.General.PowerLevelsFP = (PowerLevelsType)value;
                settingsExist = true;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.ACTIVE_AUDIO_DEVICE);
            if (value < 3)
            {
                settings.General.ActiveAudioDevice = (ActiveAudioDeviceType)value;
                settingsExist = true;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.NOISE_REDUCTION);
            if (value < 2)
            {
                settings.General.NoiseReduction = Convert.ToBoolean(value);
                settingsExist = true;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.ANC);
            if (value < 2)
            {
                settings.General.ANC = Convert.ToBoolean(value);
                settingsExist = true;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.ANC_ON_SETTINGS);
            if (value < 2)
            {
                settings.General.AncOnSettings = (AncOnSettingsType)value;
                settingsExist = true;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.SILENT_MODE);
            if (value < 2)
            {
                settings.General.SilentMode = (SilentModeType)value;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.SILENT_CHARGING);
            if (value < 2)
            {
                settings.General.SilentCharging = (SilentChargingType)value;
                settingsExist = true;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.EQUALIZER);
            if (value < 3)
            {
                settings.General.Equalizer = (EqualizerType)value;
                settingsExist = true;
            }
            // RING_TONE is the headset tone and goes into EHSSettings, while RING_TONE_SPK below
            // is the base tone on General; EHSSettings is created lazily by whichever branch
            // reaches it first.
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.RING_TONE);
            if (value < 5)
            {
                if (settings.General.EHSSettings == null)
                {
                    settings.General.EHSSettings = new EHSSettings();
                }
                settings.General.EHSSettings.RingToneHeadset = (RingToneType)value;
                settingsExist = true;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.RING_TONE_SPK);
            if (value < 5)
            {
                settings.General.RingToneBase = (RingToneType)value;
                settingsExist = true;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.RINGER_VOLUME);
            if (value < 6)
            {
                if (settings.General.EHSSettings == null)
                {
                    settings.General.EHSSettings = new EHSSettings();
                }
                // The device stores ringer volume as 0 to 5 and callers see 1 to 6. Example: raw 3
                // becomes 4, and setAudioSettings subtracts 1 again when writing.
                settings.General.EHSSettings.RingerVolumeHeadset = value + 1;
                settingsExist = true;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.RINGER_VOLUME_SPK);
            if (value < 6)
            {
                settings.General.RingerVolumeBase = value + 1;
                settingsExist = true;
            }
            // Both strings start empty and are passed by ref; they are copied into the settings
            // only on SUCCESS and are only logged on the error branch.
            string phoneName = string.Empty;
            string sliderPos = string.Empty;
            UsbCfgApiStatusType status = config.HsConfiguration_GetPhoneNameAndSliderPos(ref phoneName, ref sliderPos);
            // All four branches create EHSSettings, so after this block it is always present, but
            // only SUCCESS and EHS_DEFAULT_VALUES mark General as present through it.
            if (status == UsbCfgApiStatusType.SUCCESS)
            {
                if (settings.General.EHSSettings == null)
                {
                    settings.General.EHSSettings = new EHSSettings();
                }
                settings.General.EHSSettings.PhoneName = phoneName;
                settings.General.EHSSettings.SliderPosition = sliderPos;
                settingsExist = true;
                logger.Debug("Success, phone name and slider position found, phoneName=\"{0}\", sliderPosition=\"{1}\"", phoneName, sliderPos);
            }
            else if (status == UsbCfgApiStatusType.EHS_NOT_SUPPORTED)
            {
                if (settings.General.EHSSettings == null)
                {
                    settings.General.EHSSettings = new EHSSettings();
                }
                // A null phone name makes SendXmlConfigToDevice skip the phone name step when
                // these settings are later passed to UpdateSettings.
                settings.General.EHSSettings.PhoneName = null;
                logger.Debug("EHS not supported, status={0}", status);
            }
            else if (status == UsbCfgApiStatusType.EHS_DEFAULT_VALUES)
            {
                logger.Debug("EHS default values used, status={0}", status);
                if (settings.General.EHSSettings == null)
                {
                    settings.General.EHSSettings = new EHSSettings();
                }
                // The "-" placeholders come from DEFAULT_PHONE_NAME and DEFAULT_SLIDER_POSITION;
                // SendXmlConfigToDevice skips a phone name equal to "-", so writing these settings
                // back does not send a phone name.
                settings.General.EHSSettings.PhoneName = DEFAULT_PHONE_NAME;
                settings.General.EHSSettings.SliderPosition = DEFAULT_SLIDER_POSITION;
                settingsExist = true;
            }
            else
            {
                string message = string.Format("Phone name and/or slider position not found, phoneName=\"{0}\", sliderPosition=\"{1}\", status={2}", phoneName, sliderPos, status);
                logger.Error(message);
                if (settings.General.EHSSettings == null)
                {
                    settings.General.EHSSettings = new EHSSettings();
                }
                settings.General.EHSSettings.PhoneName = null;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.TONE_VOLUME);
            if (value < 3)
            {
                settings.General.ToneVolume = (ToneVolumeType)value;
                settingsExist = true;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.ANNOUNCE_NEW_CONF_MEMBER);
            if (value < 2)
            {
                settings.General.AnnounceNewConferenceMember = Convert.ToBoolean(value);
                settingsExist = true;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.AUDIO_FEEDBACK);
            if (value < 2)
            {
                settings.General.AudioFeedback = (AudioFeedbackType)value;
                settingsExist = true;
            }

            // Audio prompt settings.
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.HEADSET_SUBSCRIBED_VOICEPROMPT);
            // Voice prompt values fill the AudioPrompt group and set their own flag, so that group
            // can survive while General is dropped, or the other way round.
            if (value < 2)
            {
                settings.AudioPrompt.HeadsetSubscribedVoicePrompt = Convert.ToBoolean(value);
                audioPromptSettingsExist = true;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.REGISTERING_VOICE_PROMPT);
            if (value < 2)
            {
                settings.AudioPrompt.RegisteringVoicePrompt = Convert.ToBoolean(value);
                audioPromptSettingsExist = true;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.MUTE_DEACTIVATED_VOICE_PROMPT);
            if (value < 2)
            {
                settings.AudioPrompt.MuteDeactivatedVoicePrompt = Convert.ToBoolean(value);
                audioPromptSettingsExist = true;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.COVERAGE_WARNING_VOICE_PROMPT);
            if (value < 2)
            {
                settings.AudioPrompt.CoverageWarningVoicePrompt = Convert.ToBoolean(value);
                audioPromptSettingsExist = true;
            }
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.AUDIO_PROMPT_LEVEL);
            if (value < 4)
            {
                settings.AudioPrompt.AudioPromptLevel = (AudioPromptLevelType)(value);
                audioPromptSettingsExist = true;
            }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.PRIO_INC_CALL);
            if (value < 2)
            {
                settings.General.IncomingCallPriority = (IncomingCallPriorityType)value;
                settingsExist = true;
            }

            // The raw UNSUPPORTED_SP_MODE setting is exposed as WebAppSupport; setGeneralSettings
            // writes it back under the same setting id.
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.UNSUPPORTED_SP_MODE);
            if (value < 2)
            {
                settings.General.WebAppSupport = Convert.ToBoolean(value);
                settingsExist = true;
            }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.MIC_CODEC_GAIN_OFFSET);
            if (value < 5)
            {
                settings.General.MicCodecGainOffset = (MicCodecGainOffsetType)(value);
                settingsExist = true;
            }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.HEADSET_RADIO_LINK);
            if (value < 2)
            {
                settings.General.HeadsetRadioLink = (HeadsetRadioLinkType)value;
                settingsExist = true;
            }

            // Select language for voice prompts.
            {
                int? languageId = null;
                // languageId is nullable and is copied only on SUCCESS; both other statuses leave
                // VoicePromptLanguage null, which setAudioPrompt later treats as leave unchanged.
                status = config.HsConfiguration_GetVoicePromptLanguage(ref languageId);
                if (status == UsbCfgApiStatusType.SUCCESS)
                {
                    settings.AudioPrompt.VoicePromptLanguage = languageId;
                    audioPromptSettingsExist = true;
                    logger.Debug("Success, voice prompt language found, identifier=\"{0}\"", languageId);
                }
                else if (status == UsbCfgApiStatusType.VP_LANGUAGE_NOT_SUPPORTED)
                {
                    settings.AudioPrompt.VoicePromptLanguage = null;
                    logger.Debug("Voice prompt language not supported, status={0}", status);
                }
                else
                {
                    settings.AudioPrompt.VoicePromptLanguage = null;
                    logger.Error("Not possible to get voice prompt language, status={0}", status);
                }
            }

            // LED settings
            settings.LEDSettings = new LEDSettings();
            // LEDSettings and WiredHSLED are created up front and the whole LEDSettings is dropped
            // below when neither color passes its check; colors 0 to 7 are accepted.
            settings.LEDSettings.WiredHSLED = new WiredHSLED();
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.CALL_LED_COLOR);
            if (value < 8)
            {
                settings.LEDSettings.WiredHSLED.CallLED = (LedColorsType)value;
                ledSettingsExist = true;
            }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.MUTE_LED_COLOR);
            if (value < 8)
            {
                settings.LEDSettings.WiredHSLED.MuteLED = (LedColorsType)value;
                ledSettingsExist = true;
            }

            // Bluetooth
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.BLUETOOTH);
            if (value < 2)
            {
                settings.General.Bluetooth = Convert.ToBoolean(value);
                settingsExist = true;
            }

            // Groups with nothing valid become null. Example: a device that returns only voice
            // prompt values gives General null, so passing this object to UpdateSettings writes
            // only the audio prompt group.
            settings.General = settingsExist ? settings.General : null;
            settings.AudioPrompt = audioPromptSettingsExist ? settings.AudioPrompt : null;
            settings.LEDSettings = ledSettingsExist ? settings.LEDSettings : null;
            logger.Trace("Leave function");
            return settings;
        }

        /// <summary>
        /// This function is used for updating the settings of a device.
        /// </summary>
        /// <param name="serialKey">Serial number of the device to update settings for.</param>
        /// <param name="settings">The new settings.</param>
        /// <returns>The updated settings.</returns>
        public DeviceSettings UpdateSettings(string serialKey, DeviceSettings settings)
        {
            logger.Debug("Entered the function; serialKey={0}", serialKey);

            // A null object, or one with all three groups null, is rejected before the busy check
            // and before any device access.
            if (settings == null ||
                (settings.General == null && settings.AudioPrompt == null && settings.LEDSettings == null))
            {
                throw new DeviceDataProviderException("Invalid SETTINGS parameter!");
            }

            ContinueOnlyIfFWUNotEnabled(serialKey);

            // The same three reads as in GetSettings run before any setting is written; a failure
            // in any of them throws before anything is changed.
            GetConfigFromDevice(serialKey);

            GetEhsInfo(serialKey);

            GetLanguageIdsFromDevice(serialKey);

            // General settings
            setGeneralSettings(serialKey, settings);

            // Audio settings
            setAudioSettings(serialKey, settings);

            // Audio prompt settings.
            setAudioPrompt(serialKey, settings);

            // LED settings
            setLEDSettings(serialKey, settings);

            // Called once after all SetSetting calls; if any SetSetting throws, this send and the
            // phone name step below are skipped.
            SendConfigToDevice(serialKey);

            // The phone name is sent after the configuration, so a failure here throws after the
            // numeric settings were already sent.
            SendXmlConfigToDevice(serialKey, settings);
            logger.Trace("Leave function");
            // The same object is returned; SendXmlConfigToDevice may have replaced its
            // SliderPosition with the one looked up for the phone name.
            return settings;
        }

        private void setGeneralSettings(string serialKey, DeviceSettings settings)
        {
            // Covers the part of General that is not audio related; setAudioSettings writes the
            // rest of General, and SetSetting skips any value that boxes to null.
            if (settings.General == null)
                return;

            SetSetting(serialKey, UsbCfgApiSettingsType.AUTO_MUTE, settings.General.AutoMute);
            SetSetting(serialKey, UsbCfgApiSettingsType.POWER_MODE, settings.General.PowerMode);
            SetSetting(serialKey, UsbCfgApiSettingsType.BASE_TIME_FORMAT, settings.General.BaseTimeFormat);
            SetSetting(serialKey, UsbCfgApiSettingsType.AUTO_ANSWER, settings.General.AutoAnswer);
            SetSetting(serialKey, UsbCfgApiSettingsType.DEREGISTER_AT_HOOK_ON, settings.General.SecondaryDeregisterAtHookon);
            SetSetting(serialKey, UsbCfgApiSettingsType.POWER_LEVELS_FP, settings.General.PowerLevelsFP);
            SetSetting(serialKey, UsbCfgApiSettingsType.ACTIVE_AUDIO_DEVICE, settings.General.ActiveAudioDevice);
            SetSetting(serialKey, UsbCfgApiSettingsType.ANNOUNCE_NEW_CONF_MEMBER, settings.General.AnnounceNewConferenceMember);
            SetSetting(serialKey, UsbCfgApiSettingsType.AUDIO_FEEDBACK, settings.General.AudioFeedback);
            SetSetting(serialKey, UsbCfgApiSettingsType.PRIO_INC_CALL, settings.General.IncomingCallPriority);
            SetSetting(serialKey, UsbCfgApiSettingsType.UNSUPPORTED_SP_MODE, settings.General.WebAppSupport);
            SetSetting(serialKey, UsbCfgApiSettingsType.HEADSET_RADIO_LINK, settings.General.HeadsetRadioLink);
            SetSetting(serialKey, UsbCfgApiSettingsType.BLUETOOTH, settings.General.Bluetooth);
        }

        private void setAudioSettings(string serialKey, DeviceSettings settings)
        {
            if (settings.General == null) return;

            SetSetting(serialKey, UsbCfgApiSettingsType.ANC, settings.General.ANC);
            SetSetting(serialKey, UsbCfgApiSettingsType.ANC_ON_SETTINGS, settings.General.AncOnSettings);
            SetSetting(serialKey, UsbCfgApiSettingsType.NOISE_REDUCTION, settings.General.NoiseReduction);
            SetSetting(serialKey, UsbCfgApiSettingsType.SILENT_CHARGING, settings.General.SilentCharging);
            SetSetting(serialKey, UsbCfgApiSettingsType.EQUALIZER, settings.General.Equalizer);
            SetSetting(serialKey, UsbCfgApiSettingsType.RING_TONE_SPK, settings.General.RingToneBase);
            SetSetting(serialKey, UsbCfgApiSettingsType.TONE_VOLUME, settings.General.ToneVolume);

            // The volume is turned back to the device's 0-based scale. Example: RingerVolumeBase 4
            // is written as 3, the inverse of the +1 in GetSettings.
            SetSetting(serialKey, UsbCfgApiSettingsType.RINGER_VOLUME_SPK, settings.General.RingerVolumeBase - 1);
            SetSetting(serialKey, UsbCfgApiSettingsType.SILENT_MODE, settings.General.SilentMode);
            SetSetting(serialKey, UsbCfgApiSettingsType.MIC_CODEC_GAIN_OFFSET, settings.General.MicCodecGainOffset);

            // EHS ring values are written only when EHSSettings exists; phone name and slider
            // position are not written here but in SendXmlConfigToDevice.
            if (settings.General.EHSSettings == null) return;
            SetSetting(serialKey, UsbCfgApiSettingsType.RING_TONE, settings.General.EHSSettings.RingToneHeadset);
            SetSetting(serialKey, UsbCfgApiSettingsType.RINGER_VOLUME, settings.General.EHSSettings.RingerVolumeHeadset - 1);
        }

        private void setAudioPrompt(string serialKey, DeviceSettings settings)
        {
            // A null AudioPrompt group leaves every prompt setting and the language untouched on
            // the device.
            if (settings.AudioPrompt == null)
                return;

            SetSetting(serialKey, UsbCfgApiSettingsType.HEADSET_SUBSCRIBED_VOICEPROMPT, settings.AudioPrompt.HeadsetSubscribedVoicePrompt);
            SetSetting(serialKey, UsbCfgApiSettingsType.REGISTERING_VOICE_PROMPT, settings.AudioPrompt.RegisteringVoicePrompt);
            SetSetting(serialKey, UsbCfgApiSettingsType.MUTE_DEACTIVATED_VOICE_PROMPT, settings.AudioPrompt.MuteDeactivatedVoicePrompt);
            SetSetting(serialKey, UsbCfgApiSettingsType.COVERAGE_WARNING_VOICE_PROMPT, settings.AudioPrompt.CoverageWarningVoicePrompt);
            SetSetting(serialKey, UsbCfgApiSettingsType.AUDIO_PROMPT_LEVEL, settings.AudioPrompt.AudioPromptLevel);

            // Voice prompt language
            if (settings.AudioPrompt.VoicePromptLanguage != null)
            {
                // The language uses its own call instead of SetSetting; a null language leaves the
                // device's language as it is, and a failure throws after the other prompt values
                // were set.
                var config = GetDeviceContext(serialKey).config;

                var status = config.HsConfiguration_SetVoicePromptLanguage(settings.AudioPrompt.VoicePromptLanguage);
                if (status != UsbCfgApiStatusType.SUCCESS)
                {
                    var developerMessage = string.Format(Resources.NotPossibleToSetVoicePromptLanguage, settings.AudioPrompt.VoicePromptLanguage, status);
                    ThrowConfigException(status, developerMessage);
                }
                else
                {
                    logger.Debug("Success, voice prompt language set in EEprom, identifier=\"{0}\"", settings.AudioPrompt.VoicePromptLanguage);
                }
            }
        }

        /// <summary>
        /// This function is used for setting LED types of wired headset.
        /// </summary>
        /// <param name="serialKey">Serial number of the device.</param>
        /// <param name="settings">The device settings.</param>
        private void setLEDSettings(string serialKey, DeviceSettings settings)
        {
            // Both LED colors are written through SetSetting, so a null color leaves that LED
            // unchanged.
            if (settings.LEDSettings == null)
                return;

            SetSetting(serialKey, UsbCfgApiSettingsType.CALL_LED_COLOR, settings.LEDSettings.WiredHSLED.CallLED);
            SetSetting(serialKey, UsbCfgApiSettingsType.MUTE_LED_COLOR, settings.LEDSettings.WiredHSLED.MuteLED);
        }

        /// <summary>
        /// This function is used for clearing the headset registrations of a device.
        /// </summary>
        /// <param name="serialKey">Serial number of the device to clear registrations of.</param>
        public void ClearRegistrations(string serialKey)
        {
            logger.Debug("Entered the function; serialKey={0}", serialKey);

            // Busy and not-found checks come first; ThrowConfigException throws for every status
            // other than SUCCESS, so a failed clear never returns normally.
            ContinueOnlyIfFWUNotEnabled(serialKey);

            UsbCfgApiStatusType status = GetDeviceContext(serialKey).config.HsConfiguration_ClearRegistrations();
            if (status != UsbCfgApiStatusType.SUCCESS)
            {
                var developerMessage = string.Format(Resources.HsConfiguration_ClearRegistrationsOfDeviceWithSerialKeyFailedWith, serialKey, status);
                ThrowConfigException(status, developerMessage);
            }
            logger.Trace("Leave function");
        }

        /// <summary>
        /// This function is used for resetting a device to factory defaults.
        /// </summary>
        /// <param name="serialKey">Serial number of the device to reset.</param>
        public void FactoryReset(string serialKey)
        {
            logger.Debug("Entered the function; serialKey={0}", serialKey);

            // Same shape as ClearRegistrations: busy check, context lookup, one configuration
            // call, and an exception for any status but SUCCESS.
            ContinueOnlyIfFWUNotEnabled(serialKey);

            UsbCfgApiStatusType status = GetDeviceContext(serialKey).config.HsConfiguration_FactoryReset();
            if (status != UsbCfgApiStatusType.SUCCESS)
            {
                var developerMessage = string.Format(Resources.HsConfiguration_FactoryResetOfDeviceWithSerialKeyFailedWith, serialKey, status);
                ThrowConfigException(status, developerMessage);
            }
            logger.Trace("Leave function");
        }

        /// <summary>
        /// This function is used for restarting a device.
        /// </summary>
        /// <param name="serialKey">Serial number of the device to reset.</param>
        public void Restart(string serialKey)
        {
            logger.Debug("Entered the function; serialKey={0}", serialKey);

            // Same shape as FactoryReset, using the restart call of the configuration handle.
            ContinueOnlyIfFWUNotEnabled(serialKey);

            UsbCfgApiStatusType status = GetDeviceContext(serialKey).config.HsConfiguration_RestartDevice();
            if (status != UsbCfgApiStatusType.SUCCESS)
            {
                var developerMessage = string.Format(Resources.HsConfiguration_RestartDeviceOfDeviceWithSerialKeyFailedWith, serialKey, status);
                ThrowConfigException(status, developerMessage);
            }
            logger.Trace("Leave function");
        }

        /// <summary>
        /// This function is used for starting a firmware update. 
        /// The function stop ping and prevents further calls (until the firmware update is finished).
        /// </summary>
        /// <param name="serialKey">Serial number of the device to update.</param>
        /// <param name="fwuFilePath">Firmware file path.</param>
        public void StartFirmwareUpdate(string serialKey, string fwuFilePath)
        {
            logger.Info("Starting Firmware update: serialKey={0}, fwuFilePath={1}", serialKey, fwuFilePath);
            // fwuApiLock serializes start, stop, status and file info calls, which all use the
            // static HsFirmwareUpdate API; GetFirmwareInfo takes the same lock again below, which
            // works because a C# lock is reentrant on the same thread.
            lock (fwuApiLock)
            {
                // If a different device was selected before, SelectFWUDevice stops and destroys
                // that update session before building one for this key.
                SelectFWUDevice(serialKey);

                var deviceContext = GetDeviceContext(serialKey);
                if (deviceContext.pingTimer != null)
                {
                    // Stop ping (if enabled) to ensure that the Fwu library gets exclusive access to the HID device.
                    deviceContext.pingTimer.Stop();
                }

                // Clear states and paths in case of exception now
                HsFirmwareUpdate.StopUpdate();
                HsFirmwareUpdate.RemoveAllPaths();
                // Cleared so that a failure before GetFirmwareInfo leaves no file info from an
                // earlier update for GetFirmwareUpdateStatus to use.
                firmwareFileInfo = null;

                // For a selected device whose DevType starts with 72 and a file whose DevType is
                // 0x0D9AFFFF, the file is copied without its first 12360 bytes and the copy's path
                // replaces fwuFilePath for AddPath, file info and the path stored in the handler.
                if (_HsFirmwareUpdate.SelectedFwuDevice.DevType.StartsWith("72"))
                {
                    uint DevType;
                    StringBuilder tmpDevName = new StringBuilder();
                    StringBuilder tmpPrettyName = new StringBuilder();
                    byte[] tmpBuilddate;

                    HsFirmwareUpdate.GetFileInfo(fwuFilePath, out DevType, tmpDevName, tmpPrettyName, out tmpBuilddate);
                    if (DevType == 0x0D9AFFFF)
                    {
                        fwuFilePath = createFwuFileWithoutOtaHeader(fwuFilePath);
                    }
                }

                // Hs_FirmwareUpdate library reads given file from its path. Give file path to library.
                bool AddPathSuccess = HsFirmwareUpdate.AddPath(fwuFilePath, true, true);
                // On failure the ping is restarted before throwing, since no update will take over
                // the device.
                if (!AddPathSuccess)
                {
                    string msg = string.Format(Resources.AddingPathToFirmwareFileFailed, fwuFilePath);
                    string errorMsg = string.Format(Resources.HsFirmwareUpdateAddPathFailed, fwuFilePath);

                    logger.Error(errorMsg);
                    if (deviceContext.pingTimer != null)
                    {
                        deviceContext.pingTimer.Start();
                    }
                    throw new DeviceDataProviderException(msg, errorMsg, ErrorType.ERROR_FWU_PATH_ADD, fwuFilePath);
                }

                // Read after AddPath succeeds and before StartUpdate; GetFirmwareUpdateStatus
                // depends on this value to pick the progress path.
                firmwareFileInfo = GetFirmwareInfo(fwuFilePath);
                bool startSuccess = HsFirmwareUpdate.StartUpdate();
                // As with AddPath, a failed start restarts the ping and throws, and the FWU flag
                // stays off.
                if (!startSuccess)
                {
                    logger.Error("HsFirmwareUpdate.StartUpdate() failed.");
                    if (deviceContext.pingTimer != null)
                    {
                        deviceContext.pingTimer.Start();
                    }
                    throw new DeviceDataProviderException(Resources.FirmwareUpdateCouldNotBeStarted, 
                                                            Resources.HsFirmwareUpdateStartUpdateFailed, 
                                                            ErrorType.ERROR_FWU_START);
                }

                // The flag is set only after StartUpdate succeeds. From here IsFWUEnabled is true
                // for this key, so device operations throw busy and GetDevicesLite omits the
                // device, and its ping stays stopped until a stop or an error status.
                _callbackHandler.SetFwuEnabled(true);
                _callbackHandler.fwuFilePath = fwuFilePath;
            }
            logger.Trace("Leave function");
        }


        /// <summary>
        /// This function is used for stopping a firmware update. 
        /// Data communication with the device will start immediately after the update operation has been aborted by the user.
        /// </summary>
        /// <param name="serialKey">Serial number of the device to stop update for.</param>
        public void StopFirmwareUpdate(string serialKey)
        {
            logger.Info("Stopping Firmware update: serialKey={0}", serialKey);
            lock (fwuApiLock)
            {
                // Every exception inside this try, including the specific one thrown when
                // StopUpdate fails and a not-found from GetDeviceContext, is replaced by one
                // generic could-not-stop-right-now exception.
                try
                {
                    SelectFWUDevice(serialKey);

                    var deviceContext = GetDeviceContext(serialKey);

                    // When the stop fails, the ping is restarted but the FWU flag is left on, so
                    // the device still reports busy.
                    bool stopSuccess = HsFirmwareUpdate.StopUpdate();
                    if (!stopSuccess)
                    {
                        logger.Error("HsFirmwareUpdate.StopUpdate() failed.");
                        if (deviceContext.pingTimer != null)
                        {
                            deviceContext.pingTimer.Start();
                        }
                        throw new DeviceDataProviderException(Resources.FirmwareUpdateCouldNotBeStopped, 
                                                                Resources.HsFirmwareUpdateStopUpdateFailed, 
                                                                ErrorType.ERROR_FWU_STOP);
                    }

                    // Clearing the flag ends the busy state for this key; paths and file info are
                    // cleared so the next start begins clean.
                    _callbackHandler.SetFwuEnabled(false);
                    _callbackHandler.fwuFilePath = null;
                    HsFirmwareUpdate.RemoveAllPaths();
                    firmwareFileInfo = null;

                    if (deviceContext.pingTimer != null)
                    {
                        // Re-enable ping after stop call.
                        deviceContext.pingTimer.Start();
                    }
                }
                catch
                {
                    throw new DeviceDataProviderException(Resources.FirmwareUpdateCouldNotBeStoppedRightNow, Resources.HsFirmwareUpdateStopUpdateFailed, ErrorType.ERROR_FWU_STOP);
                }
            }
            logger.Trace("Leave function");
        }

        public FirmwareUpdateStatus GetFirmwareUpdateStatus(string serialKey)
        {
            logger.Debug("Firmware update status: serialKey={0}", serialKey);
            lock (fwuApiLock)
            {
                // SelectFWUDevice stops the running session when the key differs from the last
                // selected one, so asking for the status of another device ends the current
                // update.
                SelectFWUDevice(serialKey);

                // A snapshot of the last values the callbacks delivered; null means the handler
                // has not reported a status.
                var callbackStatus = _callbackHandler.GetFwuStatusInfo();
                var result = new FirmwareUpdateStatus();
                FwuDeviceUpdateProgressAndStatus status = FwuDeviceUpdateProgressAndStatus.Unknown;
                // -200 marks no percent received; ClampPercentage holds it to 0, so a band then
                // reports its lower bound.
                int percentValue = -200;
                int deviceNr = 0;

                if (callbackStatus != null)
                {
                    // For a 0D9AFFFF file the PP values are checked first and mark deviceNr 1, the
                    // second half; the FP values count as deviceNr 0 only when PP has nothing
                    // pending, in progress or failed to report.
                    if (firmwareFileInfo != null && firmwareFileInfo.deviceId  == "0D9AFFFF" )
                    {
                        // We are updating PP stage
                        if (callbackStatus.progressPP != null &&
                            (callbackStatus.statusPP == FwuDeviceStatusType.DS_UPDATE_PENDING ||
                            callbackStatus.statusPP == FwuDeviceStatusType.DS_UPDATE_IN_PROGRESS))
                        {
                            // percentagePP is read with .Value here, so this branch relies on the
                            // handler filling it together with progressPP.
                            status = HsFirmwareUpdate.GetDeviceUpdateProgressAndStatus(callbackStatus.progressPP.Value);
                            percentValue = callbackStatus.percentagePP.Value;
                            deviceNr = 1;
                        }
                        else if (callbackStatus.statusPP != null && callbackStatus.statusPP != FwuDeviceStatusType.DS_UP_TO_DATE)
                        {
                            status = HsFirmwareUpdate.GetDeviceUpdateProgressAndStatus(callbackStatus.statusPP.Value);
                            deviceNr = 1;
                        }
                        else if (callbackStatus.statusFP != null && callbackStatus.statusFP != FwuDeviceStatusType.DS_UPDATE_IN_PROGRESS
                                && callbackStatus.progressFP == FwuDeviceProgressType.PS_WRITING && callbackStatus.percentageFP < 100)
                        {
                            // Something is wrong. Last message was from Target-Firmware
                            status = FwuDeviceUpdateProgressAndStatus.VerificationError;
                            // FP is no longer in progress while its last progress was writing
                            // below 100 percent; this is reported as VerificationError on deviceNr
                            // 1, which the default case below turns into an exception.
                            deviceNr = 1;
                        }
                        else if (callbackStatus.progressFP != null
                            && (callbackStatus.statusFP == FwuDeviceStatusType.DS_UPDATE_PENDING
                            || callbackStatus.statusFP == FwuDeviceStatusType.DS_UPDATE_IN_PROGRESS))
                        {
                            // update still ongoing
                            status = HsFirmwareUpdate.GetDeviceUpdateProgressAndStatus(callbackStatus.progressFP.Value);
                            // Reached only when no PP status other than up-to-date is present; FP
                            // progress then counts as the first half of the combined update.
                            percentValue = callbackStatus.percentageFP.Value;
                        }
                        else if (callbackStatus.statusFP != null)
                        {
                            status = HsFirmwareUpdate.GetDeviceUpdateProgressAndStatus(callbackStatus.statusFP.Value);
                        }
                    }
                    else
                    {
                        if (callbackStatus.progressFP != null
                            && (callbackStatus.statusFP == FwuDeviceStatusType.DS_UPDATE_PENDING
                            || callbackStatus.statusFP == FwuDeviceStatusType.DS_UPDATE_IN_PROGRESS))
                        {
                            // Single-stage files use only the FP values, and deviceNr stays 0, so
                            // no halving is applied later.
                            status = HsFirmwareUpdate.GetDeviceUpdateProgressAndStatus(callbackStatus.progressFP.Value);
                            percentValue = callbackStatus.percentageFP.Value;
                        }
                        else if (callbackStatus.statusFP != null && callbackStatus.statusFP != FwuDeviceStatusType.DS_UPDATE_IN_PROGRESS
                                && callbackStatus.progressFP == FwuDeviceProgressType.PS_WRITING && callbackStatus.percentageFP < 100)
                        {
                            // Something is wrong. Last message was from Target-Firmware
                            status = FwuDeviceUpdateProgressAndStatus.VerificationError;
                        }
                        else if (callbackStatus.statusFP != null)
                        {
                            status = HsFirmwareUpdate.GetDeviceUpdateProgressAndStatus(callbackStatus.statusFP.Value);
                        }
                    }
                }
                else
                {
                    Debug.WriteLine("firmwareUpdateStatusInfo == null, meaning firmware update has not been started yet");
                    // With no status from the callbacks, TimeoutError falls to the default case of
                    // the switch below, which stops the update and throws.
                    status = FwuDeviceUpdateProgressAndStatus.TimeoutError;
                }

                logger.Trace(string.Format("status={0}, percentValue={1}, deviceNr={2}", status, percentValue, deviceNr));
                switch (status)
                {
                    // Unexpected is mapped to an Unknown state at 0 percent without ending the
                    // update.
                    case FwuDeviceUpdateProgressAndStatus.Unexpected:
                        // Checking has completed.
                        result.state = FirmwareUpdateState.Unknown;
                        result.percent = 0;
                        break;
                    case FwuDeviceUpdateProgressAndStatus.UpdatePending:
                        result.state = FirmwareUpdateState.UpdatePending;
                        result.percent = 3;
                        break;
                    case FwuDeviceUpdateProgressAndStatus.Checking:
                        result.state = FirmwareUpdateState.Checking;
                        // Checking maps 0..100 into 4..11. Example: with no percent (-200) the
                        // result is 4; at 100 it is 11.
                        result.percent = ClampPercentage(percentValue, 4, 11);
                        break;
                    case FwuDeviceUpdateProgressAndStatus.Erasing:
                        result.state = FirmwareUpdateState.Erasing;
                        result.percent = ClampPercentage(percentValue, 12, 25);
                        break;
                    case FwuDeviceUpdateProgressAndStatus.Writing:
                        result.state = FirmwareUpdateState.Writing;
                        // Writing maps 0..100 into 26..75. Example: 50 becomes 50, and on deviceNr
                        // 0 of a 0D9AFFFF file the halving below gives 25.
                        result.percent = ClampPercentage(percentValue, 26, 75);
                        break;
                    case FwuDeviceUpdateProgressAndStatus.Verifying:
                        // On the second stage of a 0D9AFFFF file a finished verification is shown
                        // as DeviceRestarting at 98, which the halving below turns into 99.
                        if (firmwareFileInfo.deviceId == "0D9AFFFF" && deviceNr == 1 && percentValue >= 100)
                        {
                            result.state = FirmwareUpdateState.DeviceRestarting;
                            result.percent = 98;
                        }
                        else
                        {
                            result.state = FirmwareUpdateState.Verifying;
                            result.percent = ClampPercentage(percentValue, 76, 97);
                        }
                        break;
                    case FwuDeviceUpdateProgressAndStatus.Restarting:
                        result.state = FirmwareUpdateState.DeviceRestarting;
                        result.percent = 98;
                        break;
                    case FwuDeviceUpdateProgressAndStatus.UpToDate:
                        result.state = FirmwareUpdateState.UpToDate;
                        result.percent = 100;
                        break;
                    default:
                        // Unknown is passed through with the result's default state and percent;
                        // every other unmapped status is treated as an error.
                        if (status != FwuDeviceUpdateProgressAndStatus.Unknown)
                        {
                            string rsc = GetUpdateProgressErrorString(status);
                            string shortDesc = string.Format(Resources.StatusReceivedFromTheFirmwareUpdateComponentIs, rsc);
                            // A failed stop is only logged; the ping is restarted and the
                            // exception carries the localized error string as both message and
                            // detail.
                            if (!HsFirmwareUpdate.StopUpdate())
                                logger.Error("HsFirmwareUpdate.StopUpdate() failed.");
                            try
                            {
                                var deviceContext = GetDeviceContext(serialKey);
                                if (deviceContext.pingTimer != null)
                                {
                                    // Start ping (if enabled) after update operation has been aborted by the user.
                                    deviceContext.pingTimer.Start();
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.Warn(ex);
                            }
                            throw new DeviceDataProviderException(shortDesc, shortDesc, ErrorType.ERROR_FWU_STATUS, rsc);
                        }
                        break;
                }

                // For a combined file (device id 0D9AFFFF) the overall percent is split into two
                // halves. The first device (deviceNr 0) reports 0..50 and the second (deviceNr 1)
                // reports 50..100. Example: 98 on deviceNr 1 gives 50 + 49 = 99; 98 on deviceNr 0
                // gives 49. UpToDate ends the whole update and stays at 100.
                if (firmwareFileInfo != null && firmwareFileInfo.deviceId == "0D9AFFFF" && result.state != FirmwareUpdateState.UpToDate)
                {
                    if (deviceNr == 0)
                    {
                        result.percent = result.percent / 2;
                    }
                    else if (deviceNr == 1)
                    {
                        // On deviceNr 1 the band percent is halved and offset by 50. Example:
                        // Writing at 26 becomes 50 + 13 = 63.
                        result.percent = 50 + (result.percent / 2);
                    }
                }
                logger.Trace("Leave function");
                return result;
            }
        }

        private static string GetUpdateProgressErrorString(FwuDeviceUpdateProgressAndStatus errorStatus)
        {
            // Maps error statuses to localized strings in the culture set by SetCultureInfo; any
            // unmatched status gets the undefined-error string.
            switch (errorStatus)
            {
                case FwuDeviceUpdateProgressAndStatus.NoFilesFound:
                    return Resources.FirmwareUpdateProgressErrorNoFilesFound;
                case FwuDeviceUpdateProgressAndStatus.NoFilesMatching:
                    return Resources.FirmwareUpdateProgressErrorNoFilesMatching;
                case FwuDeviceUpdateProgressAndStatus.NoResponse:
                    return Resources.FirmwareUpdateProgressErrorNoResponse;
                case FwuDeviceUpdateProgressAndStatus.NoCapability:
                    return Resources.FirmwareUpdateProgressErrorNoCapability;
                case FwuDeviceUpdateProgressAndStatus.Blocked:
                    return Resources.FirmwareUpdateProgressErrorBlocked;
                case FwuDeviceUpdateProgressAndStatus.ConfigurationError:
                    return Resources.FirmwareUpdateProgressErrorConfigurationError;
                case FwuDeviceUpdateProgressAndStatus.VerificationError:
                    return Resources.FirmwareUpdateProgressErrorVerificationError;
                case FwuDeviceUpdateProgressAndStatus.TimeoutError:
                    return Resources.FirmwareUpdateProgressErrorTimeout;
                default:
                    return Resources.FirmwareUpdateProgressErrorUndefined;
            }
        }

        private int ClampPercentage(int percentageValue, int minimumThreshold, int maximumThreshold)
        {
            // Maps a 0..100 progress value linearly into [minimumThreshold, maximumThreshold]
            // using integer division. Example: 50 into 26..75 gives 26 + (50*49)/100 = 26 + 24 =
            // 50. Inputs outside 0..100, such as the -200 default, are held to that range first.
            percentageValue = Math.Max(0, Math.Min(100, percentageValue));
            return minimumThreshold + ((percentageValue * (maximumThreshold - minimumThreshold)) / 100);
        }

        /// <summary>
        /// This function is used for getting firmware file Info. 
        /// </summary>
        /// <param name="fwuFilePath">Path to the firmware file.</param>
        /// <returns>Firmware file info.</returns>
        public FirmwareInfo GetFirmwareInfo(string fwuFilePath)
        {
            logger.Debug("fwuFilePath={0}", fwuFilePath);
            // Shares fwuApiLock with the update methods because GetFileInfo is part of the same
            // static update API.
            lock (fwuApiLock)
            {
                var fwuInfo = new FirmwareInfo();

                // Get Firmware file data
                uint DevType;
                // The builders get 100 characters of capacity for GetFileInfo to fill.
                StringBuilder tmpDevName = new StringBuilder(100);
                StringBuilder tmpPrettyName = new StringBuilder(100);
                byte[] tmpBuildDate;

                // success only decides buildTime; deviceId and modelName below are filled from the
                // out and builder values either way.
                bool success = HsFirmwareUpdate.GetFileInfo(fwuFilePath, out DevType, tmpDevName, tmpPrettyName, out tmpBuildDate);

                if (success)
                {
                    fwuInfo.buildTime = FirmwareBuilddateString(tmpBuildDate);
                }
                else
                {
                    fwuInfo.buildTime = string.Empty;
                }

                // Formatted as eight uppercase hex digits. Example: DevType 0x12AB gives 000012AB,
                // so 0x0D9AFFFF gives the 0D9AFFFF that GetFirmwareUpdateStatus compares against.
                fwuInfo.deviceId = DevType.ToString("X8");
                fwuInfo.modelName = tmpDevName.ToString();

                if (DevType == 0x0D9AFFFF)
                {
                    // Check if file is combination file and get Data from PP only
                    fwuFilePath = createFwuFileWithoutOtaHeader(fwuFilePath);
                    // Only modelName is taken from the copy; deviceId and buildTime stay as read
                    // from the original file, so the id still marks the file as 0D9AFFFF.
                    HsFirmwareUpdate.GetFileInfo(fwuFilePath, out DevType, tmpDevName, tmpPrettyName, out tmpBuildDate);

                    fwuInfo.modelName = tmpDevName.ToString();

                    // Only the temporary copy is deleted; the caller's file is left in place.
                    System.IO.File.Delete(fwuFilePath);
                }

                logger.Trace("Leave function");
                return fwuInfo;
            }
        }

        private static string createFwuFileWithoutOtaHeader(string path)
        {
            // Copies everything after the first 12360 bytes into temp.fwu under
            // Path.GetTempPath(), replacing any file of that name, and returns the copy's path. A
            // source shorter than 12360 bytes gives an empty copy, because seeking past the end is
            // allowed and CopyTo then reads nothing.
            using (var srcFile = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                // path is reassigned only after the source stream is open, so the source still
                // reads from the caller's file.
                path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "temp.fwu");
                using (var dstFile = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    const int ota_hdr_len = 12360; // Length of OTA FWU file header.
                    srcFile.Seek(ota_hdr_len, System.IO.SeekOrigin.Begin);
                    srcFile.CopyTo(dstFile);
                }
            }
            return path;
        }

        /// <summary>
        /// This function is used for getting the serial key corresponding to a friendly name of an audio device.
        /// </summary>
        /// <param name="friendlyName">Friendly name of the audio device.</param>
        /// <param name="deviceType">Audio device type.</param>
        /// <returns>Serial key of the device.</returns>
        public string GetSerialKeyFromFriendlyName(string friendlyName, AudioDeviceType deviceType)
        {
            logger.Trace($"Entered the function; friendlyName={friendlyName}, deviceType={deviceType}");

            string serialKey = string.Empty;
            // A null or empty name returns an empty key without calling the library.
            if (!string.IsNullOrEmpty(friendlyName))
            {
                int bufferSize = 127;
                StringBuilder serialNumber = new StringBuilder(bufferSize);

                // The AudioDeviceType value is cast straight to EDataFlow, so the two enums must
                // share numeric values; the library writes at most 127 characters into the
                // builder.
                HsMediaStatus.GetSerialFromFriendlyName(friendlyName, (EDataFlow)deviceType, serialNumber, (uint)bufferSize);

                // When the lookup writes nothing, the builder is empty and MakeSerialKey returns
                // an empty string, which no device context uses.
                serialKey = MakeSerialKey(serialNumber.ToString());
            }
            logger.Trace("Leaving the function, returning serial key: {0}", serialKey);
            return serialKey;
        }

        /// <summary>
        /// This function is used for getting friendly name of default audio device.
        /// </summary>
        /// <param name="deviceType">Audio device type.</param>
        /// <returns>Friendly name of the device.</returns>
        public string GetDefaultAudioDevice(AudioDeviceType deviceType)
        {
            logger.Trace($"Entered the function; deviceType={deviceType}");

            int bufferSize = 127;
            StringBuilder friendlyName = new StringBuilder(bufferSize);

            // Same buffer size and enum cast as GetSerialKeyFromFriendlyName; an empty result
            // means no name was written.
            HsMediaStatus.GetDefaultAudioDevice((EDataFlow)deviceType, friendlyName, (uint)bufferSize);

            string result = friendlyName.ToString();
            logger.Trace("Leaving the function, returning friendly name: {0}", result);
            return result;
        }

        public List<int> GetVoicePromptLanguages(string serialKey)
        {
            ContinueOnlyIfFWUNotEnabled(serialKey);

            // This returns the map held by the configuration handle and does not read the device
            // first, unlike GetSettings and UpdateSettings, which call GetLanguageIdsFromDevice
            // before anything else.
            return GetDeviceContext(serialKey).config.HsConfiguration_GetLastVoicePromptLanguageMap();
        }

        /// <summary>
        /// This function is used for getting the device registrations.
        /// </summary>
        /// <param name="serialKey">Serial number of the device.</param>
        /// <returns>List of device registrations.</returns>
        public List<Registration> GetRegistrations(string serialKey)
        {
            logger.Debug("Entered function");

            ContinueOnlyIfFWUNotEnabled(serialKey);
            var registrations = new List<Registration>();

            List<RegistrationInfo> registrationsList;

            UsbCfgApiStatusType status = GetDeviceContext(serialKey).config.HsConfiguration_GetRegistrationsList(out registrationsList);

            // ThrowConfigException throws for every status but SUCCESS, so the loop below runs
            // only on a successful read.
            if (status != UsbCfgApiStatusType.SUCCESS)
            {
                var developerMessage = string.Format(Resources.HsConfiguration_GetRegistrationsListFailedWith, serialKey, status);
                ThrowConfigException(status, developerMessage);
            }

            foreach (RegistrationInfo registrationInfo in registrationsList)
            {
                var registration = new Registration();
                registration.modelNamePP = DeviceTypeString(registrationInfo.DeviceId);
                // Each byte becomes two uppercase hex digits joined by dashes. Example: bytes 01
                // AB 00 10 FF give 01-AB-00-10-FF; a null IPUI gives an empty string.
                registration.IPUI = registrationInfo.IPUI == null ? 
                    string.Empty : 
                    string.Join("-",
                      from b in registrationInfo.IPUI
                      select b.ToString("X2"));
                // Any non-zero Connected value becomes true.
                registration.isConnected = Convert.ToBoolean((byte)registrationInfo.Connected);
                registrations.Add(registration);
            }
            logger.Trace($"Leaving function, returning {registrations.Count} registrations");
            return registrations;
        }

        /// <summary>
        /// This function is used for informing the device that the setup tool has started. 
        /// </summary>
        /// <param name="serialKey">Serial number of the device.</param>
        public void InformHsSetupToolStarted(string serialKey)
        {
            ContinueOnlyIfFWUNotEnabled(serialKey);
            // No status is checked here, so only the busy and not-found checks raise an exception
            // from this method.
            GetDeviceContext(serialKey).config.HsConfiguration_SendToolStartedInd();
        }

        /// <summary>
        /// This function is used for handling incoming phone call on a device (e.g. number not in the list).
        /// </summary>
        /// <param name="serialKey">Serial number of the device.</param>
        /// <param name="callId">The ID of the call to ring.</param>
        public void RingOn(string serialKey, uint callId)
        {
            logger.Debug("Entered the function; serialKey={0}, callId={1}", serialKey, callId);

            // Every call control method shares this shape: busy check, context lookup, one
            // HsCallControl command for callId, and ThrowCallControlException for any status other
            // than SUCCESS.
            ContinueOnlyIfFWUNotEnabled(serialKey);

            UsbCcApiStatusType status = GetDeviceContext(serialKey).callControl.RingOn(callId);
            if (status != UsbCcApiStatusType.SUCCESS)
            {
                var developerMessage = string.Format(Resources.HsCallControl_RingOnForDeviceKeyFailedWith, serialKey, status);
                ThrowCallControlException(status, developerMessage);
            }
            logger.Trace("Leave function");
        }

        /// <summary>
        /// This function is used for stopping ringing on a device.
        /// </summary>
        /// <param name="serialKey">Serial number of the device.</param>
        /// <param name="callId">The ID of the call to stop ringing.</param>
        public void RingOff(string serialKey, uint callId)
        {
            logger.Debug("Entered the function; serialKey={0}, callId={1}", serialKey, callId);

            ContinueOnlyIfFWUNotEnabled(serialKey);

            UsbCcApiStatusType status = GetDeviceContext(serialKey).callControl.RingOff(callId);
            if (status != UsbCcApiStatusType.SUCCESS)
            {
                var developerMessage = string.Format(Resources.HsCallControl_RingOffForDeviceKeyFailedWith, serialKey, status);
                ThrowCallControlException(status, developerMessage);
            }
            logger.Trace("Leave function");
        }

        /// <summary>
        /// This function is used to put device into the on-hook state.
        /// </summary>
        /// <param name="serialKey">Serial number of the device.</param>
        /// <param name="callId">The ID of the call to hang up.</param>
        public void HookOn(string serialKey, uint callId)
        {
            logger.Debug("Entered the function; serialKey={0}, callId={1}", serialKey, callId);

            ContinueOnlyIfFWUNotEnabled(serialKey);

            UsbCcApiStatusType status = GetDeviceContext(serialKey).callControl.HookOn(callId);
            if (status != UsbCcApiStatusType.SUCCESS)
            {
                var developerMessage = string.Format(Resources.HsCallControl_HookOnForDeviceKeyFailedWith, serialKey, status);
                ThrowCallControlException(status, developerMessage);
            }
            logger.Trace("Leave function");
        }

        /// <summary>
        /// This function is used to put device into off-hook state. 
        /// </summary>
        /// <param name="serialKey">Serial number of the device.</param>
        /// <param name="callId">The ID of the call to answer.</param>
        public void HookOff(string serialKey, uint callId)
        {
            logger.Debug("Entered the function; serialKey={0}, callId={1}", serialKey, callId);

            ContinueOnlyIfFWUNotEnabled(serialKey);

            UsbCcApiStatusType status = GetDeviceContext(serialKey).callControl.HookOff(callId);
            if (status != UsbCcApiStatusType.SUCCESS)
            {
                var developerMessage = string.Format(Resources.HsCallControl_HookOffForDeviceKeyFailedWith, serialKey, status);
                ThrowCallControlException(status, developerMessage);
            }
            logger.Trace("Leave function");
        }

        /// <summary>
        /// This function is used for activating muted state of device.
        /// </summary>
        /// <param name="serialKey">Serial number of the device.</param>
        /// <param name="callId">The ID of the call to mute.</param>
        public void MuteOn(string serialKey, uint callId)
        {
            logger.Debug("Entered the function; serialKey={0}, callId={1}", serialKey, callId);

            ContinueOnlyIfFWUNotEnabled(serialKey);

            UsbCcApiStatusType status = GetDeviceContext(serialKey).callControl.MuteOn(callId);
            if (status != UsbCcApiStatusType.SUCCESS)
            {
                var developerMessage = string.Format(Resources.HsCallControl_MuteOnForDeviceKeyFailedWith, serialKey, status);
                ThrowCallControlException(status, developerMessage);
            }
            logger.Trace("Leave function");
        }

        /// <summary>
        /// This function is used for deactivating muted state of device.
        /// </summary>
        /// <param name="serialKey">Serial number of the device.</param>
        /// <param name="callId">The ID of the call to unmute.</param>
        public void MuteOff(string serialKey, uint callId)
        {
            logger.Debug("Entered the function; serialKey={0}, callId={1}", serialKey, callId);

            ContinueOnlyIfFWUNotEnabled(serialKey);

            UsbCcApiStatusType status = GetDeviceContext(serialKey).callControl.MuteOff(callId);
            if (status != UsbCcApiStatusType.SUCCESS)
            {
                var developerMessage = string.Format(Resources.HsCallControl_MuteOffForDeviceKeyFailedWith, serialKey, status);
                ThrowCallControlException(status, developerMessage);
            }
            logger.Trace("Leave function");
        }

        /// <summary>
        /// This function is used to let device enter Hold state.
        /// </summary>
        /// <param name="serialKey">Serial number of the device.</param>
        /// <param name="callId">The ID of the call to put on hold.</param>
        public void Hold(string serialKey, uint callId)
        {
            logger.Debug("Entered the function; serialKey={0}, callId={1}", serialKey, callId);

            ContinueOnlyIfFWUNotEnabled(serialKey);

            UsbCcApiStatusType status = GetDeviceContext(serialKey).callControl.Hold(callId);
            if (status != UsbCcApiStatusType.SUCCESS)
            {
                var developerMessage = string.Format(Resources.HsCallControl_HoldForDeviceKeyFailedWith, serialKey, status);
                ThrowCallControlException(status, developerMessage);
            }
            logger.Trace("Leave function");
        }

        /// <summary>
        /// This function is used to let device exit hold state.
        /// </summary>
        /// <param name="serialKey">Serial number of the device.</param>
        /// <param name="callId">The ID of the call to retrieve.</param>
        public void Unhold(string serialKey, uint callId)
        {
            logger.Debug("Entered the function; serialKey={0}, callId={1}", serialKey, callId);

            ContinueOnlyIfFWUNotEnabled(serialKey);

            // Unhold is carried out by the library's Retrieve command.
            UsbCcApiStatusType status = GetDeviceContext(serialKey).callControl.Retrieve(callId);
            if (status != UsbCcApiStatusType.SUCCESS)
            {
                var developerMessage = string.Format(Resources.HsCallControl_RetrieveForDeviceKeyFailedWith, serialKey, status);
                ThrowCallControlException(status, developerMessage);
            }
            logger.Trace("Leave function");
        }

        /// <summary>
        /// True only when this serial is the device selected for firmware update and the callback
        /// handler reports the update as enabled.
        /// </summary>
        private bool IsFWUEnabled(string serialKey)
        {
            return _HsFirmwareUpdate.SelectedFwuDevice != null &&
                   MakeSerialKey(_HsFirmwareUpdate.SelectedFwuDevice.serialNumber) == serialKey &&
                   _callbackHandler.IsFwuEnabled();
        }

        private void ContinueOnlyIfFWUNotEnabled(string serialKey)
        {
            // The busy exception has no developer message and uses ERROR_DEVICE_BUSY, so callers
            // can tell it apart from not-found.
            if (IsFWUEnabled(serialKey))
                throw new DeviceDataProviderException(Resources.DeviceIsBeingUpdatedTryAgainLater, null, ErrorType.ERROR_DEVICE_BUSY);
        }

        /// <summary>
        /// This function is called by the headset library when an event related to call control occurs.
        /// The function informs the client application about the event via
        /// the OnCallControlMessage event.
        /// </summary>
        private void OnHeadsetCcEvent(string serial, UsbCcApiCallBackType ccApiCmd, byte HsEvt, uint callId)
        {
            logger.Debug("Entered the function; serial={0}, ccApiCmd={1}, HsEvt={2}, callId={3}", serial, ccApiCmd, HsEvt, callId);

            CallControlMessageArgs args = null;
            // The serial is turned into a key so subscribers receive the same key the public
            // methods accept.
            switch (ccApiCmd)
            {
                case UsbCcApiCallBackType.MMI_REQUEST_FROM_HS:
                    // For MMI requests the byte is the headset event itself; for responses and
                    // rejects the event type is fixed and the byte is cast to the command it
                    // answers.
                    args = new CallControlMessageArgs(MakeSerialKey(serial), (HeadsetEventType)HsEvt, callId);
                    break;
                case UsbCcApiCallBackType.CMD_RESPONSE:
                    args = new CallControlMessageArgs(MakeSerialKey(serial), HeadsetEventType.CommandAccepted, callId, (HeadsetCommandType)HsEvt);
                    break;
                case UsbCcApiCallBackType.CMD_REJECT:
                    args = new CallControlMessageArgs(MakeSerialKey(serial), HeadsetEventType.CommandRejected, callId, (HeadsetCommandType)HsEvt);
                    break;
            }
            // For any other ccApiCmd args stays null, and subscribers are still invoked with that
            // null.
            logger.Trace("Leave function (Invoking OnCallControlMessage)");

            // Provide information about the event to the client application.
            OnCallControlMessage?.Invoke(this, args);
        }

        private void OnHeadsetStatusEvent(string serial, byte HsEvent, uint callId)
        {
            logger.Debug("Entered the function OnHeadsetStatusEvent; serial={0}, HsEvt={1}, callId={2}", serial, HsEvent, callId);

            // The status byte is cast without checking, so a value outside HeadsetStatusEventType
            // reaches subscribers as an unnamed enum value.
            UpdateHeadsetStatusMessageArgs args = new UpdateHeadsetStatusMessageArgs(MakeSerialKey(serial), (HeadsetStatusEventType)HsEvent, callId);
            logger.Trace("Leave function (Invoking OnUpdateHeadsetStatusMessage)");

            // Provide information about the event to the client application.
            OnUpdateHeadsetStatusMessage?.Invoke(this, args);
        }

        /// <summary>
        /// This function is called by the headset library when an event related to configuration occurs.
        /// The function informs the client application about the event via
        /// the OnConfigMessage event.
        /// </summary>
        private void OnHeadsetConfigEvent(string serial, UsbCfgApiStatusType cfgMsgCode)
        {
            logger.Debug("Entered the function; serial={0}, cfgMsgCode={1}", serial, cfgMsgCode);

            ConfigMessageArgs args = null;
            // Six status codes map to message types; any other code leaves args null, which is
            // still passed to subscribers.
            switch (cfgMsgCode)
            {
                case UsbCfgApiStatusType.DEVICEINFO_UPDATED:
                    args = new ConfigMessageArgs(MakeSerialKey(serial), ConfigMessageType.WirelessHeadsetStatus);
                    break;
                case UsbCfgApiStatusType.SMART_RELEASE_STATUS_CHANGED:
                    args = new ConfigMessageArgs(MakeSerialKey(serial), ConfigMessageType.SmartReleaseStatus);
                    break;
                case UsbCfgApiStatusType.REGISTRATIONS_CHANGED:
                    args = new ConfigMessageArgs(MakeSerialKey(serial), ConfigMessageType.RegistrationsStatus);
                    break;
                case UsbCfgApiStatusType.SYNC_TIME_DATE_REQUEST:
                    args = new ConfigMessageArgs(MakeSerialKey(serial), ConfigMessageType.SyncTimeDateRequest);
                    break;
                case UsbCfgApiStatusType.CONFIG_SETTING_CHANGED:
                    args = new ConfigMessageArgs(MakeSerialKey(serial), ConfigMessageType.ConfigSettingChanged);
                    break;
                case UsbCfgApiStatusType.BATTERY_CHARGE_STATUS_CHANGED:
                    args = new ConfigMessageArgs(MakeSerialKey(serial), ConfigMessageType.BatteryChargeStatusUpdated);
                    break;
            }
            logger.Trace("Leave function (Invoking OnConfigMessage)");

            // Provide information about the USB host event to the client application.
            OnConfigMessage?.Invoke(this, args);
        }

        /// <summary>
        /// This function is called by Hs_HidMonitor for each new HID device that is inserted to the system.
        /// Function instantiates a communication object to be used throughout the processing sequence of the respective device.
        /// The function informs the client application via the OnDeviceInserted event about the new device.
        /// </summary>
        /// <param name="hidEventArgs">This parameter has the information about the inserted HID device</param>
        private void OnHidDeviceInsertedFunc(HidDeviceEventArgs hidEventArgs)
        {
            logger.Debug("Entered the function; HID device inserted: path={0}", hidEventArgs.devicePath);
            // A HID device is inserted.
            // We are assuming that all HID devices are speakerphones for which we want to detect and use.
            logger.Info("HID device inserted: serial={0}", hidEventArgs.serialNumber);

            // The context's fields are filled one at a time below, so other threads can see a
            // context in connectedDevices before all handles exist.
            var deviceContext = new HsDeviceContext();

            // Store the serial number.
            string serialKey = MakeSerialKey(hidEventArgs.serialNumber);
            // The context is added before selection succeeds. If a later step returns early, the
            // key stays present with some handles or the ping timer still null. A second insert
            // under the same key leaves the first context as it is.
            if (!connectedDevices.TryAdd(serialKey, deviceContext))
            {
                return;
            }
            // The full serial number is kept for SelectFWUDevice and RefreshFWUDevice, which need
            // it while every lookup uses the shorter key.
            deviceContext.serialNumber = string.Copy(hidEventArgs.serialNumber);

            // Setup the Hs version 2.0 library.
            DeviceInfo deviceInfo = new DeviceInfo();
            // We have to select the device before we invoke any call to the Hs configuration library.
            deviceInfo.SerialNumber = hidEventArgs.serialNumber;

            // The event handler is attached before selection so that messages raised while
            // selecting reach OnHeadsetConfigEvent.
            deviceContext.config = new HsConfiguration();
            deviceContext.config.CfgMsgEvent += OnHeadsetConfigEvent;

            // Every handle below is selected with the same DeviceInfo holding the full serial
            // number, and any failed selection ends setup without raising OnDeviceInserted.
            UsbCfgApiStatusType status = deviceContext.config.HsSelectDevice(deviceInfo);
            if (status != UsbCfgApiStatusType.SUCCESS)
            {
                string errorMsg = string.Format("config.HsSelectDevice(\"{0}\") failed with {1}.", deviceInfo.SerialNumber, status);
                logger.Error(errorMsg);
                return;
            }

            // SaveToolInfo runs right after configuration is selected, and SetToolInfo runs near
            // the end of setup.
            deviceContext.config.HsConfiguration_SaveToolInfo();

            deviceContext.callControl = new HsCallControl();
            deviceContext.callControl.HsEvent += OnHeadsetCcEvent;
            status = deviceContext.callControl.HsSelectDevice(deviceInfo);
            if (status != UsbCfgApiStatusType.SUCCESS)
            {
                string errorMsg = string.Format("callControl.HsSelectDevice(\"{0}\") failed with {1}.", deviceInfo.SerialNumber, status);
                logger.Error(errorMsg);
                return;
            }

            deviceContext.updateStatus = new HsUpdateStatus();
            deviceContext.updateStatus.HsEvent += OnHeadsetStatusEvent;

            status = deviceContext.updateStatus.HsSelectDevice(deviceInfo);
            if (status != UsbCfgApiStatusType.SUCCESS)
            {
                string errorMsg = string.Format("updateStatus.HsSelectDevice(\"{0}\") failed with {1}.", deviceInfo.SerialNumber, status);
                logger.Error(errorMsg);
                return;
            }

            // The trace handle is selected but no event of it is subscribed.
            deviceContext.targetTrace = new HsTargetTrace();
            status = deviceContext.targetTrace.HsSelectDevice(deviceInfo);
            if (status != UsbCfgApiStatusType.SUCCESS)
            {
                string errorMsg = string.Format("targetTrace.HsSelectDevice(\"{0}\") failed with {1}.", deviceInfo.SerialNumber, status);
                logger.Error(errorMsg);
                return;
            }

            // Only COMMAND_UNSUCCESSFULL stops setup here; any other ping result continues to the
            // timer.
            if (deviceContext.callControl.Ping() == UsbCcApiStatusType.COMMAND_UNSUCCESSFULL)
            {
                return;
            }
            // System.Timers.Timer raises Elapsed on a thread pool thread; with AutoReset on, it
            // pings every PING_TIMEOUT milliseconds and ignores the result.
            deviceContext.pingTimer = new Timer(PING_TIMEOUT);
            deviceContext.pingTimer.Elapsed += (sender, e) =>
            {
                deviceContext.callControl.Ping();
            };
            deviceContext.pingTimer.AutoReset = true;
            deviceContext.pingTimer.Start();

            // lastFWUSerialKey survives removal, so a device re-attached during an update is
            // re-selected. RefreshFWUDevice throws on failure, which leaves this handler before
            // the time, tool info and insert-event steps.
            if (_HsFirmwareUpdate.SelectedFwuDevice != null && lastFWUSerialKey == serialKey)
            {
                // FWU is enabled, but this was a device that had been detached and then re-attached.
                // We need to refresh the current selection for FWU in this case.
                RefreshFWUDevice(serialKey);
            }

            // Get product information from configuration file and register product
            if (deviceContext.config.SelectedDevice.DevType == "7451")
            {
                // Only devices whose selected DevType is 7451 get their time and date set, and a
                // failure is only logged.
                status = deviceContext.config.HsConfiguration_SetTimeDate();
                if (status != UsbCfgApiStatusType.SUCCESS)
                {
                    string msg = $"HsConfiguration_SetTimeDate() of device with serial key {serialKey} failed with {status}.";
                    logger.Warn(msg);
                }
            }

            // A failure here is only logged and does not stop the insert event.
            status = deviceContext.config.HsConfiguration_SetToolInfo();
            if (status != UsbCfgApiStatusType.SUCCESS)
            {
                string msg = $"HsConfiguration_SetToolInfo() of device with serial key {serialKey} failed with {status}.";
                logger.Warn(msg);
            }

            // OnDeviceInserted is raised only when hidEventArgs.enumDone is true; devices inserted
            // with it false get a context but no insert event.
            if (hidEventArgs.enumDone == true)
            {
                // Provide information about the USB device inserted event to the client application.
                UsbDeviceEventArgs args = new UsbDeviceEventArgs(serialKey);
                logger.Trace("(Invoking OnDeviceInserted)");
                OnDeviceInserted?.Invoke(this, args);
            }
            logger.Trace("Leave function");
        }

        /// <summary>
        /// This function is called by Hs_HidMonitor for each HID device that is removed again.
        /// Function releases the communication object created when the device was inserted.
        /// The function informs the client application via the OnDeviceRemoved event about the device removal.
        /// </summary>
        /// <param name="hidEventArgs">This parameter has the information about the inserted HID device</param>
        private void OnHidDeviceRemovedFunc(HidDeviceEventArgs hidEventArgs)
        {
            logger.Debug("Entered the function; HID device removed: path={0}", hidEventArgs.devicePath);
            // A HID device is removed again.
            logger.Info("HID device removed: serial={0}", hidEventArgs.serialNumber);

            // Remove the handles of the library when device is removed.
            HsDeviceContext myDev;
            string serialKey = MakeSerialKey(hidEventArgs.serialNumber);
            // If the key was never added, or was removed already, myDev is null and there is nothing to release.
            connectedDevices.TryRemove(serialKey, out myDev);

            // Remove existing ping timer.
            if (myDev?.pingTimer != null)
            {
                myDev.pingTimer.Stop();
                // The timer is stopped and disposed so its pings end with the device.
                myDev.pingTimer.Dispose();
            }

            if (myDev?.config != null)
            {
                // Handlers are detached so any later library event from these handles no longer
                // reaches the provider.
                myDev.config.CfgMsgEvent -= OnHeadsetConfigEvent;
            }

            if (myDev?.callControl != null)
            {
                myDev.callControl.HsEvent -= OnHeadsetCcEvent;
            }

            if (myDev?.updateStatus != null)
            {
                myDev.updateStatus.HsEvent -= OnHeadsetStatusEvent;
            }

            // Provide information about the USB host event to the client application.
            UsbDeviceEventArgs args = new UsbDeviceEventArgs(serialKey);
            logger.Trace("(Invoking OnDeviceRemoved)");
            // The removal event is raised whether or not a context was found for the key.
            OnDeviceRemoved?.Invoke(this, args);
            logger.Trace("Leave function");
        }

        /// <summary>
        /// This function is called by Hs_HidMonitor when the HID device enumeration has completed.
        /// </summary>
        private void OnHidEnumerationDoneFunc()
        {
            logger.Debug("HID device enumeration done.");
            // Send signal to waiting function (has to wait until device enumeration is done, so that size of connectedDevices is known).
            enumDoneEvent.Set();
        }

        public List<string> GetPhoneNames()
        {
            var phoneNames = new HeadsetApi.EhsSetting().getPhoneNames();
            // The "-" placeholder is always first. Example: names A and B give "-", A, B, matching
            // the value GetSettings shows for default EHS values.
            phoneNames.Insert(0, DEFAULT_PHONE_NAME);

            return phoneNames;
        }

        private void SelectFWUDevice(string serialKey)
        {
            // The library is rebuilt only when nothing is selected or the key changed; repeated
            // calls for the same key reuse the session.
            if (_HsFirmwareUpdate.SelectedFwuDevice == null || lastFWUSerialKey != serialKey)
            {
                HsFirmwareUpdate.StopUpdate();
                // A return of 0 is logged as success; any other value is only logged and does not
                // stop the rebuild.
                uint returnval = HsFirmwareUpdate.Destructor();
                logger.Debug("Fwu Destructor() {0}. ({1})", returnval == 0 ? "successful" : "failed", returnval);

                // Callbacks are registered before Constructor so the new session reports through
                // the same handler fields.
                HsFirmwareUpdate.RegisterForEvents(_notifyCallback, _statusCallback, _progressCallback);
                logger.Debug("RegisterForEvents called (_notifyCallback={0})", _notifyCallback);
                // GetDeviceContext runs after the old session is destroyed, so a missing context
                // throws with no session left.
                string serialNumberBuffer = GetDeviceContext(serialKey).serialNumber;

                // Create a firmware update object for the dongle.
                returnval = HsFirmwareUpdate.Constructor(serialNumberBuffer);
                logger.Debug("Fwu Constructor({0}) {1}. ({2})", serialNumberBuffer, returnval == 0 ? "successful" : "failed", returnval);
                DeviceInfo deviceInfo = new DeviceInfo();
                deviceInfo.SerialNumber = serialNumberBuffer;
                UsbCfgApiStatusType status = this._HsFirmwareUpdate.HsSelectDevice(deviceInfo);

                if (status != UsbCfgApiStatusType.SUCCESS)
                {
                    ThrowConfigException(status, string.Format(Resources.SelectFWUDeviceFailedWith, serialNumberBuffer, status));
                }

                // The key is stored only after selection succeeds, so a failed call leaves the old
                // key and the next call tries the rebuild again.
                lastFWUSerialKey = serialKey;
                           
            }

            
        }

        private void RefreshFWUDevice(string serialKey)
        {
            // Only re-selects the device for the existing session with the new context's serial;
            // no Destructor or Constructor call is made.
            if (_HsFirmwareUpdate.SelectedFwuDevice != null && lastFWUSerialKey == serialKey)
            {
                DeviceInfo deviceInfo = new DeviceInfo();

                deviceInfo.SerialNumber = GetDeviceContext(serialKey).serialNumber;
                UsbCfgApiStatusType status = _HsFirmwareUpdate.HsSelectDevice(deviceInfo);

                if (status != UsbCfgApiStatusType.SUCCESS)
                {
                    ThrowConfigException(status, string.Format(Resources.RefreshFWUDeviceFailedWith, serialKey, status));
                }
            }
        }

        private void GetConfigFromDevice(string serialKey)
        {
            // Both GetSettings and UpdateSettings call this first; a failure throws before any
            // setting is read or written.
            UsbCfgApiStatusType status = GetDeviceContext(serialKey).config.HsConfiguration_GetConfigFromDevice();
            if (status != UsbCfgApiStatusType.SUCCESS)
            {
                var developerMessage = string.Format(Resources.HsConfiguration_GetConfigFromDeviceFailedWith, serialKey, status);
                ThrowConfigException(status, developerMessage);
            }
        }

        private void GetEhsInfo(string serialKey)
        {
            // The status goes into the message, but unlike GetConfigFromDevice the serial key does
            // not.
            UsbCfgApiStatusType status = GetDeviceContext(serialKey).config.HsConfiguration_GetEhsInfo();
            if (status != UsbCfgApiStatusType.SUCCESS)
            {
                var developerMessage = string.Format(Resources.HsConfiguration_GetEhsInfoFailedWith, status);
                ThrowConfigException(status, developerMessage);
            }
        }

        private void GetLanguageIdsFromDevice(string serialKey)
        {
            UsbCfgApiStatusType status = GetDeviceContext(serialKey).config.HsConfiguration_GetLanguageIdsFromDevice();
            if (status != UsbCfgApiStatusType.SUCCESS)
            {
                var developerMessage = string.Format(Resources.HsConfiguration_GetLanguageIdsFromDeviceFailedWith, status);
                ThrowConfigException(status, developerMessage);
            }
        }

        private void SetSetting(string serialKey, UsbCfgApiSettingsType settingId, object settingValue)
        {
            // A value that boxes to null is skipped, so the device keeps its current value for
            // that setting.
            if (settingValue == null)
                return;

            // Booleans become 1 or 0 and enums their underlying number. Example: true gives 1; an
            // enum member whose value is 2 gives 2.
            int value = Convert.ToInt32(settingValue);

            UsbCfgApiStatusType status = GetDeviceContext(serialKey).config.HsConfiguration_SetSetting(settingId, value);
            if (status != UsbCfgApiStatusType.SUCCESS)
            {
                var developerMessage = string.Format(Resources.HsConfiguration_SetSettingFailedWith, settingId, status);
                // settingId and value are passed on so INVALID_VALUE and INVALID_PARAMETER can
                // name the setting in the exception.
                ThrowConfigException(status, developerMessage, settingId, value);
            }
        }

        private void SendConfigToDevice(string serialKey)
        {
            // Called once per UpdateSettings after all values are set; a failure throws before the
            // phone name step.
            UsbCfgApiStatusType status = GetDeviceContext(serialKey).config.HsConfiguration_SendConfigToDevice();
            if (status != UsbCfgApiStatusType.SUCCESS)
            {
                var developerMessage = string.Format(Resources.HsConfiguration_SendConfigToDeviceFailedWith, status);
                ThrowConfigException(status, developerMessage);
            }
        }

        private void SendXmlConfigToDevice(string serialKey, DeviceSettings settings)
        {
            // Returns early when the name is missing, null or the "-" placeholder, so the values
            // GetSettings gives for unsupported or default EHS never trigger a phone name write.
            if (settings.General == null)
                return;

            if (settings.General.EHSSettings == null)
                return;

            if (settings.General.EHSSettings.PhoneName == null)
                return;

            if (settings.General.EHSSettings.PhoneName == DEFAULT_PHONE_NAME)
                return;

            // The name is stored on the configuration handle before the two indications are sent.
            GetDeviceContext(serialKey).config.setPhoneName = settings.General.EHSSettings.PhoneName;

            UsbCfgApiStatusType status = GetDeviceContext(serialKey).config.HsConfiguration_SendSetEhsConfigInd(settings.General.EHSSettings.PhoneName);
            if (status != UsbCfgApiStatusType.SUCCESS)
            {
                var developerMessage = string.Format(Resources.HsConfiguration_SendSetEhsConfigIndFailedWith, serialKey, status);
                ThrowConfigException(status, developerMessage);
            }
            // The audio indication is sent only after the configuration indication succeeded;
            // either failure throws.
            status = GetDeviceContext(serialKey).config.HsConfiguration_SendSetEhsAudioConfigInd(settings.General.EHSSettings.PhoneName);
            if (status != UsbCfgApiStatusType.SUCCESS)
            {
                var developerMessage = string.Format(Resources.HsConfiguration_SendSetEhsAudioConfigIndFailedWith, serialKey, status);
                ThrowConfigException(status, developerMessage);
            }

            // An empty slider position throws SLIDER_POSITION_NOT_FOUND after both indications
            // were already sent.
            var sliderPos = new HeadsetApi.EhsSetting().getSliderPositionFromName(settings.General.EHSSettings.PhoneName);
            if (sliderPos == string.Empty)
            {
                status = UsbCfgApiStatusType.SLIDER_POSITION_NOT_FOUND;
                var developerMessage = string.Format(Resources.SliderPositionNotFoundInXmlFile, settings.General.EHSSettings.PhoneName, status);
                ThrowConfigException(status, developerMessage);
                return;
            }

            // The looked-up position is written into the caller's object, which UpdateSettings
            // returns.
            settings.General.EHSSettings.SliderPosition = sliderPos;
        }

        private SmartReleaseHeadsetType GetSmartReleaseHeadsetType(ConfSrHsType confSrHsValue)
        {
            // Any value other than MONO or STEREO, including unknown ones, maps to None.
            switch (confSrHsValue)
            {
                    case ConfSrHsType.MONO:
                        return SmartReleaseHeadsetType.Mono;

                    case ConfSrHsType.STEREO:
                        return SmartReleaseHeadsetType.Stereo;

                    default:
                        return SmartReleaseHeadsetType.None;
            }

        }

        private BatteryLevel? GetBatteryLevel(ConfBatteryStatusType? confBatteryStatusType)
        {
            // Null in gives null out, and any unmatched status also gives null rather than a
            // level.
            if(confBatteryStatusType == null)
                return null;

            switch (confBatteryStatusType)
            {
                case ConfBatteryStatusType.CRITICAL:
                    return BatteryLevel.Critical;
                case ConfBatteryStatusType.LOW:
                    return BatteryLevel.Low;
                case ConfBatteryStatusType.TWENTY:
                    return BatteryLevel.Twenty;
                case ConfBatteryStatusType.FORTY:
                    return BatteryLevel.Forty;
                case ConfBatteryStatusType.SIXTY:
                    return BatteryLevel.Sixty;
                case ConfBatteryStatusType.EIGHTY:
                    return BatteryLevel.Eighty;
                case ConfBatteryStatusType.FULL:
                    return BatteryLevel.Full;
                default:
                    return null;
            }
        }

        private HsDeviceContext GetDeviceContext(string serialkey)
        {
            HsDeviceContext devCtx;
            // Every per-device method relies on this throw for an unknown key, which includes keys
            // whose device was removed.
            if (connectedDevices.TryGetValue(serialkey, out devCtx) == false)
            {
                var developerMessage = string.Format(Resources.DeviceWithSerialKeyWasNotFound, serialkey);
                throw new DeviceDataProviderException(Resources.DeviceNotFound, developerMessage, ErrorType.ERROR_DEVICE_NOT_FOUND);
            }
            return devCtx;
        }

        /// <summary>
        /// Returns the string corresponding to serial number removing serial number suffix.
        /// </summary>
        /// <param name="serialNumber">The serial number.</param>
        /// <returns>The shorter version of the serial number.</returns>
        private string MakeSerialKey(string serialNumber)
        {
            // Drops the last four characters when the serial is longer than four. Example:
            // ABCDEF1234 gives ABCDEF; a serial of four or fewer characters, such as 1234, is
            // returned whole.
            int returnLength = serialNumber.Length > serialSuffixLength ? serialNumber.Length - serialSuffixLength : serialNumber.Length;
            return serialNumber.Substring(0, returnLength);
        }

        /// <summary>
        /// Returns the serial number with dash instead of the last four digits.
        /// </summary>
        /// <param name="serialNumber">The serial number.</param>
        /// <returns>The presentation version of the serial number.</returns>
        private string MakePresentationSN(string serialNumber)
        {
            // Example: ABCDEF1234 gives ABCDEF-1234; a serial of four or fewer characters, such as
            // 1234, gives 1234-.
            int returnLength = serialNumber.Length > serialSuffixLength ? serialNumber.Length - serialSuffixLength : 0;
            if (returnLength == 0)
            {
                return serialNumber + '-';
            }
            return serialNumber.Substring(0, returnLength) + '-' + serialNumber.Substring(returnLength);
        }
        
        /// <summary>
        /// Throws an exception if "statusCode" is not UsbCcApiStatusSuccess.
        /// </summary>
        /// <exception cref="DeviceDataProviderException"></exception>
        /// <param name="statusCode">The status code.</param>
        /// <param name="developerMessage">The developer message.</param>
        private void ThrowCallControlException(UsbCcApiStatusType statusCode, string developerMessage = null)
        {
            // The warning is logged before the switch, so it is written even when the status is
            // SUCCESS.
            logger.Warn("developerMessage={0}, statusCode={1}", developerMessage, statusCode);
            switch (statusCode)
            {
                case UsbCcApiStatusType.SUCCESS:
                    return;
                // These statuses share one call control error type; COMMAND_UNSUCCESSFULL gets its
                // own, and anything unlisted is reported as unknown.
                case UsbCcApiStatusType.NULL_POINTER_RECEIVED:
                case UsbCcApiStatusType.COMMAND_NOT_SUPPORTED:
                case UsbCcApiStatusType.INVALID_CALL_ID:
                case UsbCcApiStatusType.INVALID_CALL_STATE:
                case UsbCcApiStatusType.OUT_OF_MEMORY:
                case UsbCcApiStatusType.INVALID_DEVICE_STATE:
                case UsbCcApiStatusType.MESSAGE_CHANNEL_CONGESTED:
                    throw new DeviceDataProviderException(Resources.CallControlErrorEncountered, developerMessage, ErrorType.ERROR_CALL_CONTROL);
                case UsbCcApiStatusType.COMMAND_UNSUCCESSFULL:
                    throw new DeviceDataProviderException(Resources.DeviceCommandWasNotExecutedSuccessfully, developerMessage, ErrorType.ERROR_COMMAND_UNSUCCESSFUL);
                default:
                    throw new DeviceDataProviderException(Resources.UnknownCallControlErrorEncountered, developerMessage, ErrorType.ERROR_UNKNOWN);
            }
        }

        /// <summary>
        /// Throws an exception if "statusCode" is not UsbCfgApiStatusSuccess.
        /// </summary>
        /// <exception cref="DeviceDataProviderException"></exception>
        /// <param name="statusCode">The status code.</param>
        /// <param name="developerMessage">The developer message.</param>
        private void ThrowConfigException(UsbCfgApiStatusType statusCode, string developerMessage = null, UsbCfgApiSettingsType settingId = UsbCfgApiSettingsType.API_NO_SETTINGS, int settingValue = -1)
        {
            // Logged before the switch, so SUCCESS is also logged as a warning.
            logger.Warn("developerMessage={0}, statusCode={1}, settingId={2}, settingValue={3}", developerMessage, statusCode, settingId, settingValue);
            switch (statusCode)
            {
                case UsbCfgApiStatusType.SUCCESS:
                    return;

                // Both device-not-found statuses map to the same error type that GetDeviceContext
                // uses.
                case UsbCfgApiStatusType.CANNOT_FIND_DEVICE:
                case UsbCfgApiStatusType.NO_COMPATIBLE_DEVICES:
                    throw new DeviceDataProviderException(Resources.DeviceNotFound, developerMessage, ErrorType.ERROR_DEVICE_NOT_FOUND);

                case UsbCfgApiStatusType.COMMAND_UNSUCCESSFULL:
                    throw new DeviceDataProviderException(Resources.DeviceCommandWasNotExecutedSuccessfully, developerMessage, ErrorType.ERROR_COMMAND_UNSUCCESSFUL);
                
                case UsbCfgApiStatusType.TIMEOUT:
                    throw new DeviceDataProviderException(Resources.NoResponseFromDevice, developerMessage, ErrorType.ERROR_DEVICE_NOT_RESPONDING);

                case UsbCfgApiStatusType.API_MISMATCH:
                    throw new DeviceDataProviderException(Resources.ApiCheckFailedPleaseUpdateFirmwareOnDevice, developerMessage, ErrorType.ERROR_CONFIG_API_MISMATCH);
                
                // With a setting id the message names the rejected value and setting. Example:
                // value 9 for POWER_LEVELS_FP gives ERROR_INVALID_SETTING_VALUE; without an id the
                // error is unknown.
                case UsbCfgApiStatusType.INVALID_VALUE:
                    if(settingId != UsbCfgApiSettingsType.API_NO_SETTINGS)
                    {
                        throw new DeviceDataProviderException(string.Format(Resources.InvalidValueForDeviceSetting, settingValue, settingId), developerMessage, ErrorType.ERROR_INVALID_SETTING_VALUE, settingValue, settingId);
                    }
                    else
                    {
                        throw new DeviceDataProviderException(Resources.UnknownConfigurationErrorEncountered, developerMessage, ErrorType.ERROR_UNKNOWN);
                    }
                case UsbCfgApiStatusType.INVALID_PARAMETER:    
                    // With a setting id this reports the setting itself as unknown to the device;
                    // without one it falls back to the unknown configuration error.
                    if(settingId != UsbCfgApiSettingsType.API_NO_SETTINGS)
                    {
                        throw new DeviceDataProviderException(string.Format(Resources.UnknownDeviceSetting, settingId), developerMessage, ErrorType.ERROR_INVALID_SETTING, settingId);
                    }
                    else
                    {
                        throw new DeviceDataProviderException(Resources.UnknownConfigurationErrorEncountered, developerMessage, ErrorType.ERROR_UNKNOWN);
                    }

                case UsbCfgApiStatusType.INVALID_PHONEMODEL:
                    throw new DeviceDataProviderException(Resources.NotPossibleToGetPhoneModelFromDevice, developerMessage, ErrorType.ERROR_EHS_PHONEMODEL_NOT_FOUND);

                case UsbCfgApiStatusType.EHS_SETTINGS_NOT_FOUND:
                    throw new DeviceDataProviderException(Resources.NotPossibleToSetEHSConfigurationToDevice, developerMessage, ErrorType.ERROR_EHS_SETTINGS_NOT_SET);

                case UsbCfgApiStatusType.PHONENAME_NOT_FOUND:
                    throw new DeviceDataProviderException(Resources.NotPossibleToGetPhoneNameFromConfiguration, developerMessage, ErrorType.ERROR_EHS_PHONENAME_NOT_FOUND);

                case UsbCfgApiStatusType.SLIDER_POSITION_NOT_FOUND:
                    throw new DeviceDataProviderException(Resources.NotPossibleToGetSliderPositionFromConfiguration, developerMessage, ErrorType.ERROR_EHS_SLIDER_POSITION_NOT_FOUND);

                case UsbCfgApiStatusType.VP_LANGUAGE_MAP_INVALID:
                    throw new DeviceDataProviderException(Resources.NotPossibleToGetVoicePromptLanguagesFromDevice, developerMessage, ErrorType.ERROR_VP_LANGUAGE_MAP_INVALID);

                case UsbCfgApiStatusType.VP_LCID_NOT_FOUND:
                    throw new DeviceDataProviderException(Resources.NotPossibleToSetVoicePromptLanguageIdentifier, developerMessage, ErrorType.ERROR_VP_LCID_NOT_FOUND);

                case UsbCfgApiStatusType.VP_LANGUAGE_NOT_FOUND:
                    throw new DeviceDataProviderException(Resources.NotPossibleToGetVoicePromptLanguageName, developerMessage, ErrorType.ERROR_VP_LANGUAGE_NOT_FOUND);

                default:
                    throw new DeviceDataProviderException(Resources.UnknownConfigurationErrorEncountered, developerMessage, ErrorType.ERROR_UNKNOWN);
            }
        }
     }
}
