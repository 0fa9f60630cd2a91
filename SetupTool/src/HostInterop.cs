using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using CefSharp;
using DeviceDataProvider;
using Newtonsoft.Json;
using NLog;
using SetupTool.CallControl;
using SetupTool.Helpers;
using SetupTool.Models;
using SetupTool.Providers;
using SetupTool.Properties;
using SetupTool.Softphones;
using SetupTool.Updates;

namespace SetupTool
{
    public class HostInterop
    {
        /// <summary>
        /// Returned through ToJson, so the page receives this string in its JSON form.
        /// </summary>
        public const string Success = "Success";

        private static Logger logger = LogManager.GetCurrentClassLogger();

        public event Action<string> OnFirmwareUpdateStarted;
        public event Action<string> OnFirmwareUpdateDone;
        public IDeviceDataProvider DataProvider { get; private set; }

        readonly DeviceStatesList deviceStatesList;
        private readonly IFilesProvider filesProvider;
        readonly SoftphonesList softphonesList;
        readonly Action closeApplication;

        /// <summary>
        /// Only dataProvider is required. OpenFirmwareFile and UpdateSoftphoneState use
        /// filesProvider and softphonesList without a null check, so they need them supplied; a
        /// null there comes back as error JSON from Execute.
        /// </summary>
        public HostInterop(IDeviceDataProvider dataProvider, IFilesProvider filesProvider = default(IFilesProvider), SoftphonesList softphonesList = default(SoftphonesList), DeviceStatesList deviceStatesList = default(DeviceStatesList), Action closeApplication = default(Action))
        {
            DataProvider = dataProvider;
            this.filesProvider = filesProvider;
            this.softphonesList = softphonesList;
            this.deviceStatesList = deviceStatesList;
            this.closeApplication = closeApplication;
        }

        /// <summary>
        /// Gets list of third party licenses used in application
        /// </summary>
        /// <returns>NOTICE content</returns>
        public string GetThirdPartyLicenses()
        {
            // Returned as plain text, not through Execute, so it is not JSON-encoded and errors
            // are not converted. Encoding.Default decodes with the platform's default encoding, so
            // the resource has to be stored in that encoding.
            return Encoding.Default.GetString(Properties.Resources.licenses);
        }

        /// <summary>
        /// Removes device from known devices list
        /// </summary>
        public void RemoveDevice(string serialKey)
        {
            // Does nothing when no state list was supplied.
            deviceStatesList?.Remove(serialKey);
        }

        /// <summary>
        /// Gets the list of devices from all supported USB connected softphones.
        /// </summary>
        /// <returns>Json array with devices info. Format specified in DeviceExtended type description.</returns>
        public string GetDevices()
        {
            return Execute(() =>
            {
                List<Device> devices = DataProvider.GetDevices();
                List<DeviceExtended> devExt = devices.Select(d => d.AddUpdateInfo()).ToList();
                devExt.ForEach(d =>
                               {
                                   logger.Trace("SerialKeyFP: {0}", d.serialKeyFP);

                                   // In-call state is keyed by serialKeyFP; with no
                                   // deviceStatesList supplied, devices come back without
                                   // InCallState.
                                   DeviceMultiCallState state = deviceStatesList?.Get(d.serialKeyFP);
                                   if (state != null)
                                   {
                                       d.InCallState = DeviceStatePresenter.StateToString(state);
                                   }
                               });
                return devExt;
            });
        }

        /// <summary>
        /// Gets single device by serial key
        /// </summary>
        /// <returns>Json with device info. Format specified in DeviceExtended type description</returns>
        public string GetDevice(string serialKey)
        {
            return Execute(() =>
            {
                Device dev = DataProvider.GetDevice(serialKey);
                // AddUpdateInfo yields a DeviceExtended, as GetDevices relies on, which is what
                // makes the cast below valid.
                dev = dev.AddUpdateInfo();
                if (dev == null)
                {
                    logger.Trace("SerialKeyFP: null");
                }
                else
                {
                    logger.Trace("SerialKeyFP: {0}", dev.serialKeyFP);
                }

                // With no device or no state list, InCallState is left unset.
                DeviceMultiCallState state = dev == null ? null : deviceStatesList?.Get(dev.serialKeyFP);
                if (state != null)
                {
                    ((DeviceExtended)dev).InCallState = DeviceStatePresenter.StateToString(state);
                }
                return dev;
            });
        }

        /// <summary>
        /// Updates the firmware update info for certain device.
        /// </summary>
        /// <param name="serialKey">Serial key of a device.</param>
        /// <returns>Function exec success</returns>
        public string CheckFirmwareUpdate(string serialKey)
        {
            return Execute(() =>
            {
                Device dev = DataProvider.GetDevice(serialKey);
                UpdatesInfoCache.RefreshFirmwareUpdateInfo(dev, false);
                return Success;
            });
        }

        /// <summary>
        /// Updates the setup tool update info.
        /// </summary>
        /// <returns>Function exec success</returns>
        public string CheckApplicationUpdate()
        {
            return Execute(() =>
            {
                UpdatesInfoCache.RefreshApplicationUpdateInfo(false);
                return Success;
            });
        }

        /// <summary>
        /// Writes message to log file
        /// </summary>
        /// <param name="logLevel">Log level determines in which type or row in log file to write a message.(Trace, Debug, Info, Warn, Error)</param>
        /// <param name="log">Log text to write in log file.</param>
        /// <returns>Returns success in result of if operation was successfull</returns>
        public string WriteLog(string logLevel, string log)
        {
            try
            {
                // Level names are case-sensitive; any other value writes nothing but still returns
                // Success.
                switch (logLevel)
                {
                    case "Trace":
                        logger.Trace(log);
                        break;
                    case "Debug":
                        logger.Debug(log);
                        break;
                    case "Info":
                        logger.Info(log);
                        break;
                    case "Warn":
                        logger.Warn(log);
                        break;
                    case "Error":
                        logger.Error(log);
                        break;
                }
            }
            catch (Exception)
            {
                // Just miss log type defined if some problems occur.
            }
            // Serialized the same way Execute serializes its results, so the page gets one Success
            // form from every call.
            return Success.ToJson();
        }

        /// <summary>
        /// Updates device settings
        /// </summary>
        /// <param name="serialKey">Device serial key to update settings.</param>
        /// <param name="settingsJson">Device settings from GetSettings call format.</param>
        /// <returns>Updated device settings</returns>
        public string UpdateSettings(string serialKey, string settingsJson)
        {
            return Execute(() =>
            {
                DeviceSettings settings = settingsJson.FromJson<DeviceSettings>();

                DeviceSettings resSettings = DataProvider.UpdateSettings(serialKey, settings);
                return resSettings;
            });
        }

        /// <summary>
        /// Restarts device
        /// </summary>
        /// <param name="serialKey">Device serial key to restart.</param>        
        /// <returns>Function exec success</returns>
        public string Restart(string serialKey)
        {
            return Execute(() =>
            {
                DataProvider.Restart(serialKey);
                // The reply is held back one second after the restart request, on the calling
                // thread.
                Thread.Sleep(1000);
                return Success;
            });
        }

        /// <summary>
        /// Resets device to factory defaults
        /// </summary>
        /// <param name="serialKey">Device serial key to factory reset.</param>        
        /// <returns>Function exec success</returns>
        public string FactoryReset(string serialKey)
        {
            return Execute(() =>
            {
                DataProvider.FactoryReset(serialKey);
                // after factory reset config files are also blown away, so we need to clear the served config
                // files and metadata
                ConfigsHelper.ClearServerConfig(serialKey);
                return Success;
            });
        }

        /// <summary>
        /// Removes all device registrations
        /// </summary>
        /// <param name="serialKey">Device serial key to clear all device registrations.</param>        
        /// <returns>Function exec success</returns>
        public string ClearRegistrations(string serialKey)
        {
            return Execute(() =>
            {
                DataProvider.ClearRegistrations(serialKey);
                return Success;
            });
        }

        /// <summary>
        /// Runs file open file dialog.
        /// </summary>
        /// <returns>Returns null if file is not selected, and json with file information in other case, wih format: 
        /// {fileName:string, size:long, path:string, buildTime:string, deviceId:string, modelName:string}</returns>
        public string OpenFirmwareFile()
        {
            return Execute(() =>
            {
                // Null when no file is chosen or the provider returns no firmware info; Execute
                // then serializes null.
                string path = filesProvider.Open();
                if (!String.IsNullOrEmpty(path))
                {
                    FirmwareInfo fInfo = DataProvider.GetFirmwareInfo(path);
                    if (fInfo != null)
                    {
                        FileInfo info = new FileInfo(path);
                        return new
                        {
                            fileName = info.Name,
                            size = info.Length,
                            path = path,
                            buildTime = fInfo.buildTime,
                            deviceId = fInfo.deviceId,
                            modelName = fInfo.modelName
                        };
                    }
                }

                return null;
            });
        }

        /// <summary>
        /// Gets device settings by serial key
        /// </summary>
        /// <param name="serialKey">Device serial key to get settings by.</param>
        /// <returns>Json with device settings in GetSetting format.</returns>
        public string GetSettings(string serialKey)
        {
            return Execute(() =>
            {
                DeviceSettings ds = DataProvider.GetSettings(serialKey);

                return ds.AddExtendedInfo(serialKey, DataProvider);
            });
        }

        /// <summary>
        /// Gets device registrations by serial key
        /// </summary>
        /// <param name="serialKey">Device serial key to get registrations by.</param>
        /// <returns>List of json objects in format:
        /// [{line:int:, enabled:boolean, number:string, registrarAddress:string, displayName:string, userId:string, userPassword: string}]</returns>
        public string GetRegistrations(string serialKey)
        {
            return Execute(() => DataProvider.GetRegistrations(serialKey));
        }

        /// <summary>
        /// Starts device firmware update
        /// </summary>
        /// <param name="serialKey">Device serial key that identifies device.</param>
        /// <param name="path">Path to firmware file.</param>
        /// <returns>Function exec success</returns>
        public string StartFirmwareUpdate(string serialKey, string path)
        {
            return Execute(() =>
            {
                DataProvider.StartFirmwareUpdate(serialKey, path);
                // Raised only after the provider call returns; if it throws, Execute reports the
                // error and no event is raised.
                OnFirmwareUpdateStarted?.Invoke(serialKey);
                return Success;
            });
        }

        /// <summary>
        /// Gets firmware update status for specific device
        /// </summary>
        /// <param name="serialKey">Device serial key that identifies device.</param>
        /// <returns>Firmware update state [{status:string, progress:int}]</returns>
        public string GetFirmwareUpdateStatus(string serialKey)
        {
            return Execute(() =>
            {
                FirmwareUpdateStatus status = DataProvider.GetFirmwareUpdateStatus(serialKey);
                // This fires on every poll that sees UpToDate, not once, so OnFirmwareUpdateDone
                // handlers can run repeatedly for one device. StopFirmwareUpdate raises the same
                // event, so it means finished or stopped.
                if (status.state == FirmwareUpdateState.UpToDate)
                {
                    OnFirmwareUpdateDone?.Invoke(serialKey);
                }

                return status;
            });
        }

        /// <summary>
        /// Stops process of firmware update.
        /// </summary>
        /// <param name="serialKey">Device serial key that identifies device.</param>
        /// <returns>Function exec success</returns>
        public string StopFirmwareUpdate(string serialKey)
        {
            return Execute(() =>
            {
                DataProvider.StopFirmwareUpdate(serialKey);
                OnFirmwareUpdateDone?.Invoke(serialKey);
                return Success;
            });
        }

        /// <summary>
        /// Gets Setup Tool application settings.
        /// </summary>
        /// <returns>(Json with settings object.
        /// {
        ///     version:string, //application version
        ///     buildDate:string,
        ///     updateServerUrl:string,
        ///     updatesCheckInterval:string,
        ///     selectedDeviceSerialKey:string,
        ///     targetSoftphone:string,
        ///     applicationLanguage:string,
        ///     newApplicationVersion:string, //if is defined then exists newer version to update
        ///     newApplicationVersionUrl:string,
        ///     softphones:[] //array of {
        ///                         name:string, //name of a softphone
        ///                         enabled:bool, //is it enabled or not
        ///                         connected:bool,  //physically connected to PC
        ///                         canBeDisabled:bool //can it be manualy disabled or it just detects is it connected by itself
        ///                   }
        /// })</returns>
        public string GetApplicationSettings()
        {
            // The version lookup and this log line run outside Execute, so an exception here
            // reaches the caller instead of coming back as error JSON.
            string version = "";
            string buildDate = "";
            Program.GetVersionInfo(ref version, ref buildDate);
            logger.Info("Application Version:" + version + ", Build date:" + buildDate);
            return Execute(() =>
            {
                ApplicationSettings set = new ApplicationSettings
                {
                    Version = version,
                    BuildDate = buildDate,
                    UpdateServerUrl = Settings.Default.UpdateServerUrl,
                    SelectedDeviceSerialKey = Settings.Default.SelectedDeviceSerialKey,
                    UpdatesCheckInterval = Settings.Default.UpdatesCheckInterval,
                    TargetSoftphone = Settings.Default.TargetSoftphone,
                    ApplicationLanguage = Settings.Default.ApplicationLanguage,

                };

                AppicationUpdateResponse appResp = UpdatesInfoCache.GetApplicationUpdateInfo();
                if (appResp.State == VersionState.NewVersionAvailable)
                {
                    // Each call that sees a newer version starts the download again.
                    // StartFileDownload runs its own Execute, and its JSON result, error included,
                    // is discarded here.
                    StartFileDownload(appResp.Link); //start download of a new version
                    set.NewApplicationVersion = appResp.Version;
                    set.NewApplicationVersionUrl = appResp.Link;
                }

                // Without a softphonesList, Softphones is left unset; with one, CanBeDisabled is
                // true only for HSAPI softphones.
                if (softphonesList != null)
                {
                    set.Softphones = softphonesList
                        .Select(sf =>
                                    new SetupTool.Models.Softphone
                                    {
                                        Name = sf.DisplayName,
                                        Enabled = sf.Enabled,
                                        Connected = sf.Connected,
                                        CanBeDisabled = sf.USBInterfaceType == USBInterfaceType.HSAPI
                                    })
                        .ToList();
                }

                return set;
            });
        }

        /// <summary>
        /// Updates application settings.
        /// </summary>
        /// <param name="appSettingsJson">json, containing settings specified in format (usac appSettings object from GetApplicationSettings):
        /// {updatesCheckInterval:string, selectedDeviceSerialKey:string, targetSoftphone:string, applicationLanguage:string}</param>
        /// <returns>Function exec success</returns>
        public string UpdateApplicationSettings(
            string appSettingsJson
        )
        {
            return Execute(() =>
            {
                ApplicationSettings appSettings = appSettingsJson.FromJson<ApplicationSettings>();
                // A null or empty field keeps the stored value, so no setting can be cleared to
                // empty through this call; only the four fields checked here are read.
                if (!String.IsNullOrEmpty(appSettings.UpdatesCheckInterval))
                {
                    Settings.Default.UpdatesCheckInterval = appSettings.UpdatesCheckInterval;
                }
                if (!String.IsNullOrEmpty(appSettings.SelectedDeviceSerialKey))
                {
                    Settings.Default.SelectedDeviceSerialKey = appSettings.SelectedDeviceSerialKey;
                }
                if (!String.IsNullOrEmpty(appSettings.TargetSoftphone))
                {
                    Settings.Default.TargetSoftphone = appSettings.TargetSoftphone;
                }
                if (!string.IsNullOrEmpty(appSettings.ApplicationLanguage))
                {
                    // Written only when it differs, so resubmitting the current language leaves
                    // the setting untouched.
                    if (Settings.Default.ApplicationLanguage != appSettings.ApplicationLanguage)
                    {
                        Settings.Default.ApplicationLanguage = appSettings.ApplicationLanguage;
                    }
                }

                // Saved on every call, even when no field changed.
                Settings.Default.Save();

                return Success;
            });
        }

        /// <summary>
        /// Updates USB softphone state
        /// </summary>
        /// <param name="name">Name of a softphone</param>
        /// <param name="enabled">new state</param>
        /// <returns>Function exec success</returns>
        public string UpdateSoftphoneState(
            string name,
            bool enabled
        )
        {
            return Execute(() =>
            {
                if (enabled)
                {
                    softphonesList.Enable(name);
                }
                else
                {
                    softphonesList.Disable(name);
                }
                return Success;
            });
        }

        /// <summary>
        /// Starts donwloading of specified file.
        /// </summary>
        /// <param name="url">url of a file to download.</param>
        /// <returns>success if call is fine.</returns>
        public string StartFileDownload(string url)
        {
            return Execute(() =>
            {
                // The file goes to the temp variable's folder, or the system temp path when that
                // variable is unset, under the URL's last segment: a URL ending in /pkg/setup.exe
                // gives setup.exe. Two URLs with the same file name share one destination.
                string dest = Path.Combine(Environment.GetEnvironmentVariable("temp") ?? Path.GetTempPath(), Path.GetFileName(url));
                FileDownloader.StartDownload(url, dest);
                return Success;
            });
        }

        /// <summary>
        /// Gets information about a download file.
        /// </summary>
        /// <param name="url">url of a file.</param>
        /// <returns>Json with FileDownloadStatus type structure described.</returns>
        public string GetFileDownloadStatus(string url)
        {
            return Execute(() =>
            {
                FileDownloadStatus status = FileDownloader.GetDownloadStatus(url);
                if (status.Error != null)
                {
                    // Rethrowing the stored error lets Execute map it like a direct failure; a
                    // WebException with 404 in its message becomes
                    // ERROR_UPDATE_SERVER_FILE_REMOVED.
                    throw status.Error;
                }

                return status;
            });
        }

        /// <summary>
        /// Cancels the download of the specified file.
        /// </summary>
        /// <param name="url">url of a file.</param>
        /// <returns>success if call is fine.</returns>
        public string CancelFileDownload(string url)
        {
            return Execute(() =>
            {
                FileDownloader.CancelDownload(url);
                return Success;
            });
        }

        public string VerifyFirmware(string firmwarePath, string signaturePath)
        {
            return Execute(() =>
            {
                // Success means VerifySignature returned without throwing; a failed check reaches
                // the page as error JSON.
                FirmwareVerification.VerifySignature(firmwarePath, signaturePath);
                return Success;
            });
        }

        public string RunAppInstaller(string installerFilePath)
        {
            return Execute(() =>
            {
                logger.Info("Entered delegate function RunAppInstaller");
                //execute installer with installerFilePath file path
                Process.Start(installerFilePath, "tenant=" + Settings.Default.UpdateServerUrl);
                Thread.Sleep(1000);
                logger.Info("Leaving delegate function RunAppInstaller");
                return Success;
            });
        }

        /// <summary>
        /// Function to wrap call of any function in app and print in log detailed information.
        /// </summary>
        public string Execute(Func<object> func)
        {
            // Errors are never thrown back to the page; each catch below returns a JSON object
            // with errorMessage and errorType instead. The catch for Exception must stay last,
            // since C# rejects a base-type catch placed before a derived one.
            try
            {
                StackTrace st = new StackTrace();
                // Frame 1 is the direct caller of Execute, so the logged name is right only while
                // each public method calls Execute itself; routing the call through a helper would
                // log the helper's name instead.
                MethodBase callingMethod = st.GetFrame(1).GetMethod();

                logger.Debug("Executing {0}", callingMethod.Name);
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                object res = func();
                stopWatch.Stop();
                string resJson = res.ToJson();
                logger.Debug("Finished {0}, time: {1}, result length: {2}", callingMethod.Name, stopWatch.ElapsedMilliseconds,
                    resJson == null ? 0 : resJson.Length);
                return resJson;
            }
            catch (DeviceDataProviderException ddpea)
            {
                logger.Warn(ddpea);
                return new
                       {
                           errorMessage = ddpea.ApiErrorMessage,
                           errorType = ddpea.ApiErrorType,
                           messageParams = ddpea.MessageParams
                       }.ToJson();
            }
            catch (SetupToolException ste)
            {
                logger.Warn(ste);
                return new
                       {
                           errorMessage = ste.ApiErrorMessage,
                           errorType = ste.ApiErrorType,
                           messageParams = ste.MessageParams
                       }.ToJson();
            }
            catch (WebException webEx)
            {
                logger.Error(webEx);

                // if the update server returns 404 page, respond that the server file was removed. 
                if (webEx.Message != null && webEx.Message.Contains("404"))
                {
                    return new
                           {
                               errorMessage = webEx.Message,
                               errorType = "ERROR_UPDATE_SERVER_FILE_REMOVED"
                           }.ToJson();
                }

                // Any other web failure carries its message twice, as text and as the only message
                // parameter.
                return new
                       {
                           errorMessage = webEx.Message,
                           errorType = "ERROR_UPDATE_SERVER",
                           messageParams = new object[]
                                           {
                                               webEx.Message
                                           }
                       }.ToJson();
            }
            catch (Exception e)
            {
                logger.Error(e);

                // Every exception of no known kind reports the default ErrorType value, so the
                // page can tell these apart only by errorMessage.
                ErrorType errorType = default(ErrorType);
                logger.Error("Error type used to lookup the message in GUI is: {0}", errorType);

                return new
                       {
                           errorMessage = e.Message,
                           errorType = errorType
                       }.ToJson();
            }
        }

        /// <summary>
        /// Represents a callback function for closing the application
        /// </summary>
        public void CloseApplication()
        {
            // Does nothing when no callback was supplied.
            closeApplication?.Invoke();
        }

        /// <summary>
        /// Not wrapped in Execute, so a failure to launch throws to the caller.
        /// </summary>
        public void OpenUrl(string url)
        {
            // Off Windows the URL goes to xdg-open itself: Mono's shell execute finds xdg-open but
            // does not run it.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                Process.Start("xdg-open", url);
            else
                Process.Start(url);
        }
    }
}
