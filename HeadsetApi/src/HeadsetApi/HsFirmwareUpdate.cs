using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using HsHid;

namespace HeadsetApi
{
	/// <summary>
	/// Interface for the Firmware update API that enables update of devices
	/// </summary>
	public class HsFirmwareUpdate : HsCommunication
	{
        /// <summary>
        /// Device whose HID mails feed the update handlers. It is replaced on each selection, and
        /// the previous one is closed first.
        /// </summary>
        public HsHidDevice SelectedFwuDevice;

        // Imported c-funcitons from Firmwareupdate.dll

        // Import FirmwareUpdate_Constructor
        [DllImport("FirmwareUpdate.dll", EntryPoint = "FirmwareUpdate_Constructor", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Constructor(string serialNumber);

        // Import FirmwareUpdate_Destructor
        [DllImport("FirmwareUpdate.dll", EntryPoint = "FirmwareUpdate_Destructor", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Destructor();

        // Import FirmwareUpdate_StartUpdate
        [DllImport("FirmwareUpdate.dll", EntryPoint = "FirmwareUpdate_StartUpdate", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool StartUpdate();

        // Import FirmwareUpdate_StopUpdate
        [DllImport("FirmwareUpdate.dll", EntryPoint = "FirmwareUpdate_StopUpdate", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool StopUpdate();

        // Import FirmwareUpdate_GetFileInfo
        [DllImport("FirmwareUpdate.dll", EntryPoint = "FirmwareUpdate_GetFileInfo", CallingConvention = CallingConvention.Cdecl)]
        static extern bool FirmwareUpdate_GetFileInfo(string path, out UInt32 deviceId, StringBuilder deviceName, StringBuilder deviceVariant, IntPtr buildTime);

        // Import FirmwareUpdate_AddPath
        [DllImport("FirmwareUpdate.dll", EntryPoint = "FirmwareUpdate_AddPath", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool AddPath(string path, bool Enabled, bool AddToSetup);

        // Import FirmwareUpdate_RemovePath
        [DllImport("FirmwareUpdate.dll", EntryPoint = "FirmwareUpdate_RemovePath", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool RemovePath(string path);

        // Import FirmwareUpdate_RemoveAllPaths
        [DllImport("FirmwareUpdate.dll", EntryPoint = "FirmwareUpdate_RemoveAllPaths", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool RemoveAllPaths();

        //Import FirmwareUpdate_RegisterForEvents
        [DllImport("FirmwareUpdate.dll", EntryPoint = "FirmwareUpdate_RegisterForEvents", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool RegisterForEvents([MarshalAs(UnmanagedType.FunctionPtr)] NotifyCallbackType notifyCallback, [MarshalAs(UnmanagedType.FunctionPtr)] StatusCallbackType statusCallback, [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCallbackType progressCallback);

        // Callback for destinguish between the different notifications
        public delegate void NotifyCallbackType(Boolean present);

        // Callback function for notifications on status
        public delegate void StatusCallbackType (UInt16 deviceNr, FwuDeviceStatusType status);

        // Callback function for notifications on progression of firmware update
        public delegate void ProgressCallbackType(UInt16 deviceNr, FwuDeviceProgressType progress, byte percent);

        // Fire this event on notifications status
        public event StatusCallbackType StatusCallbackEvent;

        // Fire this event on notifications progression of firmware update
        public event ProgressCallbackType ProgressCallbackEvent;

        
		// Handle FP FWU status indication
		protected void FPFwuStatusInd(UInt16 busyDeviceNr, FwuDeviceStatusType status)
		{
			// Status reported by the fixed part. Only DS_UP_TO_DATE causes an action here. Every
			// other status is logged and nothing more.
			logger.Trace("Received API_FWU_STATUS_IND mail from fixed part");
			logger.Trace("Busy device: 0x{0:X2}, status {1}", busyDeviceNr, status);
			// An up-to-date fixed part makes the running update request pointless, so it is
			// stopped in the native library.
			if (FwuDeviceStatusType.DS_UP_TO_DATE == status)
			{
				// No update needed, stop request
				StopUpdate();
			}
		}

		// Handle PP FWU status code
		protected void PPFwuStatusCode(UInt16 deviceNr, FwuDeviceStatusType status)
		{
            // Pass the received status to the "daemon"
            StatusCallbackEvent?.Invoke(deviceNr, status);

			// The status event fires before StopUpdate, so subscribers still see DS_UP_TO_DATE
			// even though the request is then stopped.
			if (FwuDeviceStatusType.DS_UP_TO_DATE == status)
			{
				// No update needed, stop request
				StopUpdate();
			}
		}

		// Handle PP FWU progress code
		protected void PPFwuProgressCode(UInt16 deviceNr, FwuDeviceProgressType progress, byte percent)
		{
            // Pass the received progress to the "daemon"
            ProgressCallbackEvent?.Invoke(deviceNr, progress, percent);
		}


		/// <summary>
		/// Convert received status code to a readable format
		/// </summary>
		/// <param name="status">Status code (see FwuDeviceStatusType)</param>
		/// <returns>FwuDeviceUpdateProgressAndStatus</returns>
		public static FwuDeviceUpdateProgressAndStatus GetDeviceUpdateProgressAndStatus(FwuDeviceStatusType Status)
		{
			// Pending and in-progress both map to UpdatePending. Callers can't tell them apart
			// from this result.
			switch (Status)
			{
				case FwuDeviceStatusType.DS_UP_TO_DATE:
					return FwuDeviceUpdateProgressAndStatus.UpToDate;
				case FwuDeviceStatusType.DS_NO_FILES_FOUND:
					return FwuDeviceUpdateProgressAndStatus.NoFilesFound;
				case FwuDeviceStatusType.DS_NO_FILES_MATCHING:
					return FwuDeviceUpdateProgressAndStatus.NoFilesMatching;
				case FwuDeviceStatusType.DS_UPDATE_PENDING:
				case FwuDeviceStatusType.DS_UPDATE_IN_PROGRESS:
					return FwuDeviceUpdateProgressAndStatus.UpdatePending;
				// A vanished device is reported as Restarting, because the device drops off the
				// bus while it applies new firmware.
				case FwuDeviceStatusType.DS_NO_DEVICE:
					return FwuDeviceUpdateProgressAndStatus.Restarting;
				case FwuDeviceStatusType.DS_NO_RESPONSE:
					return FwuDeviceUpdateProgressAndStatus.NoResponse;
				case FwuDeviceStatusType.DS_UNKNOWN:
					return FwuDeviceUpdateProgressAndStatus.Unknown;
				case FwuDeviceStatusType.DS_NO_CAPABILITY:
					return FwuDeviceUpdateProgressAndStatus.NoCapability;
				case FwuDeviceStatusType.DS_BLOCKED:
					return FwuDeviceUpdateProgressAndStatus.Blocked;
				case FwuDeviceStatusType.DS_CONFIG_ERROR:
					return FwuDeviceUpdateProgressAndStatus.ConfigurationError;
				// Any value outside the known codes, for example a raw byte cast from a mail, ends
				// up as Unexpected and does not throw.
				default:
					return FwuDeviceUpdateProgressAndStatus.Unexpected;
			}
		}

		/// <summary>
		/// Convert received progress code to a readable format
		/// </summary>
		/// <param name="Progress">Progress code (see FwuDeviceProgressType)</param>
		/// <returns>FwuDeviceUpdateProgressAndStatus</returns>
		public static FwuDeviceUpdateProgressAndStatus GetDeviceUpdateProgressAndStatus(FwuDeviceProgressType Progress)
		{
			// Progress bytes come straight from a mail cast, so unknown values fall through to
			// Unexpected.
			switch (Progress)
			{
				case FwuDeviceProgressType.PS_CHECKING:
					return FwuDeviceUpdateProgressAndStatus.Checking;
				case FwuDeviceProgressType.PS_WRITING:
					return FwuDeviceUpdateProgressAndStatus.Writing;
				case FwuDeviceProgressType.PS_VERIFYING:
					return FwuDeviceUpdateProgressAndStatus.Verifying;
				case FwuDeviceProgressType.PS_ERASING:
					return FwuDeviceUpdateProgressAndStatus.Erasing;
				default:
					return FwuDeviceUpdateProgressAndStatus.Unexpected;
			}
		}

		/// <summary>
		/// Convert received status code to a readable format
		/// </summary>
		/// <param name="status">Status code (see RsStatusType)</param>
		/// <returns>FwuDeviceStatusType</returns>
		private static FwuDeviceStatusType RsStatusToFwuDeviceStatus(byte status)
		{
			// The raw status byte comes from the fixed-part mail. RSS_SUCCESS means nothing is
			// left to update, which is why it maps to DS_UP_TO_DATE.
			switch ((RsStatusType)status)
			{
				case RsStatusType.RSS_SUCCESS:
					return FwuDeviceStatusType.DS_UP_TO_DATE;
				case RsStatusType.RSS_BAD_ARGUMENTS:
					return FwuDeviceStatusType.DS_CONFIG_ERROR;
				case RsStatusType.RSS_NO_DEVICE:
					return FwuDeviceStatusType.DS_NO_DEVICE;
				case RsStatusType.RSS_NOT_READY:
					return FwuDeviceStatusType.DS_NO_RESPONSE;
				case RsStatusType.RSS_PENDING:
					return FwuDeviceStatusType.DS_UPDATE_PENDING;
				case RsStatusType.RSS_BUSY:
					return FwuDeviceStatusType.DS_UPDATE_IN_PROGRESS;
				case RsStatusType.RSS_NO_CAPABILITY:
					return FwuDeviceStatusType.DS_NO_CAPABILITY;
				case RsStatusType.RSS_UNKNOWN:
					return FwuDeviceStatusType.DS_UNKNOWN;
				case RsStatusType.RSS_BLOCKED:
					return FwuDeviceStatusType.DS_BLOCKED;
				// Unlisted byte values are treated the same as RSS_UNKNOWN.
				default:
					return FwuDeviceStatusType.DS_UNKNOWN;
			}
		}

		/// <summary>
		/// Identify and initialize the HID endpoints for communication
		/// </summary>
		/// <param name="Device">Device information</param>
		/// <returns>USB API statust code</returns>
		private UsbCfgApiStatusType SelectFWUDevice(DeviceInfo Device)
		{
			logger.Trace("Entering function SelectFWUDevice: Device.SerialNumber = " + Device.SerialNumber);
			// Closing the previous device first avoids keeping two HID handles open when a new
			// device is selected.
			if (SelectedFwuDevice != null)
			{
				SelectedFwuDevice.Close();
			}

			// Get all compatible devices
			List<HsHidDevice> devices = HsHidMonitor.FindCompatibleHidDevices();

			// Count can't be negative, so "<= 0" only catches an empty list.
			if (devices.Count <= 0)
			{
				logger.Trace("Leaving function SelectFWUDevice, returning NO_COMPATIBLE_DEVICES");
				return UsbCfgApiStatusType.NO_COMPATIBLE_DEVICES;
			}

			// Search for the wanted device by serial number
			HsHidDevice target = devices.Where(d => d.serialNumber.Equals(Device.SerialNumber)).FirstOrDefault();

			// Serial numbers are compared exactly, with case and whitespace counting. If several
			// devices match, the first one wins.
			if (target == null)
			{
				logger.Trace("Leaving function SelectFWUDevice, returning CANNOT_FIND_DEVICE");
				return UsbCfgApiStatusType.CANNOT_FIND_DEVICE;
			}

			// The field is assigned before Initialize. If initialization fails, it still holds the
			// uninitialized device, and the next selection will close it.
			SelectedFwuDevice = target;

			if (!SelectedFwuDevice.Initialize())
			{
				logger.Warn("Could not initialize USB communication with device. It may have been removed.");
				return UsbCfgApiStatusType.DEVICE_REMOVED;
			}

			logger.Debug("Device selected for FWU: {0}", SelectedFwuDevice.serialNumber);

			// The error handler is added on every successful selection of the same object, so
			// selecting the same device again subscribes it twice.
			SelectedFwuDevice.MailSendErrorEvent += UsbErrorCallback;


			logger.Trace("Leaving function SelectFWUDevice, returning SUCCESS");

			return UsbCfgApiStatusType.SUCCESS;
		}

		/// <summary>
		/// Identify and initialize the HID endpoints for communication
		/// </summary>
		/// <param name="Device">Device information</param>
		/// <returns>USB API statust code</returns>
		public UsbCfgApiStatusType HsSelectDevice(DeviceInfo Device)
		{
			UsbCfgApiStatusType cfgAPiResp = SelectFWUDevice(Device);
			if (cfgAPiResp == UsbCfgApiStatusType.SUCCESS)
			{
				// The mail handler is attached only after selection succeeds. Repeated calls on
				// the same device add it again, and each mail is then handled more than once.
				SelectedFwuDevice.MailReceivedEvent += OnFwuMail;
			}

			return cfgAPiResp;
		}

		// Callback function for handling of FWU mails
		private void OnFwuMail(byte[] data, HsHidDevice device)
		{
			// The primitive is little-endian in bytes 0 and 1. For example, bytes 0x34 0x12 give
			// 0x1234. A mail shorter than 2 bytes would throw here.
			FwuMailPrimitiveType primitive = (FwuMailPrimitiveType)(data[0] + (data[1] << 8));
			Console.WriteLine("FWU mail received with primitive: " + primitive.ToString());

		    	// Mail received, handle them
			switch (primitive)
			{
	                case FwuMailPrimitiveType.FP_TO_PC_API_FWU_COMPLETE_IND:
	                        logger.Trace("Received API_FWU_COMPLETE_IND mail from fixed part");
                        break;

                case FwuMailPrimitiveType.FP_TO_PC_API_FWU_STATUS_IND:
                        // Layout is [primitive:2][device:1][?][status:1]. Byte 3 is skipped, and
                        // the length check guards the read of data[4].
                        if (data.Length >= 5)
                        {
                            UInt16 busyDeviceNr = data[2];
							FwuDeviceStatusType status = RsStatusToFwuDeviceStatus(data[4]);
							FPFwuStatusInd(busyDeviceNr, status);
						}
						break;

				case FwuMailPrimitiveType.BASE_TO_PC_FWU_PP_STATUS:
                        // This mail already carries an FwuDeviceStatusType in byte 3, so no
                        // RsStatus translation is needed.
                        if (data.Length >= 4)
                        {
							UInt16 busyDeviceNr = data[2];
							FwuDeviceStatusType status = (FwuDeviceStatusType)data[3];
							PPFwuStatusCode(busyDeviceNr, status);
                        }
						break;

				case FwuMailPrimitiveType.BASE_TO_PC_FWU_PP_PROGRESS:
                        // Layout is [primitive:2][device:1][progress:1][percent:1]. Percent is
                        // passed on exactly as received.
                        if (data.Length >= 5)
                        {
							UInt16 busyDeviceNr = data[2];
							FwuDeviceProgressType progress = (FwuDeviceProgressType)data[3];
							byte percent = data[4];
							PPFwuProgressCode(busyDeviceNr, progress, percent);
                        }
						break;
			}
		}

		/// <summary>
		/// Open given file and get information needed to initiate an update.
		/// </summary>
		/// <param name="path">Patch to firmware file (*.bin)</param>
		/// <param name="deviceId">Device id</param>
		/// <param name="deviceName">Device Name</param>
		/// <param name="deviceVariant">Device Variant</param>
		/// <param name="buildTime">Built time/date, yymmdd hh:mm</param>
		/// <returns>True if opening was OK</returns>
		public static bool GetFileInfo(string path, out UInt32 deviceId, StringBuilder deviceName, StringBuilder deviceVariant, out byte[] buildTime)
		{
			// The native call writes a 5-byte build time into an unmanaged buffer, which is then
			// copied into managed memory and freed.
			buildTime = new byte[5];
			IntPtr pBuf = Marshal.AllocHGlobal(5);
			// deviceName and deviceVariant must have enough capacity already, because the native
			// side writes into them directly.
			bool returnValue = FirmwareUpdate_GetFileInfo(path, out deviceId, deviceName, deviceVariant, pBuf);
			// The copy runs even when the call returns false, so buildTime may then hold
			// uninitialized bytes.
			Marshal.Copy(pBuf, buildTime, 0, 5);
			Marshal.FreeHGlobal(pBuf);
			return returnValue;
		}
    }
}
