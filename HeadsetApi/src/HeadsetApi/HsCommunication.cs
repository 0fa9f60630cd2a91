/*
 * Finds compatible HID headsets, opens one for communication and turns native log calls and
 * numeric codes into readable text. FindDevices scans through HsHidMonitor and, unless every brand
 * is allowed, drops devices whose providers fail HsBrandSettings. SelectDevice rescans and opens
 * one device for this instance, while DeviceScanSelectDevice opens a device from a list it is
 * given into the static SelectedScanDevice. USB errors raised by the opened device come back
 * through UsbErrorCallback and reach subscribers as status codes on ReturnStatusEvent. The static
 * scan fields and lock are shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using NLog;
using HsHid;

namespace HeadsetApi
{
    public class HsCommunication
    {
        /// <summary>
        /// Per-device record. FindDevices sets only DeviceType, SerialNumber and DevicePath, so the
        /// other fields keep their defaults until other code fills them.
        /// </summary>
        public class DeviceInfo
        {
            public string SerialNumber;
            public string DevicePath;
            public string DeviceType;

            public string DeviceTypePP;
            public string DeviceTypeSpeakerphone;

            public string firmwareVersion;
            public string firmwareVersionPP;
            public string firmwareBuilddate;
            public string firmwareBuilddatePP;

            public ConfSrHsType SmartReleaseHeadset;
            /// <summary>
            /// Nullable, so "no value read yet" stays distinct from false or any status.
            /// </summary>
            public bool? batteryCharging;
            public ConfBatteryStatusType? batteryLevel;

            public string ipuiPP;
        }
        public class RegistrationInfo
        {
            public uint DeviceId;
            public byte[] IPUI;
            public ConfBoolType Connected;
        }


        /// <summary>
        /// Marks the delegate as cdecl so that a function pointer made from it can be called from
        /// native code.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate void LogCallbackType(LoggerTraceLevelType lvl, string fileName, string functionName, string text);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate void WLogCallbackType(LoggerTraceLevelType lvl, string fileName, string functionName, [MarshalAs(UnmanagedType.LPWStr)] string text);

        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        protected static NLog.Logger CppLogger = NLog.LogManager.GetLogger("Cpp");

        internal const byte API_TASK = 1; 
        internal const byte PHOENIX_TASK = 1;
        internal const byte NOT_PHOENIX_TASK = 2;

        /// <summary>
        /// The device this instance talks to. SelectDevice sets it and closes the previous one
        /// first.
        /// </summary>
        public HsHidDevice SelectedDevice;

        /// <summary>
        /// Static, so one scan-selected device is shared across all instances, unlike
        /// SelectedDevice.
        /// </summary>
        internal static HsHidDevice SelectedScanDevice = null;
        internal static List<DeviceInfo> DeviceInfoList = null;
        internal static System.Threading.ManualResetEvent[] DeviceInfoEventArray = null;
        internal static readonly object deviceScanLock = new Object();
        /// <summary>
        /// Timeout in milliseconds, so 15000 is 15 seconds.
        /// </summary>
        internal static int timeoutMilliseconds = 15000;

        /// <summary>
        /// Holding the delegate in a static field keeps it reachable, so the garbage collector
        /// cannot reclaim it while a native pointer to it may still be in use.
        /// </summary>
        protected static LogCallbackType logCallback = LoggingCallBackHandler;
        /// <summary>
        /// Shortens the native source path and then writes the message to the "Cpp" logger at the
        /// matching NLog level. A level outside the five cases is dropped silently.
        /// </summary>
        protected static void LoggingCallBackHandler(LoggerTraceLevelType lvl, string fileName, string functionName, string text)
        {
            string[] substr = fileName.Split('\\');
            string trimmedFilename = "";
            // Walks path segments from the end and joins them with dots until it reaches a
            // Src/src/Tasks/tasks segment. For example, "C:\proj\src\Audio\Mixer.cpp" becomes
            // "Audio.Mixer.cpp". If no such segment exists, the whole path is joined, drive
            // included.
            for (int i = substr.Length - 1; i >= 0; i--)
            {
                if (substr[i] != "Src" && substr[i] != "src" && substr[i] != "Tasks" && substr[i] != "tasks")
                {
                    if (trimmedFilename != "")
                    {
                        trimmedFilename = "." + trimmedFilename;
                    }
                    trimmedFilename = substr[i] + trimmedFilename;
                }
                else
                {
                    break;
                }
            }

            switch (lvl)
            {
                case LoggerTraceLevelType.LVL_ERROR:
                    CppLogger.Error("{0} | {1} | {2}", trimmedFilename, functionName, text);
                    break;

                case LoggerTraceLevelType.LVL_WARN:
                    CppLogger.Warn("{0} | {1} | {2}", trimmedFilename, functionName, text);
                    break;

                case LoggerTraceLevelType.LVL_INFO:
                    CppLogger.Info("{0} | {1} | {2}", trimmedFilename, functionName, text);
                    break;

                case LoggerTraceLevelType.LVL_DEBUG:
                    CppLogger.Debug("{0} | {1} | {2}", trimmedFilename, functionName, text);
                    break;

                case LoggerTraceLevelType.LVL_TRACE:
                    CppLogger.Trace("{0} | {1} | {2}", trimmedFilename, functionName, text);
                    break;
            }
        }
        /// <summary>
        /// Wide-string variant. The text is marshalled as UTF-16, and fileName is logged as given,
        /// without the trimming that LoggingCallBackHandler applies.
        /// </summary>
        protected void WLoggingCallBackHandler(LoggerTraceLevelType lvl, string fileName, string functionName, [MarshalAs(UnmanagedType.LPWStr)] string text)
        {
            switch (lvl)
            {
                case LoggerTraceLevelType.LVL_ERROR:
                    CppLogger.Error("{0} | {1} | {2}", fileName, functionName, text);
                    break;

                case LoggerTraceLevelType.LVL_WARN:
                    CppLogger.Warn("{0} | {1} | {2}", fileName, functionName, text);
                    break;

                case LoggerTraceLevelType.LVL_INFO:
                    CppLogger.Info("{0} | {1} | {2}", fileName, functionName, text);
                    break;

                case LoggerTraceLevelType.LVL_DEBUG:
                    CppLogger.Debug("{0} | {1} | {2}", fileName, functionName, text);
                    break;

                case LoggerTraceLevelType.LVL_TRACE:
                    CppLogger.Trace("{0} | {1} | {2}", fileName, functionName, text);
                    break;
            }
        }

        public delegate void ReturnStatusDelegate(UsbCfgApiStatusType ReturnCode);
        public event ReturnStatusDelegate ReturnStatusEvent;
        /// <summary>
        /// Raises ReturnStatusEvent. With no subscribers the null-conditional call does nothing.
        /// </summary>
        protected void ReturnCode(UsbCfgApiStatusType rc)
        {
           ReturnStatusEvent?.Invoke(rc);
        }

        protected static string DeviceTypeVariantString(HsHidDevice device)
        {
            return device.DevType;
        }
        /// <summary>
        /// Maps a numeric device id to a model string. Several ids map to the same model, and any
        /// id not listed gives "&lt;unknown&gt;".
        /// </summary>
        public static string DeviceTypeString(uint deviceId)
        {
            switch (deviceId)
            {
                // ALVOVIK 71xx
                case 228196592: return "7113";
                case 228196593: return "7114";
                case 228196664: return "7116";
                case 228196594: return "7133";
                case 228196595: return "7134";
                case 228196665: return "7136";
                case 228196596: return "7143";
                case 228196597: return "7144";
                case 228196666: return "7146";
                case 228196598: return "7153";
                case 228196599: return "7231";
                case 228196600: return "7232";
                case 228196601: return "7241";
                case 228196602: return "7242";
                case 228196728: return "7251";
                case 228196729: return "7252";
                case 228196730: return "7254";
                case 228196603: return "7431";
                case 228196604: return "7441";
                case 228196605: return "7451";
                case 228196606: return "7452";

                // ALVOVIK 37xx
                case 228196698: return "3740";
                case 228196721: return "3740pp";
                case 228458842: return "3740";
                case 228458865: return "3740pp";
                case 228196699: return "3741";
                case 228196722: return "3741pp";

                case 228196812: return "7251";
                case 228196813: return "7252";
                case 228196788: return "7254";
                case 228196789: return "7451";
                case 228196790: return "3741";
                case 228196832: return "7251";
                case 228196794: return "7254";
                case 228196795: return "7451";
                case 228196796: return "3741";
                case 228196811: return "7251";
                case 228196797: return "7252";
                case 228196798: return "7254";
                case 228196799: return "7451";
                case 228196801: return "7251";
                case 228196802: return "7252";
                case 228196803: return "7254";
                case 228196804: return "7451";
                case 228196805: return "3741";
                case 228196810: return "7451";
                case 228196809: return "3741";
                case 228196808: return "7254";
                case 228196807: return "7252";
                case 228196806: return "7251";
                case 838865419: return "7451";
                case 838865420: return "3741";
                case 838865418: return "7252";
                case 838865417: return "7251";
                case 622592900: return "7451";
                case 622592930: return "3741";
                case 622592950: return "7254";
                case 622592912: return "7252";
                case 622592910: return "7251";
                case 228196826: return "7251";
                case 228196827: return "7252";
                case 228196825: return "7254";
                case 228196815: return "7451";
                case 228196816: return "3741";

                default: return "<unknown>";
            }
        }
        /// <summary>
        /// Enum-based counterpart of the uint overload, returning the same model strings and
        /// "&lt;unknown&gt;" for unlisted values.
        /// </summary>
        protected static string DeviceTypeString(ConfDeviceType deviceType)
        {
            switch (deviceType)
            {
                // ALVOVIK 71xx
                case ConfDeviceType.ALVOVIK_7113: return "7113";
                case ConfDeviceType.ALVOVIK_7114: return "7114";
                case ConfDeviceType.ALVOVIK_7116: return "7116";
                case ConfDeviceType.ALVOVIK_7133: return "7133";
                case ConfDeviceType.ALVOVIK_7134: return "7134";
                case ConfDeviceType.ALVOVIK_7136: return "7136";
                case ConfDeviceType.ALVOVIK_7143: return "7143";
                case ConfDeviceType.ALVOVIK_7144: return "7144";
                case ConfDeviceType.ALVOVIK_7146: return "7146";
                case ConfDeviceType.ALVOVIK_7153: return "7153";
                case ConfDeviceType.ALVOVIK_7231: return "7231";
                case ConfDeviceType.ALVOVIK_7232: return "7232";
                case ConfDeviceType.ALVOVIK_7241: return "7241";
                case ConfDeviceType.ALVOVIK_7242: return "7242";
                case ConfDeviceType.ALVOVIK_7251: return "7251";
                case ConfDeviceType.ALVOVIK_7252: return "7252";
                case ConfDeviceType.ALVOVIK_7254: return "7254";
                case ConfDeviceType.ALVOVIK_7431: return "7431";
                case ConfDeviceType.ALVOVIK_7441: return "7441";
                case ConfDeviceType.ALVOVIK_7451: return "7451";
                case ConfDeviceType.ALVOVIK_7452: return "7452";

                // ALVOVIK 37xx
                case ConfDeviceType.ALVOVIK_3740: return "3740";
                case ConfDeviceType.ALVOVIK_3741: return "3741";
                case ConfDeviceType.ALVOVIK_3740PP: return "3740pp";
                case ConfDeviceType.ALVOVIK_3741PP: return "3741pp";

                default: return "<unknown>";
            }
        }
        /// <summary>
        /// GALDEVIA_B169 is the only value recognised. Every other value gives "&lt;unknown&gt;".
        /// </summary>
        protected static string SpeakerphoneTypeString(ConfSpeakerphoneType deviceType)
        {
            switch (deviceType)
            {
                case ConfSpeakerphoneType.GALDEVIA_B169: return "B169";
                default: return "<unknown>";
            }
        }
        /// <summary>
        /// Prints both parts in uppercase hex with no padding, so 26 and 3 give "1A.3".
        /// </summary>
        protected static string FirmwareVersionString(uint firmwareVersion, uint firmwareBranch)
        {
            return String.Format("{0:X}.{1:X}", firmwareVersion, firmwareBranch);
        }
        /// <summary>
        /// Expects exactly five bytes and returns null for any other length. Each byte is printed
        /// as two hex digits, so 0x12 prints as "12" while 0x0C prints as "0C", and the year is
        /// prefixed with "20".
        /// </summary>
        public static string FirmwareBuilddateString(byte[] builddate)
        {
            if (builddate.Length != 5) return null;
            return String.Format("20{0:X2}-{1:X2}-{2:X2} {3:X2}:{4:X2}", builddate[0], builddate[1], builddate[2], builddate[3], builddate[4]);
        }

        protected static List<DeviceInfo> FindDevices()
        {
            List<DeviceInfo> info = new List<DeviceInfo>();
            // Each compatible HID device becomes one DeviceInfo, unless brand filtering removes
            // it.
            foreach (var cwDevice in HsHidMonitor.FindCompatibleHidDevices())
            {
                DeviceInfo di = new DeviceInfo();
                di.DeviceType = cwDevice.DevType;
                di.SerialNumber = cwDevice.serialNumber;
                di.DevicePath = cwDevice.devicePath;

                // Brand filtering queries the MMI and system providers by serial number and skips
                // devices that HsBrandSettings rejects. When everything is allowed, these
                // per-device queries are skipped entirely.
                if (!HsBrandSettings.AllAllowed)
                {
                    uint mmiProvider = HsConfiguration.HsConfiguration_GetMmiProvider(cwDevice.serialNumber);
                    uint sysProvider = HsConfiguration.HsConfiguration_GetSysProvider(cwDevice.serialNumber);

                    logger.Trace("HsCommunication.FindDevices: serial={0}, mmi={1}, sys={2}", cwDevice.serialNumber, mmiProvider, sysProvider);

                    if (!HsBrandSettings.IsCompatible(mmiProvider, sysProvider))
                        continue;
                }

                info.Add(di);
                logger.Debug("Found device: Type={0}, Serial number={1}", di.DeviceType, di.SerialNumber);
            }

            return info;
        }

        /// <summary>
        /// Closes the current device, rescans and opens the device whose serial matches
        /// Device.SerialNumber. It returns SUCCESS, NO_COMPATIBLE_DEVICES, CANNOT_FIND_DEVICE or
        /// DEVICE_REMOVED.
        /// </summary>
        protected UsbCfgApiStatusType SelectDevice(DeviceInfo Device)
        {
            // release any currently selected device
            if (SelectedDevice != null)
            {
                SelectedDevice.Close();
            }

            // look for hid devices
            List<HsHidDevice> FoundHsHidDevices = HsHidMonitor.FindCompatibleHidDevices();
            if (FoundHsHidDevices.Count <= 0)
            {
                return UsbCfgApiStatusType.NO_COMPATIBLE_DEVICES;
            }
            // select the correct device from the list of available 
            HsHidDevice newDevice = FoundHsHidDevices.Where(d => d.serialNumber.Equals(Device.SerialNumber)).FirstOrDefault();
            if (newDevice == null)
            {
                return UsbCfgApiStatusType.CANNOT_FIND_DEVICE;
            }
            // Assigned before Initialize runs, so SelectedDevice holds the new device even when
            // DEVICE_REMOVED is returned.
            SelectedDevice = newDevice;

            if (!SelectedDevice.Initialize())
            {
                logger.Warn("Could not initialize USB communication with device. It may have been removed.");
                return UsbCfgApiStatusType.DEVICE_REMOVED;
            }
            logger.Debug("Device selected: {0}", SelectedDevice.serialNumber);

            // Subscribed only after a successful Initialize, so mail-send errors from this device
            // reach UsbErrorCallback.
            SelectedDevice.MailSendErrorEvent += new HsHidDevice.ErrorCallbackDelegate(UsbErrorCallback);
            return UsbCfgApiStatusType.SUCCESS;
        }
        /// <summary>
        /// Static variant used during scans. It matches against the caller's list instead of
        /// rescanning, stamps deviceIndex on the match and stores it in the shared
        /// SelectedScanDevice. It does not close a previously selected device or subscribe to its
        /// error event.
        /// </summary>
        protected static UsbCfgApiStatusType DeviceScanSelectDevice(DeviceInfo Device, int deviceIndex, List<HsHidDevice> FoundHsHidDevices)
        {
            // look for hid devices
            if (FoundHsHidDevices.Count <= 0)
            {
                logger.Warn("Trying to select device but device list is emtpy");
                return UsbCfgApiStatusType.NO_COMPATIBLE_DEVICES;
            }

            // select the correct device from the list of available 
            HsHidDevice newDevice = FoundHsHidDevices.Where(d => d.serialNumber.Equals(Device.SerialNumber)).FirstOrDefault();
            if (newDevice == null)
            {
                logger.Warn("Trying to select device but cannot find a match in the device list");
                return UsbCfgApiStatusType.CANNOT_FIND_DEVICE;
            }
            // Set before Initialize, so on DEVICE_REMOVED the shared field still points at this
            // device with its new index.
            SelectedScanDevice = newDevice;
            SelectedScanDevice.deviceIndex = deviceIndex;

            if (!SelectedScanDevice.Initialize())
            {
                logger.Warn("Could not initialize USB communication with device. It may have been removed.");
                return UsbCfgApiStatusType.DEVICE_REMOVED;
            }
            logger.Debug("Device selected: {0}", SelectedScanDevice.serialNumber);

            return UsbCfgApiStatusType.SUCCESS;
        }
        /// <summary>
        /// Traces every USB error, writing "null device" when no device is given. Only
        /// USB_HID_ERROR_ENUMERATION_FAIL is passed on, as DEVICE_REMOVED through
        /// ReturnStatusEvent. Other codes are only logged.
        /// </summary>
        protected void UsbErrorCallback(string error, UsbHidErrorCodeType code, HsHidDevice device)
        {
            logger.Trace("Error received from USB: {0}\nError code: {1}\nDevice: {2}", error, code, (device == null) ? "null device" : device.serialNumber);
            if (code == UsbHidErrorCodeType.USB_HID_ERROR_ENUMERATION_FAIL)
            {
                ReturnCode(UsbCfgApiStatusType.DEVICE_REMOVED);
            }
        }
    }
}
