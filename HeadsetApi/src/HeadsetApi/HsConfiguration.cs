/*
 * Drives headset configuration over USB HID. The native Configuration.dll builds and decodes the
 * command mails; this code writes them to the selected device and matches the replies that arrive
 * on the device's mail event. Each synchronous command takes a lock for its command code, marks
 * its cmdReturnCode slot with MAX, and then sends. The send resets that code's ManualResetEvent
 * and writes the mail, and the caller then waits. OnCfgMail decodes the reply, and HandleResMails
 * or HandleRejMails fill the slot and set the event. Static scan methods send GET_HS_INFO to every
 * found device at once and wait on one event per device.
 */
using HsHid;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace HeadsetApi
{
  /// <summary>
  /// Keeps per-command state in three parallel arrays indexed by the numeric UsbCfgApiCmdType
  /// value, so each command code below MAX has its own wait event, lock and last result. Instance
  /// methods that use SelectedDevice need a successful HsSelectDevice first. The static members
  /// work by serial number or on SelectedScanDevice, so they need no instance.
  /// </summary>
  public class HsConfiguration : HsCommunication
  {
    #region public events

    /// <summary>
    /// Handler signature for CfgMsgEvent. It receives the serial number of the device that sent the
    /// mail and a status code naming what changed, such as DEVICEINFO_UPDATED or
    /// BATTERY_CHARGE_STATUS_CHANGED.
    /// </summary>
    public delegate void CfgMsgDelegate(string serial, UsbCfgApiStatusType cfgMsgCode);
    /// <summary>
    /// Raised from HandleResMails on whatever thread delivers the device's mail, not on the thread
    /// that sent a command. With no subscriber, the ?.Invoke calls do nothing.
    /// </summary>
    public event CfgMsgDelegate CfgMsgEvent;
    #endregion

    #region fields

    /// <summary>
    /// One ManualResetEvent per command code. The send methods reset it before writing, and the
    /// reply handlers set it, which releases WaitForResponse for that command.
    /// </summary>
    ManualResetEvent[] deviceEvent;
    /// <summary>
    /// One lock object per command code. Two callers cannot run the same command at once and
    /// overwrite each other's cmdReturnCode slot, while different commands can still be in flight
    /// together.
    /// </summary>
    readonly object[] deviceEventLock;
    /// <summary>
    /// Result of the last reply per command code. The waiting method writes MAX before sending, and
    /// a reply handler writes the real status just before setting the event.
    /// </summary>
    UsbCfgApiStatusType[] cmdReturnCode;
    /// <summary>
    /// Language ids found by the last successful HsConfiguration_GetVoicePromptLanguage call. That
    /// method empties this list on entry and replaces the reference on success.
    /// </summary>
    List<int> lastVoicePromptLanguageMap;

    /// <summary>
    /// Phone name used when HandleRejMails resends a rejected EHS command. The resend reads this
    /// field, not the phoneName argument given to the first send.
    /// </summary>
    public string setPhoneName;
    #endregion

    #region constructors

    /// <summary>
    /// Constructor
    /// </summary>
    public HsConfiguration()
    {
      // Every array gets one slot per command code from 0 to MAX - 1, so indexing with any cmdType
      // below MAX stays in range. Example: if MAX were 40, slots 0 through 39 would exist.
      int index = (byte)UsbCfgApiCmdType.MAX;

      cmdReturnCode = new UsbCfgApiStatusType[index];
      deviceEvent = new ManualResetEvent[index];
      deviceEventLock = new object[index];

      for (int i = 0; i < index; i++)
      {
        // Events start unsignalled, so a wait that comes before any reply blocks until a reply
        // arrives or the timeout runs out.
        deviceEvent[i] = new ManualResetEvent(false);
        deviceEventLock[i] = new object();
      }

      lastVoicePromptLanguageMap = new List<int>();
    }

    /// <summary>
    /// Same state setup as the parameterless constructor. When disableTrace is true, it first
    /// removes every NLog logging rule, so nothing is written to the NLog targets afterwards.
    /// </summary>
    public HsConfiguration(bool disableTrace)
    {
      if (disableTrace)
      {
        try
        {
          // ToList takes a copy so rules can be removed while looping. Removing from the live
          // collection inside the foreach would throw InvalidOperationException.
          foreach (var rule in LogManager.Configuration.LoggingRules.ToList())
          {
            LogManager.Configuration.LoggingRules.Remove(rule);
          }
          // Applies the emptied rule set to loggers that already exist, so they stop writing at
          // once instead of keeping their old rules.
          LogManager.ReconfigExistingLoggers();
        }
        catch (Exception ex)
        {
          // Any failure, such as there being no loaded NLog configuration, is printed to the
          // console, and construction carries on with the array setup below.
          Console.WriteLine(@"Cannot remove NLog rules: " + ex);
        }
      }

      // From here on the setup matches the other constructor. Both must stay in step if the
      // per-command arrays ever change.
      int index = (byte)UsbCfgApiCmdType.MAX;

      cmdReturnCode = new UsbCfgApiStatusType[index];
      deviceEvent = new ManualResetEvent[index];
      deviceEventLock = new object[index];

      for (int i = 0; i < index; i++)
      {
        deviceEvent[i] = new ManualResetEvent(false);
        deviceEventLock[i] = new object();
      }

      lastVoicePromptLanguageMap = new List<int>();
    }

    #endregion

    #region PInvoke

    /// <summary>
    /// Every native call is keyed by the device serial number, and most also take logCallback.
    /// Outgoing mails use two steps: a size query first, then a Generate call that fills a
    /// caller-allocated unmanaged buffer of that size.
    /// </summary>
    [DllImport("Configuration.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SetLogCallBackFunction(String deviceId, LogCallbackType handler);

    /// <summary>
    /// Decodes one raw mail. The mail type, the command and, for rejects, the error code come back
    /// through the ref arguments. The return value reports the decode itself, such as SUCCESS,
    /// API_MISMATCH or COMMAND_VERSION_UNKNOWN.
    /// </summary>
    [DllImport("Configuration.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern UsbCfgApiStatusType HsConfigurationCpp_HandleIncomingMail(
        String deviceId, LogCallbackType loggingCallback, byte[] data, UInt16 size, ref UsbCfgApiMailType mailType, 
        ref UsbCfgApiCmdType cmd, ref UsbCfgApiStatusType err);

    [DllImport("Configuration.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern UsbCfgApiStatusType HsConfigurationCpp_GetMailSize(
        String deviceId, LogCallbackType loggingCallback, UsbCfgApiMailType mailType, UsbCfgApiCmdType cmd, ref UInt16 size);

    /// <summary>
    /// The reject mail size is asked for by error code only; the command is passed later, to the
    /// Generate call.
    /// </summary>
    [DllImport("Configuration.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern UsbCfgApiStatusType HsConfigurationCpp_GetRejMailSize(
        String deviceId, LogCallbackType loggingCallback, UsbCfgApiStatusType err, ref UInt16 size);

    /// <summary>
    /// Takes the collected payload length and returns both the total mail size and how many payload
    /// bytes the mail will carry.
    /// </summary>
    [DllImport("Configuration.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern UsbCfgApiStatusType HsConfigurationCpp_GetEhsMailSizes(
        String deviceId, LogCallbackType loggingCallback, UsbCfgApiCmdType cmd, ref UInt16 size, ref UInt16 dataSize, UInt16 xmlDataSize);

    [DllImport("Configuration.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern UsbCfgApiStatusType HsConfigurationCpp_GenerateCfgCommandIndicationMail(
        String deviceId, LogCallbackType loggingCallback, UsbCfgApiCmdType cmd, IntPtr pMail, UInt16 size);

    [DllImport("Configuration.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern UsbCfgApiStatusType HsConfigurationCpp_GenerateCfgEhsCommandIndicationMail(
        String deviceId, LogCallbackType loggingCallback, UsbCfgApiCmdType cmd, IntPtr pMail, byte[] ehsData, UInt16 mailSize, UInt16 dataSize);

    [DllImport("Configuration.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern UsbCfgApiStatusType HsConfigurationCpp_GenerateCfgCommandRejectMail(
        String deviceId, LogCallbackType loggingCallback, IntPtr pMail, UInt16 size, UsbCfgApiCmdType cmd, UsbCfgApiStatusType error);

    /// <summary>
    /// Returns one numeric item directly, with no status. Callers check the value themselves, for
    /// example with Enum.IsDefined or a numeric bound.
    /// </summary>
    [DllImport("Configuration.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint HsConfigurationCpp_GetDeviceInfo(
        string deviceId, LogCallbackType loggingCallback, ConfDeviceInfoType Id);

    [DllImport("Configuration.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern UsbCfgApiStatusType HsConfigurationCpp_GetDeviceInfoPrimaryIPUI(
      string deviceId, UInt16 size, IntPtr data);

    [DllImport("Configuration.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern UsbCfgApiStatusType HsConfigurationCpp_GetDeviceInfoPrimaryIPUISize(
      string deviceId, ref UInt16 size);


    /// <summary>
    /// Array items come as a size and value pair: first query the byte count, then fetch exactly
    /// that many bytes into unmanaged memory.
    /// </summary>
    [DllImport("Configuration.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern UsbCfgApiStatusType HsConfigurationCpp_GetDeviceInfoArraySize(string deviceId,
        LogCallbackType loggingCallback, ConfDeviceInfoType Id, ref UInt16 Size);

    [DllImport("Configuration.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern UsbCfgApiStatusType HsConfigurationCpp_GetDeviceInfoArraySetting(string deviceId,
        LogCallbackType loggingCallback, ConfDeviceInfoType Id,
        IntPtr pRetVal, UInt16 Size);

    /// <summary>
    /// Registration items are addressed by a registration index. NUM_REGISTRATIONS is read with
    /// index 0.
    /// </summary>
    [DllImport("Configuration.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern UsbCfgApiStatusType HsConfigurationCpp_GetRegistrationInfo(
        string serialNumber, ConfRegistrationInfoType Id,
        byte index, ref UInt32 result);

    [DllImport("Configuration.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern UsbCfgApiStatusType HsConfigurationCpp_GetRegistrationInfoArraySize(string serialNumber,
        ConfRegistrationInfoType Id, ref UInt16 size);

    [DllImport("Configuration.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern UsbCfgApiStatusType HsConfigurationCpp_GetRegistrationInfoArray(string serialNumber,
        ConfRegistrationInfoType Id, byte index, UInt16 size, IntPtr pRetVal);

    [DllImport("Configuration.dll")]
    private static extern UsbCfgApiStatusType HsConfigurationCpp_SetSetting(String deviceId,
        LogCallbackType loggingCallback, UsbCfgApiSettingsType Id, int Value);

    [DllImport("Configuration.dll")]
    private static extern int HsConfigurationCpp_GetSetting(String deviceId,
        LogCallbackType loggingCallback, UsbCfgApiSettingsType Id);

    [DllImport("Configuration.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern UsbCfgApiStatusType HsConfigurationCpp_SaveToolInfo(
        String deviceId, LogCallbackType loggingCallback,
        int Major, int Minor, int BuildNumber, int Revision, int OS);
    #endregion

    #region private methods

    /// <summary>
    /// Blocks the calling thread for up to timeoutMilliseconds on the command's event. SUCCESS here
    /// only means some reply released the wait; the reply's result is in cmdReturnCode. An event
    /// still set from an earlier reply would return at once, which is why the send methods reset it
    /// first.
    /// </summary>
    private UsbCfgApiStatusType WaitForResponse(UsbCfgApiCmdType cmdType)
    {
      UsbCfgApiStatusType result = UsbCfgApiStatusType.SUCCESS;

      if (!deviceEvent[(int)cmdType].WaitOne(timeoutMilliseconds))
        result = UsbCfgApiStatusType.TIMEOUT;

      return (result);
    }

    /// <summary>
    /// Handles positive replies. Some command codes are notifications the device sends on its own:
    /// they go to CfgMsgEvent and never touch the wait events. Every other code below MAX counts as
    /// the answer to a pending command: its slot gets SUCCESS and its event is set.
    /// </summary>
    private void HandleResMails(UsbCfgApiCmdType cmdType,
        HsHidDevice device)
    {
      logger.Trace("Entering function HandleResMails: cmdType = " + cmdType.ToString());

      switch (cmdType)
      {
        case UsbCfgApiCmdType.WIRELESS_HS_STATUS:
          ReturnCode(UsbCfgApiStatusType.DEVICEINFO_UPDATED);
          CfgMsgEvent?.Invoke(device.serialNumber, UsbCfgApiStatusType.DEVICEINFO_UPDATED);
          break;
        case UsbCfgApiCmdType.SMART_RELEASE_STATUS:
          ReturnCode(UsbCfgApiStatusType.SMART_RELEASE_STATUS_CHANGED);
          CfgMsgEvent?.Invoke(device.serialNumber, UsbCfgApiStatusType.SMART_RELEASE_STATUS_CHANGED);
          break;
        case UsbCfgApiCmdType.REGISTRATIONS_STATUS:
          ReturnCode(UsbCfgApiStatusType.REGISTRATIONS_CHANGED);
          CfgMsgEvent?.Invoke(device.serialNumber, UsbCfgApiStatusType.REGISTRATIONS_CHANGED); 
          break;
        case UsbCfgApiCmdType.SYNC_TIME_DATE_REQUEST:
          ReturnCode(UsbCfgApiStatusType.SYNC_TIME_DATE_REQUEST);
          // Answers the device's request by sending SET_TIME_DATE and waiting synchronously, so
          // this handler returns only after that reply or the timeout. The command goes to
          // SelectedDevice, not to the device parameter. A failure is only logged.
          UsbCfgApiStatusType ret = HsConfiguration_SetTimeDate();
          if (UsbCfgApiStatusType.SUCCESS != ret)
          {
            string message = string.Format("HsConfiguration_SetTimeDate() of device with serial number {0} failed with {1}.",
              SelectedDevice.serialNumber, ret);
            logger.Warn(message);
          }
          break;
        case UsbCfgApiCmdType.CONFIG_SETTING_CHANGED:
          ReturnCode(UsbCfgApiStatusType.CONFIG_SETTING_CHANGED);
          CfgMsgEvent?.Invoke(device.serialNumber, UsbCfgApiStatusType.CONFIG_SETTING_CHANGED);
          break;
        case UsbCfgApiCmdType.BATTERY_CHARGE_STATUS_UPDATE:
          ReturnCode(UsbCfgApiStatusType.BATTERY_CHARGE_STATUS_CHANGED);
          CfgMsgEvent?.Invoke(device.serialNumber, UsbCfgApiStatusType.BATTERY_CHARGE_STATUS_CHANGED);
          break;
        default:
          // OnCfgMail already drops codes at or above MAX before calling here, so this check
          // guards the array index for any other route in.
          if (cmdType < UsbCfgApiCmdType.MAX)
          {
            ReturnCode(UsbCfgApiStatusType.SUCCESS);
            // The slot is written before Set, so the waiter it wakes reads SUCCESS rather than the
            // MAX pending marker.
            cmdReturnCode[(int)cmdType] = UsbCfgApiStatusType.SUCCESS;
            deviceEvent[(int)cmdType].Set();
          }
          else
          {
            logger.Warn("Command type not supported by SetupTool {0} ({1}).\nCmd: {2}",
                DeviceTypeVariantString(device), device.serialNumber, cmdType);
          }
          break;
      }

      logger.Trace("Leaving function HandleResMails");
    }

    /// <summary>
    /// Handles rejects by error code. CANNOT_FIND_DEVICE and UNKNOWN_COMMAND are stored and end the
    /// wait with that error. COMMAND_VERSION_UNKNOWN and TIMEOUT resend the command and leave the
    /// wait running, so the caller's original timeout bounds the whole exchange. Any other error is
    /// only traced, and the waiter ends by timeout.
    /// </summary>
    void HandleRejMails(UsbCfgApiCmdType cmdType, UsbCfgApiStatusType err,
        HsHidDevice device)
    {
      logger.Trace("Entering function HandleRejMails: cmdType = " + cmdType.ToString());

      switch (err)
      {
        case UsbCfgApiStatusType.CANNOT_FIND_DEVICE:
          logger.Warn("USB_CFG_API_COMMAND_REJ-->CANNOT_FIND_DEVICE received from headset {0} ({1}).\nCmd: {2}",
              DeviceTypeVariantString(device), device.serialNumber, cmdType);
          ReturnCode(UsbCfgApiStatusType.CANNOT_FIND_DEVICE);
          // Stored before Set, as in the positive path, so the waiting Send method returns
          // CANNOT_FIND_DEVICE instead of SUCCESS.
          cmdReturnCode[(int)cmdType] = UsbCfgApiStatusType.CANNOT_FIND_DEVICE;
          deviceEvent[(int)cmdType].Set();
          break;
        case UsbCfgApiStatusType.UNKNOWN_COMMAND:
          logger.Warn("USB_CFG_API_COMMAND_REJ-->UNKNOWN_COMMAND received from headset {0} ({1}).\nCmd: {2}",
              DeviceTypeVariantString(device), device.serialNumber, cmdType);
          ReturnCode(UsbCfgApiStatusType.UNKNOWN_COMMAND);
          // Same store-then-signal order; the pending Send method returns UNKNOWN_COMMAND.
          cmdReturnCode[(int)cmdType] = UsbCfgApiStatusType.UNKNOWN_COMMAND;
          deviceEvent[(int)cmdType].Set();
          break;
        case UsbCfgApiStatusType.COMMAND_VERSION_UNKNOWN:
          logger.Info("USB_CFG_API_COMMAND_REJ-->COMMAND_VERSION_UNKNOWN received from headset {0} ({1}), resending command using older version.\nCmd: {2}",
              DeviceTypeVariantString(device), device.serialNumber, cmdType);
          // EHS commands carry a payload, so they are rebuilt through the EHS send path. Their
          // payload comes from the setPhoneName field.
          if (cmdType == UsbCfgApiCmdType.SET_EHS_CONFIG || cmdType == UsbCfgApiCmdType.SET_EHS_AUDIO_2_CONFIG)
          {
            HsConfiguration_SendEhsCommandIndication(cmdType, setPhoneName);
          }
          else
          {
            // The resend resets the same event again. If the resend fails before writing, nothing
            // sets the event and the original caller ends with TIMEOUT.
            HsConfiguration_SendCommandIndication(cmdType);
          }
          break;
        case UsbCfgApiStatusType.TIMEOUT:
          logger.Info("USB_CFG_API_COMMAND_REJ-->TIMEOUT received from headset {0} ({1}), resending command.\nCmd: {2}",
              DeviceTypeVariantString(device), device.serialNumber, cmdType);
          // EHS commands are resent with their payload through the EHS path, as above.
          if (cmdType == UsbCfgApiCmdType.SET_EHS_CONFIG || cmdType == UsbCfgApiCmdType.SET_EHS_AUDIO_2_CONFIG)
          {
            HsConfiguration_SendEhsCommandIndication(cmdType, setPhoneName);
          }
          else
          {
            HsConfiguration_SendCommandIndication(cmdType);
          }
          break;
        default:
          break;
      }

      logger.Trace("Leaving function HandleRejMails");
    }

    /// <summary>
    /// Filters mails by the type word in the first two bytes, which BitConverter reads in the
    /// machine's byte order. Only types from COMMAND_IND through COMMAND_REJ, in enum order, pass.
    /// Null input or a single byte is rejected before the read, which would otherwise throw.
    /// </summary>
    private bool IsThisMailForMe(byte[] data)
    {
      if (data == null)
      {
        return false;
      }

      if (data.Length < 2)
      {
        return false;
      }

      //This is needed to prevent responses from different commands
      //from different applications arriving at same time (like
      //SetupTool sending an EQA command and TrueVoice reacting on
      //and calling OnCfgMail)
      UsbCfgApiMailType mailType = (UsbCfgApiMailType)BitConverter.ToUInt16(data, 0);

      if ((mailType >= UsbCfgApiMailType.PC_USB_CFG_API_COMMAND_IND) && (mailType <= UsbCfgApiMailType.PC_USB_CFG_API_COMMAND_REJ))
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Handles mails from the selected device; HsSelectDevice attaches it to the device's
    /// MailReceivedEvent. The steps are: prefilter, hex-dump to the trace log, decode natively, act
    /// on the decode status, range-check the command, then dispatch RES mails to HandleResMails and
    /// REJ mails to HandleRejMails.
    /// </summary>
    private void OnCfgMail(byte[] data, HsHidDevice device)
    {
      if (!IsThisMailForMe(data))
        return;

      logger.Trace("Entering function OnCfgMail: device = " + device.serialNumber);

      UsbCfgApiMailType mailType = UsbCfgApiMailType.PC_USB_CFG_API_COMMAND_INVALID;
      // MAX stands for not decoded. If the native call leaves it unchanged, the range check
      // further down drops the mail.
      UsbCfgApiCmdType cmdType = UsbCfgApiCmdType.MAX;

      // The upper bound keeps Convert.ToUInt16 below from throwing OverflowException; a 70000-byte
      // buffer, for example, is discarded here.
      if (data.Length == 0 || data.Length > UInt16.MaxValue)
      {
        logger.Warn("Received invalid data on USB from device {0} ({1}). Data size is {2} - Discarding data",
                        DeviceTypeVariantString(device), device.serialNumber, data.Length);

        return;
      }
      String text = "Data received from " + DeviceTypeVariantString(device) + " (" + device.serialNumber + "): ";
      // Builds a space-separated hex dump. Example: bytes 0x01 and 0xA0 append " 01 A0" to the
      // prefix. The string is rebuilt on every byte, so long mails cost quadratic time in this
      // loop.
      for (int i = 0; i < data.Length; i++)
      {
        text = text + " " + data[i].ToString("X2");
      }
      logger.Trace(text);

      UsbCfgApiStatusType err = UsbCfgApiStatusType.SUCCESS;

      logger.Trace("Using device with serial number: {0}", device.serialNumber);

      UsbCfgApiStatusType retVal = HsConfigurationCpp_HandleIncomingMail(
          device.serialNumber, logCallback, data, Convert.ToUInt16(data.Length),
          ref mailType, ref cmdType, ref err);
      Console.WriteLine("Received mail from {0}: {1} with command: {2}", device.serialNumber, Enum.GetName(typeof(UsbCfgApiMailType), mailType), Enum.GetName(typeof(UsbCfgApiCmdType), cmdType));

      // API_MISMATCH drops the mail silently. COMMAND_VERSION_UNKNOWN answers the device with a
      // reject carrying that code and stops. Any other non-success status falls through, and the
      // mail is still dispatched by its type.
      switch (retVal)
      {
        case UsbCfgApiStatusType.API_MISMATCH:
          logger.Trace("Leaving function OnCfgMail on API_MISMATCH");
          return;
        case UsbCfgApiStatusType.SUCCESS:
          break;
        case UsbCfgApiStatusType.COMMAND_VERSION_UNKNOWN:
          UsbCfgApiStatusType ret = UsbCfgApiStatusType.SUCCESS;
          // The reject is written through HsConfiguration_SendCommandReject, which targets
          // SelectedDevice and also resets this command's event.
          ret = HsConfiguration_SendCommandReject(cmdType, UsbCfgApiStatusType.COMMAND_VERSION_UNKNOWN);
          if (ret != UsbCfgApiStatusType.SUCCESS)
          {
            logger.Error("Cannot send the command version unknown reject message to headset {0} ({1}), {2}",
                DeviceTypeVariantString(device), device.serialNumber, ret);
          }
          return;
        default:
          break;
      }

      // Keeps both handlers' array indexing inside the per-command tables.
      if (cmdType >= UsbCfgApiCmdType.MAX)
      {
        logger.Error("Received invalid cmd type: {0}", cmdType);
        return;
      }

      switch (mailType)
      {
        case UsbCfgApiMailType.PC_USB_CFG_API_COMMAND_RES:
          logger.Info("USB_CFG_API_COMMAND_RES-->{0} received from headset {1} ({2})",
                        cmdType, DeviceTypeVariantString(device), device.serialNumber);
          HandleResMails(cmdType, device);
          break;
        case UsbCfgApiMailType.PC_USB_CFG_API_COMMAND_REJ:
          HandleRejMails(cmdType, err, device);
          break;
        // Mail types other than RES and REJ, such as an IND that passed the prefilter, are
        // ignored.
        default:
          logger.Trace("Leaving function OnCfgMail because mailType = " + mailType.ToString() + " isn't an expected case");
          return;
      }
      logger.Trace("Leaving function OnCfgMail");
    }

    /// <summary>
    /// Static counterpart of OnCfgMail used during FindCompatibleDevices and attached to each
    /// scanned device. It acts only on GET_HS_INFO responses. It fills the DeviceInfo at the
    /// device's deviceIndex and then sets that index's event, which WaitForAllDeviceResponses waits
    /// on.
    /// </summary>
    private static void DeviceScanOnMail(byte[] data, HsHidDevice device)
    {
      logger.Trace("Entering function DeviceScanOnMail: device = " + device);

      UsbCfgApiMailType mailType = UsbCfgApiMailType.PC_USB_CFG_API_COMMAND_INVALID;
      UsbCfgApiCmdType cmdType = UsbCfgApiCmdType.MAX;
      UsbCfgApiStatusType err = UsbCfgApiStatusType.SUCCESS;

      logger.Trace("Using device with serial number: {0}", device.serialNumber);


      UsbCfgApiStatusType retVal = HsConfigurationCpp_HandleIncomingMail(
          device.serialNumber, logCallback, data, Convert.ToUInt16(data.Length),
          ref mailType, ref cmdType, ref err);
      logger.Debug("Received mail from {0}: {1} with command: {2}", device.serialNumber, Enum.GetName(typeof(UsbCfgApiMailType), mailType), Enum.GetName(typeof(UsbCfgApiCmdType), cmdType));
      Console.WriteLine("Received mail from {0}: {1} with command: {2}", device.serialNumber, Enum.GetName(typeof(UsbCfgApiMailType), mailType), Enum.GetName(typeof(UsbCfgApiCmdType), cmdType));

      switch (retVal)
      {
        case UsbCfgApiStatusType.API_MISMATCH:
          logger.Trace("Leaving function DeviceScanOnMail on API_MISMATCH");
          return;
        case UsbCfgApiStatusType.SUCCESS:
          break;
        case UsbCfgApiStatusType.COMMAND_VERSION_UNKNOWN:
          // The reject goes to the scanned device itself, not to SelectedDevice, and no instance
          // event is touched.
          SendDeviceScanCommandReject(device, cmdType, UsbCfgApiStatusType.COMMAND_VERSION_UNKNOWN);
          logger.Trace("Leaving function DeviceScanOnMail on COMMAND_VERSION_UNKNOWN");
          return;
        default:
          break;
      }

      // Other replies are ignored. A device that never sends this response leaves its event unset,
      // and the scan's wait ends by timeout.
      if ((mailType == UsbCfgApiMailType.PC_USB_CFG_API_COMMAND_RES) &&
          (cmdType == UsbCfgApiCmdType.GET_HS_INFO))
      {
        // FillDeviceInfo runs before Set, so by the time the waiter wakes, this device's entry is
        // complete.
        FillDeviceInfo(HsCommunication.DeviceInfoList[device.deviceIndex],
                       device.serialNumber);

        HsCommunication.DeviceInfoEventArray[device.deviceIndex].Set();
        logger.Trace("Leaving function DeviceScanOnMail");
      }
    }

    /// <summary>
    /// Sends GET_HS_INFO to SelectedScanDevice without waiting; DeviceScanOnMail handles the reply.
    /// Returns CANNOT_FIND_DEVICE when no scan device is selected.
    /// </summary>
    private static UsbCfgApiStatusType SendDeviceScanGetHsInfo()
    {
      logger.Trace("Entering function SendDeviceScanGetHsInfo");

      UsbCfgApiStatusType retVal = UsbCfgApiStatusType.SUCCESS;

      if (SelectedScanDevice == null)
      {
        return UsbCfgApiStatusType.CANNOT_FIND_DEVICE;
      }

      UsbCfgApiCmdType cmdType = UsbCfgApiCmdType.GET_HS_INFO;
      UInt16 mailSize = 0;

      logger.Trace("Using device with serial number: {0}", SelectedScanDevice.serialNumber);

      // Asks the native side how many bytes the indication needs. A native error is returned as
      // is, and a size of 0 becomes WRONG_SIZE before any allocation.
      retVal = HsConfigurationCpp_GetMailSize(SelectedScanDevice.serialNumber, logCallback,
        UsbCfgApiMailType.PC_USB_CFG_API_COMMAND_IND, cmdType, ref mailSize);
      if (retVal != UsbCfgApiStatusType.SUCCESS)
      {
        logger.Warn("Getting mail size for cmd {0} failed with error {1}", cmdType, retVal);
        return retVal;
      }
      if (mailSize == 0)
      {
        logger.Warn("Invalid mail size for cmd {0}", cmdType);
        return UsbCfgApiStatusType.WRONG_SIZE;
      }
      logger.Trace("Mailsize = " + mailSize.ToString());

      // The unmanaged buffer is one byte longer than the mail, but only mailSize bytes are copied
      // out and written. The buffer is freed on both the generate-success and generate-failure
      // branches.
      IntPtr pMail = Marshal.AllocHGlobal(mailSize + 1);
      byte[] data = new byte[mailSize];

      retVal = HsConfigurationCpp_GenerateCfgCommandIndicationMail(SelectedScanDevice.serialNumber,
          logCallback, cmdType, pMail, mailSize);
      if (retVal == UsbCfgApiStatusType.SUCCESS)
      {
        logger.Trace("CommandIndicationMail generated: " + retVal.ToString());
        Marshal.Copy(pMail, data, 0, mailSize);
        Marshal.FreeHGlobal(pMail);

        // A failed write returns COMMAND_UNSUCCESSFULL. A failed generate returns the native
        // status after freeing the buffer.
        if (SelectedScanDevice.Write(1, 1, data))
        {
          logger.Debug("USB_CFG_API_COMMAND_IND-->{0} sent successfully to {1} ({2})",
                         cmdType.ToString(), DeviceTypeVariantString(SelectedScanDevice), SelectedScanDevice.serialNumber);
        }
        else
        {
          logger.Error("USB_CFG_API_COMMAND_IND-->{0} not sent to {1} ({2})",
                         cmdType.ToString(), DeviceTypeVariantString(SelectedScanDevice), SelectedScanDevice.serialNumber);

          return UsbCfgApiStatusType.COMMAND_UNSUCCESSFULL;
        }
      }
      else
      {
        Marshal.FreeHGlobal(pMail);
      }

      logger.Trace("Leaving function SendDeviceScanGetHsInfo: RetVal = " + retVal.ToString());

      return retVal;
    }

    /// <summary>
    /// Builds and writes a reject mail for cmd with error err to the given scan device. It follows
    /// the same size, allocate, generate, copy, free and write steps as SendDeviceScanGetHsInfo,
    /// and touches no per-command events, since those belong to instances.
    /// </summary>
    private static UsbCfgApiStatusType SendDeviceScanCommandReject(
        HsHidDevice device, UsbCfgApiCmdType cmd, UsbCfgApiStatusType err)
    {
      logger.Trace("Entering function SendDeviceScanCommandReject: cmd = " + cmd.ToString());

      UsbCfgApiStatusType retVal = UsbCfgApiStatusType.SUCCESS;
      UInt16 mailSize = 0;

      logger.Trace("Using device with serial number: {0}", device.serialNumber);

      // Reject size is asked for by error code. A size of 0 becomes WRONG_SIZE.
      retVal = HsConfigurationCpp_GetRejMailSize(device.serialNumber, logCallback, err, ref mailSize);
      if (retVal != UsbCfgApiStatusType.SUCCESS)
      {
        logger.Warn("Getting reject mail size for err/cmd {0}/{1} failed with error {2}",
            err, cmd, retVal);
        return retVal;
      }
      if (mailSize == 0)
      {
        logger.Warn("Invalid reject mail size for err/cmd {0}/{1}", err, cmd);
        return UsbCfgApiStatusType.WRONG_SIZE;
      }
      logger.Trace("Mailsize = " + mailSize.ToString());

      IntPtr pMail = Marshal.AllocHGlobal(mailSize + 1);
      byte[] data = new byte[mailSize];

      retVal = HsConfigurationCpp_GenerateCfgCommandRejectMail(device.serialNumber,
          logCallback, pMail, mailSize, cmd, err);
      if (retVal == UsbCfgApiStatusType.SUCCESS)
      {
        logger.Trace("CommandRejectMail {0} generated: {1}",
            Enum.GetName(typeof(UsbCfgApiStatusType), err), Enum.GetName(typeof(UsbCfgApiStatusType), retVal));
        Console.WriteLine("CommandRejectMail {0} generated: {1}",
            Enum.GetName(typeof(UsbCfgApiStatusType), err), Enum.GetName(typeof(UsbCfgApiStatusType), retVal));
        Marshal.Copy(pMail, data, 0, mailSize);
        Marshal.FreeHGlobal(pMail);

        if (device.Write(1, 1, data))
        {
          logger.Debug("USB_CFG_API_COMMAND_REJ-->{0} sent successfully to {1} ({2})",
              cmd.ToString(), DeviceTypeVariantString(device), device.serialNumber);
        }
        else
        {
          logger.Error("USB_CFG_API_COMMAND_IND-->{0} not sent to {1} ({2})",
              cmd.ToString(), DeviceTypeVariantString(device), device.serialNumber);

          return UsbCfgApiStatusType.COMMAND_UNSUCCESSFULL;
        }
      }
      else
      {
        Marshal.FreeHGlobal(pMail);
      }

      logger.Trace("Leaving function SendDeviceScanCommandReject: RetVal = " + retVal.ToString());

      return retVal;
    }

    /// <summary>
    /// Fills a DeviceInfo from values the native layer returns for the serial number. Both callers
    /// run it only after a GET_HS_INFO response for that device has passed through
    /// HsConfigurationCpp_HandleIncomingMail. The array-call statuses are not checked; if the size
    /// call leaves size at 0, the build date is formatted from an empty array.
    /// </summary>
    private static void FillDeviceInfo(DeviceInfo deviceInfo, string serialNumber)
    {
      ConfDeviceType wiredDeviceType = HsConfiguration_GetConnectedWiredType(serialNumber);
      deviceInfo.DeviceType = DeviceTypeString(wiredDeviceType);
      // The smart-release headset type is read only when the wired type equals the type reported
      // for SR_COMBO_BOX. Otherwise SmartReleaseHeadset keeps whatever value the object already
      // had.
      if (wiredDeviceType == HsConfiguration_GetSmartReleaseComboboxType(serialNumber))
      {
        deviceInfo.SmartReleaseHeadset = HsConfiguration_GetSmartReleaseHeadsetType(serialNumber);
      }
      UInt32 fwVersion = HsConfigurationCpp_GetDeviceInfo(
          serialNumber, logCallback, ConfDeviceInfoType.FW_VERSION_WIRED);
      UInt32 fwBranch = HsConfigurationCpp_GetDeviceInfo(
          serialNumber, logCallback, ConfDeviceInfoType.FW_BRANCH_WIRED);
      // Version and branch are read as separate numbers and combined into one string by
      // FirmwareVersionString.
      deviceInfo.firmwareVersion =
          FirmwareVersionString(fwVersion, fwBranch);

      UInt16 size = 0;
      HsConfiguration_GetDeviceInfoArraySize(
          serialNumber, ConfDeviceInfoType.FW_BUILDDATE_WIRED, ref size);
      byte[] fwBuilddate = new byte[size];
      HsConfiguration_GetDeviceInfoArraySetting(
          serialNumber, ConfDeviceInfoType.FW_BUILDDATE_WIRED, out fwBuilddate, size);
      deviceInfo.firmwareBuilddate = FirmwareBuilddateString(fwBuilddate);

      // Device types whose string starts with "71" skip the wireless and speakerphone queries, so
      // their PP and speakerphone fields stay as they were.
      if (!deviceInfo.DeviceType.StartsWith("71"))
      {
        ConfDeviceType wirelessDeviceType = HsConfiguration_GetConnectedWirelessType(serialNumber);
        // NO_DEVICE means no wireless part is connected. An undefined wireless value arrives here
        // as UNKNOWN and is still filled in.
        if (wirelessDeviceType != ConfDeviceType.NO_DEVICE)
        {
          deviceInfo.DeviceTypePP = DeviceTypeString(wirelessDeviceType);
          UInt32 fwVersionPP = HsConfigurationCpp_GetDeviceInfo(
              serialNumber, logCallback, ConfDeviceInfoType.FW_VERSION_WIRELESS);
          UInt32 fwBranchPP = HsConfigurationCpp_GetDeviceInfo(
              serialNumber, logCallback, ConfDeviceInfoType.FW_BRANCH_WIRELESS);
          deviceInfo.firmwareVersionPP =
              FirmwareVersionString(fwVersionPP, fwBranchPP);
          // size is reused from the wired build-date query and overwritten here for the wireless
          // item.
          HsConfiguration_GetDeviceInfoArraySize(
              serialNumber, ConfDeviceInfoType.FW_BUILDDATE_WIRELESS, ref size);
          byte[] fwBuilddatePP = new byte[size];
          HsConfiguration_GetDeviceInfoArraySetting(
              serialNumber, ConfDeviceInfoType.FW_BUILDDATE_WIRELESS, out fwBuilddatePP, size);
          deviceInfo.firmwareBuilddatePP = FirmwareBuilddateString(fwBuilddatePP);
        }

        //Check only wired speakerphone
        ConfSpeakerphoneType wiredSpeakerphoneType = HsConfiguration_GetConnectedSpeakerphoneType(serialNumber);
        // NO_DEVICE leaves DeviceTypeSpeakerphone unset. UNKNOWN, which an undefined raw value
        // maps to, is still turned into a string.
        if (wiredSpeakerphoneType != ConfSpeakerphoneType.NO_DEVICE)
        {
          deviceInfo.DeviceTypeSpeakerphone = SpeakerphoneTypeString(wiredSpeakerphoneType);
        }
      }
      // Battery values are read for every device type. Either one may be null when the device
      // reports a value outside the accepted range.
      deviceInfo.batteryCharging = HsConfiguration_BatteryCharging(serialNumber);
      deviceInfo.batteryLevel = HsConfiguration_BatteryLevel(serialNumber);
    }

    /// <summary>
    /// Waits until every scanned device's event is set or the timeout passes. WaitHandle.WaitAll on
    /// several handles is not supported on an STA thread, so on such a thread the wait runs on a
    /// pool task and the caller blocks on that task. The WaitAll result is discarded, so a timeout
    /// looks like success to the caller.
    /// </summary>
    static private void WaitForAllDeviceResponses()
    {
      if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
      {
        Task.Factory.StartNew(() =>
        {
          return WaitHandle.WaitAll(DeviceInfoEventArray, timeoutMilliseconds);
        }).Wait();
      }
      else
      {
        WaitHandle.WaitAll(DeviceInfoEventArray, timeoutMilliseconds);
      }
    }

    /// <summary>
    /// Reads EHS_PHONE_MODEL from the selected device and turns it into an uppercase hex string
    /// that EhsSetting uses as a lookup key. phoneModel is reset to empty first. Besides SUCCESS,
    /// the method returns EHS_NOT_SUPPORTED or EHS_DEFAULT_VALUES for two special contents, or the
    /// error of a failed native call.
    /// </summary>
    private UsbCfgApiStatusType HsConfiguration_GetPhoneModel(ref string phoneModel)
    {
      logger.Trace("Entering function HsConfiguration_GetPhoneModel: phoneModel = " + phoneModel);

      phoneModel = string.Empty;

      ConfDeviceInfoType id = ConfDeviceInfoType.EHS_PHONE_MODEL;
      UsbCfgApiStatusType err;
      string errorText = "Not possible to get phone model - ";
      ushort size = 0;

      // The array size is not checked against 0. An empty array gives an empty string, which the
      // all-F check below treats as EHS_NOT_SUPPORTED, because All is true for an empty sequence.
      err = HsConfiguration_GetDeviceInfoArraySize(SelectedDevice.serialNumber, id, ref size);
      if (err != UsbCfgApiStatusType.SUCCESS)
      {
        logger.Warn(errorText + "id={0}. Get setting array size error, status={1}", id, err);
        return err;
      }

      byte[] val;
      err = HsConfiguration_GetDeviceInfoArraySetting(SelectedDevice.serialNumber, id, out val, size);
      if (err != UsbCfgApiStatusType.SUCCESS)
      {
        logger.Warn(errorText + "id={0}. Get setting array error, status={1}", id, err);
        return err;
      }

      try
      {
        // Two hex characters per byte, no separators. Example: bytes 0x41 and 0x0F become "410F".
        phoneModel = String.Join(String.Empty, val.Select(x => x.ToString("X2")));
      }
      catch (Exception ex)
      {
        err = UsbCfgApiStatusType.INVALID_PHONEMODEL;
        logger.Error(ex, errorText + "convert byte array to string error, status={0}", err);
        return err;
      }

      // Every character being F means every byte was 0xFF. Example: bytes 0xFF 0xFF give "FFFF"
      // and EHS_NOT_SUPPORTED.
      if (phoneModel.All(c => "fF".Contains(c)))
      {
        err = UsbCfgApiStatusType.EHS_NOT_SUPPORTED;
        logger.Debug("id={0}. EHS is not supported, status={1}", id, err);
        return err;
      }

      // Exact match against a fixed 42-character hex constant, so this branch applies only to a
      // 21-byte model array with exactly those bytes.
      string fwValue = "44656661756C7465642056616C7565000000000000"; // "Defaulted Value"
      if (phoneModel.Equals(fwValue))
      {
        err = UsbCfgApiStatusType.EHS_DEFAULT_VALUES;
        logger.Debug("id={0}. EHS default values used, status={1}, phoneModel={2}", id, err, phoneModel);
        return err;
      }

      logger.Trace("Leaving function HsConfiguration_GetPhoneModel, returning SUCCESS");
      return UsbCfgApiStatusType.SUCCESS;
    }

    /// <summary>
    /// Appends the supported language ids from HsConfiguration_GetSupportedVPs to the caller's list
    /// without clearing it; both callers pass a fresh list. Each 16-bit id widens to int. An empty
    /// result is reported as VP_LANGUAGE_MAP_INVALID.
    /// </summary>
    private UsbCfgApiStatusType HsConfiguration_GetVoicePromptLanguageMap(ref List<int> voicePromptLanguageMap)
    {
      logger.Trace("Entering function HsConfiguration_GetVoicePromptLanguageMap");

      ConfDeviceInfoType id = ConfDeviceInfoType.LANGUAGE_IDENTIFIERS;
      UsbCfgApiStatusType err;
      string errorText = "Not possible to get voice prompt language map - ";

      ushort[] supportedVPs;
      err = HsConfiguration_GetSupportedVPs(out supportedVPs);
      if (err != UsbCfgApiStatusType.SUCCESS)
      {
        logger.Warn(errorText + "id={0}. Get supported voice prompt error, status={1}", id, err);
        return err;
      }

      foreach (var vps in supportedVPs)
      {
        voicePromptLanguageMap.Add(vps);
      }

      if (voicePromptLanguageMap.Count == 0)
      {
        err = UsbCfgApiStatusType.VP_LANGUAGE_MAP_INVALID;
        logger.Warn(errorText + "id={0}. Voice prompt language map is empty, status={1}", id, err);
        return err;
      }

      logger.Trace("Leaving function HsConfiguration_GetVoicePromptLanguageMap, returning SUCCESS");
      return UsbCfgApiStatusType.SUCCESS;
    }

    /// <summary>
    /// Sends a command without payload to SelectedDevice. It only writes; waiting is left to the
    /// caller. On success the command's event was reset before the write, so a quick reply cannot
    /// be missed and an earlier reply's Set cannot satisfy the next wait.
    /// </summary>
    private UsbCfgApiStatusType HsConfiguration_SendCommandIndication(UsbCfgApiCmdType cmd)
    {
      logger.Trace("Entering function HsConfiguration_SendCommandIndication: cmd = " + cmd.ToString());

      logger.Trace("Using device with serial number: {0}", SelectedDevice.serialNumber);

      UsbCfgApiStatusType retVal = UsbCfgApiStatusType.SUCCESS;
      UInt16 mailSize = 0;

      retVal = HsConfigurationCpp_GetMailSize(SelectedDevice.serialNumber, logCallback,
        UsbCfgApiMailType.PC_USB_CFG_API_COMMAND_IND, cmd, ref mailSize);
      if (retVal != UsbCfgApiStatusType.SUCCESS)
      {
        logger.Warn("Getting mail size for cmd {0} failed with error {1}", cmd, retVal);
        logger.Trace("Leave function");
        return retVal;
      }
      if (mailSize == 0)
      {
        logger.Warn("Invalid mail size for cmd {0}", cmd);
        logger.Trace("Leave function (WRONG_SIZE)");
        return UsbCfgApiStatusType.WRONG_SIZE;
      }
      logger.Trace("Mailsize = " + mailSize.ToString());

      // On success the buffer is freed before the write, and on failure in the else branch, so
      // every path after the allocation frees it exactly once.
      IntPtr pMail = Marshal.AllocHGlobal(mailSize + 1);
      byte[] data = new byte[mailSize];

      retVal = HsConfigurationCpp_GenerateCfgCommandIndicationMail(SelectedDevice.serialNumber,
          logCallback, cmd, pMail, mailSize);
      if (retVal == UsbCfgApiStatusType.SUCCESS)
      {
        logger.Trace("CommandIndicationMail generated: " + retVal.ToString());
        Marshal.Copy(pMail, data, 0, mailSize);
        Marshal.FreeHGlobal(pMail);
        // Reset must come before Write. Resetting after it could clear a reply that had already
        // arrived on the mail thread, and the caller would then time out.
        deviceEvent[(int)cmd].Reset();
        if (SelectedDevice.Write(1, 1, data))
        {
          logger.Info("USB_CFG_API_COMMAND_IND-->{0} sent successfully to {1} ({2})",
              cmd.ToString(), DeviceTypeVariantString(SelectedDevice), SelectedDevice.serialNumber);
        }
        else
        {
          logger.Error("USB_CFG_API_COMMAND_IND-->{0} not sent to {1} ({2})",
              cmd.ToString(), DeviceTypeVariantString(SelectedDevice), SelectedDevice.serialNumber);
          logger.Trace("Leave function (COMMAND_UNSUCCESSFULL)");
          return UsbCfgApiStatusType.COMMAND_UNSUCCESSFULL;
        }
      }
      else
      {
        Marshal.FreeHGlobal(pMail);
      }

      logger.Trace("Leave function HsConfiguration_SendCommandIndication: RetVal = " + retVal.ToString());

      return retVal;
    }

    /// <summary>
    /// Sends an EHS command whose payload comes from EhsSetting.getEhsSettings for phoneName. The
    /// native size call decides the mail size and how many payload bytes go in. The payload is then
    /// cut to that length, the mail generated, the event reset and the mail written, as in the
    /// plain send.
    /// </summary>
    private UsbCfgApiStatusType HsConfiguration_SendEhsCommandIndication(UsbCfgApiCmdType cmd, string phoneName)
    {
      logger.Trace("Entering function HsConfiguration_SendEhsCommandIndication: cmd = " + cmd.ToString());
      logger.Trace("Using device with serial number: {0}", SelectedDevice.serialNumber);

      UsbCfgApiStatusType retVal = UsbCfgApiStatusType.SUCCESS;
      EhsSetting ehsSetting = new EhsSetting();
      List<List<byte>> settings = new List<List<byte>>();

      // Returns EHS_SETTINGS_NOT_FOUND when the settings for phoneName cannot be read, before
      // anything is sent.
      if (!ehsSetting.getEhsSettings(ref settings, phoneName))
      {
        retVal = UsbCfgApiStatusType.EHS_SETTINGS_NOT_FOUND;
        logger.Warn("Not possible to set EHS settings - error during read of XML file, phoneName={0}, status={1}", phoneName, retVal);
        return retVal;
      }

      List<byte> data = new List<byte>();
      // Picks the payload by command: SET_EHS_CONFIG takes only the first byte list, and
      // SET_EHS_AUDIO_2_CONFIG joins all later lists. Example: lists [1,2], [3] and [4,5] give
      // [1,2] and [3,4,5]. Any other command gets an empty payload.
      for (int listCounter = 0; listCounter < settings.Count; listCounter++)
      {
        for (int byteCounter = 0; byteCounter < settings[listCounter].Count; byteCounter++)
        {
          if ((listCounter == 0 && cmd == UsbCfgApiCmdType.SET_EHS_CONFIG) ||
              (listCounter > 0 && cmd == UsbCfgApiCmdType.SET_EHS_AUDIO_2_CONFIG))
          {
            data.Add(settings[listCounter][byteCounter]);
          }
        }
      }

      UInt16 mailSize = 0;
      UInt16 dataSize = 0;
      // The payload length is passed as UInt16, so more than 65535 collected bytes makes
      // Convert.ToUInt16 throw OverflowException. dataSize comes back as the number of payload
      // bytes the mail will carry.
      retVal = HsConfigurationCpp_GetEhsMailSizes(SelectedDevice.serialNumber,
          logCallback, cmd, ref mailSize, ref dataSize, Convert.ToUInt16(data.Count()));
      if (retVal != UsbCfgApiStatusType.SUCCESS)
      {
        logger.Warn("Getting mail size for cmd {0} failed with error {1}", cmd, retVal);
        return retVal;
      }
      if (mailSize == 0)
      {
        logger.Warn("Invalid mail size for cmd {0}", cmd);
        return UsbCfgApiStatusType.WRONG_SIZE;
      }
      logger.Trace("Mailsize = " + mailSize.ToString());

      // ehsData gets the first dataSize collected bytes. Example: with 120 bytes collected and
      // dataSize 100, the last 20 bytes are not sent.
      IntPtr pMail = Marshal.AllocHGlobal(mailSize + 1);
      byte[] mailData = new byte[mailSize];
      byte[] ehsData = new byte[dataSize];

      // cut off the xml header
      data.CopyTo(0, ehsData, 0, dataSize);

      retVal = HsConfigurationCpp_GenerateCfgEhsCommandIndicationMail(SelectedDevice.serialNumber,
          logCallback, cmd, pMail, ehsData, mailSize, dataSize);
      if (retVal == UsbCfgApiStatusType.SUCCESS)
      {
        logger.Trace("CommandIndicationMail generated: " + retVal.ToString());
        Marshal.Copy(pMail, mailData, 0, mailSize);
        Marshal.FreeHGlobal(pMail);
        // Reset happens after a successful generate and before the write, for the same reason as
        // in the plain send.
        deviceEvent[(int)cmd].Reset();
        if (SelectedDevice.Write(1, 1, mailData))
        {
          logger.Info("USB_CFG_API_COMMAND_IND-->{0} sent successfully to {1} ({2})",
              cmd.ToString(), DeviceTypeVariantString(SelectedDevice), SelectedDevice.serialNumber);
        }
        else
        {
          logger.Error("USB_CFG_API_COMMAND_IND-->{0} not sent to {1} ({2})",
              cmd.ToString(), DeviceTypeVariantString(SelectedDevice), SelectedDevice.serialNumber);

          return UsbCfgApiStatusType.COMMAND_UNSUCCESSFULL;
        }
      }
      else
      {
        Marshal.FreeHGlobal(pMail);
      }

      logger.Trace("Leaving function HsConfiguration_SendEhsCommandIndication: status = " + retVal.ToString());

      return retVal;
    }

    /// <summary>
    /// Builds and writes a reject for cmd with err to SelectedDevice. OnCfgMail uses it to refuse a
    /// mail whose command version the native side cannot decode. It resets the command's event like
    /// the indication sends, but does not wait for anything.
    /// </summary>
    private UsbCfgApiStatusType HsConfiguration_SendCommandReject(
        UsbCfgApiCmdType cmd, UsbCfgApiStatusType err)
    {
      logger.Trace("Entering function HsConfiguration_SendCommandReject: cmd = " + cmd.ToString());

      UsbCfgApiStatusType retVal = UsbCfgApiStatusType.SUCCESS;
      UInt16 mailSize = 0;

      logger.Trace("Using device with serial number: {0}", SelectedDevice.serialNumber);

      retVal = HsConfigurationCpp_GetRejMailSize(SelectedDevice.serialNumber, logCallback, err, ref mailSize);
      if (retVal != UsbCfgApiStatusType.SUCCESS)
      {
        logger.Warn("Getting reject mail size for err/cmd {0}/{1} failed with error {2}",
            err, cmd, retVal);
        return retVal;
      }
      if (mailSize == 0)
      {
        logger.Warn("Invalid reject mail size for err/cmd {0}/{1}", err, cmd);
        return UsbCfgApiStatusType.WRONG_SIZE;
      }
      logger.Trace("Mailsize = " + mailSize.ToString());

      IntPtr pMail = Marshal.AllocHGlobal(mailSize + 1);
      byte[] data = new byte[mailSize];

      retVal = HsConfigurationCpp_GenerateCfgCommandRejectMail(SelectedDevice.serialNumber,
          logCallback, pMail, mailSize, cmd, err);
      if (retVal == UsbCfgApiStatusType.SUCCESS)
      {
        logger.Trace("CommandRejectMail {0} generated: {1}",
            Enum.GetName(typeof(UsbCfgApiStatusType), err), Enum.GetName(typeof(UsbCfgApiStatusType), retVal));
        Console.WriteLine("CommandRejectMail {0} generated: {1}",
            Enum.GetName(typeof(UsbCfgApiStatusType), err), Enum.GetName(typeof(UsbCfgApiStatusType), retVal));
        Marshal.Copy(pMail, data, 0, mailSize);
        Marshal.FreeHGlobal(pMail);
        deviceEvent[(int)cmd].Reset();
        if (SelectedDevice.Write(1, 1, data))
        {
          logger.Info("USB_CFG_API_COMMAND_REJ-->{0} sent successfully to {1} ({2})",
              cmd.ToString(), DeviceTypeVariantString(SelectedDevice), SelectedDevice.serialNumber);
        }
        else
        {
          logger.Error("USB_CFG_API_COMMAND_REJ-->{0} not sent to {1} ({2})",
              cmd.ToString(), DeviceTypeVariantString(SelectedDevice), SelectedDevice.serialNumber);

          return UsbCfgApiStatusType.COMMAND_UNSUCCESSFULL;
        }
      }
      else
      {
        Marshal.FreeHGlobal(pMail);
      }

      logger.Trace("Leaving function HsConfiguration_SendCommandReject: RetVal = " + retVal.ToString());

      return retVal;
    }

    /// <summary>
    /// GET_HS_INFO round trip; the methods below repeat this pattern for other commands. Under the
    /// command's lock it marks the slot with MAX, sends, and waits. It then returns TIMEOUT if no
    /// reply came, the stored code if a reject ended the wait, or SUCCESS. MAX marks the request as
    /// pending until a handler writes the real result.
    /// </summary>
    private UsbCfgApiStatusType HsConfiguration_SendGetHsInfoInd()
    {
      logger.Trace("Entering function HsConfiguration_SendGetHsInfoInd");

      // The lock is reentrant for the same thread, so GetHeadsetDeviceInfo can hold it and still
      // call this method.
      lock (deviceEventLock[(int)UsbCfgApiCmdType.GET_HS_INFO])
      {
        cmdReturnCode[(int)UsbCfgApiCmdType.GET_HS_INFO] = UsbCfgApiStatusType.MAX;

        UsbCfgApiStatusType retVal = HsConfiguration_SendCommandIndication(UsbCfgApiCmdType.GET_HS_INFO);
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Trace("Leaving function HsConfiguration_SendGetHsInfoInd: status = " + retVal.ToString());

          return retVal;
        }

        if (WaitForResponse(UsbCfgApiCmdType.GET_HS_INFO) != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("No response after sending GET_HS_INFO to device {0}",
                        SelectedDevice.serialNumber);
          return UsbCfgApiStatusType.TIMEOUT;
        }

        // Read only after the event was set, and every handler writes this slot before setting it.
        UsbCfgApiStatusType cmdStatus = cmdReturnCode[(int)UsbCfgApiCmdType.GET_HS_INFO];
        if (cmdStatus != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("Failure return code {0} received for command {1}",
                        cmdStatus, UsbCfgApiCmdType.GET_HS_INFO);
          return cmdStatus;
        }
        logger.Trace("Leaving function HsConfiguration_SendGetHsInfoInd, returning SUCCESS");
        return UsbCfgApiStatusType.SUCCESS;
      }
    }

    /// <summary>
    /// Same round trip for GET_REGISTRATIONS. After SUCCESS, HsConfiguration_GetRegistrationsList
    /// reads the registration items through the native registration calls.
    /// </summary>
    private UsbCfgApiStatusType HsConfiguration_SendGetRegistrationsInd()
    {
      logger.Trace("Entered function");

      lock (deviceEventLock[(int)UsbCfgApiCmdType.GET_REGISTRATIONS])
      {
        cmdReturnCode[(int)UsbCfgApiCmdType.GET_REGISTRATIONS] = UsbCfgApiStatusType.MAX;

        UsbCfgApiStatusType retVal = HsConfiguration_SendCommandIndication(UsbCfgApiCmdType.GET_REGISTRATIONS);
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Trace("Leaving function, status = {0}", retVal);
          return retVal;
        }

        if (WaitForResponse(UsbCfgApiCmdType.GET_REGISTRATIONS) != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("No response after sending GET_REGISTRATIONS to device {0}",
            SelectedDevice.serialNumber);
          return UsbCfgApiStatusType.TIMEOUT;
        }

        UsbCfgApiStatusType cmdStatus = cmdReturnCode[(int)UsbCfgApiCmdType.GET_REGISTRATIONS];
        if (cmdStatus != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("Failure return code {0} received for command {1}",
            cmdStatus, UsbCfgApiCmdType.GET_REGISTRATIONS);
          return cmdStatus;
        }
        logger.Trace("Leaving function, returning SUCCESS");
        return UsbCfgApiStatusType.SUCCESS;
      }
    }

    private UsbCfgApiStatusType HsConfiguration_SendSet71xxConfigInd()
    {
      // Same round trip for SET_71xx_CONFIG. HsConfiguration_SendConfigToDevice picks it for its
      // first group of wired device types.
      logger.Trace("Entering function HsConfiguration_SendSet71xxConfigInd");

      lock (deviceEventLock[(int)UsbCfgApiCmdType.SET_71xx_CONFIG])
      {
        cmdReturnCode[(int)UsbCfgApiCmdType.SET_71xx_CONFIG] = UsbCfgApiStatusType.MAX;

        UsbCfgApiStatusType retVal = HsConfiguration_SendCommandIndication(UsbCfgApiCmdType.SET_71xx_CONFIG);
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Trace("Leaving function HsConfiguration_SendSet71xxConfigInd: status = " + retVal.ToString());

          return retVal;
        }

        if (WaitForResponse(UsbCfgApiCmdType.SET_71xx_CONFIG) != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("No response after sending SET_71xx_CONFIG to device {0}",
                        SelectedDevice.serialNumber);
          return UsbCfgApiStatusType.TIMEOUT;
        }

        UsbCfgApiStatusType cmdStatus = cmdReturnCode[(int)UsbCfgApiCmdType.SET_71xx_CONFIG];
        if (cmdStatus != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("Failure return code {0} received for command {1}",
                        cmdStatus, UsbCfgApiCmdType.SET_71xx_CONFIG);
          return cmdStatus;
        }
        logger.Trace("Leaving function HsConfiguration_SendSet71xxConfigInd, returning SUCCESS");
        return UsbCfgApiStatusType.SUCCESS;
      }
    }

    private UsbCfgApiStatusType HsConfiguration_SendGetLanguageIdsInd()
    {
      // Same round trip for GET_LANGUAGE_IDS, reached through
      // HsConfiguration_GetLanguageIdsFromDevice.
      logger.Trace("Entering function HsConfiguration_SendGetLanguageIdsInd");

      lock (deviceEventLock[(int)UsbCfgApiCmdType.GET_LANGUAGE_IDS])
      {
        cmdReturnCode[(int)UsbCfgApiCmdType.GET_LANGUAGE_IDS] = UsbCfgApiStatusType.MAX;

        UsbCfgApiStatusType retVal = HsConfiguration_SendCommandIndication(UsbCfgApiCmdType.GET_LANGUAGE_IDS);
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Trace("Leaving function HsConfiguration_SendGetLanguageIdsInd: status = " + retVal.ToString());

          return retVal;
        }

        if (WaitForResponse(UsbCfgApiCmdType.GET_LANGUAGE_IDS) != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("No response after sending GET_LANGUAGE_IDS to device {0}",
                        SelectedDevice.serialNumber);
          return UsbCfgApiStatusType.TIMEOUT;
        }

        UsbCfgApiStatusType cmdStatus = cmdReturnCode[(int)UsbCfgApiCmdType.GET_LANGUAGE_IDS];
        if (cmdStatus != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("Failure return code {0} received for command {1}",
                        cmdStatus, UsbCfgApiCmdType.GET_LANGUAGE_IDS);
          return cmdStatus;
        }
        logger.Trace("Leaving function HsConfiguration_SendGetLanguageIdsInd, returning SUCCESS");
        return UsbCfgApiStatusType.SUCCESS;
      }
    }

    private UsbCfgApiStatusType HsConfiguration_SendGet71xxConfigInd()
    {
      // Same round trip for GET_71xx_CONFIG. HsConfiguration_GetConfigFromDevice picks it for the
      // same wired group that the 71xx set is used for.
      logger.Trace("Entering function HsConfiguration_SendGet71xxConfigInd");

      lock (deviceEventLock[(int)UsbCfgApiCmdType.GET_71xx_CONFIG])
      {
        cmdReturnCode[(int)UsbCfgApiCmdType.GET_71xx_CONFIG] = UsbCfgApiStatusType.MAX;

        UsbCfgApiStatusType retVal = HsConfiguration_SendCommandIndication(UsbCfgApiCmdType.GET_71xx_CONFIG);
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Trace("Leaving function HsConfiguration_SendGet71xxConfigInd: status = " + retVal.ToString());

          return retVal;
        }

        if (WaitForResponse(UsbCfgApiCmdType.GET_71xx_CONFIG) != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("No response after sending GET_71xx_CONFIG to device {0}",
                        SelectedDevice.serialNumber);
          return UsbCfgApiStatusType.TIMEOUT;
        }

        UsbCfgApiStatusType cmdStatus = cmdReturnCode[(int)UsbCfgApiCmdType.GET_71xx_CONFIG];
        if (cmdStatus != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("Failure return code {0} received for command {1}",
                        cmdStatus, UsbCfgApiCmdType.GET_71xx_CONFIG);
          return cmdStatus;
        }
        logger.Trace("Leaving function HsConfiguration_SendGet71xxConfigInd, returning SUCCESS");
        return UsbCfgApiStatusType.SUCCESS;
      }
    }

    private UsbCfgApiStatusType HsConfiguration_SendSet72xxConfigInd()
    {
      // Same round trip for SET_72xx_CONFIG. It is used both for the second wired group and for
      // the listed wireless types in HsConfiguration_SendConfigToDevice.
      logger.Trace("Entering function HsConfiguration_SendSet72xxConfigInd");

      lock (deviceEventLock[(int)UsbCfgApiCmdType.SET_72xx_CONFIG])
      {
        cmdReturnCode[(int)UsbCfgApiCmdType.SET_72xx_CONFIG] = UsbCfgApiStatusType.MAX;

        UsbCfgApiStatusType retVal = HsConfiguration_SendCommandIndication(UsbCfgApiCmdType.SET_72xx_CONFIG);
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Trace("Leaving function HsConfiguration_SendSet72xxConfigInd: status = " + retVal.ToString());

          return retVal;
        }

        if (WaitForResponse(UsbCfgApiCmdType.SET_72xx_CONFIG) != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("No response after sending SET_72xx_CONFIG to device {0}",
                        SelectedDevice.serialNumber);
          return UsbCfgApiStatusType.TIMEOUT;
        }

        UsbCfgApiStatusType cmdStatus = cmdReturnCode[(int)UsbCfgApiCmdType.SET_72xx_CONFIG];
        if (cmdStatus != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("Failure return code {0} received for command {1}",
                        cmdStatus, UsbCfgApiCmdType.SET_72xx_CONFIG);
          return cmdStatus;
        }
        logger.Trace("Leaving function HsConfiguration_SendSet72xxConfigInd, returning SUCCESS");
        return UsbCfgApiStatusType.SUCCESS;
      }
    }

    private UsbCfgApiStatusType HsConfiguration_SendGet72xxConfigInd()
    {
      // Same round trip for GET_72xx_CONFIG. HsConfiguration_GetConfigFromDevice may call it twice
      // in one run: once for the wired type and once for a listed wireless type.
      logger.Trace("Entering function HsConfiguration_SendGet72xxConfigInd");

      lock (deviceEventLock[(int)UsbCfgApiCmdType.GET_72xx_CONFIG])
      {
        cmdReturnCode[(int)UsbCfgApiCmdType.GET_72xx_CONFIG] = UsbCfgApiStatusType.MAX;

        UsbCfgApiStatusType retVal = HsConfiguration_SendCommandIndication(UsbCfgApiCmdType.GET_72xx_CONFIG);
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Trace("Leaving function HsConfiguration_SendGet72xxConfigInd: status = " + retVal.ToString());

          return retVal;
        }

        if (WaitForResponse(UsbCfgApiCmdType.GET_72xx_CONFIG) != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("No response after sending GET_72xx_CONFIG to device {0}",
                        SelectedDevice.serialNumber);
          return UsbCfgApiStatusType.TIMEOUT;
        }

        UsbCfgApiStatusType cmdStatus = cmdReturnCode[(int)UsbCfgApiCmdType.GET_72xx_CONFIG];
        if (cmdStatus != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("Failure return code {0} received for command {1}",
                        cmdStatus, UsbCfgApiCmdType.GET_72xx_CONFIG);
          return cmdStatus;
        }
        logger.Trace("Leaving function HsConfiguration_SendGet72xxConfigInd, returning SUCCESS");
        return UsbCfgApiStatusType.SUCCESS;
      }
    }

    //Added for support of 7401/7403 headsets
    private UsbCfgApiStatusType HsConfiguration_SendSet74xxConfigInd()
    {
      // Same round trip for SET_74xx_CONFIG, used for the third wired group in
      // HsConfiguration_SendConfigToDevice.
      logger.Trace("Entering function HsConfiguration_SendSet74xxConfigInd");

      lock (deviceEventLock[(int)UsbCfgApiCmdType.SET_74xx_CONFIG])
      {
        cmdReturnCode[(int)UsbCfgApiCmdType.SET_74xx_CONFIG] = UsbCfgApiStatusType.MAX;

        UsbCfgApiStatusType retVal = HsConfiguration_SendCommandIndication(UsbCfgApiCmdType.SET_74xx_CONFIG);
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Trace("Leaving function HsConfiguration_SendSet74xxConfigInd: status = " + retVal.ToString());

          return retVal;
        }

        if (WaitForResponse(UsbCfgApiCmdType.SET_74xx_CONFIG) != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("No response after sending SET_74xx_CONFIG to device {0}",
                        SelectedDevice.serialNumber);
          return UsbCfgApiStatusType.TIMEOUT;
        }

        UsbCfgApiStatusType cmdStatus = cmdReturnCode[(int)UsbCfgApiCmdType.SET_74xx_CONFIG];
        if (cmdStatus != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("Failure return code {0} received for command {1}",
                        cmdStatus, UsbCfgApiCmdType.SET_74xx_CONFIG);
          return cmdStatus;
        }
        logger.Trace("Leaving function HsConfiguration_SendSet74xxConfigInd, returning SUCCESS");
        return UsbCfgApiStatusType.SUCCESS;
      }
    }

    private UsbCfgApiStatusType HsConfiguration_SendGet74xxConfigInd()
    {
      // Same round trip for GET_74xx_CONFIG. Its wired group in
      // HsConfiguration_GetConfigFromDevice is larger than the one for the matching set command.
      logger.Trace("Entering function HsConfiguration_SendGet74xxConfigInd");

      lock (deviceEventLock[(int)UsbCfgApiCmdType.GET_74xx_CONFIG])
      {
        cmdReturnCode[(int)UsbCfgApiCmdType.GET_74xx_CONFIG] = UsbCfgApiStatusType.MAX;

        UsbCfgApiStatusType retVal = HsConfiguration_SendCommandIndication(UsbCfgApiCmdType.GET_74xx_CONFIG);
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Trace("Leaving function HsConfiguration_SendGet74xxConfigInd: status = " + retVal.ToString());

          return retVal;
        }

        if (WaitForResponse(UsbCfgApiCmdType.GET_74xx_CONFIG) != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("No response after sending GET_74xx_CONFIG to device {0}",
                        SelectedDevice.serialNumber);
          return UsbCfgApiStatusType.TIMEOUT;
        }

        UsbCfgApiStatusType cmdStatus = cmdReturnCode[(int)UsbCfgApiCmdType.GET_74xx_CONFIG];
        if (cmdStatus != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("Failure return code {0} received for command {1}",
                        cmdStatus, UsbCfgApiCmdType.GET_74xx_CONFIG);
          return cmdStatus;
        }
        logger.Trace("Leaving function HsConfiguration_SendGet74xxConfigInd, returning SUCCESS");
        return UsbCfgApiStatusType.SUCCESS;
      }
    }

    private UsbCfgApiStatusType HsConfiguration_SendGetEhsConfigInfoInd()
    {
      // Same round trip for GET_EHS_INFO. HsConfiguration_GetEhsInfo sends it only for two wired
      // device types.
      logger.Trace("Entering function HsConfiguration_SendGetEhsConfigInfoInd");

      lock (deviceEventLock[(int)UsbCfgApiCmdType.GET_EHS_INFO])
      {
        cmdReturnCode[(int)UsbCfgApiCmdType.GET_EHS_INFO] = UsbCfgApiStatusType.MAX;

        UsbCfgApiStatusType retVal = HsConfiguration_SendCommandIndication(UsbCfgApiCmdType.GET_EHS_INFO);
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Trace("Leaving function HsConfiguration_SendGetEhsConfigInfoInd: status = " + retVal.ToString());

          return retVal;
        }

        if (WaitForResponse(UsbCfgApiCmdType.GET_EHS_INFO) != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("No response after sending GET_EHS_INFO to device {0}",
                        SelectedDevice.serialNumber);
          return UsbCfgApiStatusType.TIMEOUT;
        }

        UsbCfgApiStatusType cmdStatus = cmdReturnCode[(int)UsbCfgApiCmdType.GET_EHS_INFO];
        if (cmdStatus != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("Failure return code {0} received for command {1}",
                        cmdStatus, UsbCfgApiCmdType.GET_EHS_INFO);
          return cmdStatus;
        }
        logger.Trace("Leaving function HsConfiguration_SendGetEhsConfigInfoInd, returning SUCCESS");
        return UsbCfgApiStatusType.SUCCESS;
      }
    }

    private UsbCfgApiStatusType HsConfiguration_SendFactoryDefaultInd()
    {
      // Same round trip for FACTORY_DEFAULT, wrapped by HsConfiguration_FactoryReset.
      logger.Trace("Entering function HsConfiguration_SendFactoryDefaultInd");

      lock (deviceEventLock[(int)UsbCfgApiCmdType.FACTORY_DEFAULT])
      {
        cmdReturnCode[(int)UsbCfgApiCmdType.FACTORY_DEFAULT] = UsbCfgApiStatusType.MAX;

        UsbCfgApiStatusType retVal = HsConfiguration_SendCommandIndication(UsbCfgApiCmdType.FACTORY_DEFAULT);
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Trace("Leaving function HsConfiguration_SendFactoryDefaultInd: status = " + retVal.ToString());

          return retVal;
        }

        if (WaitForResponse(UsbCfgApiCmdType.FACTORY_DEFAULT) != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("No response after sending FACTORY_DEFAULT to device {0}",
                        SelectedDevice.serialNumber);
          return UsbCfgApiStatusType.TIMEOUT;
        }

        UsbCfgApiStatusType cmdStatus = cmdReturnCode[(int)UsbCfgApiCmdType.FACTORY_DEFAULT];
        if (cmdStatus != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("Failure return code {0} received for command {1}",
                        cmdStatus, UsbCfgApiCmdType.FACTORY_DEFAULT);
          return cmdStatus;
        }
        logger.Trace("Leaving function HsConfiguration_SendFactoryDefaultInd, returning SUCCESS");
        return UsbCfgApiStatusType.SUCCESS;
      }
    }

    private UsbCfgApiStatusType HsConfiguration_SendRestartInd()
    {
      // Same round trip for RESTART. HsConfiguration_RestartDevice closes the device when this
      // fails.
      logger.Trace("Entering function HsConfiguration_SendRestartInd");

      lock (deviceEventLock[(int)UsbCfgApiCmdType.RESTART])
      {
        cmdReturnCode[(int)UsbCfgApiCmdType.RESTART] = UsbCfgApiStatusType.MAX;

        UsbCfgApiStatusType retVal = HsConfiguration_SendCommandIndication(UsbCfgApiCmdType.RESTART);
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Trace("Leaving function HsConfiguration_SendRestartInd: status = " + retVal.ToString());

          return retVal;
        }

        if (WaitForResponse(UsbCfgApiCmdType.RESTART) != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("No response after sending RESTART to device {0}",
                        SelectedDevice.serialNumber);
          return UsbCfgApiStatusType.TIMEOUT;
        }

        UsbCfgApiStatusType cmdStatus = cmdReturnCode[(int)UsbCfgApiCmdType.RESTART];
        if (cmdStatus != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("Failure return code {0} received for command {1}",
                        cmdStatus, UsbCfgApiCmdType.RESTART);
          return cmdStatus;
        }
        logger.Trace("Leaving function HsConfiguration_SendRestartInd, returning SUCCESS");
        return UsbCfgApiStatusType.SUCCESS;
      }
    }

    private UsbCfgApiStatusType HsConfiguration_SendClearRegistrationInd()
    {
      // Same round trip for CLEAR_REGISTRATIONS, wrapped by HsConfiguration_ClearRegistrations.
      logger.Trace("Entering function HsConfiguration_SendClearRegistrationInd");

      lock (deviceEventLock[(int)UsbCfgApiCmdType.CLEAR_REGISTRATIONS])
      {
        cmdReturnCode[(int)UsbCfgApiCmdType.CLEAR_REGISTRATIONS] = UsbCfgApiStatusType.MAX;

        UsbCfgApiStatusType retVal = HsConfiguration_SendCommandIndication(UsbCfgApiCmdType.CLEAR_REGISTRATIONS);
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Trace("Leaving function HsConfiguration_SendClearRegistrationInd: status = " + retVal.ToString());

          return retVal;
        }

        if (WaitForResponse(UsbCfgApiCmdType.CLEAR_REGISTRATIONS) != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("No response after sending CLEAR_REGISTRATIONS to device {0}",
                        SelectedDevice.serialNumber);
          return UsbCfgApiStatusType.TIMEOUT;
        }

        UsbCfgApiStatusType cmdStatus = cmdReturnCode[(int)UsbCfgApiCmdType.CLEAR_REGISTRATIONS];
        if (cmdStatus != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("Failure return code {0} received for command {1}",
                        cmdStatus, UsbCfgApiCmdType.CLEAR_REGISTRATIONS);
          return cmdStatus;
        }
        logger.Trace("Leaving function HsConfiguration_SendClearRegistrationInd, returning SUCCESS");
        return UsbCfgApiStatusType.SUCCESS;
      }
    }

    private UsbCfgApiStatusType HsConfiguration_SetTimeDateInd()
    {
      // Same round trip for SET_TIME_DATE. It also runs from HandleResMails, on the mail thread,
      // when the device asks for a time sync.
      logger.Trace("Entering function HsConfiguration_SetTimeDateInd");

      lock (deviceEventLock[(int)UsbCfgApiCmdType.SET_TIME_DATE])
      {
        cmdReturnCode[(int)UsbCfgApiCmdType.SET_TIME_DATE] = UsbCfgApiStatusType.MAX;

        UsbCfgApiStatusType retVal = HsConfiguration_SendCommandIndication(UsbCfgApiCmdType.SET_TIME_DATE);
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Trace("Leaving function HsConfiguration_SetTimeDateInd: status = " + retVal.ToString());

          return retVal;
        }

        if (WaitForResponse(UsbCfgApiCmdType.SET_TIME_DATE) != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("No response after sending SET_TIME_DATE to device {0}",
                        SelectedDevice.serialNumber);
          return UsbCfgApiStatusType.TIMEOUT;
        }

        UsbCfgApiStatusType cmdStatus = cmdReturnCode[(int)UsbCfgApiCmdType.SET_TIME_DATE];
        if (cmdStatus != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("Failure return code {0} received for command {1}",
                        cmdStatus, UsbCfgApiCmdType.SET_TIME_DATE);
          return cmdStatus;
        }
        logger.Trace("Leaving function HsConfiguration_SetTimeDateInd, returning SUCCESS");
        return UsbCfgApiStatusType.SUCCESS;
      }
    }

    private UsbCfgApiStatusType HsConfiguration_SetToolInfoInd()
    {
      // Same round trip for SET_TOOL_INFO, wrapped by HsConfiguration_SetToolInfo.
      logger.Trace("Entering function HsConfiguration_SetToolInfoInd");

      lock (deviceEventLock[(int)UsbCfgApiCmdType.SET_TOOL_INFO])
      {
        cmdReturnCode[(int)UsbCfgApiCmdType.SET_TOOL_INFO] = UsbCfgApiStatusType.MAX;

        UsbCfgApiStatusType retVal = HsConfiguration_SendCommandIndication(UsbCfgApiCmdType.SET_TOOL_INFO);
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Trace("Leaving function HsConfiguration_SetToolInfoInd: status = " + retVal.ToString());

          return retVal;
        }

        if (WaitForResponse(UsbCfgApiCmdType.SET_TOOL_INFO) != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("No response after sending SET_TOOL_INFO to device {0}",
                        SelectedDevice.serialNumber);
          return UsbCfgApiStatusType.TIMEOUT;
        }

        UsbCfgApiStatusType cmdStatus = cmdReturnCode[(int)UsbCfgApiCmdType.SET_TOOL_INFO];
        if (cmdStatus != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("Failure return code {0} received for command {1}",
                        cmdStatus, UsbCfgApiCmdType.SET_TOOL_INFO);
          return cmdStatus;
        }
        logger.Trace("Leaving function HsConfiguration_SetToolInfoInd, returning SUCCESS");
        return UsbCfgApiStatusType.SUCCESS;
      }
    }
    #endregion

    #region public methods

    /// <summary>
    /// Set EHS settings
    /// </summary>
    /// <param name="phoneName">Phone name</param>
    /// <returns>Error code</returns>
    public UsbCfgApiStatusType HsConfiguration_SendSetEhsConfigInd(string phoneName)
    {
      // Round trip for SET_EHS_CONFIG with the EHS payload for phoneName. A failure in the send
      // itself is returned directly: settings not found, a size or generate error, or a write
      // failure. A COMMAND_VERSION_UNKNOWN or TIMEOUT reject triggers a resend from HandleRejMails
      // that uses setPhoneName, within this same wait.
      logger.Trace("Entering function HsConfiguration_SendSetEhsConfigInd: phoneName = " + phoneName);

      lock (deviceEventLock[(int)UsbCfgApiCmdType.SET_EHS_CONFIG])
      {
        cmdReturnCode[(int)UsbCfgApiCmdType.SET_EHS_CONFIG] = UsbCfgApiStatusType.MAX;

        UsbCfgApiStatusType retVal = HsConfiguration_SendEhsCommandIndication(UsbCfgApiCmdType.SET_EHS_CONFIG, phoneName);
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("Not possible to set EHS settings - phoneName={0}. Set EHS setting error, status={1}", phoneName, retVal);
          return retVal;
        }

        if (WaitForResponse(UsbCfgApiCmdType.SET_EHS_CONFIG) != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("No response after sending SET_EHS_CONFIG to device {0}",
                        SelectedDevice.serialNumber);
          return UsbCfgApiStatusType.TIMEOUT;
        }

        UsbCfgApiStatusType cmdStatus = cmdReturnCode[(int)UsbCfgApiCmdType.SET_EHS_CONFIG];
        if (cmdStatus != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("Failure return code {0} received for command {1}",
                        cmdStatus, UsbCfgApiCmdType.SET_EHS_CONFIG);
          return cmdStatus;
        }
        logger.Trace("Leaving function HsConfiguration_SendSetEhsConfigInd, returning SUCCESS");
        return UsbCfgApiStatusType.SUCCESS;
      }
    }

    /// <summary>
    /// Set EHS audio settings
    /// </summary>
    /// <param name="phoneName">Phone name</param>
    /// <returns>Error code</returns>
    public UsbCfgApiStatusType HsConfiguration_SendSetEhsAudioConfigInd(string phoneName)
    {
      // Round trip for SET_EHS_AUDIO_2_CONFIG. The payload is built from every byte list after the
      // first, and failures and resends behave as in the SET_EHS_CONFIG method above.
      logger.Trace("Entering function HsConfiguration_SendSetEhsAudioConfigInd: phoneName = " + phoneName);

      lock (deviceEventLock[(int)UsbCfgApiCmdType.SET_EHS_AUDIO_2_CONFIG])
      {
        cmdReturnCode[(int)UsbCfgApiCmdType.SET_EHS_AUDIO_2_CONFIG] = UsbCfgApiStatusType.MAX;

        UsbCfgApiStatusType retVal = HsConfiguration_SendEhsCommandIndication(UsbCfgApiCmdType.SET_EHS_AUDIO_2_CONFIG, phoneName);
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("Not possible to set EHS audio settings - phoneName={0}. Set EHS audio setting error, status={1}", phoneName, retVal);
          return retVal;
        }

        if (WaitForResponse(UsbCfgApiCmdType.SET_EHS_AUDIO_2_CONFIG) != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("No response after sending SET_EHS_AUDIO_2_CONFIG to device {0}",
                        SelectedDevice.serialNumber);
          return UsbCfgApiStatusType.TIMEOUT;
        }

        UsbCfgApiStatusType cmdStatus = cmdReturnCode[(int)UsbCfgApiCmdType.SET_EHS_AUDIO_2_CONFIG];
        if (cmdStatus != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("Failure return code {0} received for command {1}",
                        cmdStatus, UsbCfgApiCmdType.SET_EHS_AUDIO_2_CONFIG);
          return cmdStatus;
        }
        logger.Trace("Leaving function HsConfiguration_SendSetEhsAudioConfigInd, returning SUCCESS");
        return UsbCfgApiStatusType.SUCCESS;
      }
    }

    /// <summary>
    /// HsConfiguration_GetSetting
    /// </summary>
    /// <param name="Id">settings Id</param>
    /// <returns>Setting value</returns>
    public int HsConfiguration_GetSetting(UsbCfgApiSettingsType Id)
    {
      // Reads from SelectedDevice through the serial-number overload.
      return HsConfiguration_GetSetting(SelectedDevice.serialNumber, Id);
    }

    public int HsConfiguration_GetSetting(string serialNumber, UsbCfgApiSettingsType Id)
    {
      // The native int is returned as is, with no separate status value.
      int OutVal = HsConfigurationCpp_GetSetting(serialNumber, logCallback, Id);
      logger.Debug("setting Id={0}, returning value: {1}", Id, OutVal);

      return OutVal;
    }

    /// <summary>
    /// HsConfiguration_SetSetting
    /// </summary>
    /// <param name="Id">Settings Id</param>
    /// <param name="Value">Value to set</param>
    /// <returns>UsbCfgApiStatusType</returns>
    public UsbCfgApiStatusType HsConfiguration_SetSetting(UsbCfgApiSettingsType Id, int Value)
    {
      // The value goes to the native side for SelectedDevice only, and the returned status is the
      // native result.
      logger.Debug("setting Id={0}, Value={1}", Id, Value);

      return HsConfigurationCpp_SetSetting(SelectedDevice.serialNumber, logCallback, Id, Value);
    }

    public static UsbCfgApiStatusType HsConfiguration_GetDeviceInfoArraySize(
        string SerialNumber, ConfDeviceInfoType Id, ref UInt16 Size)
    {
      // Thin static wrapper. Pair it with HsConfiguration_GetDeviceInfoArraySetting, passing the
      // size it returns.
      return HsConfigurationCpp_GetDeviceInfoArraySize(SerialNumber, logCallback, Id, ref Size);
    }

    public static UsbCfgApiStatusType HsConfiguration_GetDeviceInfoArraySetting(
        string SerialNumber, ConfDeviceInfoType Id, out byte[] OutVal, UInt16 Size)
    {
      // OutVal always has exactly Size elements. The unmanaged buffer of the same size is filled
      // natively, copied out completely and then freed. The copy runs whatever the status, so
      // OutVal is meaningful only when SUCCESS is returned.
      OutVal = new byte[Size];
      IntPtr retVal = Marshal.AllocHGlobal(Size);

      UsbCfgApiStatusType status = HsConfigurationCpp_GetDeviceInfoArraySetting(
          SerialNumber, logCallback, Id, retVal, Size);

      Marshal.Copy(retVal, OutVal, 0, Size);

      Marshal.FreeHGlobal(retVal);

      return status;
    }

    public static UsbCfgApiStatusType HsConfiguration_GetDeviceInfoPrimaryIPUI(
    string deviceId, UInt16 size, out byte[] OutVal)
    {
      // Same allocate, fill, copy and free sequence for the primary IPUI, without a log callback.
      // The copy again runs regardless of the returned status.
      OutVal = new byte[size];
      IntPtr retVal = Marshal.AllocHGlobal(size);

      UsbCfgApiStatusType status = HsConfigurationCpp_GetDeviceInfoPrimaryIPUI(
          deviceId, size, retVal);

      Marshal.Copy(retVal, OutVal, 0, size);

      Marshal.FreeHGlobal(retVal);

      return status;
    }


    public static UsbCfgApiStatusType HsConfiguration_GetRegistrationInfoArray(string SerialNumber,
        ConfRegistrationInfoType Id, byte index, UInt16 Size, out byte[] OutVal)
    {
      // Same sequence for one registration item, addressed by index. Size normally comes from
      // HsConfigurationCpp_GetRegistrationInfoArraySize.
      OutVal = new byte[Size];
      IntPtr retVal = Marshal.AllocHGlobal(Size);

      UsbCfgApiStatusType status = HsConfigurationCpp_GetRegistrationInfoArray(
          SerialNumber, Id, index, Size, retVal);

      Marshal.Copy(retVal, OutVal, 0, Size);

      Marshal.FreeHGlobal(retVal);

      return status;
    }

    /// <summary>
    /// Gets the phone name and slider calibration position from device.
    /// </summary>
    /// <param name="phoneName">Output parameter from EHS settings in device.</param>
    /// <param name="sliderPosition">Output parameter from linked list phone name.</param>
    /// <returns>UsbCfgApiStatus</returns>
    public UsbCfgApiStatusType HsConfiguration_GetPhoneNameAndSliderPos(ref string phoneName, ref string sliderPosition)
    {
      // Turns the device's EHS phone model into a phone name and a slider position through
      // EhsSetting lookups. Both outputs start empty and stay empty on any failure before their
      // own lookup. An empty lookup result maps to PHONENAME_NOT_FOUND or
      // SLIDER_POSITION_NOT_FOUND. A phone-model status such as EHS_NOT_SUPPORTED is passed
      // through unchanged.
      logger.Trace("Entering function HsConfiguration_GetPhoneNameAndSliderPos: phoneName = " + phoneName);

      phoneName = string.Empty;
      sliderPosition = string.Empty;

      UsbCfgApiStatusType status;
      string phoneModel = string.Empty;

      status = HsConfiguration_GetPhoneModel(ref phoneModel);
      if (status != UsbCfgApiStatusType.SUCCESS)
      {
        return status;
      }

      EhsSetting ehsSetting = new EhsSetting();

      //Get phone name from phone model with linked list
      phoneName = ehsSetting.getPhoneName(phoneModel);
      if (phoneName == string.Empty)
      {
        status = UsbCfgApiStatusType.PHONENAME_NOT_FOUND;
        logger.Warn("Not possible to get phone name - using phoneModel={0} for lookup, status={1}", phoneModel, status);
        return status;
      }

      sliderPosition = ehsSetting.getSliderPositionFromModel(phoneModel);
      if (sliderPosition == string.Empty)
      {
        status = UsbCfgApiStatusType.SLIDER_POSITION_NOT_FOUND;
        logger.Warn("Not possible to get slider position - using phoneModel={0} for lookup, status={1}", phoneModel, status);
        return status;
      }

      logger.Trace("Leaving function HsConfiguration_GetPhoneNameAndSliderPos, returning SUCCESS");
      return UsbCfgApiStatusType.SUCCESS;
    }

    /// <summary>
    /// Leaves the previous list of LangIDs, because if it's obtained again, the supportedVPs from headset might have been changed
    /// </summary>
    public List<int> HsConfiguration_GetLastVoicePromptLanguageMap()
    {
      // Returns the stored list itself, not a copy. The next
      // HsConfiguration_GetVoicePromptLanguage call clears this same object before it assigns a
      // new list.
      return lastVoicePromptLanguageMap;
    }

    /// <summary>
    /// Get the current voice prompt language.
    /// </summary>
    /// <returns>UsbCfgApiStatusType</returns>
    public UsbCfgApiStatusType HsConfiguration_GetVoicePromptLanguage(ref int? voicePromptLanguage)
    {
      // Looks up the device's current language id in its list of supported ids.
      // voicePromptLanguage is assigned only on a match, and the not-found check tests for null.
      // So with a non-null input and no match, the input value stays and SUCCESS is returned.
      logger.Trace("Entering function HsConfiguration_GetVoicePromptLanguage: voicePromptLanguage = " + voicePromptLanguage);

      // Cleared first, so after any failure the stored map is empty; only the success path
      // replaces it.
      lastVoicePromptLanguageMap.Clear();

      UsbCfgApiStatusType err;

      int langId = HsConfiguration_GetSetting(UsbCfgApiSettingsType.LANGUAGE_IDENTIFIER);
      uint noSupportedVPs = HsConfiguration_GetNoSupportedVPs();
      logger.Trace("langId={0}, noSupportedVPs={1}", langId, noSupportedVPs);

      List<int> voicePromptLanguageMap = new List<int>();
      // A language id of 0xFEFE, or a supported count of 0, ends in VP_LANGUAGE_NOT_SUPPORTED
      // without reading the map. Example: langId 7 with map [5,7] sets voicePromptLanguage to 7.
      // langId 9 with the same map and a null input gives VP_LANGUAGE_NOT_FOUND.
      if (langId != 0xFEFE && noSupportedVPs > 0)
      {
        err = HsConfiguration_GetVoicePromptLanguageMap(ref voicePromptLanguageMap);
        if (err == UsbCfgApiStatusType.SUCCESS)
        {
          foreach (var vp in voicePromptLanguageMap)
          {
            if (langId == vp)
            {
              voicePromptLanguage = vp;
              break;
            }
          }
          if (voicePromptLanguage == null)
          {
            err = UsbCfgApiStatusType.VP_LANGUAGE_NOT_FOUND;
            logger.Error("Voice prompt language name not found, using langId={0} to look-up, status={1}", langId, err);
            return err;
          }
        }
        else
        {
          logger.Error("Not possible to get voice prompt map from device, status={0}", err);
          return err;
        }
      }
      else
      {
        err = UsbCfgApiStatusType.VP_LANGUAGE_NOT_SUPPORTED;
        logger.Debug("Voice prompt language not supported");
        return err;
      }

      lastVoicePromptLanguageMap = voicePromptLanguageMap;
      logger.Trace("Leaving function HsConfiguration_GetVoicePromptLanguage, returning SUCCESS");
      return UsbCfgApiStatusType.SUCCESS;
    }


    /// <summary>
    /// Sets the voice prompt language identifier from a supported voice prompt language map.
    /// 
    /// Set to "null" to disable the voice prompt language setting.
    /// </summary>
    /// <param name="voicePromptLanguageId">The voice prompt language identifier, or null.</param>
    /// <returns>UsbCfgApiStatusType</returns>
    public UsbCfgApiStatusType HsConfiguration_SetVoicePromptLanguage(int? voicePromptLanguageId)
    {
      // Accepts an id only if it appears in the device's supported list, and then writes it to
      // LANGUAGE_IDENTIFIER. A null id matches nothing and ends in VP_LCID_NOT_FOUND without
      // writing the setting.
      logger.Trace("Entering function HsConfiguration_SetVoicePromptLanguage: voicePromptLanguage = " + (voicePromptLanguageId == null ? "null" : voicePromptLanguageId.ToString()));

      UsbCfgApiStatusType err;
      string errorText = "Not possible to set voice prompt language identifier - ";
      List<int> voicePromptLanguageMap = new List<int>();

      err = HsConfiguration_GetVoicePromptLanguageMap(ref voicePromptLanguageMap);
      if (err == UsbCfgApiStatusType.SUCCESS)
      {
        bool found = false;
        // The found flag is needed because FirstOrDefault returns 0 both when nothing matches and
        // when the match is 0. Example: id 0 with map [0,5] sets found and tmpVP to 0, while id 3
        // leaves found false.
        int tmpVP = voicePromptLanguageMap.FirstOrDefault(x => { if (x == voicePromptLanguageId.GetValueOrDefault() && voicePromptLanguageId != null) { return found = true; } return false; });
        if (found)
        {
          err = HsConfiguration_SetSetting(UsbCfgApiSettingsType.LANGUAGE_IDENTIFIER, tmpVP);
          if (err != UsbCfgApiStatusType.SUCCESS)
          {
            logger.Warn(errorText + "langId={0}, status={1}", tmpVP, err);
            return err;
          }
        }
        else
        {
          err = UsbCfgApiStatusType.VP_LCID_NOT_FOUND;
          logger.Error(errorText + "using language=\"{0}\" to look up. Language identifier not found in map, status={1}.", voicePromptLanguageId == null ? "null" : voicePromptLanguageId.ToString(), err);
          return err;
        }
      }
      else
      {
        logger.Error(errorText + "Language voice prompt map, not valid, status={0}", err);
        return err;
      }
      logger.Trace("Leaving function HsConfiguration_SetVoicePromptLanguage, returning SUCCESS");
      return UsbCfgApiStatusType.SUCCESS;
    }

    /// <summary>
    /// Get list of registration information
    /// </summary>
    /// <param name="registrationsInfoList">list of registration information</param>
    /// <returns>UsbCfgApiStatusType</returns>
    public UsbCfgApiStatusType HsConfiguration_GetRegistrationsList(out List<RegistrationInfo> registrationsInfoList)
    {
      // Reads registrations only for the listed wired device types. Any other type returns SUCCESS
      // with an empty list. The per-item native reads are not status-checked, so each entry holds
      // whatever those calls leave.
      logger.Trace("Entered function");

      UsbCfgApiStatusType retVal = UsbCfgApiStatusType.SUCCESS;
      registrationsInfoList = new List<RegistrationInfo>();

      ConfDeviceType wiredDeviceType = HsConfiguration_GetConnectedWiredType(SelectedDevice.serialNumber);
      if ((wiredDeviceType == ConfDeviceType.ALVOVIK_7431 ||
          wiredDeviceType == ConfDeviceType.ALVOVIK_7441 ||
          wiredDeviceType == ConfDeviceType.ALVOVIK_7451 ||
          wiredDeviceType == ConfDeviceType.ALVOVIK_7452) ||
         (wiredDeviceType == ConfDeviceType.ALVOVIK_3740 ||
         wiredDeviceType == ConfDeviceType.ALVOVIK_3741))
      {
        // The GET_REGISTRATIONS round trip must succeed before any registration item is read.
        retVal = HsConfiguration_SendGetRegistrationsInd();
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Trace("HsConfiguration_SendGetRegistrationsInd() failed with {0}.", retVal);
          return retVal;
        }

        uint numRegistrations = 0;
        HsConfigurationCpp_GetRegistrationInfo(SelectedDevice.serialNumber,
          ConfRegistrationInfoType.NUM_REGISTRATIONS, 0, ref numRegistrations);

        // Indexes run from 0 to numRegistrations - 1. With 0 registrations the loop body never
        // runs.
        for (byte i = 0; i < numRegistrations; i++)
        {
          RegistrationInfo registrationInfo = new RegistrationInfo();

          HsConfigurationCpp_GetRegistrationInfo(SelectedDevice.serialNumber,
              ConfRegistrationInfoType.DEVICE_ID, i, ref registrationInfo.DeviceId);

          UInt16 size = 0;
          // The IPUI size is asked for without an index, so every entry uses the same length. The
          // array created next is replaced by the out parameter of the following call.
          HsConfigurationCpp_GetRegistrationInfoArraySize(SelectedDevice.serialNumber,
            ConfRegistrationInfoType.IPUI, ref size);
          registrationInfo.IPUI = new byte[size];
          HsConfiguration_GetRegistrationInfoArray(SelectedDevice.serialNumber,
            ConfRegistrationInfoType.IPUI, i, size, out registrationInfo.IPUI);

          UInt32 connected = 0;
          HsConfigurationCpp_GetRegistrationInfo(SelectedDevice.serialNumber,
              ConfRegistrationInfoType.CONNECTION_STATE, i, ref connected);
          // The raw connection number is cast to ConfBoolType without a range check.
          registrationInfo.Connected = (ConfBoolType)connected;


          registrationsInfoList.Add(registrationInfo);
        }
      }
      logger.Trace("Leaving function, returning {0} registrations", registrationsInfoList.Count);
      return retVal;
    }

    /// <summary>
    /// Searches for compatible headsets connected to the USB port(s).
    /// </summary>
    /// <param name="foundDevices">devices found</param>
    /// <returns>UsbCfgApiStatusType</returns>
    public static UsbCfgApiStatusType FindCompatibleDevicesLite(out List<DeviceInfo> foundDevices)
    {

      // Enumeration only. Unlike FindCompatibleDevices, it sends no mails and reads no device
      // info.
      foundDevices = HsCommunication.FindDevices();
      if (foundDevices.Count == 0)
      {
        return UsbCfgApiStatusType.NO_COMPATIBLE_DEVICES;
      }

      return UsbCfgApiStatusType.SUCCESS;
    }

    /// <summary>
    /// Searches for compatible headsets connected to the USB port(s) and reads their device information.
    /// </summary>
    /// <param name="foundDevices">devices found</param>
    /// <param name="isFwuEnabled">indicates that the FW update is in progress</param>
    /// <returns>UsbCfgApiStatusType</returns>
    public static UsbCfgApiStatusType FindCompatibleDevices(out List<DeviceInfo> foundDevices,
        Func<string, bool> isFwuEnabled)
    {
      // Full scan under deviceScanLock. It enumerates HID devices, skips those isFwuEnabled
      // reports as updating, and sends GET_HS_INFO to all of them. It then waits for every reply,
      // closes the HID handles and filters by brand if needed. The lock keeps the static
      // DeviceInfoList and DeviceInfoEventArray to one scan at a time.
      logger.Trace("Entering function FindCompatibleDevices");

      lock (deviceScanLock)
      {
        foundDevices = new List<DeviceInfo>();

        // device with update in progress must be ignored
        List<HsHidDevice> foundHsHidDevices =
            HsHidMonitor.FindCompatibleHidDevices().Where(d => isFwuEnabled(d.serialNumber) == false).ToList();

        foreach (HsHidDevice foundHsHidDevice in foundHsHidDevices)
        {
          var deviceInfo = new DeviceInfo();
          deviceInfo.DeviceType = foundHsHidDevice.DevType;
          deviceInfo.SerialNumber = foundHsHidDevice.serialNumber;
          deviceInfo.DevicePath = foundHsHidDevice.devicePath;
          foundDevices.Add(deviceInfo);
          logger.Debug("Found device: Type={0}, Serial number={1}", deviceInfo.DeviceType, deviceInfo.SerialNumber);
        }

        // Returns before touching the static lists, so when nothing is found, DeviceInfoList keeps
        // its previous content.
        if (foundDevices.Count == 0)
        {
          return UsbCfgApiStatusType.NO_COMPATIBLE_DEVICES;
        }

        // DeviceInfoList and foundDevices are the same list object here, so DeviceScanOnMail fills
        // the objects the caller receives. The brand filter later builds a new list, which leaves
        // DeviceInfoList holding every device.
        DeviceInfoList = foundDevices;
        DeviceInfoEventArray = new ManualResetEvent[foundDevices.Count];

        for (int i = 0; i < foundDevices.Count; i++)
        {
          // One unsignalled event per device, in the same order as foundDevices.
          DeviceInfoEventArray[i] = new ManualResetEvent(false);
        }

        // Iterate over the device info objects and ask each one for a device type and serial number

        // 1: Send a request for DeviceInfo over USB to all the devices
        int devIndex = 0;
        // devIndex is each device's position in DeviceInfoList and DeviceInfoEventArray. Sends go
        // out back to back, and their statuses are not checked.
        foreach (var deviceInfo in foundDevices)
        {
          HsDeviceScanSelectDevice(deviceInfo, devIndex, foundHsHidDevices);
          devIndex++;
        }

        // 2: Wait for all responses so we know what is connected
        WaitForAllDeviceResponses();

        // Closed only after the wait, so replies can still arrive during it. The brand check below
        // asks the native layer by serial number only.
        foreach (HsHidDevice foundHidDevice in foundHsHidDevices)
        {
          foundHidDevice.Close();
        }

        // When not every brand is allowed, a device stays only if its MMI and SYS provider codes
        // pass HsBrandSettings.IsCompatible. An empty filtered list still returns SUCCESS.
        if (!HsBrandSettings.AllAllowed)
        {
          // 3: Select devices to display
          foundDevices = foundDevices.Where(d =>
          {
            var mmi = HsConfiguration_GetMmiProvider(d.SerialNumber);
            var sys = HsConfiguration_GetSysProvider(d.SerialNumber);
            logger.Trace("HsConfiguration.FindCompatibleDevices: serial={0}, mmi={1}, sys={2}", d.SerialNumber, mmi, sys);
            return HsBrandSettings.IsCompatible(mmi, sys);
          }).ToList();
        }

        logger.Trace("Leaving function FindCompatibleDevices, returning SUCCESS");

        return UsbCfgApiStatusType.SUCCESS;
      }
    }

    /// <summary>
    /// Gets the headset device information.
    /// </summary>
    /// <param name="deviceInfo">The device information found from scan (see method <see cref="FindCompatibleDevices"/>).</param>
    /// <returns>UsbCfgApiStatus</returns>
    public UsbCfgApiStatusType GetHeadsetDeviceInfo(out DeviceInfo deviceInfo)
    {
      // Reads fresh device info for SelectedDevice. The GET_HS_INFO lock is held for the whole
      // call, including the wait for a selected device, so GET_HS_INFO sends from other threads
      // block meanwhile.
      logger.Trace("Function enter");

      lock (deviceEventLock[(int)UsbCfgApiCmdType.GET_HS_INFO])
      {
        int count = 0;
        // The loop polls up to 15 times, one second apart, so it blocks for at most about 15 s
        // while another thread finishes selecting a device. If SelectedDevice is still null
        // afterwards, CANNOT_FIND_DEVICE is returned with an empty deviceInfo.
        while (SelectedDevice == null && count < 15)
        {
          count++;
          logger.Debug("SelectedDevice is null, wait 1 second (try num {0})", count);
          Thread.Sleep(1000);
        }

        // deviceInfo is an out parameter, so it is assigned before the first return; the language
        // requires it on every return path.
        deviceInfo = new DeviceInfo();
        if (SelectedDevice == null)
        {
          return UsbCfgApiStatusType.CANNOT_FIND_DEVICE;
        }
        deviceInfo.DeviceType = SelectedDevice.DevType;
        deviceInfo.SerialNumber = SelectedDevice.serialNumber;
        deviceInfo.DevicePath = SelectedDevice.devicePath;
        logger.Debug("Device: Type={0}, Serial number={1}", deviceInfo.DeviceType, deviceInfo.SerialNumber);

        // A fresh GET_HS_INFO round trip runs before reading, so FillDeviceInfo sees values from
        // this reply.
        UsbCfgApiStatusType retVal = HsConfiguration_SendGetHsInfoInd();
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Trace("Leaving function, returning Status = " + retVal.ToString());
          return retVal;
        }

        FillDeviceInfo(deviceInfo, SelectedDevice.serialNumber);
        logger.Trace("Leaving function, returning SUCCESS");
        return UsbCfgApiStatusType.SUCCESS;
      }
    }

    /// <summary>
    /// Gets the EHS (enhanced headset systems) configuration from device.
    /// </summary>
    /// <returns>UsbCfgApiStatus</returns>
    public UsbCfgApiStatusType HsConfiguration_GetEhsInfo()
    {
      // Sends GET_EHS_INFO only for two wired device types. Any other type returns SUCCESS without
      // sending.
      logger.Trace("Entering function HsConfiguration_GetEhsInfo");

      UsbCfgApiStatusType retVal = UsbCfgApiStatusType.SUCCESS;
      ConfDeviceType wiredDeviceType = HsConfiguration_GetConnectedWiredType(SelectedDevice.serialNumber);

      if (wiredDeviceType == ConfDeviceType.ALVOVIK_7431 ||
          wiredDeviceType == ConfDeviceType.ALVOVIK_7451)
      {
        logger.Debug("Sending GET_EHS_INFO");
        retVal = HsConfiguration_SendGetEhsConfigInfoInd();
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Warn("Sending GET_EHS_INFO failed");
          return retVal;
        }
      }
      logger.Trace("Leaving function HsConfiguration_GetEhsInfo, returning Status = " + retVal.ToString());

      return retVal;
    }

    /// <summary>
    /// Selects the headset for configuring.
    /// </summary>
    /// <param name="Device">the selected headset.</param>
    /// <returns>StatusCode</returns>
    public UsbCfgApiStatusType HsSelectDevice(DeviceInfo Device)
    {
      // Selects a device in this order: SelectDevice, attach OnCfgMail, register the native log
      // callback, then send GET_HS_INFO and wait. The handler must be attached before the send, or
      // the reply would not be decoded and the wait would time out.
      logger.Trace("Entering function HsSelectDevice");

      UsbCfgApiStatusType retVal = SelectDevice(Device);
      if (retVal != UsbCfgApiStatusType.SUCCESS)
      {
        logger.Trace("Leaving function HsSelectDevice, returning Status = " + retVal.ToString());
        return retVal;
      }

      // From here on, every mail from SelectedDevice goes through OnCfgMail and the per-command
      // events.
      SelectedDevice.MailReceivedEvent += OnCfgMail;

      logger.Trace("Using device with serial number: {0}", SelectedDevice.serialNumber);

      SetLogCallBackFunction(SelectedDevice.serialNumber, logCallback);

      logger.Debug("Sending GET_HS_INFO");
      retVal = HsConfiguration_SendGetHsInfoInd();
      logger.Trace("Leaving function HsSelectDevice, returning Status = " + retVal.ToString());
      return retVal;
    }

    public static UsbCfgApiStatusType HsDeviceScanSelectDevice(DeviceInfo Device, int deviceIndex,
        List<HsHidDevice> FoundHsHidDevices)
    {
      // Selects a scan device by index, attaches DeviceScanOnMail and sends GET_HS_INFO without
      // waiting. FindCompatibleDevices does the waiting for all devices together.
      logger.Trace("Entering function HsDeviceScanSelectDevice: deviceIndex = " + deviceIndex.ToString());

      UsbCfgApiStatusType retVal = DeviceScanSelectDevice(Device, deviceIndex, FoundHsHidDevices);
      if (retVal != UsbCfgApiStatusType.SUCCESS)
      {
        logger.Trace("Leaving function HsDeviceScanSelectDevice, returning Status = " + retVal.ToString());
        return retVal;
      }

      try
      {
        // Detaching first keeps the handler attached only once when the same HID device object is
        // scanned again, so a reply is not handled twice.
        SelectedScanDevice.MailReceivedEvent -= DeviceScanOnMail;
      }
      catch (Exception)
      {
        /* It shouldn't there before subscribed, no reason to check if null */ 
      }
      SelectedScanDevice.MailReceivedEvent += DeviceScanOnMail;
      logger.Trace("Leaving function HsDeviceScanSelectDevice, Sending GetHsInfoInd");

      return SendDeviceScanGetHsInfo();
    }

    /// <summary>
    ///    This readonly property returns MMI brand code.
    ///    MMI brand code defines the brand (color+logo) of the Headset.
    /// </summary>
    public static uint HsConfiguration_GetMmiProvider(string serialNumber)
    {
      // Raw provider code with no range check. FindCompatibleDevices passes it straight to
      // HsBrandSettings.IsCompatible.
      return HsConfigurationCpp_GetDeviceInfo(serialNumber, logCallback, ConfDeviceInfoType.MMI_PROVIDER);
    }

    /// <summary>
    ///    This readonly property returns SYS brand code.
    ///    SYS brand code defines the brand (settings) of the Headset.
    /// </summary>
    public static uint HsConfiguration_GetSysProvider(string serialNumber)
    {
      // Same as the MMI call, but for the SYS_PROVIDER item.
      return HsConfigurationCpp_GetDeviceInfo(serialNumber, logCallback, ConfDeviceInfoType.SYS_PROVIDER);
    }

    /// <summary>
    /// Gets a value indicating whether the headset battery is charging at the moment.
    /// </summary>
    /// <value>
    /// Returns TRUE if the headset battery is charging, otherwise FALSE.
    /// Returns NULL if not supported.
    /// </value>
    public static bool? HsConfiguration_BatteryCharging(string serialNumber)
    {
      uint value = HsConfigurationCpp_GetDeviceInfo(
          serialNumber, logCallback, ConfDeviceInfoType.BATTERY_CHARGING);

      // 0 maps to false, 1 to true, and any value of 2 or more to null. Example: 1 gives true and
      // 7 gives null.
      if (value < 2)
        return (Convert.ToBoolean(value));
      else
        return null;
    }

    /// <summary>
    /// Gets the headset battery level.
    /// </summary>
    /// <returns>battery level, or null if not available</returns>
    public static ConfBatteryStatusType? HsConfiguration_BatteryLevel(string serialNumber)
    {
      ConfBatteryStatusType? retVal = null;
      uint battLevel = HsConfigurationCpp_GetDeviceInfo(
          serialNumber, logCallback, ConfDeviceInfoType.BATTERY_LEVEL);
      // Both tests must pass. The first checks only the low byte, and the second checks the full
      // 32-bit value against MAX. Any other value gives null.
      if (Enum.IsDefined(typeof(ConfBatteryStatusType), (byte)battLevel) && battLevel < (uint)ConfBatteryStatusType.MAX)
      {
        retVal = (ConfBatteryStatusType)battLevel;
      }

      return retVal;
    }

    /// <summary>
    /// Gets the headset device type.
    /// </summary>
    public static ConfDeviceType HsConfiguration_GetConnectedWiredType(string serialNumber)
    {
      ConfDeviceType retVal = ConfDeviceType.UNKNOWN;

      uint dtype = HsConfigurationCpp_GetDeviceInfo(
          serialNumber, logCallback, ConfDeviceInfoType.DEVICE_TYPE_WIRED);
      // Only the low byte is checked against the enum. An undefined value gives UNKNOWN, which the
      // config read and write methods turn into NO_COMPATIBLE_DEVICES.
      if (Enum.IsDefined(typeof(ConfDeviceType), (byte)dtype))
      {
        retVal = (ConfDeviceType)dtype;
      }

      return retVal;
    }

    public static ConfDeviceType HsConfiguration_GetConnectedWirelessType(string serialNumber)
    {
      ConfDeviceType retVal = ConfDeviceType.UNKNOWN;

      uint dtype = HsConfigurationCpp_GetDeviceInfo(
          serialNumber, logCallback, ConfDeviceInfoType.DEVICE_TYPE_WIRELESS);

      // Same check for the wireless part. NO_DEVICE here makes FillDeviceInfo skip the PP fields.
      if (Enum.IsDefined(typeof(ConfDeviceType), (byte)dtype))
      {
        retVal = (ConfDeviceType)dtype;
      }

      return retVal;
    }

    public static ConfSpeakerphoneType HsConfiguration_GetConnectedSpeakerphoneType(string serialNumber)
    {
      ConfSpeakerphoneType retVal = ConfSpeakerphoneType.UNKNOWN;

      uint speakerphoneType = HsConfigurationCpp_GetDeviceInfo(serialNumber, 
        logCallback, ConfDeviceInfoType.SPEAKERPHONE);

      // Same check for the speakerphone item. An undefined value gives UNKNOWN rather than
      // NO_DEVICE.
      if (Enum.IsDefined(typeof(ConfSpeakerphoneType), (byte)speakerphoneType))
      {
        retVal = (ConfSpeakerphoneType)speakerphoneType;
      }
      return retVal;
    }

    public uint HsConfiguration_GetNoSupportedVPs()
    {
      // Count of supported language ids reported for SelectedDevice.
      // HsConfiguration_GetVoicePromptLanguage treats 0 as not supported.
      return HsConfigurationCpp_GetDeviceInfo(SelectedDevice.serialNumber, logCallback, ConfDeviceInfoType.NO_LANGUAGE_IDS);
    }

    /// <summary>
    /// Get the list of supported voice prompt languages, default info that is in headset.
    /// </summary>
    /// <param name="langIds">parameter that will be filled with supported voice prompts.</param>
    /// <returns>UsbCfgApiStatusType</returns>
    public UsbCfgApiStatusType HsConfiguration_GetSupportedVPs(out UInt16[] langIds)
    {
      // Reads LANGUAGE_IDENTIFIERS as bytes and reinterprets them as 16-bit ids in machine byte
      // order. On the size and read failures langIds is empty, and a size of 0 returns WRONG_SIZE.
      logger.Trace("Entering function HsConfiguration_GetSupportedVPs");

      ConfDeviceInfoType id = ConfDeviceInfoType.LANGUAGE_IDENTIFIERS;
      UsbCfgApiStatusType err;
      string errorText = "Not possible to get supported voice prompts - ";
      UInt16 size = 0;

      err = HsConfiguration_GetDeviceInfoArraySize(SelectedDevice.serialNumber, id, ref size);
      if (err != UsbCfgApiStatusType.SUCCESS)
      {
        langIds = new UInt16[0];
        logger.Error(errorText + "id={0}. Get setting array size error, status={1}", id, err);
        return err;
      }

      if (size == 0)
      {
        langIds = new UInt16[0];
        logger.Warn("Invalid size received for setting {0}", id);
        return UsbCfgApiStatusType.WRONG_SIZE;
      }

      byte[] langIdsArray;
      err = HsConfiguration_GetDeviceInfoArraySetting(SelectedDevice.serialNumber, id, out langIdsArray, size);
      if (err != UsbCfgApiStatusType.SUCCESS)
      {
        langIds = new UInt16[0];
        logger.Error(errorText + "id={0}. Get setting array error, status={1}", id, err);
        return err;
      }

      // Example: size 6 gives three ids, from bytes 0-1, 2-3 and 4-5. An odd size such as 5 gives
      // an array of 2 ids (4 bytes); the 5-byte BlockCopy then throws, and VP_LANGUAGE_MAP_INVALID
      // is returned with langIds left at length 2.
      langIds = new UInt16[size / 2];
      try
      {
        Buffer.BlockCopy(langIdsArray, 0, langIds, 0, size);
      }
      catch (Exception ex)
      {
        err = UsbCfgApiStatusType.VP_LANGUAGE_MAP_INVALID;
        logger.Error(ex, errorText + "id={0}. Convert byte array error, status={1}", id, err);
        return err;
      }
      logger.Trace("Leaving function HsConfiguration_GetSupportedVPs, returning SUCCESS");
      return UsbCfgApiStatusType.SUCCESS;
    }

    public UsbCfgApiStatusType HsConfiguration_GetLanguageIdsFromDevice()
    {
      logger.Trace("Entering function HsConfiguration_GetLanguageIdsFromDevice");

      // The MAX start value is always overwritten by the GET_LANGUAGE_IDS round trip.
      UsbCfgApiStatusType retVal = UsbCfgApiStatusType.MAX;
      retVal = HsConfiguration_SendGetLanguageIdsInd();
      if (retVal != UsbCfgApiStatusType.SUCCESS)
      {
        logger.Warn("Sending GET_LANGUAGE_IDS failed");
        return retVal;
      }

      logger.Trace("Leaving function HsConfiguration_GetLanguageIdsFromDevice, returning Status = " + retVal.ToString());

      return retVal;
    }

    /// <summary>
    /// Get the type of Products combobox, as defined in CR 227002
    /// </summary>
    /// <returns>ConfDeviceType</returns>
    static public ConfDeviceType HsConfiguration_GetSmartReleaseComboboxType(string serialNumber)
    {
      // The raw value is cast without a range check. FillDeviceInfo compares it with the wired
      // type to decide whether to read the smart-release headset type.
      uint comboboxType = HsConfigurationCpp_GetDeviceInfo(serialNumber, logCallback,
        ConfDeviceInfoType.SR_COMBO_BOX);
      return (ConfDeviceType)comboboxType;
    }

    /// <summary>
    /// Get the device type that should be detected by cti application for smart release
    /// </summary>
    /// <returns>ConfSrHsType</returns>
    static public ConfSrHsType HsConfiguration_GetSmartReleaseHeadsetType(string serialNumber)
    {
      uint headsetType = HsConfigurationCpp_GetDeviceInfo(serialNumber, logCallback,
        ConfDeviceInfoType.SR_HEADSET);

      // Cast without a range check, so an unknown raw value becomes an unnamed ConfSrHsType value.
      return (ConfSrHsType)headsetType;
    }

    /// <summary>
    /// Gets the configuration from device.
    /// </summary>
    /// <returns>UsbCfgApiStatusType</returns>
    public UsbCfgApiStatusType HsConfiguration_GetConfigFromDevice()
    {
      // Reads the config in up to two round trips: one chosen by the wired type, then
      // GET_72xx_CONFIG if the wireless type is one of those listed. Unlisted wired types skip the
      // first step, and retVal stays MAX. With no listed wireless type either, MAX is what the
      // method returns.
      logger.Trace("Entering function HsConfiguration_GetConfigFromDevice");

      UsbCfgApiStatusType retVal = UsbCfgApiStatusType.MAX;
      ConfDeviceType deviceType = HsConfiguration_GetConnectedWiredType(SelectedDevice.serialNumber);

      switch (deviceType)
      {
        case ConfDeviceType.ALVOVIK_7113:
        case ConfDeviceType.ALVOVIK_7114:
        case ConfDeviceType.ALVOVIK_7133:
        case ConfDeviceType.ALVOVIK_7134:
        case ConfDeviceType.ALVOVIK_7143:
        case ConfDeviceType.ALVOVIK_7144:
        case ConfDeviceType.ALVOVIK_7153:
        case ConfDeviceType.ALVOVIK_7116:
        case ConfDeviceType.ALVOVIK_7136:
        case ConfDeviceType.ALVOVIK_7146:
          retVal = HsConfiguration_SendGet71xxConfigInd();
          if (retVal != UsbCfgApiStatusType.SUCCESS)
          {
            logger.Trace("Leaving function HsConfiguration_GetConfigFromDevice, returning Status = " + retVal.ToString());

            return retVal;
          }
          break;
        case ConfDeviceType.ALVOVIK_7251:
        case ConfDeviceType.ALVOVIK_7252:
        case ConfDeviceType.ALVOVIK_7254:
          retVal = HsConfiguration_SendGet72xxConfigInd();
          if (retVal != UsbCfgApiStatusType.SUCCESS)
          {
            logger.Trace("Leaving function HsConfiguration_GetConfigFromDevice, returning Status = " + retVal.ToString());

            return retVal;
          }
          break;
        //Added for support of 7401/7403 headsets
        case ConfDeviceType.ALVOVIK_7431:
        case ConfDeviceType.ALVOVIK_7441:
        case ConfDeviceType.ALVOVIK_7451:
        case ConfDeviceType.ALVOVIK_7452:
        case ConfDeviceType.ALVOVIK_3740:
        case ConfDeviceType.ALVOVIK_3741:
        case ConfDeviceType.ALVOVIK_3740PP:
        case ConfDeviceType.ALVOVIK_3741PP:
          retVal = HsConfiguration_SendGet74xxConfigInd();
          if (retVal != UsbCfgApiStatusType.SUCCESS)
          {
            logger.Trace("Leaving function HsConfiguration_GetConfigFromDevice, returning Status = " + retVal.ToString());

            return retVal;
          }
          break;
        case ConfDeviceType.UNKNOWN:
        // UNKNOWN and NO_DEVICE end the method at once, before the wireless check runs.
        case ConfDeviceType.NO_DEVICE:
          /* To keep backwards compatibility with behavior of
           * HsCompatibilityCheckLib.dll
           */
          return UsbCfgApiStatusType.NO_COMPATIBLE_DEVICES;
        default:
          break;
      }

      deviceType = HsConfiguration_GetConnectedWirelessType(SelectedDevice.serialNumber);
      if ((deviceType == ConfDeviceType.ALVOVIK_7254) ||
          (deviceType == ConfDeviceType.ALVOVIK_7852) ||
          (deviceType == ConfDeviceType.ALVOVIK_7851) ||
          (deviceType == ConfDeviceType.ALVOVIK_7411) ||
          (deviceType == ConfDeviceType.ALVOVIK_7412) ||
          (deviceType == ConfDeviceType.ALVOVIK_7431PP) ||
          (deviceType == ConfDeviceType.ALVOVIK_7441PP))
      {
        // A timeout on the wireless read is ignored, and the earlier status is restored. Example:
        // wired read SUCCESS and wireless read TIMEOUT gives SUCCESS. An unlisted wired type (MAX)
        // with a wireless TIMEOUT gives MAX.
        var tmpStatus = retVal;
        retVal = HsConfiguration_SendGet72xxConfigInd();
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          if (retVal == UsbCfgApiStatusType.TIMEOUT)
          {
            logger.Trace("Ignoring TIMEOUT status for wireless headset");
            retVal = tmpStatus;
          }
          else
          {
            logger.Trace("Leaving function HsConfiguration_GetConfigFromDevice, returning Status = " + retVal.ToString());
            return retVal;
          }
        }
      }
      logger.Trace("Leaving function HsConfiguration_GetConfigFromDevice, returning Status = " + retVal.ToString());

      return retVal;
    }

    /// <summary>
    /// Sends the configuration to device.
    /// </summary>
    /// <returns>UsbCfgApiStatusType</returns>
    public UsbCfgApiStatusType HsConfiguration_SendConfigToDevice()
    {
      // Write counterpart of the config read: a SET round trip chosen by wired type, then
      // SET_72xx_CONFIG for the listed wireless types. Unlike the read, a wireless timeout is
      // returned as an error, and unlisted wired types end in SUCCESS. Two PP-suffixed wired types
      // that the read routes to GET_74xx take the default branch here.
      logger.Trace("Entering function HsConfiguration_SendConfigToDevice");

      UsbCfgApiStatusType retVal = UsbCfgApiStatusType.MAX;
      ConfDeviceType deviceType = HsConfiguration_GetConnectedWiredType(SelectedDevice.serialNumber);

      switch (deviceType)
      {
        case ConfDeviceType.ALVOVIK_7113:
        case ConfDeviceType.ALVOVIK_7114:
        case ConfDeviceType.ALVOVIK_7133:
        case ConfDeviceType.ALVOVIK_7134:
        case ConfDeviceType.ALVOVIK_7143:
        case ConfDeviceType.ALVOVIK_7144:
        case ConfDeviceType.ALVOVIK_7153:
        case ConfDeviceType.ALVOVIK_7116:
        case ConfDeviceType.ALVOVIK_7136:
        case ConfDeviceType.ALVOVIK_7146:
          retVal = HsConfiguration_SendSet71xxConfigInd();
          if (retVal != UsbCfgApiStatusType.SUCCESS)
          {
            logger.Trace("Leaving function HsConfiguration_SendConfigToDevice, returning Status = " + retVal.ToString());

            return retVal;
          }
          break;
        case ConfDeviceType.ALVOVIK_7251:
        case ConfDeviceType.ALVOVIK_7252:
        case ConfDeviceType.ALVOVIK_7254:
          retVal = HsConfiguration_SendSet72xxConfigInd();
          if (retVal != UsbCfgApiStatusType.SUCCESS)
          {
            logger.Trace("Leaving function HsConfiguration_SendConfigToDevice, returning Status = " + retVal.ToString());

            return retVal;
          }
          break;
        //Added for support of 7401/7403 headsets
        case ConfDeviceType.ALVOVIK_7431:
        case ConfDeviceType.ALVOVIK_7441:
        case ConfDeviceType.ALVOVIK_7451:
        case ConfDeviceType.ALVOVIK_7452:
        case ConfDeviceType.ALVOVIK_3740:
        case ConfDeviceType.ALVOVIK_3741:
          retVal = HsConfiguration_SendSet74xxConfigInd();
          if (retVal != UsbCfgApiStatusType.SUCCESS)
          {
            logger.Trace("Leaving function HsConfiguration_SendConfigToDevice, returning Status = " + retVal.ToString());

            return retVal;
          }
          break;
        case ConfDeviceType.UNKNOWN:
        case ConfDeviceType.NO_DEVICE:
          return UsbCfgApiStatusType.NO_COMPATIBLE_DEVICES;
        default:
          break;
      }

      deviceType = HsConfiguration_GetConnectedWirelessType(SelectedDevice.serialNumber);
      if ((deviceType == ConfDeviceType.ALVOVIK_7254) ||
          (deviceType == ConfDeviceType.ALVOVIK_7852) ||
          (deviceType == ConfDeviceType.ALVOVIK_7851) ||
          (deviceType == ConfDeviceType.ALVOVIK_7411) ||
          (deviceType == ConfDeviceType.ALVOVIK_7412) ||
          (deviceType == ConfDeviceType.ALVOVIK_7431PP) ||
          (deviceType == ConfDeviceType.ALVOVIK_7441PP))
      {
        retVal = HsConfiguration_SendSet72xxConfigInd();
        if (retVal != UsbCfgApiStatusType.SUCCESS)
        {
          logger.Trace("Leaving function HsConfiguration_SendConfigToDevice, returning Status = " + retVal.ToString());

          return retVal;
        }
      }
      logger.Trace("Leaving function HsConfiguration_SendConfigToDevice, returning SUCCESS");

      return UsbCfgApiStatusType.SUCCESS;
    }

    /// <summary>
    /// Factory reset
    /// </summary>
    /// <returns>definition for status type</returns>
    public UsbCfgApiStatusType HsConfiguration_FactoryReset()
    {
      logger.Trace("Entering function HsConfiguration_FactoryReset");

      // Both branches return the FACTORY_DEFAULT status; the failure branch only skips the trace.
      UsbCfgApiStatusType retVal = HsConfiguration_SendFactoryDefaultInd();
      if (retVal != UsbCfgApiStatusType.SUCCESS)
        return retVal;

      logger.Trace("Leaving function HsConfiguration_FactoryReset, returning RetVal = " + retVal.ToString());

      return retVal;
    }

    /// <summary>
    /// Clears all headset registrations 
    /// </summary>
    /// <returns>UsbCfgApiStatusType</returns>
    public UsbCfgApiStatusType HsConfiguration_ClearRegistrations()
    {
      logger.Trace("Entering function HsConfiguration_ClearRegistrations");

      // Returns the CLEAR_REGISTRATIONS round-trip status, TIMEOUT included.
      UsbCfgApiStatusType retVal = HsConfiguration_SendClearRegistrationInd();
      if (retVal != UsbCfgApiStatusType.SUCCESS)
        return retVal;

      logger.Trace("Leaving function HsConfiguration_ClearRegistrations, returning RetVal = " + retVal.ToString());

      return retVal;
    }

    /// <summary>
    /// Sets the current date and time to a headset
    /// </summary>
    /// <returns>UsbCfgApiStatusType</returns>
    public UsbCfgApiStatusType HsConfiguration_SetTimeDate()
    {
      logger.Trace("Entering function HsConfiguration_SetTimeDateInd");

      // HandleResMails also calls this method when the device asks for a time sync, and only logs
      // a failure there.
      UsbCfgApiStatusType retVal = HsConfiguration_SetTimeDateInd();
      if (retVal != UsbCfgApiStatusType.SUCCESS)
        return retVal;

      logger.Trace("Leaving function HsConfiguration_SetTimeDateInd, returning RetVal = " + retVal.ToString());

      return retVal;
    }

    /// <summary>
    /// Save the current tool info
    /// </summary>
    /// <returns>UsbCfgApiStatusType</returns>
    public UsbCfgApiStatusType HsConfiguration_SaveToolInfo()
    {
      logger.Trace("Entering function HsConfiguration_SaveToolInfo");
      // Uses the version of the entry assembly, the running program, not of this library. Its four
      // parts go to the native side with 0 for the OS argument. No mail is written here.
      Version version = Assembly.GetEntryAssembly().GetName().Version;
      UsbCfgApiStatusType retVal = HsConfigurationCpp_SaveToolInfo(SelectedDevice.serialNumber,
        logCallback, version.Major, version.Minor, version.Build, version.Revision, 0);
      if (retVal != UsbCfgApiStatusType.SUCCESS)
        return retVal;

      logger.Trace("Leaving function HsConfiguration_SaveToolInfo, returning RetVal = " + retVal.ToString());

      return retVal;
    }

    /// <summary>
    /// Set the current tool info
    /// </summary>
    /// <returns>UsbCfgApiStatusType</returns>
    public UsbCfgApiStatusType HsConfiguration_SetToolInfo()
    {
      logger.Trace("Entering function HsConfiguration_SetToolInfoInd");

      // Returns the SET_TOOL_INFO round-trip status.
      UsbCfgApiStatusType retVal = HsConfiguration_SetToolInfoInd();
      if (retVal != UsbCfgApiStatusType.SUCCESS)
        return retVal;

      logger.Trace("Leaving function HsConfiguration_SetToolInfoInd, returning RetVal = " + retVal.ToString());

      return retVal;
    }

    /// <summary>
    /// Restart device
    /// </summary>
    /// <returns>UsbCfgApiStatusType</returns>
    public UsbCfgApiStatusType HsConfiguration_RestartDevice()
    {
      logger.Trace("Entering function HsConfiguration_RestartDevice");

      // On failure SelectedDevice is closed if there is one. On success it stays open.
      UsbCfgApiStatusType retVal = UsbCfgApiStatusType.COMMAND_UNSUCCESSFULL;
      retVal = HsConfiguration_SendRestartInd();
      if (retVal != UsbCfgApiStatusType.SUCCESS)
      {
        if (SelectedDevice != null)
        {
          SelectedDevice.Close();
        }
        logger.Trace("Leaving function HsConfiguration_RestartDevice, returning RetVal = " + retVal.ToString());
        return retVal;
      }

      logger.Trace("Leaving function HsConfiguration_RestartDevice, returning RetVal = " + retVal.ToString());

      return retVal;
    }

    /// <summary>
    /// Sends a test started indication to the device
    /// </summary>
    /// <returns> UsbCfgApiStatusType </returns>
    public UsbCfgApiStatusType HsConfiguration_SendToolStartedInd()
    {
      logger.Trace("Entering function HsConfiguration_SendToolStartedInd");

      UsbCfgApiStatusType retVal = UsbCfgApiStatusType.SUCCESS;
      // Sent without a lock or a wait, so the method returns as soon as the write is done. A reply
      // goes to HandleResMails' default branch, which sets an event nobody is waiting on.
      UsbCfgApiCmdType cmd = UsbCfgApiCmdType.PC_TOOL_STARTED;

      retVal = HsConfiguration_SendCommandIndication(cmd);

      logger.Trace("Leave function: RetVal = " + retVal.ToString());
      return retVal;
    }
    #endregion
  }
}
