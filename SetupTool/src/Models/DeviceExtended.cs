using DeviceDataProvider;
using Newtonsoft.Json;
using SetupTool.Helpers;
using SetupTool.Updates;
using System;

namespace SetupTool.Models
{
    /// <summary>
    /// This class represent data model, which will be send to UI.
    /// It contains info about device and if are available new device FW update and new config from update server.
    /// </summary>
    public class DeviceExtended : Device
    {
        public string NewFirmwareVersionFP { get; set; }
        public string NewFirmwareVersionFPUrl { get; set; }
        public string NewFirmwareVersionPP { get; set; }
        public string NewFirmwareVersionPPUrl { get; set; }
        public ConfigFromUpdateServer ConfigFromServer { get; set; }
        public bool ConfigFromServerIsNew { get; set; }
        public string InCallState { get; set; }

        /// <summary>
        /// True when device update FW was removed from release server, we can't get it and so we can't
        /// do update.
        /// </summary>
        [JsonIgnore]
        public bool FWRemovedFromServer { get; set; }
        public USBStatus UsbStatus { get; set; }
    }

    /// <summary>
    /// One part of device info, which represents device USB status.
    /// </summary>
    public class USBStatus
    {
        /// <summary>
        /// Until a status is assigned, the defaults describe a read error: category HidReadError
        /// with error code 2.
        /// </summary>
        public string Category { get; set; } = "HidReadError";
        public int ErrorCode { get; set; } = 2;
    }

    /// <summary>
    /// This class is device specific, because it works with device info, which is send to UI. (DeviceExtended)
    /// </summary>
    public static class DeviceExtension
    {
        public static DeviceExtended AddUpdateInfo(this Device device)
        {
            // Copies the device into the derived type by a JSON round trip; properties that are
            // null are left out, because the serializer ignores nulls.
            DeviceExtended deviceExtended = JsonHelper.FromJson<DeviceExtended>(JsonHelper.ToJson(device));
            try
            {
                var updateInfo = UpdatesInfoCache.GetFirmwareUpdateInfo(
                    device.modelNameFP, device.serialKeyFP, device.firmwareVersionFP);
                // The new version fields stay null unless the server reports a newer version;
                // Removed is checked only when no newer version is available.
                if (updateInfo.State == VersionState.NewVersionAvailable)
                {
                    deviceExtended.NewFirmwareVersionFP = updateInfo.Version;
                    deviceExtended.NewFirmwareVersionFPUrl = updateInfo.Link;
                }
                else if (updateInfo.Removed)
                {
                    deviceExtended.FWRemovedFromServer = true;
                }

                // The second model is looked up only when the device reports one, and its result
                // can also set FWRemovedFromServer.
                if (!string.IsNullOrEmpty(device.modelNamePP))
                {
                    updateInfo = UpdatesInfoCache.GetFirmwareUpdateInfo(
                        device.modelNamePP, device.serialKeyFP, device.firmwareVersionPP);
                    if (updateInfo.State == VersionState.NewVersionAvailable)
                    {
                        deviceExtended.NewFirmwareVersionPP = updateInfo.Version;
                        deviceExtended.NewFirmwareVersionPPUrl = updateInfo.Link;
                    }
                    else if (updateInfo.Removed)
                    {
                        deviceExtended.FWRemovedFromServer = true;
                    }
                }

                deviceExtended.ConfigFromServer = ConfigsHelper.GetSavedServerConfig(device.serialKeyFP);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            return deviceExtended;
        }

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
