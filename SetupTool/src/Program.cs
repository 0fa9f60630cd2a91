/*
 * Starts a single-instance tray application that builds one device data provider and shares it
 * with a softphone list, a host interop layer, an update monitor and a device tracker, all held in
 * static fields. After start-up, work is driven by events: device insertion and removal, config
 * and mute messages, power and session changes, update notices and tray menu clicks. Each handler
 * updates the shared objects and, when a main form exists and is not disposed, refreshes it. A
 * hidden form created on the start-up thread is used to marshal main-form creation onto that
 * thread. During a firmware update the monitor and tracker are paused and the tray exit button is
 * disabled; exiting stops both, stops any running update and disables every softphone.
 */
namespace SetupTool
{
    using CefSharp;
    using CefSharp.WinForms;
    using SetupTool;
    using SetupTool.Helpers;
    using SetupTool.Models;
    using SetupTool.Providers;
    using SetupTool.Softphones;
    using SetupTool.Softphones.Galdevia;
    using SetupTool.Softphones.MS;
    using SetupTool.Updates;
    using DeviceDataProvider;
    using Microsoft.Win32;
    using NAudio.CoreAudioApi;
    using NLog;
    using NLog.Config;
    using NLog.Targets;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// All state is static because every handler here is a static method subscribed once during
    /// start-up.
    /// </summary>
    static class Program
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// This named logger receives only the start-up line carrying the version and build date.
        /// </summary>
        private static Logger callControlLogger = LogManager.GetLogger("callControl");

        internal static SysTrayMenu sysTrayMenu;
        static UpdatesMonitor updateMonitor;
        static DevicesTracker devicesTracker;
        internal static Main MainForm;
        /// <summary>
        /// This form is created when the type initializes, then shown and hidden in Main so that
        /// its window handle exists; ShowMainForm relies on it for InvokeRequired and BeginInvoke.
        /// </summary>
        private static Form keepUIThreadForm = new InvisibleForm();
        private static IDeviceDataProvider deviceDataProvider;
        private static HostInterop hostInterop;
        private static string webUIBaseUrl;
        private static SoftphonesList softphonesList;
        private static DeviceStatesList deviceStatesList;

        /// <summary>
        /// False before the first CreateMainForm and after the form is disposed, for example by
        /// SysTrayMenu_OnExit; every handler checks it before touching MainForm.
        /// </summary>
        internal static bool IsGUIAvailable
        {
            get
            {
                return MainForm != null && !MainForm.IsDisposed;
            }
        }

        /// <summary>
        /// Lets ShowMainForm pick either CreateMainForm or BrinMainFormToFront first, then run the
        /// chosen method once, either directly or through BeginInvoke.
        /// </summary>
        private delegate void DisplayFormMethod(string screenName);

        /// <summary>
        /// Holds a serial key only between HostInterop_OnFirmwareUpdateStarted and
        /// HostInterop_OnFirmwareUpdateDone; on exit, a non-empty value means an update is still
        /// running and must be stopped.
        /// </summary>
        private static string FwuDeviceSerialKey { get; set; }

        /// <summary>
        /// WinForms windows and the message loop started here need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                // The first callback performs the whole start-up and then blocks in
                // Application.Run until the application exits.
                SingleInstanceApplication.Run(args, () =>
                {
                    string version = "";
                    string buildDate = "";

                    // Both values are filled through ref parameters; buildDate may come back null.
                    GetVersionInfo(ref version, ref buildDate);

                    SetLogHeader(version, buildDate);

                    var appVersion = ("Version:" + version + ", Build date:" + buildDate);
                    callControlLogger.Info("Starting the application. " + appVersion);

                    // If user settings need to be upgraded
                    if (Properties.Settings.Default.UpgradeRequired)
                    {
                        Properties.Settings.Default.Upgrade();
                        Properties.Settings.Default.UpgradeRequired = false;
                        Properties.Settings.Default.Save();
                    }

                    // Sets the culture only for the start-up thread, which is also the thread that
                    // creates the forms.
                    Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(Properties.Settings.Default.ApplicationLanguage);

                    // Both timestamps are reset to DateTime.MinValue and saved on every start, so
                    // no notification time from an earlier run carries over.
                    Properties.Settings.Default.LastSWNotification = DateTime.MinValue;
                    Properties.Settings.Default.LastFWNotification = DateTime.MinValue;
                    Properties.Settings.Default.Save();

                    // Showing the form forces its window handle to be created; hiding it right
                    // after keeps it off screen.
                    keepUIThreadForm.Show();
                    keepUIThreadForm.Visible = false;

                    // "-test" may appear at any position and is matched case-insensitively; for
                    // example "-hide -TEST" still selects TestDeviceDataProvider.
                    deviceDataProvider = Array.Exists(args, a => a.ToLower() == "-test") ? new TestDeviceDataProvider() : (IDeviceDataProvider)new HsDeviceDataProvider();
                    webUIBaseUrl = "embed://Embed/index.html";

                    // The device states list is created first because the softphone list and
                    // HostInterop both take it.
                    deviceStatesList = new DeviceStatesList(deviceDataProvider);
                    // Each device connected at start-up is told that the tool has started.
                    var devices = deviceDataProvider.GetDevicesLite();
                    devices.ForEach(d => { 
                        deviceDataProvider.InformHsSetupToolStarted(d.serialKey);
                    });

                    softphonesList = new SoftphonesList(deviceDataProvider, deviceStatesList);
                    // Handlers are attached before any softphone is registered.
                    softphonesList.OnSoftphoneEvent += SoftphonesList_OnSoftphoneEvent;
                    softphonesList.OnSoftphoneStateChanged += SoftphonesList_OnSoftphoneStateChanged;

                    softphonesList.Register(new Skype4Business());
                    softphonesList.Register(new MSTeams());
                    softphonesList.Register(new GaldeviaEquinox(deviceDataProvider));
                    softphonesList.Register(new GaldeviaOneXAgent(deviceDataProvider));

                    var firmwareProvider = new LocalFWFilesProvider();

                    // ConfirmedFormClose is handed over as a callback, so HostInterop can close
                    // the form without holding a reference to it.
                    hostInterop = new HostInterop(deviceDataProvider, firmwareProvider, softphonesList, deviceStatesList, ConfirmedFormClose);

                    hostInterop.OnFirmwareUpdateStarted += HostInterop_OnFirmwareUpdateStarted;
                    hostInterop.OnFirmwareUpdateDone += HostInterop_OnFirmwareUpdateDone;


                    // Updates

                    updateMonitor = new UpdatesMonitor(Properties.Settings.Default.UpdatesCheckInterval, deviceDataProvider);
                    updateMonitor.OnDisplayAppUpdateScreen += UpdateMonitor_OnDisplayAppUpdateScreen;
                    updateMonitor.OnDisplayFirmwareUpdateScreen += UpdateMonitor_OnDisplayFirmwareUpdateScreen;
                    updateMonitor.OnFirmwareUpdateInfoChanged += UpdateMonitor_OnFirmwareUpdateInfoChanged;
                    updateMonitor.OnApplicationUpdateInfoChanged += UpdateMonitor_OnApplicationUpdateInfoChanged;
                    updateMonitor.OnConfigUpdateAvailable += UpdateMonitor_OnConfigUpdateAvailable;

                    // Device insertion later calls the static DevicesTracker.TrackDevice; this
                    // instance is the one paused, resumed and stopped around firmware updates and
                    // exit.
                    devicesTracker = new DevicesTracker(deviceDataProvider);

                    // These subscriptions come after hostInterop, softphonesList and updateMonitor
                    // are assigned, which the handlers use.
                    deviceDataProvider.OnDeviceInserted += DeviceDataProvider_OnDeviceInserted;
                    deviceDataProvider.OnDeviceRemoved += DeviceDataProvider_OnDeviceRemoved;
                    deviceDataProvider.OnConfigMessage += DeviceDataProvider_OnConfigMessage;
                    deviceDataProvider.OnUpdateHeadsetStatusMessage += DeviceDataProvider_OnUpdateHeadsetStatusMessage;


                    // Start systray
                    sysTrayMenu = new SysTrayMenu();
                    sysTrayMenu.OnOpen += SysTrayMenu_OnOpen;
                    sysTrayMenu.OnExit += SysTrayMenu_OnExit;

                    // Only three setting names are acted on; see Default_PropertyChanged.
                    Properties.Settings.Default.PropertyChanged += Default_PropertyChanged;

                    // "-hide" counts only as the first argument; for example, "-test -hide" still
                    // opens the window.
                    if (args.Length == 0 || args[0].ToLower() != "-hide")
                    {
                        ShowMainForm();
                    }

                    // Remove the systray before the system shutdown
                    SystemEvents.SessionEnded += new SessionEndedEventHandler(SystemEvents_SessionEnded);
                    // SystemEvents delivers these notifications only while a message loop is
                    // running, which Application.Run below provides.
                    SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);


                    // The loop runs without a main form, so closing the window leaves the tray
                    // application running.
                    Application.Run();
                },
                () =>
                {
                    // If it's already running, show the window once start-up has finished (the
                    // tray icon is up), also when "-hide" kept it closed.
                    if (sysTrayMenu != null)
                        ShowMainForm();
                });

            }
            catch (Exception ex)
            {
                // Any start-up failure is only logged, and Main then returns.
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Suspend is only logged. On resume, each softphone that has an active device is cleared,
        /// and the active device is then re-synced at once, without the delay used for plug events.
        /// </summary>
        private static void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            try
            {
                if (e.Mode == PowerModes.Suspend)
                {
                    logger.Info("The system is about to suspend");
                }
                else if (e.Mode == PowerModes.Resume)
                {
                    logger.Info("The system is resumed from a suspend mode");
                    softphonesList.ForEach(sf =>
                    {
                        if (!string.IsNullOrEmpty(sf.ActiveDeviceSerialKey))
                        {
                            softphonesList.UnsetIfDeviceIsActive(sf.ActiveDeviceSerialKey);
                        }
                    });
                    softphonesList.SyncActiveDevice(withDelay: false);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Disposes the tray icon and nulls the field at logoff or shutdown, so the icon does not
        /// linger in the notification area.
        /// </summary>
        private static void SystemEvents_SessionEnded(object sender, SessionEndedEventArgs e)
        {
            try
            {
                if (sysTrayMenu != null)
                {
                    if (sysTrayMenu.trayIcon != null)
                    {
                        sysTrayMenu.trayIcon.Dispose();
                        sysTrayMenu.trayIcon = null;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void SetLogHeader(string version, string buildDate)
        {
            string header = "-------- Application Version:" + version + ", Build date:" + buildDate + " --------";
            LoggingConfiguration config = LogManager.Configuration;
            List<Target> configTargets = LogManager.Configuration.AllTargets.ToList();
            // Names are split on commas with no trimming, so "a, b" matches a target named " b",
            // not "b".
            string[] AllowArchiveTargets = Properties.Settings.Default.AllowArchiveOnStartupNLogFileTargets.Split(',');
            foreach (Target target in configTargets)
            {
                if (AllowArchiveTargets.Contains(target.Name))
                {
                    FileTarget fileTarget = target as FileTarget;
                    if (fileTarget != null)
                    {
                        fileTarget.Header = header;
                        string firstLine = string.Empty;
                        string logFilePath = string.Empty;
                        try
                        {
                            // Renders the file-name layout with an empty log event to get the path
                            // the target would write to.
                            logFilePath = Path.GetFullPath(fileTarget.FileName.Render(LogEventInfo.CreateNullEvent()));
                            StreamReader reader = new StreamReader(logFilePath);
                            firstLine = reader.ReadLine();
                            reader.Close();
                        }
                        catch (Exception)
                        {
                            firstLine = string.Empty;
                        }

                        if (firstLine != string.Empty && !firstLine.Equals(header))
                        {
                            fileTarget.ArchiveOldFileOnStartup = true;
                        }
                        else
                        {
                            fileTarget.ArchiveOldFileOnStartup = false;
                        }
                    }
                }
            }
            // Reassigning the configuration and reconfiguring the loggers makes the changed header
            // and archive flags take effect.
            LogManager.Configuration = config;
            LogManager.ReconfigExistingLoggers();
        }

        public static void GetVersionInfo(ref string version, ref string buildDate)
        {
            version = Assembly.GetEntryAssembly().GetName().Version.ToString();
            buildDate = version.Split('.').Last() != "0" ?
                File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd HH:mm") : null;
        }

        public static void CheckForUpdates()
        {
            updateMonitor.CheckForUpdates();
        }


        // Events

        private static void ConfirmedFormClose()
        {
            // Called by HostInterop, possibly from another thread, so the close is queued onto the
            // form's own thread; it does nothing when no form exists.
            if (IsGUIAvailable)
            {
                MainForm.BeginInvoke(new Action(() =>
                {
                    logger.Info("Closing the form");
                    MainForm.ConfirmedFormClose();
                }));
            }
        }

        /// <summary>
        /// A softphone state change affects only the application settings view, so only that view
        /// is refreshed.
        /// </summary>
        private static void SoftphonesList_OnSoftphoneStateChanged()
        {
            try
            {
                if (IsGUIAvailable)
                {
                    MainForm.RefreshApplicationSettings();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }
        //for global Exception handler
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only Exception objects are logged; IsTerminating chooses between the two messages.
            if (e.ExceptionObject is Exception)
            {
                if (e.IsTerminating)
                {
                    logger.Error(((Exception)e.ExceptionObject), "Terminating Exception Occured: ");
                }
                else
                {
                    logger.Error(((Exception)e.ExceptionObject), "Unhandled Exception Occured: ");
                }
            }
        }

        /// <summary>
        /// Refreshes are skipped while the update monitor is disabled, for example during the hour
        /// set when a firmware update starts.
        /// </summary>
        private static void SoftphonesList_OnSoftphoneEvent(SoftphoneBase softphone, string serialKey)
        {
            try
            {
                if (IsGUIAvailable && !updateMonitor.IsDisabled)
                {
                    MainForm.RefreshDevices();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void DeviceDataProvider_OnDeviceInserted(object sender, UsbDeviceEventArgs args)
        {
            try
            {
                // A device whose serialKeyFP does not match the event's serialKey is ignored
                // entirely: it is not tracked, not synced and not shown.
                var device = deviceDataProvider.GetDevices().Find(d => d.serialKeyFP == args.serialKey);
                if (device != null)
                {
                    // The device is tracked first, then the active device is re-synced with a
                    // delay, and only then is the form told about it.
                    DevicesTracker.TrackDevice(deviceDataProvider, device);
                    softphonesList.SyncActiveDevice(withDelay: true);

                    if (IsGUIAvailable)
                    {
                        MainForm.AddDevice(args.serialKey);
                    }

                    logger.Trace(JsonHelper.ToJson(device));
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void DeviceDataProvider_OnDeviceRemoved(object sender, UsbDeviceEventArgs args)
        {
            try
            {
                // HostInterop drops the device first. Then the softphones stop using it if it was
                // active, a delayed re-sync picks another device, and finally the form removes it.
                hostInterop.RemoveDevice(args.serialKey);

                softphonesList.UnsetIfDeviceIsActive(args.serialKey);
                softphonesList.SyncActiveDevice(withDelay: true);

                if (IsGUIAvailable)
                {
                    MainForm.RemoveDevice(args.serialKey);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void DeviceDataProvider_OnConfigMessage(object sender, ConfigMessageArgs args)
        {
            try
            {
                // Null args are ignored.
                if (IsGUIAvailable && !updateMonitor.IsDisabled && args != null)
                {
                    // WirelessHeadsetStatus refreshes only the device list, and
                    // ConfigSettingChanged refreshes only that device's settings; every other
                    // message type refreshes both.
                    if (args.hsMessage == ConfigMessageType.WirelessHeadsetStatus)
                    {
                        MainForm.RefreshDevices();
                    }
                    else if (args.hsMessage == ConfigMessageType.ConfigSettingChanged)
                    {
                        MainForm.RefreshDeviceSettings(args.serialKey);
                    }
                    else
                    {
                        MainForm.RefreshDevicesAndSettings(args.serialKey);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void DeviceDataProvider_OnUpdateHeadsetStatusMessage(object sender, UpdateHeadsetStatusMessageArgs args)
        {
            try
            {
                // A fresh enumerator is created on every status message, so endpoints plugged in
                // after startup are still found; it and each endpoint are disposed after use.
                using (var deviceEnumerator = new MMDeviceEnumerator())
                {
                    var captureDevices = deviceEnumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
                    foreach (var captureDevice in captureDevices)
                    {
                        using (captureDevice)
                        {
                            // Every active capture endpoint is mapped to a serial key through its
                            // friendly name. Endpoints of other devices are skipped but still
                            // disposed, and if several endpoints map to the same key, each is set.
                            var serialKey = deviceDataProvider.GetSerialKeyFromFriendlyName(captureDevice.FriendlyName, AudioDeviceType.RecordingDevice);
                            if (args.serialKey != serialKey)
                                continue;

                            // The Windows capture endpoint is muted exactly when the event type is
                            // MuteOn and unmuted for every other event type, so adding a new event type
                            // unmutes the microphone.
                            captureDevice.AudioEndpointVolume.Mute = args.hsEvent == HeadsetStatusEventType.MuteOn;

                            // The event type is logged, not the resulting mute flag.
                            logger.Trace("Mute status for Windows device has been set to: {0}", args.hsEvent);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// TimeSpan(1, 0, 0) pauses the update monitor and device tracker for one hour. If no Done
        /// event arrives, they are paused for at most that long.
        /// </summary>
        private static void HostInterop_OnFirmwareUpdateStarted(string serialKey)
        {
            try
            {
                updateMonitor.DisableFor(new TimeSpan(1, 0, 0));
                devicesTracker.DisableFor(new TimeSpan(1, 0, 0));
                FwuDeviceSerialKey = serialKey;

                // Disabling exit prevents the tray menu from ending the process in the middle of
                // an update.
                sysTrayMenu.DisableExitButton();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Undoes everything HostInterop_OnFirmwareUpdateStarted set up, including clearing the key
        /// that the exit path checks.
        /// </summary>
        private static void HostInterop_OnFirmwareUpdateDone(string serialKey)
        {
            try
            {
                FwuDeviceSerialKey = null;
                updateMonitor.Resume();
                devicesTracker.Resume();
                sysTrayMenu.EnableExitButton();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Steps run in order, and any exception skips the remaining ones. For example, if
        /// UpdateSettings throws, the config is not cached and the form is not refreshed.
        /// </summary>
        private static void UpdateMonitor_OnConfigUpdateAvailable(ConfigFromUpdateServer newConfig)
        {
            try
            {
                // 0. Log
                logger.Trace("New configuration from update server: {0}", JsonHelper.ToJson(newConfig));

                // 1. Apply new settings to connected device
                var settings = deviceDataProvider.GetSettings(newConfig.Serial);

                logger.Trace("Current device settings: {0}", JsonHelper.ToJson(settings));

                // The new device settings are turned into JSON so they can be populated onto the
                // settings object just read from the device; that object is then written back.
                var newSettingsJson = JsonHelper.ToJson(newConfig.DeviceSettings);
                JsonHelper.Populate(newSettingsJson, settings);

                logger.Trace("New device settings: {0}", JsonHelper.ToJson(settings));

                deviceDataProvider.UpdateSettings(newConfig.Serial, settings);
                logger.Trace("New settings applied to device: {0}", newConfig.Serial);

                // 2. Cache new settings
                ConfigsHelper.SaveServerConfig(newConfig);

                // 3. Refresh UI, in case GUI is on and displaying settings for this device.
                if (IsGUIAvailable && !updateMonitor.IsDisabled)
                {
                    MainForm.RefreshDeviceSettings(serialKey: newConfig.Serial);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void UpdateMonitor_OnFirmwareUpdateInfoChanged()
        {
            try
            {
                // Skipped while the update monitor is disabled, as in the other refresh handlers.
                if (IsGUIAvailable && !updateMonitor.IsDisabled)
                {
                    MainForm.RefreshDevices();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void UpdateMonitor_OnApplicationUpdateInfoChanged()
        {
            try
            {
                // Unlike the device refreshes, this one runs even while the update monitor is
                // disabled.
                if (IsGUIAvailable)
                {
                    MainForm.RefreshApplicationSettings();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }


        // Private Methods

        private static void ShowMainForm(string screenName = "")
        {
            // Picks BrinMainFormToFront when a visible form exists and CreateMainForm otherwise.
            // Calls from other threads, such as update-monitor events, are queued through the
            // hidden form; calls already on the UI thread, such as tray clicks, run directly. An
            // empty screenName means no navigation.
            try
            {
                DisplayFormMethod displayFormMethod;

                if (MainForm != null && MainForm.Visible)
                {
                    displayFormMethod = BrinMainFormToFront;
                }
                else
                {
                    displayFormMethod = CreateMainForm;
                }

                if (keepUIThreadForm.InvokeRequired)
                {
                    keepUIThreadForm.BeginInvoke(new Action(() =>
                    {
                        logger.Info("Displaying the form");
                        displayFormMethod(screenName);
                    }));
                }
                else
                {
                    displayFormMethod(screenName);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }


        private static void CreateMainForm(string screenName)
        {
            try
            {
                // Creates a form only if none is usable, so repeated calls do not open a second
                // window.
                if (!IsGUIAvailable)
                {
                    MainForm = new Main(hostInterop, webUIBaseUrl, screenName);
                    MainForm.Show();
                    MainForm.WindowState = FormWindowState.Normal;
                    MainForm.Activate();
                    // Subscribed after Show; SysTrayMenu_OnExit removes it before closing the
                    // form.
                    MainForm.FormClosing += MainForm_FormClosing;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Hides the tray icon only for a Windows shutdown; other close reasons leave it alone.
            if (e.CloseReason == CloseReason.WindowsShutDown)
            {
                sysTrayMenu.trayIcon.Visible = false;
            }
        }

        private static void BrinMainFormToFront(string screenName)
        {
            try
            {
                // Restoring to Normal first brings a minimized window back before it is activated.
                MainForm.WindowState = FormWindowState.Normal;
                MainForm.Activate();

                // Navigation happens only here; a newly created form receives screenName through
                // its constructor instead.
                if (!string.IsNullOrEmpty(screenName))
                {
                    MainForm.GoTo(screenName);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }


        private static void UpdateMonitor_OnDisplayAppUpdateScreen()
        {
            try
            {
                ShowMainForm(screenName: "application-settings");
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void UpdateMonitor_OnDisplayFirmwareUpdateScreen(string serialKey)
        {
            try
            {
                // The serial key is saved before the form is shown, so the firmware-update screen
                // can read which device to show.
                Properties.Settings.Default.SelectedDeviceSerialKey = serialKey;
                Properties.Settings.Default.Save();

                ShowMainForm(screenName: "firmware-update");
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void SysTrayMenu_OnOpen()
        {
            try
            {
                ShowMainForm();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void SysTrayMenu_OnExit()
        {
            try
            {
                // FormClosing is detached first so that MainForm_FormClosing does not run while
                // the form is closed and disposed here.
                if (IsGUIAvailable)
                {
                    MainForm.FormClosing -= MainForm_FormClosing;
                    MainForm.Visible = false;
                    MainForm.Close();
                    MainForm.Dispose();
                }

                // The cleanup callback stops the periodic work and then handles a running firmware
                // update.
                SingleInstanceApplication.Exit(() =>
                {
                    updateMonitor.Stop();
                    devicesTracker.Stop();

                    if (!string.IsNullOrEmpty(FwuDeviceSerialKey))
                    {
                        try
                        {
                            // A failure to stop the update is logged and does not block the rest
                            // of shutdown; the finally block clears the key in every case.
                            deviceDataProvider.StopFirmwareUpdate(FwuDeviceSerialKey);
                        }
                        catch (Exception e)
                        {
                            logger.Error(e);
                        }
                        finally
                        {
                            FwuDeviceSerialKey = null;
                        }
                    }
                   
                    // Softphones are disabled last, in shutdown mode, after the monitors and any
                    // update have stopped.
                    softphonesList.DisableAll(shutDownMode: true);
                });
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }


        private static void Default_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these three settings are applied live; other changes are ignored here.
            if (e.PropertyName == "UpdatesCheckInterval")
            {
                updateMonitor.SetInterval(Properties.Settings.Default.UpdatesCheckInterval);
            }
            else if (e.PropertyName == "UpdateServerUrl")
            {
                // The new URL is copied into the static UpdateChecker field, which holds the URL
                // used from then on.
                UpdateChecker.UpdateServerUrl = Properties.Settings.Default.UpdateServerUrl;
            }
            else if (e.PropertyName == "ApplicationLanguage")
            {
                var cul = Properties.Settings.Default.ApplicationLanguage;
                // Changes the UI culture only of the thread that raised the settings change.
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(cul);
            }
        }
    }
}
