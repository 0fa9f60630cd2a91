/*
 * Drives call control with a USB HID headset. Public commands such as ringing, hook, mute, hold,
 * music and ping each become one indication mail, which native CallControl.dll sizes and builds
 * and which is then written to the device chosen for call control. HsSelectDevice must succeed
 * first, since it opens that device, subscribes to its incoming mail and registers the log
 * callback with the native side. Incoming mails are filtered by their two-byte type, decoded by
 * the native library and turned into HsEvent notifications. A reject asking for an older command
 * version sends the same command again, and a mail whose version the library does not support gets
 * a reject mail back.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using UInt8 = System.Byte;
using UInt16 = System.UInt16;
using UInt32 = System.UInt32;
using System.Collections.Generic;
using HsHid;

namespace HeadsetApi
{
    public class HsCallControl : HsCommunication
    {
        /// <summary>
        /// Signature of HsEvent: the headset's serial number, the kind of notification, the command
        /// code from the mail as one byte, and the call id it concerns.
        /// </summary>
        public delegate void HsEvtDelegate(string serialNumber, UsbCcApiCallBackType callBack, UInt8 HsEvt, UInt32 callId);
        /// <summary>
        /// Raised through SendHsEvent for command responses, for requests from the headset, and for
        /// rejects that carry an unexpected-error or unknown-command code.
        /// </summary>
        public event HsEvtDelegate HsEvent;
        /// <summary>
        /// This is separate from SelectedDevice, so call-control mail, rejects included, is sent and
        /// received through this device.
        /// </summary>
        public HsHidDevice SelectedCCDevice;
        /// <summary>
        /// Delegate for LoggingCallBackHandler that HsSelectDevice hands to the native library;
        /// holding it in a field keeps it from being collected while this object lives.
        /// </summary>
        private LogCallbackType mInstance;

        /// <summary>
        /// Each native function below takes the device serial number first and a logging callback
        /// second, and all except SetLogCallBackFunction return a status value.
        /// </summary>
        [DllImport("CallControl.dll", EntryPoint = "HsCallControlCpp_HandleIncomingMail", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbCcApiStatusType HsCallControlCpp_HandleIncomingMail(string deviceId, LogCallbackType handler, byte[] data, byte size, ref UsbCcApiMailType mailType, ref byte cmd, ref uint callId, ref UsbCcApiStatusType err);

        /// <summary>
        /// Reports the byte length of a mail of the given type and command; callers treat a
        /// reported size of zero as invalid.
        /// </summary>
        [DllImport("CallControl.dll", EntryPoint = "HsCallControlCpp_GetMailSize", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbCcApiStatusType HsCallControlCpp_GetMailSize(string deviceId, LogCallbackType handler, UsbCcApiMailType mailType, UsbCcApiCmdSpToHsType cmd, ref byte size);

        /// <summary>
        /// Reports the byte length of a reject mail carrying the given error code.
        /// </summary>
        [DllImport("CallControl.dll", EntryPoint = "HsCallControlCpp_GetRejMailSize", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbCcApiStatusType HsCallControlCpp_GetRejMailSize(string deviceId, LogCallbackType handler, UsbCcApiErrType err, ref byte size);

        [DllImport("CallControl.dll", EntryPoint = "HsCallControlCpp_GenerateCommandIndicationMail", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbCcApiStatusType HsCallControlCpp_GenerateCommandIndicationMail(string deviceId, LogCallbackType handler, UsbCcApiCmdSpToHsType cmd, IntPtr data, byte size);

        /// <summary>
        /// Builds a command indication for one call id into a caller-allocated native buffer of the
        /// given size, which the caller then copies out.
        /// </summary>
        [DllImport("CallControl.dll", EntryPoint = "HsCallControlCpp_GenerateCcCommandIndicationMail", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbCcApiStatusType HsCallControlCpp_GenerateCcCommandIndicationMail(string deviceId, LogCallbackType handler, UsbCcApiCmdSpToHsType cmd, IntPtr data, byte size, uint callId);

        /// <summary>
        /// Extracts the error code carried by a received reject mail.
        /// </summary>
        [DllImport("CallControl.dll", EntryPoint = "HsCallControlCpp_GetErrorType", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbCcApiStatusType HsCallControlCpp_GetErrorType(string deviceId, LogCallbackType handler, byte[] data, byte size, ref UsbCcApiErrType err);

        [DllImport("CallControl.dll", EntryPoint = "HsCallControlCpp_GenerateCommandRejectMail", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbCcApiStatusType HsCallControlCpp_GenerateCommandRejectMail(string deviceId, LogCallbackType handler, UsbCcApiCmdHsToSpType cmd, UsbCcApiErrType err, IntPtr data, byte size);

        [DllImport("CallControl.dll", EntryPoint = "SetLogCallBackFunction", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetLogCallBackFunction(string deviceId, LogCallbackType handler);
        
        /// <summary>
        /// Creates the logging delegate once, so the same instance is registered each time a device
        /// is selected.
        /// </summary>
        public HsCallControl()
        {
            mInstance = LoggingCallBackHandler;
        }
        /// <summary>
        /// Sends the given command again for the same call through its public wrapper, so the
        /// native library sizes and builds the mail anew. Music commands are not re-sent, and
        /// neither is any command without a case here, such as PING.
        /// </summary>
        void ResendCcApiCmdInd(UsbCcApiCmdSpToHsType cmd, UInt32 callId)
        {
            logger.Trace("Entering function ResendCcApiCmdInd: cmd = "+cmd.ToString()+" callId = "+callId.ToString());
            switch (cmd)
            {
                case UsbCcApiCmdSpToHsType.RING_ON:
                    RingOn(callId);
                    break;
                case UsbCcApiCmdSpToHsType.RING_OFF:
                    RingOff(callId);
                    break;
                case UsbCcApiCmdSpToHsType.HOOK_ON:
                    HookOn(callId);
                    break;
                case UsbCcApiCmdSpToHsType.HOOK_OFF:
                    HookOff(callId);
                    break;
                case UsbCcApiCmdSpToHsType.MUTE_ON:
                    MuteOn(callId);
                    break;
                case UsbCcApiCmdSpToHsType.MUTE_OFF:
                    MuteOff(callId);
                    break;
                case UsbCcApiCmdSpToHsType.HOLD_ON:
                    Hold(callId);
                    break;
                case UsbCcApiCmdSpToHsType.HOLD_OFF:
                    Retrieve(callId);
                    break;
                case UsbCcApiCmdSpToHsType.MUSIC_ON:
                    break;
                case UsbCcApiCmdSpToHsType.MUSIC_PAUSED:
                    break;
                case UsbCcApiCmdSpToHsType.MUSIC_OFF:
                    break;
            }
            logger.Trace("Leaving function ResendCcApiCmdInd");
        }
        /// <summary>
        /// Handles a reject mail from the headset. The native library pulls the error code out of
        /// the mail; if that call fails, the reject is dropped without a warning or an event.
        /// </summary>
        void HandleCcApiCmdRej(HsHidDevice device, byte[] data, UInt8 size, UsbCcApiMailType mailType, UsbCcApiCmdSpToHsType cmd, UInt32 callId)
        {
            logger.Trace("Entering function HandleCcApiCmdRej: cmd = "+cmd.ToString()+" serialNumber = "+device.serialNumber);
            UsbCcApiErrType err = UsbCcApiErrType.MAX;
            UsbCcApiStatusType ret = HsCallControlCpp_GetErrorType(device.serialNumber, logCallback,
                data, size, ref err);
            if (ret != UsbCcApiStatusType.SUCCESS)
            {
                return;
            }
            // Unexpected-error and unknown-command rejects become a CMD_REJECT event carrying the
            // rejected command, and a version-unknown reject re-sends the command. Any other error
            // code reaches only the trace log.
            switch (err)
            {
                case UsbCcApiErrType.UNEXPECTED_ERROR:
                    {
                        logger.Warn("USB_CC_API_COMMAND_REJ-->UNEXPECTED_ERROR (Cmd: {2}) received from headset {0} ({1})", DeviceTypeVariantString(device),
                                device.serialNumber, cmd);
                        SendHsEvent(device.serialNumber, UsbCcApiCallBackType.CMD_REJECT, (UInt8)cmd, callId);
                        break;
                    }
                case UsbCcApiErrType.UNKNOWN_COMMAND:
                    {
                        logger.Warn("USB_CC_API_COMMAND_REJ-->UNKNOWN_COMMAND (Cmd: {2}) received from headset {0} ({1})", DeviceTypeVariantString(device),
                                device.serialNumber, cmd);
                        SendHsEvent(device.serialNumber, UsbCcApiCallBackType.CMD_REJECT, (UInt8)cmd, callId);
                        break;
                    }
                case UsbCcApiErrType.COMMAND_VERSION_UNKNOWN:
                    {
                        logger.Info("USB_CC_API_COMMAND_REJ-->COMMAND_VERSION_UNKNOWN (Cmd: {2}) received from headset {0} (" +
                            "{1}), resending command using older version", DeviceTypeVariantString(device), device.serialNumber, cmd);
                        // This goes through SendCallControlIndication, so the retry is written to
                        // SelectedCCDevice, not necessarily to the device the reject came from.
                        ResendCcApiCmdInd(cmd, callId);
                        break;
                    }
            }
            logger.Trace("Leaving function HandleCcApiCmdRej");
        }
        /// <summary>
        /// Builds and writes a reject mail for a headset command in the same order as
        /// SendCallControlIndication: get the size, allocate native memory, let the library fill
        /// it, copy it into a managed array, free the memory, then write to SelectedCCDevice. A
        /// failed size query returns its own status, a zero size returns MAILSIZE_WRONG, a failed
        /// write returns COMMAND_UNSUCCESSFULL, and otherwise the status of the build step is
        /// returned.
        /// </summary>
        UsbCcApiStatusType HsCallControl_SendCommandReject(UsbCcApiCmdHsToSpType cmd, UsbCcApiErrType err)
        {
            logger.Trace("Entering function HsCallControl_SendCommandReject: cmd = "+cmd.ToString());
            UsbCcApiStatusType ret = UsbCcApiStatusType.SUCCESS;
            byte MailSize = 0;
            logger.Trace("Using device with serial number: {0}", SelectedCCDevice.serialNumber);
            ret = HsCallControlCpp_GetRejMailSize(SelectedCCDevice.serialNumber, logCallback, err, ref MailSize);
            if (ret != UsbCcApiStatusType.SUCCESS)
            {
                logger.Warn("Getting reject mail size for err/cmd {0}/{1} failed with error {2}", err, cmd, ret);
                return ret;
            }
            else if (MailSize == 0)
            {
                logger.Warn("Invalid reject mail size for err/cmd {0}/{1}", err, cmd);
                return UsbCcApiStatusType.MAILSIZE_WRONG;
            }
            
            
            logger.Trace("Mailsize = " + MailSize.ToString());
            
            // One byte more than the mail size is allocated, but only MailSize bytes are copied
            // out and written.
            IntPtr ptr = Marshal.AllocHGlobal(MailSize + 1);
            
            UInt8[] data = new UInt8[MailSize];
            
            ret = HsCallControlCpp_GenerateCommandRejectMail(SelectedCCDevice.serialNumber, logCallback, cmd, err, ptr, MailSize);
            if (ret == UsbCcApiStatusType.SUCCESS)
            {
                logger.Trace("CommandRejectMail {0} generated: {1}", Enum.GetName(typeof(UsbCcApiErrType), err), Enum.GetName(typeof(UsbCcApiStatusType), ret));
                Console.WriteLine("CommandRejectMail {0} generated: {1}", Enum.GetName(typeof(UsbCcApiErrType), err), Enum.GetName(typeof(UsbCcApiStatusType), ret));
                // The native buffer is freed right after copying on this path, and in the else
                // branch when building fails, so it is released either way.
                Marshal.Copy(ptr, data, 0, MailSize);
                Marshal.FreeHGlobal(ptr);
                if (SelectedCCDevice.Write(1, 1, data))
                {
                    logger.Info("USB_CC_API_SP_COMMAND_REJ-->{0} sent successfully to {1} ({2})", cmd.ToString(), DeviceTypeVariantString(SelectedCCDevice), SelectedCCDevice.serialNumber); 
                }
                else
                {
                    logger.Error("USB_CC_API_SP_COMMAND_REJ-->{0} not sent to {1} ({2})", cmd.ToString(), DeviceTypeVariantString(SelectedCCDevice), SelectedCCDevice.serialNumber);
                    return UsbCcApiStatusType.COMMAND_UNSUCCESSFULL;
                }
            }
            else
            {
                Marshal.FreeHGlobal(ptr);
            }
            logger.Trace("Leaving function HsCallControl_SendCommandReject: RetVal = "+ret.ToString());
            return ret;
        }

        /// <summary>
        /// Lets OnMailFromHs ignore anything that is not a call-control mail. The first two bytes
        /// are read as a UInt16 in the machine's byte order (on a little-endian machine, bytes 0x34
        /// 0x12 give 0x1234) and must match one of the five call-control mail types. Null input and
        /// mails shorter than two bytes are rejected before any read.
        /// </summary>
        bool IsThisMailForMe(byte[] data)
        {
            if (data == null)
                return false;

            if (data.Length < 2)  // Useless data
                return false;

            UsbCcApiMailType mailType = (UsbCcApiMailType)BitConverter.ToUInt16(data, 0);
            switch (mailType)
            {
                case UsbCcApiMailType.PC_USB_CC_API_SP_COMMAND_IND:
                case UsbCcApiMailType.PC_USB_CC_API_SP_COMMAND_RES:
                case UsbCcApiMailType.PC_USB_CC_API_HS_COMMAND_REQ:
                case UsbCcApiMailType.PC_USB_CC_API_COMMAND_REJ:
                case UsbCcApiMailType.PC_USB_CC_API_COMMAND_SUPP_CAP:
                    return true;
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Handler for the selected device's MailReceivedEvent. After filtering, the native library
        /// decodes the mail into its type, command and call id, and the type decides which HsEvent
        /// is raised. Command indications pass the filter but have no case in the switch, and
        /// capability mails are ignored.
        /// </summary>
        void OnMailFromHs(byte[] data, HsHidDevice device)
        {
            if (!IsThisMailForMe(data))
                return;

            logger.Trace("Entering function OnMailFromHs: device = "+device.serialNumber);
            UsbCcApiMailType mailType = UsbCcApiMailType.PC_USB_CC_API_INVALID_COMMAND;
            
            UInt8 cmd = 0xff;
            UInt32 callId = 0;

            // The mail length is handed to native code as one byte through Convert.ToByte, which
            // throws for values above 255, so longer mails are discarded here first.
            if (data.Length == 0 || data.Length>255)
            {
                logger.Warn("Received invalid data on USB from device {0}. Data size is {1} - Discarding data", 
                                device.serialNumber, data.Length);
                return;
            }

            UsbCcApiStatusType err = UsbCcApiStatusType.SUCCESS;
            
            UsbCcApiStatusType ret = HsCallControlCpp_HandleIncomingMail(device.serialNumber, logCallback,
                data, Convert.ToByte(data.Length), ref mailType, ref cmd, ref callId, ref err);
            
            // Any failing status other than an unsupported command version drops the mail. For
            // that one status a COMMAND_VERSION_UNKNOWN reject is sent to SelectedCCDevice, and
            // processing still continues into the switch with the type and command the native call
            // returned.
            if (ret != UsbCcApiStatusType.SUCCESS)
            {
                if (ret == UsbCcApiStatusType.COMMAND_VERSION_NOT_SUPPORTED)
                {
                    UsbCcApiStatusType ret_ = UsbCcApiStatusType.SUCCESS;
                    ret_ = HsCallControl_SendCommandReject((UsbCcApiCmdHsToSpType)cmd, UsbCcApiErrType.COMMAND_VERSION_UNKNOWN);
                    if (ret_ != UsbCcApiStatusType.SUCCESS)
                    {
                        logger.Error("Cannot send the command version unknown reject message to headset, {0}",  ret_);
                    }
                }
                else
                {
                    return;
                }
            }
            
            switch(mailType)
            {
                case UsbCcApiMailType.PC_USB_CC_API_SP_COMMAND_RES:
                    {
                        // The same command byte is logged as a UsbCcApiCmdSpToHsType for responses
                        // and as a UsbCcApiCmdHsToSpType for requests; the event carries it
                        // unconverted.
                        logger.Info("USB_CC_API_SP_COMMAND_RES-->{0} received from headset {1} ({2})", (UsbCcApiCmdSpToHsType)cmd,
                            DeviceTypeVariantString(device), device.serialNumber); 
                        SendHsEvent(device.serialNumber, UsbCcApiCallBackType.CMD_RESPONSE, cmd, callId);
                        break;
                    }
                case UsbCcApiMailType.PC_USB_CC_API_HS_COMMAND_REQ:
                    {
                        logger.Info("USB_CC_API_SP_COMMAND_REQ-->{0} received from headset {1} ({2})", (UsbCcApiCmdHsToSpType)cmd,
                            DeviceTypeVariantString(device), device.serialNumber); 
                        SendHsEvent(device.serialNumber, UsbCcApiCallBackType.MMI_REQUEST_FROM_HS, cmd, callId);
                        break;
                    }
                case UsbCcApiMailType.PC_USB_CC_API_COMMAND_REJ:
                    {
                        // The whole mail is passed again so the native library can read the error
                        // code from it; its length already passed the 255-byte check, so this byte
                        // conversion cannot throw.
                        HandleCcApiCmdRej(device, data, Convert.ToByte(data.Count()), mailType,
                            (UsbCcApiCmdSpToHsType)cmd, callId);
                        break;
                    }
                case UsbCcApiMailType.PC_USB_CC_API_COMMAND_SUPP_CAP:
                    {
                        break;
                    }
            }
            logger.Trace("Leaving function OnMailFromHs");
        }

        /// <summary>
        /// Protected, so derived classes can raise the same event; when nothing is subscribed, the
        /// call does nothing.
        /// </summary>
        protected void SendHsEvent(string serialNumber, UsbCcApiCallBackType callBack, UInt8 hsEvt, UInt32 callId)
        {
            HsEvent?.Invoke(serialNumber, callBack, hsEvt, callId);
        }

        /// <summary>
        /// Closes any previously selected call-control device, then searches a fresh enumeration
        /// for a device whose serial number equals Device.SerialNumber. On the early returns the
        /// closed device stays in the field. The field is set before Initialize is called, so on
        /// DEVICE_REMOVED it refers to that uninitialized candidate. On success, the base class's
        /// UsbErrorCallback is subscribed to the device's send errors.
        /// </summary>
        UsbCfgApiStatusType SelectCCDevice(DeviceInfo Device)
        {
            if (this.SelectedCCDevice != null)
            {
                this.SelectedCCDevice.Close();
            }
            List<HsHidDevice> HsHidDevices = HsHidMonitor.FindCompatibleHidDevices();
            if (HsHidDevices.Count <= 0)
            {
                return UsbCfgApiStatusType.NO_COMPATIBLE_DEVICES;
            }
            // If several devices report the same serial number, FirstOrDefault keeps only the
            // first match.
            HsHidDevice Candidate = HsHidDevices.Where(d => { return d.serialNumber.Equals(Device.SerialNumber); }).FirstOrDefault();
            if (Candidate == null)
            {
                return UsbCfgApiStatusType.CANNOT_FIND_DEVICE;
            }
            this.SelectedCCDevice = Candidate;
            if (!this.SelectedCCDevice.Initialize())
            {
                logger.Warn("Could not initialize USB communication with device. It may have been removed.");
                return UsbCfgApiStatusType.DEVICE_REMOVED;
            }
            logger.Debug("Device selected for call-control: {0}", SelectedCCDevice.serialNumber);

            this.SelectedCCDevice.MailSendErrorEvent += UsbErrorCallback;

            return UsbCfgApiStatusType.SUCCESS;
        }

        /// <summary>
        /// Static, so devices can be listed before any instance selects one. Devices is always
        /// assigned, and an empty list yields NO_COMPATIBLE_DEVICES.
        /// </summary>
        public static UsbCfgApiStatusType FindCompatibleDevices(out List<DeviceInfo> Devices)
        {
            Devices = HeadsetApi.HsCommunication.FindDevices();

            if (Devices.Count == 0)
            {
                return UsbCfgApiStatusType.NO_COMPATIBLE_DEVICES;
            }
            else
            {
                return UsbCfgApiStatusType.SUCCESS;
            }
        }

        /// <summary>
        /// Must succeed before any command is sent, because the send paths use SelectedCCDevice.
        /// Only on success does it hook OnMailFromHs to the device's incoming mail and register the
        /// logging delegate with the native library under the device's serial number.
        /// </summary>
        public UsbCfgApiStatusType HsSelectDevice(DeviceInfo Device)
        {
            UsbCfgApiStatusType ret = this.SelectCCDevice(Device);

            if (ret == UsbCfgApiStatusType.SUCCESS)
            {
                this.SelectedCCDevice.MailReceivedEvent += this.OnMailFromHs;
                logger.Trace("Using device with serial number: {0}", SelectedCCDevice.serialNumber);
                SetLogCallBackFunction(SelectedCCDevice.serialNumber, mInstance);
            }
            
            return ret;
        }

        /// <summary>
        /// Shared path for every call-control command. It asks the native library for the
        /// indication mail size, allocates that plus one byte of native memory, lets the library
        /// build the mail for the command and call id, copies MailSize bytes into a managed array,
        /// frees the buffer and writes the array to SelectedCCDevice. It returns the size-query
        /// status on failure, MAILSIZE_WRONG for a zero size, COMMAND_UNSUCCESSFULL when the write
        /// fails, and the build status otherwise.
        /// </summary>
        UsbCcApiStatusType SendCallControlIndication(UInt32 callId, UsbCcApiCmdSpToHsType cmd)
        {
            UsbCcApiStatusType ret = UsbCcApiStatusType.SUCCESS;
            logger.Trace("Entering function SendCallControlIndication: cmd = "+cmd.ToString()+" callId = "+callId.ToString());
            byte MailSize = 0;
            logger.Trace("Using device with serial number: {0}", SelectedCCDevice.serialNumber);
            ret = HsCallControlCpp_GetMailSize(SelectedCCDevice.serialNumber, logCallback, UsbCcApiMailType.PC_USB_CC_API_SP_COMMAND_IND, cmd, ref MailSize);
            if (ret != UsbCcApiStatusType.SUCCESS)
            {
                logger.Warn("Getting mail size for cmd {0} failed with error {1}", cmd, ret);
                return ret;
            }
            else if (MailSize == 0)
            {
                logger.Warn("Invalid mail size for cmd {0}", cmd);
                return UsbCcApiStatusType.MAILSIZE_WRONG;
            }

            logger.Trace("Mailsize = "+MailSize.ToString());

            IntPtr ptr = Marshal.AllocHGlobal(MailSize + 1);

            UInt8[] data = new UInt8[MailSize];

            ret = HsCallControlCpp_GenerateCcCommandIndicationMail(SelectedCCDevice.serialNumber, logCallback, cmd, ptr, MailSize, callId);
            if (ret == UsbCcApiStatusType.SUCCESS)
            {
                logger.Trace("CommandIndicationMail generated: "+ret.ToString());
                Marshal.Copy(ptr, data, 0, MailSize);
                Marshal.FreeHGlobal(ptr);
                if (SelectedCCDevice.Write(1, 1, data))
                {
                    string str = "USB_CC_API_SP_COMMAND_IND-->" + cmd.ToString() +" sent successfully to "+ 
                        DeviceTypeVariantString(SelectedCCDevice) +"("+ SelectedCCDevice.serialNumber +")";

                    // Pings are logged only at trace level; every other command that is sent goes
                    // to the info log.
                    if(cmd == UsbCcApiCmdSpToHsType.PING)
                    {
                        logger.Trace(str);
                    }
                    else
                    {
                        logger.Info(str);
                    }
                }
                else
                {
                    logger.Error("USB_CC_API_SP_COMMAND_IND-->{0} not sent to {1} ({2})", cmd.ToString(), DeviceTypeVariantString(SelectedCCDevice), SelectedCCDevice.serialNumber);
                    return UsbCcApiStatusType.COMMAND_UNSUCCESSFULL;
                }
            }
            else
            {
                Marshal.FreeHGlobal(ptr);
            }
            logger.Trace("Leaving function SendCallControlIndication: Retval = "+ret.ToString());
            return ret;
        }

        /// <summary>
        /// Each call wrapper below sends one indication for the given call id and returns the
        /// status from SendCallControlIndication.
        /// </summary>
        public UsbCcApiStatusType RingOn(UInt32 callId)
        {
            return SendCallControlIndication(callId, UsbCcApiCmdSpToHsType.RING_ON);
        }

        public UsbCcApiStatusType RingOff(UInt32 callId)
        {
            return SendCallControlIndication(callId, UsbCcApiCmdSpToHsType.RING_OFF);
        }

        public UsbCcApiStatusType HookOff(UInt32 callId)
        {
            return SendCallControlIndication(callId, UsbCcApiCmdSpToHsType.HOOK_OFF);
        }

        public UsbCcApiStatusType HookOn(UInt32 callId)
        {
            return SendCallControlIndication(callId, UsbCcApiCmdSpToHsType.HOOK_ON);
        }

        public UsbCcApiStatusType MuteOn(UInt32 callId)
        {
            return SendCallControlIndication(callId, UsbCcApiCmdSpToHsType.MUTE_ON);
        }

        public UsbCcApiStatusType MuteOff(UInt32 callId)
        {
            return SendCallControlIndication(callId, UsbCcApiCmdSpToHsType.MUTE_OFF);
        }

        /// <summary>
        /// Hold and Retrieve map to HOLD_ON and HOLD_OFF respectively.
        /// </summary>
        public UsbCcApiStatusType Hold(UInt32 callId)
        {
            return SendCallControlIndication(callId, UsbCcApiCmdSpToHsType.HOLD_ON);
        }

        public UsbCcApiStatusType Retrieve(UInt32 callId)
        {
            return SendCallControlIndication(callId, UsbCcApiCmdSpToHsType.HOLD_OFF);
        }

        /// <summary>
        /// The music commands and Ping are not tied to a call and always send call id 0.
        /// </summary>
        public UsbCcApiStatusType MusicOn()
        {
            return SendCallControlIndication(0, UsbCcApiCmdSpToHsType.MUSIC_ON);
        }

        public UsbCcApiStatusType MusicPaused()
        {
            return SendCallControlIndication(0, UsbCcApiCmdSpToHsType.MUSIC_PAUSED);
        }

        public UsbCcApiStatusType MusicOff()
        {
            return SendCallControlIndication(0, UsbCcApiCmdSpToHsType.MUSIC_OFF);
        }

        public UsbCcApiStatusType Ping()
        {
            return SendCallControlIndication(0, UsbCcApiCmdSpToHsType.PING);
        }
    }
}
