/*
 * Handles target-log mails from a USB HID headset, using the device chosen through the base
 * class's SelectDevice. HsSelectDevice subscribes OnTargetMail to that device's incoming mail and
 * registers a logging delegate with native TargetTrace.dll. Incoming mails of the three log-API
 * types are dumped as hex to the trace log and decoded by the native library. When the library
 * reports an unsupported command version, a version-unknown reject mail is built natively and
 * written back to the selected device; decoded mails get no other handling here.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using UInt8 = System.Byte;
using UInt16 = System.UInt16;
using UInt32 = System.UInt32;
using HsHid;

namespace HeadsetApi
{
    public class HsTargetTrace : HsCommunication
    {
        /// <summary>
        /// Delegate for LoggingCallBackHandler that is handed to the native library; the field
        /// keeps it from being collected while this object lives.
        /// </summary>
        private LogCallbackType mInstance;

        /// <summary>
        /// Unlike the call-control library, reject mail sizes here are 16-bit values.
        /// </summary>
        [DllImport("TargetTrace.dll", EntryPoint = "TargetTraceCpp_GetRejMailSize", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbPcLogApiStatusType TargetTraceCpp_GetRejMailSize(string deviceId, LogCallbackType loggingCallback, UsbPcLogApiErrType err, ref ushort size);

        [DllImport("TargetTrace.dll", EntryPoint = "TargetTraceCpp_HandleIncomingMail", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbPcLogApiStatusType TargetTraceCpp_HandleIncomingMail(string deviceId, LogCallbackType loggingCallback, byte[] data, byte size, ref UsbPcLogApiMailType mailType, ref UsbPcLogApiCmdType cmd, ref UsbPcLogApiStatusType err);

        [DllImport("TargetTrace.dll", EntryPoint = "TargetTraceCpp_GenerateCommandRejectMail", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbPcLogApiStatusType TargetTraceCpp_GenerateCommandRejectMail(string deviceId, LogCallbackType loggingCallback, UsbPcLogApiCmdType cmd, UsbPcLogApiErrType err, IntPtr data, ushort size);

        [DllImport("TargetTrace.dll", EntryPoint = "TargetTraceCpp_GetErrorType", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbPcLogApiStatusType TargetTraceCpp_GetErrorType(string deviceId, LogCallbackType loggingCallback, ref byte data, byte size, ref UsbPcLogApiErrType err);

        [DllImport("TargetTrace.dll", EntryPoint = "SetLogCallBackFunction", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetLogCallBackFunction(string deviceId, LogCallbackType loggingCallback);

        public HsTargetTrace() 
        {
            mInstance = LoggingCallBackHandler;
        }
        /// <summary>
        /// Only when selection succeeds is OnTargetMail subscribed and the log callback registered
        /// under the device's serial number; on failure nothing is hooked up.
        /// </summary>
        public UsbCfgApiStatusType HsSelectDevice(DeviceInfo Device)
        {
            UsbCfgApiStatusType ret = SelectDevice(Device);
            if (ret == UsbCfgApiStatusType.SUCCESS)
            {
                SelectedDevice.MailReceivedEvent += OnTargetMail;
                logger.Trace("Using device with serial number: {0}", SelectedDevice.serialNumber);
                SetLogCallBackFunction(SelectedDevice.serialNumber, mInstance);
            }
            return ret;
        }
        /// <summary>
        /// Accepts only mails whose first two bytes, read as a UInt16 in the machine's byte order,
        /// name one of the three log-API mail types. Null and shorter input is rejected before any
        /// read.
        /// </summary>
        bool IsThisMailForMe(byte[] data)
        {
            if (data == null)
                return false;

            if (data.Length < 2)  // Useless data
                return false;

            UsbPcLogApiMailType mailType = (UsbPcLogApiMailType)BitConverter.ToUInt16(data, 0);
            switch (mailType)
            {
                case UsbPcLogApiMailType.PC_USB_PC_LOG_API_CONFIG_GET:
                case UsbPcLogApiMailType.PC_USB_PC_LOG_API_CONFIG_SET:
                case UsbPcLogApiMailType.PC_USB_PC_LOG_API_CMD_EXECUTE:
                    return true;
                default:
                    break;
            }
            return false;
        }

        void OnTargetMail(byte[] data, HsHidDevice device)
        {
            if (!IsThisMailForMe(data))
                return;

            logger.Trace("Entering function OnTargetMail: device = "+device.serialNumber);

            UsbPcLogApiMailType mailType = UsbPcLogApiMailType.PC_USB_PC_LOG_API_INVALID_COMMAND;
            UsbPcLogApiCmdType cmd = UsbPcLogApiCmdType.MAX;

            // The mail is passed to native code with a one-byte length, so only mails of 1 to 255
            // bytes are handed over.
            if (data.Length == 0 || data.Length>255)
            {
                logger.Warn("Received invalid data on USB from device {0} ({1}). Data size is {2} - Discarding data", DeviceTypeVariantString(device),
                                device.serialNumber, data.Length);
                return;
            }

            // Builds a hex dump with a space before each byte, so the bytes 0x0A and 0xFF append "
            // 0A FF".
            string rawData = string.Format("Data received from {0} ({1}): ", DeviceTypeVariantString(device), device.serialNumber);
            for (int i=0; i < data.Length; i++) {
                rawData += " " + data[i].ToString("X2");
            }
            logger.Trace(rawData);

            UsbPcLogApiStatusType err = UsbPcLogApiStatusType.SUCCESS;
            logger.Trace("Using device with serial number: {0}", SelectedDevice.serialNumber);

            UsbPcLogApiStatusType ret = TargetTraceCpp_HandleIncomingMail(device.serialNumber, logCallback,
                data, Convert.ToByte(data.Length), ref mailType, ref cmd, ref err);

            // Written to the console for every mail passed to the native library, before its
            // status is checked.
            Console.WriteLine("Received mail from {0}: {1} with command: {2}", device.serialNumber, Enum.GetName(typeof(UsbPcLogApiMailType), mailType),
                Enum.GetName(typeof(UsbPcLogApiCmdType), cmd));
            // Only an unsupported command version is acted on, by sending a reject and returning.
            // Success and every other failing status fall through to the closing trace.
            if (ret != UsbPcLogApiStatusType.SUCCESS)
            {
                if (ret == UsbPcLogApiStatusType.COMMAND_VERSION_NOT_SUPPORTED)
                {
                    UsbPcLogApiStatusType ret_ = UsbPcLogApiStatusType.SUCCESS;
                    ret_ = HsTargetLog_SendCommandReject(cmd, UsbPcLogApiErrType.ERR_COMMAND_VERSION_UNKNOWN);
                    if (ret_ != UsbPcLogApiStatusType.SUCCESS)
                    {
                        logger.Error("Cannot send the command version unknown reject message to headset {0} ({1}), {2}", 
                                DeviceTypeVariantString(device), device.serialNumber, ret_);
                    }
                    return;
                }
            }
            logger.Trace("Leaving function OnTargetMail");
        }
        /// <summary>
        /// Follows the same sequence as the call-control reject: query the size, allocate one extra
        /// byte of native memory, build, copy MailSize bytes, free, then write. The reject goes to
        /// SelectedDevice, not necessarily the device the mail came from. It returns the size
        /// status on failure, MAILSIZE_WRONG for a zero size, COMMAND_UNSUCCESSFULL on a failed
        /// write, and the build status otherwise.
        /// </summary>
        UsbPcLogApiStatusType HsTargetLog_SendCommandReject(UsbPcLogApiCmdType cmd, UsbPcLogApiErrType err)
        {
            logger.Trace("Entering function HsTargetLog_SendCommandReject: cmd = "+cmd.ToString());
            UsbPcLogApiStatusType ret = UsbPcLogApiStatusType.SUCCESS;
            ushort MailSize = 0;

            logger.Trace("Using device with serial number: {0}", SelectedDevice.serialNumber);
            ret = TargetTraceCpp_GetRejMailSize(SelectedDevice.serialNumber, logCallback, err, ref MailSize);
            if (ret != UsbPcLogApiStatusType.SUCCESS)
            {
                logger.Warn("Getting reject mail size for err/cmd {0}/{1} failed with error {2}", err, cmd, ret);
                return ret;
            }
            else if (MailSize == 0)
            {
                logger.Warn("Invalid reject mail size for err/cmd {0}/{1}", err, cmd);
                return UsbPcLogApiStatusType.MAILSIZE_WRONG;
            }

            logger.Trace("Mailsize = " + MailSize.ToString());

            IntPtr ptr = Marshal.AllocHGlobal(MailSize + 1);

            UInt8[] data = new UInt8[MailSize];

            ret = TargetTraceCpp_GenerateCommandRejectMail(SelectedDevice.serialNumber, logCallback, cmd, err, ptr, MailSize);
            if (ret == UsbPcLogApiStatusType.SUCCESS)
            {
                logger.Trace("CommandRejectMail {0} generated: {1}", Enum.GetName(typeof(UsbPcLogApiErrType), err), Enum.GetName(typeof(UsbPcLogApiStatusType), ret));
                // The native buffer is freed right after copying here, or in the else branch when
                // building fails.
                Marshal.Copy(ptr, data, 0, MailSize);
                Marshal.FreeHGlobal(ptr);
                if (SelectedDevice.Write(1, 1, data))
                {
                    logger.Info("PC_USB_PC_LOG_API_COMMAND_REJ-->{0} sent successfully to {1} ({2})", cmd.ToString(), DeviceTypeVariantString(SelectedDevice), SelectedDevice.serialNumber);
                }
                else
                {
                    logger.Error("PC_USB_PC_LOG_API_COMMAND_REJ-->{0} not sent to {1} ({2})", cmd.ToString(), DeviceTypeVariantString(SelectedDevice), SelectedDevice.serialNumber);
                    return UsbPcLogApiStatusType.COMMAND_UNSUCCESSFULL;
                }
            }
            else
            {
                Marshal.FreeHGlobal(ptr);
            }
            logger.Trace("Leaving function HsTargetLog_SendCommandReject: RetVal = "+ret.ToString());
            return ret;
        }
    }
}
