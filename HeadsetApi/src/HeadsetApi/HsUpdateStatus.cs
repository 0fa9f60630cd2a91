/*
 * Handles update-status mails between one selected HID headset and the host. HsSelectDevice picks
 * a device by serial number and subscribes OnMailFromHs. Incoming mails whose first two bytes name
 * a command request, confirm or reject are then handed to the native UpdateStatus library for
 * parsing. A request is answered with a confirm mail built by the native library and written to
 * the device, then raised to subscribers as HsEvent. A reject is decoded for its error type and
 * logged. A command-version mismatch is answered with a reject mail. Both send paths write to
 * SelectedHidDevice, so a device must be selected before any mail is answered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using static HeadsetApi.HsCommunication;
using HsHid;

namespace HeadsetApi
{
    /// <summary>
    /// Relies on logger, logCallback, LoggingCallBackHandler, UsbErrorCallback and
    /// DeviceTypeVariantString from HsCommunication, which it derives from and imports statically.
    /// </summary>
    public class HsUpdateStatus : HsCommunication
    {
        // Imported c-functions from UpdateStatus.dll

        // Import HsUpdateStatusCpp_HandleIncomingMail
        [DllImport("UpdateStatus.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbUsApiStatusType HsUpdateStatusCpp_HandleIncomingMail(string deviceId, LogCallbackType handler, byte[] data, byte size, ref UsbUsApiMailType mailType, ref UsbUsApiCmdHsToSpType cmd, ref UInt32 callId, ref UsbUsApiStatusType err);

        // Import HsUpdateStatusCpp_GenerateCommandConfirmMail
        [DllImport("UpdateStatus.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbUsApiStatusType HsUpdateStatusCpp_GenerateCommandConfirmMail(string deviceId, LogCallbackType handler, UsbUsApiCmdHsToSpType cmd, UInt32 callId, IntPtr data, byte size);

        // Import HsUpdateStatusCpp_GenerateCommandRejectMail
        [DllImport("UpdateStatus.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbUsApiStatusType HsUpdateStatusCpp_GenerateCommandRejectMail(string deviceId, LogCallbackType handler, UsbUsApiCmdHsToSpType cmd, UsbUsApiErrType err, IntPtr data, byte size);

        // Import HsUpdateStatusCpp_GetErrorType
        [DllImport("UpdateStatus.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbUsApiStatusType HsUpdateStatusCpp_GetErrorType(string deviceId, LogCallbackType handler, byte[] data, byte size, ref UsbUsApiErrType err);

        // Import HsUpdateStatusCpp_GetMailSize
        [DllImport("UpdateStatus.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbUsApiStatusType HsUpdateStatusCpp_GetMailSize(string deviceId, LogCallbackType handler, UsbUsApiMailType mailType, UsbUsApiCmdHsToSpType cmd, ref byte size);

        // Import HsUpdateStatusCpp_GetRejMailSize
        [DllImport("UpdateStatus.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbUsApiStatusType HsUpdateStatusCpp_GetRejMailSize(string deviceId, LogCallbackType handler, UsbUsApiErrType err, ref byte size);

        // Import SetLogCallBackFunction
        [DllImport("UpdateStatus.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetLogCallBackFunction(string deviceId, LogCallbackType handler);

        /// <summary>
        /// Subscribers get the headset serial, the command code narrowed to a byte, and the call id
        /// taken from the request mail.
        /// </summary>
        public delegate void HsEventDelegate(string serialNumber, byte HsEvt, UInt32 callId);
        public event HsEventDelegate HsEvent;

        /// <summary>
        /// Set by SelectHidDevice to the matched device before Initialize is tried, so it can hold
        /// a device whose initialization failed. Both send methods read its serial number and write
        /// to it.
        /// </summary>
        public HsHidDevice SelectedHidDevice;
        /// <summary>
        /// Keeps the logging delegate passed to the native SetLogCallBackFunction reachable, so
        /// native code never calls into a collected delegate. The other imports receive logCallback
        /// instead.
        /// </summary>
        LogCallbackType mInstance;

        public HsUpdateStatus()
        {
            mInstance = new LogCallbackType(LoggingCallBackHandler);
        }
        #region recive and send cmds

        /// <summary>
        /// Filters mails arriving on the device's shared receive event. The first two bytes, read
        /// as a UInt16 in the machine's byte order, must be a reject, confirm or request mail type.
        /// Null data or data shorter than two bytes is refused before the read, because ToUInt16
        /// needs two bytes.
        /// </summary>
        private bool IsThisMailForMe(byte[] data)
        {
            //received a data packet less than minimum length
            if (data == null)
                return false;
            if (data.Length < 2)
                return false;

            //checks MSB 2 bytes of data and check whhether it falls under presence command or not.
            UsbUsApiMailType mailType = (UsbUsApiMailType)BitConverter.ToUInt16(data, 0);
            switch (mailType)
            {
                case UsbUsApiMailType.PC_USB_US_API_COMMAND_REJ:
                case UsbUsApiMailType.PC_USB_US_API_HS_COMMAND_CFM:
                case UsbUsApiMailType.PC_USB_US_API_HS_COMMAND_REQ:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Entry point for every mail from the selected device. It filters the mail, lets the
        /// native library parse it into mail type, command and call id, then dispatches. Requests
        /// get a confirm plus an HsEvent, and rejects are logged.
        /// </summary>
        private void OnMailFromHs(byte[] data, HsHidDevice device)
        {
            if (!IsThisMailForMe(data))
                return;       //not for this instance
            logger.Trace("Entering function OnMailFromHs: device = " + device.serialNumber);

            // These defaults stay in place if the native parser does not write the ref values.
            UsbUsApiMailType mailType = UsbUsApiMailType.PC_USB_US_API_INVALID_COMMAND;
            UsbUsApiCmdHsToSpType cmd = UsbUsApiCmdHsToSpType.MAX;
            UInt32 callId = 0;

            // The length is passed to native code through Convert.ToByte, which throws
            // OverflowException above 255, so longer mails are discarded here instead.
            if (data.Length == 0 || data.Length > 255)
            {
                logger.Warn("Received invalid data on USB from device {0}. Data size is {1} - Discarding data", device.serialNumber, data.Length);
                return;
            }

            UsbUsApiStatusType retVal, caRetVal;
            UsbUsApiStatusType err = UsbUsApiStatusType.SUCCESS;
            caRetVal = HsUpdateStatusCpp_HandleIncomingMail(device.serialNumber, logCallback, data, Convert.ToByte(data.Length), ref mailType, ref cmd, ref callId, ref err);

            if (caRetVal != UsbUsApiStatusType.SUCCESS)
            {
                // On a version mismatch a reject is sent for the parsed command, and processing
                // still continues into the switch below. Any other parse failure drops the mail
                // silently.
                if (caRetVal == UsbUsApiStatusType.COMMAND_VERSION_NOT_SUPPORTED)
                {
                    UsbUsApiStatusType sendError = UsbUsApiStatusType.SUCCESS;
                    sendError = HsUpdateStatus_SendCommandReject(cmd, UsbUsApiErrType.COMMAND_VERSION_UNKNOWN);
                    if (sendError != UsbUsApiStatusType.SUCCESS)
                    {
                        logger.Error("Cannot send the command version unknown reject message to headset, {0}", sendError);
                    }
                }
                else
                {
                    return;
                }
            }

            switch (mailType)
            {
                case UsbUsApiMailType.PC_USB_US_API_HS_COMMAND_REQ:
                    // The confirm is sent before the event is raised. The event fires even if
                    // sending the confirm failed.
                    retVal = UsbUsApiStatusType.SUCCESS;

                    //Send confirmation according to the type of request received
                    retVal = HsUpdateStatus_SendCommandConfirm(cmd, UsbUsApiMailType.PC_USB_US_API_HS_COMMAND_CFM, callId);
                    if (retVal != UsbUsApiStatusType.SUCCESS)
                    {
                        logger.Error("Cannot send the command version unknown reject message to headset, {0}", retVal);
                    }

                    logger.Info("USB_US_API_HS_COMMAND_REQ-->{0} received from headset {1} ({2})", cmd, DeviceTypeVariantString(device), device.serialNumber);

                    SendHsEvent(device.serialNumber, cmd, callId);
                    break;

                case UsbUsApiMailType.PC_USB_US_API_COMMAND_REJ:
                    // The whole mail and its length are passed again so the native library can
                    // pull out the error code.
                    HandleUsApiCmdRej(device, data, Convert.ToByte(data.Count()), mailType, cmd, callId);
                    break;

                default:
                    break;
            }


            logger.Trace("Leaving function OnMailFromHs");
        }


        /// <summary>
        /// The null-conditional call makes having no subscribers harmless. The command enum is cast
        /// to a byte, so only its low eight bits reach subscribers.
        /// </summary>
        protected void SendHsEvent(string serialNumber, UsbUsApiCmdHsToSpType hsEvt, UInt32 callId)
        {
            HsEvent?.Invoke(serialNumber, (byte)hsEvt, callId);
        }


        #region sending commands to Headsetupdate stats

        /// <summary>
        /// Asks the native library for the confirm mail size, rejects a zero size, and lets native
        /// code fill an unmanaged buffer. It then copies the bytes into a managed array and writes
        /// that array to SelectedHidDevice. The return value is the native status, MAILSIZE_WRONG,
        /// or COMMAND_UNSUCCESSFULL when the write fails.
        /// </summary>
        private UsbUsApiStatusType HsUpdateStatus_SendCommandConfirm(UsbUsApiCmdHsToSpType cmd, UsbUsApiMailType mailType, UInt32 callId)
        {
            logger.Trace("Entering function HsUpdateStatus_SendCommandConfirm: cmd = " + cmd.ToString());
            UsbUsApiStatusType retVal = UsbUsApiStatusType.SUCCESS;
            byte mailSize = 0;

            logger.Trace("Using device with serial number: {0}", SelectedHidDevice.serialNumber);

            // mailType is used only for this size query; the generate call below takes the command
            // and call id only.
            retVal = HsUpdateStatusCpp_GetMailSize(SelectedHidDevice.serialNumber, logCallback, mailType, cmd, ref mailSize);
            if (retVal != UsbUsApiStatusType.SUCCESS)
            {
                logger.Warn("Getting confirm mail size for mailType/cmd {0}/{1} failed with error {2}", mailType, cmd, retVal);
                return retVal;
            }

            if (mailSize == 0)
            {
                logger.Warn("Invalid confirm mail size for mailType/cmd {0}/{1}", mailType, cmd);
                return UsbUsApiStatusType.MAILSIZE_WRONG;
            }

            logger.Trace("Mailsize = " + mailSize.ToString());

            // One byte more than is copied back is allocated. For a mailSize of 8, 9 bytes are
            // allocated, while only 8 are copied and written.
            IntPtr unmanagedPointer = Marshal.AllocHGlobal(mailSize + 1);

            byte[] managedArray = new byte[mailSize];

            retVal = HsUpdateStatusCpp_GenerateCommandConfirmMail(SelectedHidDevice.serialNumber, logCallback, cmd, callId, unmanagedPointer, mailSize);
            if (retVal == UsbUsApiStatusType.SUCCESS)
            {
                logger.Trace("CommandConfirmMail generated: " + retVal.ToString());
                Marshal.Copy(unmanagedPointer, managedArray, 0, mailSize);
                // The buffer is freed right after the copy, before the write result is checked, so
                // the early failure return leaves nothing allocated.
                Marshal.FreeHGlobal(unmanagedPointer);

                if (SelectedHidDevice.Write(1, 2, managedArray) == true)
                {
                    logger.Info("USB_US_API_HS_COMMAND_CFM-->" + cmd.ToString() + " sent successfully to " + DeviceTypeVariantString(SelectedHidDevice) + "(" + SelectedHidDevice.serialNumber + ")");
                }
                else
                {
                    logger.Error("USB_US_API_HS_COMMAND_CFM-->{0} not sent to {1} ({2})", cmd.ToString(), DeviceTypeVariantString(SelectedHidDevice), SelectedHidDevice.serialNumber);
                    return UsbUsApiStatusType.COMMAND_UNSUCCESSFULL;
                }
            }
            else
            {
                // If generation fails, the buffer is still freed and the native status is returned
                // without writing anything.
                Marshal.FreeHGlobal(unmanagedPointer);
            }
            logger.Trace("Leaving function HsUpdateStatus_SendCommandConfirm: RetVal = " + retVal.ToString());
            return retVal;
        }

        /// <summary>
        /// Mirrors HsUpdateStatus_SendCommandConfirm for reject mails. The size depends only on the
        /// error type, while generation takes both the command and the error.
        /// </summary>
        private UsbUsApiStatusType HsUpdateStatus_SendCommandReject(UsbUsApiCmdHsToSpType cmd, UsbUsApiErrType err)
        {
            logger.Trace("Entering function HsUpdateStatus_SendCommandReject: cmd = " + cmd.ToString());
            UsbUsApiStatusType retVal = UsbUsApiStatusType.SUCCESS;
            byte mailSize = 0;

            logger.Trace("Using device with serial number: {0}", SelectedHidDevice.serialNumber);
          
            retVal = HsUpdateStatusCpp_GetRejMailSize(SelectedHidDevice.serialNumber, logCallback, err, ref mailSize);
            if (retVal != UsbUsApiStatusType.SUCCESS)
            {
                logger.Warn("Getting reject mail size for err/cmd {0}/{1} failed with error {2}", err, cmd, retVal);
                return retVal;
            }

            if (mailSize == 0)
            {
                logger.Warn("Invalid reject mail size for err/cmd {0}/{1}", err, cmd);
                return UsbUsApiStatusType.MAILSIZE_WRONG;
            }

            logger.Trace("Mailsize = " + mailSize.ToString());

            // As in the confirm path, one byte more than mailSize is allocated, and only mailSize
            // bytes are copied and sent.
            IntPtr unmanagedPointer = Marshal.AllocHGlobal(mailSize + 1);

            byte[] managedArray = new byte[mailSize];

            retVal = HsUpdateStatusCpp_GenerateCommandRejectMail(SelectedHidDevice.serialNumber, logCallback, cmd, err, unmanagedPointer, mailSize);
            if (retVal == UsbUsApiStatusType.SUCCESS)
            {
                logger.Trace("CommandRejectMail {0} generated: {1}", Enum.GetName(typeof(UsbUsApiErrType),err), Enum.GetName(typeof(UsbUsApiStatusType),retVal));
                Console.WriteLine("CommandRejectMail {0} generated: {1}", Enum.GetName(typeof(UsbUsApiErrType), err), Enum.GetName(typeof(UsbUsApiStatusType), retVal));
                Marshal.Copy(unmanagedPointer, managedArray, 0, mailSize);
                // Freed on both branches before any return, the same as in the confirm path.
                Marshal.FreeHGlobal(unmanagedPointer);

                if (SelectedHidDevice.Write(1, 2, managedArray) == true )
                {
                    logger.Info("USB_US_API_SP_COMMAND_REJ-->{0} sent successfully to {1} ({2})", cmd.ToString(), DeviceTypeVariantString(SelectedHidDevice), SelectedHidDevice.serialNumber);
                }
                else
                {
                    logger.Error("USB_US_API_SP_COMMAND_REJ-->{0} not sent to {1} ({2})", cmd.ToString(), DeviceTypeVariantString(SelectedHidDevice), SelectedHidDevice.serialNumber);
                    return UsbUsApiStatusType.COMMAND_UNSUCCESSFULL;
                }
            }
            else
            {
                Marshal.FreeHGlobal(unmanagedPointer);
            }
            logger.Trace("Leaving function HsUpdateStatus_SendCommandReject: RetVal = " + retVal.ToString());
            return retVal;
        }

        #endregion

        /// <summary>
        /// Asks the native library for the error type carried in a received reject and logs the
        /// three known kinds. Other values, and a failing native call, end silently, and
        /// subscribers are never notified of rejects.
        /// </summary>
        private void HandleUsApiCmdRej(HsHidDevice device, byte[] data, byte size, UsbUsApiMailType mailType, UsbUsApiCmdHsToSpType cmd, UInt32 callId)
        {
            logger.Trace("Entering function HandleUsApiCmdRej: cmd = " + cmd.ToString() + " serialNumber = " + device.serialNumber);
            UsbUsApiStatusType retVal = UsbUsApiStatusType.SUCCESS;
            // Starts at MAX so that a value the native call never writes falls through to the
            // default case.
            UsbUsApiErrType err = UsbUsApiErrType.MAX;

            retVal = HsUpdateStatusCpp_GetErrorType(device.serialNumber, logCallback, data, size, ref err);

            if (retVal != UsbUsApiStatusType.SUCCESS)
            {
                return;
            }

            switch (err)
            {
                case UsbUsApiErrType.UNEXPECTED_ERROR:
                    logger.Warn("USB_US_API_COMMAND_REJ-->UNEXPECTED_ERROR (Cmd: {2}) received from headset {0} ({1})", DeviceTypeVariantString(device), device.serialNumber, cmd);
                    break;

                case UsbUsApiErrType.UNKNOWN_COMMAND:
                    logger.Warn("USB_US_API_COMMAND_REJ-->UNKNOWN_COMMAND (Cmd: {2}) received from headset {0} ({1})", DeviceTypeVariantString(device), device.serialNumber, cmd);
                    break;

                case UsbUsApiErrType.COMMAND_VERSION_UNKNOWN:
                    logger.Info("USB_US_API_COMMAND_REJ-->COMMAND_VERSION_UNKNOWN (Cmd: {2}) received from headset {0} ({1})", DeviceTypeVariantString(device), device.serialNumber, cmd);
                    break;

                default:
                    break;
            }

   
            logger.Trace("Leaving function HandleCcApiCmdRej");
        }
        #endregion

        /// <summary>
        /// Identify and initialize the HID endpoints for communication
        /// </summary>
        /// <param name="Device">Device information</param>
        /// <returns>USB API statust code</returns>
        public UsbCfgApiStatusType HsSelectDevice(DeviceInfo Device)
        {

            UsbCfgApiStatusType cfgAPiResp = SelectHidDevice(Device);
            if (cfgAPiResp == UsbCfgApiStatusType.SUCCESS)
            {
                SelectedHidDevice.MailReceivedEvent += OnMailFromHs;
                logger.Trace("Using device with serial number: {0}", SelectedHidDevice.serialNumber);
                SetLogCallBackFunction(SelectedHidDevice.serialNumber, mInstance);
            }

            return cfgAPiResp;
        }

        /// <summary>
        /// Closes any previous device, enumerates compatible HID devices and takes the first whose
        /// serial matches exactly under string.Equals.
        /// </summary>
        private UsbCfgApiStatusType SelectHidDevice(DeviceInfo Device)
        {
            if (SelectedHidDevice != null)
            {
                SelectedHidDevice.Close();
            }

            // Get all compatible devices
            List<HsHidDevice> devices = HsHidMonitor.FindCompatibleHidDevices();

            // An empty enumeration yields NO_COMPATIBLE_DEVICES, which is checked before matching
            // by serial.
            if (devices.Count <= 0)
                return UsbCfgApiStatusType.NO_COMPATIBLE_DEVICES;

            // Search for the wanted device by serial number
            HsHidDevice target = devices.Where( d => d.serialNumber.Equals(Device.SerialNumber)).FirstOrDefault();

            if (target == null)
                return UsbCfgApiStatusType.CANNOT_FIND_DEVICE;

            SelectedHidDevice = target;

            // SelectedHidDevice has already been replaced at this point, so on DEVICE_REMOVED it
            // refers to the uninitialized device.
            if (!SelectedHidDevice.Initialize())
            {
                logger.Warn("Could not initialize USB communication with device. It may have been removed.");
                return UsbCfgApiStatusType.DEVICE_REMOVED;
            }

            logger.Debug("Device selected for Update Status: {0}", SelectedHidDevice.serialNumber);

            // Send errors are routed to the shared UsbErrorCallback, and only after Initialize has
            // succeeded.
            SelectedHidDevice.MailSendErrorEvent += UsbErrorCallback;

            return UsbCfgApiStatusType.SUCCESS;
        }
    }
}
