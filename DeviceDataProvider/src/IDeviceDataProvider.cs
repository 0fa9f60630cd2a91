/*
 * Declares the contract for listing devices, reading and writing their settings, running firmware
 * updates and driving call control. It also declares events for config messages, call control,
 * headset status, and USB insertion and removal. Most methods take a serialKey string, which the
 * listing results or GetSerialKeyFromFriendlyName can supply. Every event argument carries the
 * same key, so a notification can be tied back to a device.
 */
using System.Collections.Generic;

namespace DeviceDataProvider
{
    public delegate void ConfigMessageHandler(object sender, ConfigMessageArgs args);
    public delegate void CallControlMessageHandler(object sender, CallControlMessageArgs args);
    public delegate void UsbDeviceEventHandler(object sender, UsbDeviceEventArgs args);
    public delegate void UpdateHeadsetStatusMessageHandler(object sender, UpdateHeadsetStatusMessageArgs args);
    public interface IDeviceDataProvider
    {
        #region Methods

        List<DeviceLite> GetDevicesLite();

        List<Device> GetDevices();

        Device GetDevice(string serialKey);

        DeviceSettings GetSettings(string serialKey);

        DeviceSettings UpdateSettings(string serialKey, DeviceSettings settings);
        void ClearRegistrations(string serialKey);

        void FactoryReset(string serialKey);

        void Restart(string serialKey);

        /// <summary>
        /// The firmware update calls all take a serialKey, while GetFirmwareInfo takes only a file
        /// path and needs no device.
        /// </summary>
        void StartFirmwareUpdate(string serialKey, string fwuFilePath);

        FirmwareUpdateStatus GetFirmwareUpdateStatus(string serialKey);

        void StopFirmwareUpdate(string serialKey);

        FirmwareInfo GetFirmwareInfo(string fwuFilePath);

        List<string> GetPhoneNames();

        string GetSerialKeyFromFriendlyName(string friendlyName, AudioDeviceType deviceType);

        string GetDefaultAudioDevice(AudioDeviceType deviceType);

        List<int> GetVoicePromptLanguages(string serialKey);

        List<Registration> GetRegistrations(string serialKey);

        void InformHsSetupToolStarted(string serialKey);

        /// <summary>
        /// Each call-control method pairs the device key with a uint callId. CallControlMessageArgs
        /// and UpdateHeadsetStatusMessageArgs carry a callId of the same type.
        /// </summary>
        void RingOn(string serialKey, uint callId);
        void RingOff(string serialKey, uint callId);
        void HookOn(string serialKey, uint callId);
        void HookOff(string serialKey, uint callId);
        void MuteOn(string serialKey, uint callId);
        void MuteOff(string serialKey, uint callId);
        void Hold(string serialKey, uint callId);
        void Unhold(string serialKey, uint callId);

        #endregion

        #region Events

        event ConfigMessageHandler OnConfigMessage;
        event CallControlMessageHandler OnCallControlMessage;
        event UpdateHeadsetStatusMessageHandler OnUpdateHeadsetStatusMessage;
        /// <summary>
        /// Insertion and removal share one delegate and one argument type, so a handler learns
        /// which one happened only from the event it is attached to.
        /// </summary>
        event UsbDeviceEventHandler OnDeviceInserted;
        event UsbDeviceEventHandler OnDeviceRemoved;

        #endregion
    }
}
