using DeviceDataProvider;
using NLog;
using SetupTool.Helpers;
using SetupTool.Models;
using System;
using System.Collections.Concurrent;
using System.Net;

namespace SetupTool.Updates
{
    /// <summary>
    /// Keeps the last update server answers, so the UI reads them without asking the server again.
    /// A Get asks the server only for what was never asked; a Refresh always asks. A failed request
    /// is kept as FailedToCheck, and as Removed too when the server answered 404.
    /// </summary>
    public static class UpdatesInfoCache
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly ConcurrentDictionary<string, FirmwareUpdateResponse> firmwareInfos = new ConcurrentDictionary<string, FirmwareUpdateResponse>();
        private static AppicationUpdateResponse applicationInfo;

        public static FirmwareUpdateResponse GetFirmwareUpdateInfo(string modelName, string serialKey, string firmwareVersion)
        {
            var key = FirmwareKey(modelName, serialKey, firmwareVersion);
            if (!firmwareInfos.ContainsKey(key))
            {
                RefreshFirmwareUpdateInfo(modelName, serialKey, firmwareVersion, true);
            }
            return firmwareInfos[key];
        }

        public static AppicationUpdateResponse GetApplicationUpdateInfo()
        {
            return applicationInfo ?? Refresh(UpdateChecker.GetApplicationUpdate, i => applicationInfo = i, true);
        }

        /// <summary>
        /// Asks again for the device's base and, when it has one, its headset firmware. Unless
        /// silent, a failed request is thrown after it is kept.
        /// </summary>
        /// <returns>True when an answer differs from the kept one.</returns>
        public static bool RefreshFirmwareUpdateInfo(Device device, bool silent)
        {
            bool changed = RefreshFirmwareUpdateInfo(device.modelNameFP, device.serialKeyFP, device.firmwareVersionFP, silent);
            if (!string.IsNullOrEmpty(device.modelNamePP))
            {
                changed |= RefreshFirmwareUpdateInfo(device.modelNamePP, device.serialKeyFP, device.firmwareVersionPP, silent);
            }
            return changed;
        }

        /// <returns>True when the answer differs from the kept one.</returns>
        public static bool RefreshApplicationUpdateInfo(bool silent)
        {
            var old = applicationInfo;
            return Differs(old, Refresh(UpdateChecker.GetApplicationUpdate, i => applicationInfo = i, silent));
        }

        private static bool RefreshFirmwareUpdateInfo(string modelName, string serialKey, string firmwareVersion, bool silent)
        {
            var key = FirmwareKey(modelName, serialKey, firmwareVersion);
            FirmwareUpdateResponse old;
            firmwareInfos.TryGetValue(key, out old);
            return Differs(old, Refresh(() => UpdateChecker.GetFirmwareUpdate(modelName, serialKey, firmwareVersion), i => firmwareInfos[key] = i, silent));
        }

        private static T Refresh<T>(Func<T> request, Action<T> keep, bool silent) where T : UpdateServerResponse, new()
        {
            try
            {
                T info = request();
                keep(info);
                return info;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Update check failed");
                T info = new T
                {
                    State = VersionState.FailedToCheck,
                    ErrorMessage = ex.Message,
                    Removed = ((ex as WebException)?.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound
                };
                keep(info);
                if (!silent)
                {
                    throw;
                }
                return info;
            }
        }

        private static bool Differs(UpdateServerResponse old, UpdateServerResponse info)
        {
            // Removed is left out of the JSON, so it is compared on its own.
            return old == null || old.Removed != info.Removed || old.ToJson() != info.ToJson();
        }

        private static string FirmwareKey(string modelName, string serialKey, string firmwareVersion)
        {
            return $"{modelName}/{serialKey}/{firmwareVersion}";
        }
    }
}
