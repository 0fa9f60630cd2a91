/*
 * Bridges a native USB device monitor library to .NET events, and finds supported headset HID
 * devices by vendor and product ID. The constructor gives the native library two logging callbacks
 * that forward its messages to the "Cpp" NLog logger. Start then gives it insert, remove and
 * enumeration-done callbacks, once per instance. Insert notifications are filtered by a flag that
 * EnumDoneCallback sets, so subscribers can be told only about devices that arrive after the
 * initial enumeration. The static FindCompatibleHidDevices path does not depend on the monitor: it
 * runs one HsDeviceSearch per known ID pair under a shared lock and tags each device it finds with
 * a model code.
 */
using HeadsetApi;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace HsHid
{
    /// <summary>
    /// Wrapper for UsbDevMonitor linked from UsbDevMonitor.dll
    /// notably UsbDevMonitor_Start and UsbDevMonitor_Stop
    /// </summary>
    public class HsHidMonitor
    {
        // Define callback structure
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct HidDeviceEntryType
        {
            /// <summary>
            /// Marshalled inline as a fixed 260-character ANSI buffer inside the struct rather than
            /// as a pointer, so the native entry layout must reserve exactly that many characters
            /// here.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string DevPath;

            /// <summary>
            /// Inline array of 50 16-bit values. The struct is passed by reference from native
            /// code, so the field order and sizes here define the layout the native side writes
            /// into.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 50, ArraySubType = UnmanagedType.I2)]
            public ushort[] Serial;
        };

        protected static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Receives every message the native library logs through the two handlers below, kept
        /// apart from this class's own logger.
        /// </summary>
        protected static Logger CppLogger = LogManager.GetLogger("Cpp");

        /// <summary>
        /// When true, all encountered HID devices are forwarded.
        /// When false, only those connected once enum is done are forwarded
        /// </summary>
        private bool _showEnumeratedDevices;

        /// <summary>
        /// Checked and set under starterLock by Start, so the native monitor is started at most
        /// once per instance.
        /// </summary>
        private bool _started;

        // To track when enumeration is done
        private int _enumDone;

        /// <summary>
        /// Each callback receives the native device entry by reference; these signatures must match
        /// the function pointers UsbDevMonitor_Start expects.
        /// </summary>
        public delegate void DeviceInsertedCallbackType(ref HidDeviceEntryType hidDeviceEntry);
        public delegate void DeviceRemovedCallbackType(ref HidDeviceEntryType hidDeviceEntry);
        public delegate void EnumDoneCallbackType();

        // Logging funtion pointer
        protected delegate void LogCallbackType(LoggerTraceLevelType lvl, string fileName, string functionName, string text);
        /// <summary>
        /// Same as LogCallbackType, except that the message text is marshalled as a wide UTF-16
        /// string.
        /// </summary>
        protected delegate void WLogCallbackType(LoggerTraceLevelType lvl, string fileName, string functionName, [MarshalAs(UnmanagedType.LPWStr)] string text);

        /// <summary>
        /// Delegates passed to native code are kept in fields so the garbage collector cannot
        /// reclaim them while the native library still holds their function pointers; a delegate
        /// created inline in the call could be collected once the call returns.
        /// </summary>
        private LogCallbackType mInstance;
        private WLogCallbackType mWInstance;

        /// <summary>
        /// Assigned once in the constructor and reused by Start for the same reason: the native
        /// monitor calls through these pointers for as long as it runs.
        /// </summary>
        private DeviceInsertedCallbackType _deviceInsertedCallback;
        private DeviceRemovedCallbackType _deviceRemovedCallback;
        private EnumDoneCallbackType _enumDoneCallback;

        [DllImport("UsbDevMonitor.dll", EntryPoint = "UsbDevMonitor_Start", CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt32 UsbDevMonitor_Start(
            [MarshalAs(UnmanagedType.FunctionPtr)] DeviceInsertedCallbackType deviceInsertedCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)] DeviceRemovedCallbackType deviceRemovedCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)] EnumDoneCallbackType enumDoneCallback);

        [DllImport("UsbDevMonitor.dll", EntryPoint = "UsbDevMonitor_Stop", CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt32 UsbDevMonitor_Stop();

        // Declare the set callback function as external using DllImport
        [DllImport("UsbDevMonitor.dll", EntryPoint = "SetLogCallBackFunction", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetLogCallBackFunction(LogCallbackType handler);

        /// <summary>
        /// The constructor registers both the narrow and the wide handler, so native messages of
        /// either string kind reach CppLogger.
        /// </summary>
        [DllImport("UsbDevMonitor.dll", EntryPoint = "WSetLogCallBackFunction", CallingConvention = CallingConvention.Cdecl)]
        private static extern void WSetLogCallBackFunction(WLogCallbackType wHandler);

        /// <summary>
        /// Makes the check-and-set of _started atomic, so two concurrent Start calls cannot both
        /// start the native monitor.
        /// </summary>
        private readonly object starterLock = new object();

        /// <summary>
        /// Binding the callbacks to fields and registering the log handlers here, before Start,
        /// means native log output produced during start-up is already forwarded.
        /// </summary>
        public HsHidMonitor(bool showEnumeratedDevices)
        {
            _showEnumeratedDevices = showEnumeratedDevices;
            _deviceInsertedCallback = DeviceInsertedCallback;
            _deviceRemovedCallback = DeviceRemovedCallback;
            _enumDoneCallback = EnumDoneCallback;

            // Setup the logging callback initially
            mInstance = new LogCallbackType(LoggingCallBackHandler);
            SetLogCallBackFunction(mInstance);

            mWInstance = new WLogCallbackType(WLoggingCallBackHandler);
            WSetLogCallBackFunction(mWInstance);
        }

        /// <summary>
        /// Starts native monitoring once; a repeat call only logs a warning and leaves the running
        /// monitor as it is. After this, notifications arrive through the private callbacks below.
        /// </summary>
        public void Start()
        {
            lock (starterLock)
            {
                if (!_started)
                {
                    UsbDevMonitor_Start(_deviceInsertedCallback, _deviceRemovedCallback, _enumDoneCallback);
                    _started = true;
                }
                else
                {
                    logger.Warn("HID monitor was already started...");
                    return;
                }
            }
        }

        /// <summary>
        /// Both device events carry HidDeviceEventArgs built from the native entry; inserted events
        /// may be filtered, removed events never are.
        /// </summary>
        public event DeviceInsertedEventHandler OnHidDeviceInserted;
        public event DeviceInsertedEventHandler OnHidDeviceRemoved;

        /// <summary>
        /// Raised each time EnumDoneCallback runs, after _enumDone has already been set.
        /// </summary>
        public event DeviceEnumerationEventHandler OnHidEnumerationDone;

        /// <summary>
        /// Maps the native trace level onto the matching NLog level and writes "file | function |
        /// text"; a level outside the five handled values is dropped without logging.
        /// </summary>
        protected void LoggingCallBackHandler(LoggerTraceLevelType lvl, string fileName, string functionName, string text)
        {
            // Fn called by DLL to do logging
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
                default:
                    break;
            }
        }

        /// <summary>
        /// Same routing as LoggingCallBackHandler, used for messages whose text the native side
        /// sends as a wide string.
        /// </summary>
        protected void WLoggingCallBackHandler(LoggerTraceLevelType lvl, string fileName, string functionName, [MarshalAs(UnmanagedType.LPWStr)] string text)
        {
            // Fn called by DLL to do logging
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
                default:
                    break;
            }
        }

        /// <summary>
        /// Called by native code with each inserted device entry. The entry is copied into event
        /// args and logged to NLog and the console before any filtering.
        /// </summary>
        private void DeviceInsertedCallback(ref HidDeviceEntryType device)
        {
            var eventArgs = new HidDeviceEventArgs(ref device);

            logger.Trace("DeviceInsertedCallback: serial={0}, path={1}", eventArgs.serialNumber, eventArgs.devicePath);
            Console.WriteLine("DeviceInsertedCallback: serial={0}, path={1}", eventArgs.serialNumber, eventArgs.devicePath);

            // CompareExchange with 0 as both value and comparand never changes the flag; it serves
            // as an atomic read of the value EnumDoneCallback writes with Interlocked.Exchange.
            int enumDone = Interlocked.CompareExchange(ref _enumDone, 0, 0);
            // Example: with showEnumeratedDevices false, a device reported before EnumDoneCallback
            // sees enumDone 0 and raises no event, while one reported after it sees 1 and is
            // forwarded with enumDone true. With showEnumeratedDevices true, both are forwarded,
            // the first with enumDone false.
            if (_showEnumeratedDevices || enumDone != 0)
            {
                eventArgs.enumDone = enumDone != 0;

                OnHidDeviceInserted?.Invoke(eventArgs);//NOSONAR
            }
        }

        /// <summary>
        /// Removals are forwarded regardless of the enumeration state, so a subscriber can receive
        /// a removal for a device whose insertion was filtered out.
        /// </summary>
        private void DeviceRemovedCallback(ref HidDeviceEntryType device)
        {
            var eventArgs = new HidDeviceEventArgs(ref device);

            logger.Trace("DeviceRemovedCallback: serial={0}, path={1}", eventArgs.serialNumber, eventArgs.devicePath);
            Console.WriteLine("DeviceRemovedCallback: serial={0}, path={1}", eventArgs.serialNumber, eventArgs.devicePath);

            OnHidDeviceRemoved?.Invoke(eventArgs);//NOSONAR
        }

        /// <summary>
        /// Sets the flag before raising the event, so handlers and any insert callbacks that follow
        /// already see enumeration as done.
        /// </summary>
        private void EnumDoneCallback()
        {
            Interlocked.Exchange(ref _enumDone, 1);

            OnHidEnumerationDone?.Invoke();//NOSONAR
        }

        /// <summary>
        /// Static, so one lock is shared by every caller of FindCompatibleHidDevices across all
        /// instances.
        /// </summary>
        private static readonly object deviceSearchLock = new object();

        /// <summary>
        /// Collects what UsbHid.HidDevice.FindDevice reports for one vendor/product ID pair and
        /// stamps each device with DevType. This method takes no lock itself, and Cast throws
        /// InvalidCastException if FindDevice yields an element that is not an HsHidDevice.
        /// </summary>
        public static List<HsHidDevice> HsDeviceSearch(
        int nVid,
        int nPid,
        string DevType)
        {
            // Serial number parameter purposely removed from arguments

            var FindDevice = UsbHid.HidDevice.FindDevice(nVid, nPid, typeof(HsHidDevice));
            List<HsHidDevice> devices = FindDevice.Cast<HsHidDevice>().ToList();

            //Write Device Type in every list element
            foreach (var device in devices)
            {
                // The model code is not read from the device; it comes only from the caller's ID
                // table, so a device's type is whatever code its product ID was listed with.
                device.DevType = DevType;
            }

            return devices;
        }

        /// <summary>
        /// Searches a fixed table of vendor and product IDs in order and concatenates the results,
        /// so the returned devices come grouped by ID pair in table order.
        /// </summary>
        public static List<HsHidDevice> FindCompatibleHidDevices()
        {
            // Serialize access to the static device list being manipulated by HsDeviceSearch
            //  while the caller is iterating through the list (read-only iteration).
            lock (deviceSearchLock)
            {
                // Several product IDs map to the same model code. For example, 0x01B5, 0x01BB and
                // 0x01BF all yield devices tagged "7451", and "3740" comes from product 0x015A
                // under both vendor 0x0D9A and vendor 0x0D9E.
                List<HsHidDevice> allDevices = new List<HsHidDevice>();
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x00F0, "7113"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x00F1, "7114"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x00F2, "7133"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x00F3, "7134"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x00F4, "7143"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x00F5, "7144"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x00F6, "7153"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x00F7, "7231"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x00F8, "7232"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x00F9, "7241"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x00FA, "7242"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x00FB, "7431"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x00FC, "7441"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x00FD, "7451"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x00FE, "7452"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x0138, "7116"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x0139, "7136"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x013A, "7146"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x0178, "7251"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x0179, "7252"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x017A, "7254"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x0197, "7254"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01B4, "7254"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01B5, "7451"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01B6, "3741"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01E0, "7251"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01BA, "7254"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01BB, "7451"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01BC, "3741"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x015A, "3740"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x015B, "3741"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x0171, "3740pp"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x0172, "3741pp"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01BF, "7451"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01BD, "7252"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01BE, "7254"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01C1, "7251"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01C2, "7252"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01C3, "7254"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01C4, "7451"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01C5, "3741"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01CA, "7451"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01C9, "3741"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01C8, "7254"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01C7, "7252"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01C6, "7251"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01CB, "7251"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01CC, "7251"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01CD, "7251"));
                allDevices.AddRange(HsDeviceSearch(0x0D9E, 0x015A, "3740"));
                allDevices.AddRange(HsDeviceSearch(0x0D9E, 0x0171, "3740pp"));
                // The table also covers other vendor IDs. Each pair is searched on its own, so a
                // pair with no connected device simply adds nothing.
                allDevices.AddRange(HsDeviceSearch(0x3200, 0x1209, "7251"));
                allDevices.AddRange(HsDeviceSearch(0x3200, 0x120A, "7252"));
                allDevices.AddRange(HsDeviceSearch(0x3200, 0x120B, "7451"));
                allDevices.AddRange(HsDeviceSearch(0x3200, 0x120C, "3741"));
                allDevices.AddRange(HsDeviceSearch(0x251C, 0x038E, "7251"));
                allDevices.AddRange(HsDeviceSearch(0x251C, 0x0390, "7252"));
                allDevices.AddRange(HsDeviceSearch(0x251C, 0x03B6, "7254"));
                allDevices.AddRange(HsDeviceSearch(0x251C, 0x0384, "7451"));
                allDevices.AddRange(HsDeviceSearch(0x251C, 0x03A2, "3741"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01DA, "7251"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01DB, "7252"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01D9, "7254"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01CF, "7451"));
                allDevices.AddRange(HsDeviceSearch(0x0D9A, 0x01D0, "3741"));
                // A new list is built on each call, so no two callers share the same list
                // instance.
                return allDevices;
            }
        }
    }
}
