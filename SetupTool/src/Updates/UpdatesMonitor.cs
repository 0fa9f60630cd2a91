/*
 * Checks the update server from a System.Timers.Timer, first 10 s after construction and then
 * every parsed interval, and on demand through CheckForUpdates. Each check runs under checkLock in
 * a fixed order: read the devices, refresh the application and firmware answers in
 * UpdatesInfoCache, compare each device's model configurations, then decide on notifications from
 * the just-refreshed cache. Every step is wrapped in Try, so one failing step is logged and the
 * rest still run. DisableFor and Resume move allowToRunAfter, which a check reads before doing
 * anything.
 */
using DeviceDataProvider;
using NLog;
using SetupTool.Helpers;
using SetupTool.Models;
using SetupTool.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SetupTool.Updates
{
    /// <summary>
    /// Checks the update server for a new application, new firmware of the connected devices and
    /// new device configurations, first about 10 s after construction and then at the set interval.
    /// </summary>
    public class UpdatesMonitor
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The user is notified about each kind of update at most once in this time.
        /// </summary>
        private static readonly TimeSpan NotificationPeriod = TimeSpan.FromDays(1);

        /// <summary>
        /// Its Elapsed handler runs on a pool thread, so checks never run on the UI thread.
        /// </summary>
        private readonly System.Timers.Timer timer;
        private readonly IDeviceDataProvider deviceDataProvider;
        /// <summary>
        /// Serializes timer checks with those queued by CheckForUpdates, so two checks never
        /// refresh the cache at once.
        /// </summary>
        private readonly object checkLock = new object();
        private TimeSpan interval;
        /// <summary>
        /// Starts at the construction time, so checks are enabled from the start.
        /// </summary>
        private DateTime allowToRunAfter = DateTime.Now;
        /// <summary>
        /// Keeps TimerElapsed from restarting the timer once Stop has been called while a check was
        /// running.
        /// </summary>
        private bool stopped;

        /// <summary>
        /// These events are raised on the thread that runs the check, not on the UI thread.
        /// </summary>
        public event Action OnDisplayAppUpdateScreen;
        public event Action<string> OnDisplayFirmwareUpdateScreen;
        public event Action OnFirmwareUpdateInfoChanged;
        public event Action OnApplicationUpdateInfoChanged;
        public event Action<ConfigFromUpdateServer> OnConfigUpdateAvailable;

        public UpdatesMonitor(string interval, IDeviceDataProvider deviceDataProvider)
        {
            this.deviceDataProvider = deviceDataProvider;
            // The parsed interval applies only after the first tick, when TimerElapsed sets it on
            // the timer.
            this.interval = ParseInterval(interval);
            timer = new System.Timers.Timer();
            timer.Elapsed += (sender, e) => TimerElapsed();
            timer.Interval = 10000; //Initial execution happens rather quickly.
            timer.Start();
        }

        public bool IsDisabled => DateTime.Now < allowToRunAfter;

        /// <summary>
        /// Turns "Hour_&lt;n&gt;" into n hours; any other value gives 6 hours.
        /// </summary>
        public static TimeSpan ParseInterval(string interval)
        {
            // Examples: "Hour_12" gives 12 hours; "Hour_0", "Hour_x", "Day_1" and null give 6
            // hours with a warning.
            var parts = (interval ?? string.Empty).Split('_');
            int hours;
            if (parts.Length == 2 && parts[0] == "Hour" && int.TryParse(parts[1], out hours) && hours > 0)
            {
                return TimeSpan.FromHours(hours);
            }
            logger.Warn("Unknown updates check interval \"{0}\", checking every 6 hours", interval);
            return TimeSpan.FromHours(6);
        }

        /// <summary>
        /// The next check comes one new interval from now.
        /// </summary>
        public void SetInterval(string interval)
        {
            this.interval = ParseInterval(interval);
            // Setting Interval restarts the timer's countdown; a check running at that moment sets
            // the same interval again when it ends.
            timer.Interval = this.interval.TotalMilliseconds;
        }

        /// <summary>
        /// Checks at once on a pool thread, unless checks are disabled.
        /// </summary>
        public void CheckForUpdates()
        {
            // Returns at once; when a check is already running, this one waits for checkLock and
            // then runs.
            ThreadPool.QueueUserWorkItem(state => Check());
        }

        public void DisableFor(TimeSpan duration)
        {
            allowToRunAfter = DateTime.Now + duration;
        }

        public void Resume()
        {
            allowToRunAfter = DateTime.Now;
        }

        public void Stop()
        {
            // Set before stopping the timer, because a TimerElapsed already running checks this
            // flag in its finally block.
            stopped = true;
            timer.Stop();
        }

        private void TimerElapsed()
        {
            try
            {
                // Stopping first keeps a slow check from overlapping the next Elapsed event.
                timer.Stop();
                Check();
            }
            finally
            {
                // Replaces the initial 10 s with the real interval after the first check, and
                // restarts the timer even when Check throws.
                timer.Interval = interval.TotalMilliseconds;
                if (!stopped)
                    timer.Start();
            }
        }

        /// <summary>
        /// Each part is tried even when another fails; failures are only logged.
        /// </summary>
        private void Check()
        {
            lock (checkLock)
            {
                // A disabled check skips every step, notifications included; the timer keeps
                // running and tries again at the next tick.
                if (IsDisabled)
                {
                    return;
                }

                // Starts empty, so when GetDevices throws the later steps still run, just without
                // devices.
                List<Device> devices = new List<Device>();
                Try(() => devices = deviceDataProvider.GetDevices());
                Try(() =>
                {
                    if (UpdatesInfoCache.RefreshApplicationUpdateInfo(true))
                    {
                        OnApplicationUpdateInfoChanged?.Invoke();
                    }
                });
                Try(() =>
                {
                    // The non-short-circuit | refreshes every device even after one has changed;
                    // for example, with two devices where only the first changed, both are
                    // requested and the result is true.
                    if (devices.Aggregate(false, (changed, d) => UpdatesInfoCache.RefreshFirmwareUpdateInfo(d, true) | changed))
                    {
                        OnFirmwareUpdateInfoChanged?.Invoke();
                    }
                });
                // Each device has its own Try, so a failed configuration request for one device
                // does not skip the others.
                devices.ForEach(d => Try(() => CheckConfig(d)));
                // Runs after the refreshes above, so the notifications read answers from this same
                // check.
                Try(NotifyAboutApplicationUpdate);
                Try(() => NotifyAboutFirmwareUpdate(devices));
            }
        }

        /// <summary>
        /// Takes each model's configuration whose checksum differs from the saved one; the device's
        /// settings are then all its model settings laid over each other, base first.
        /// </summary>
        private void CheckConfig(Device device)
        {
            var config = ConfigsHelper.GetSavedServerConfig(device.serialKeyFP);
            bool changed = false;
            // Base model first, then the headset model; an empty or missing name is skipped.
            foreach (var model in new[] { device.modelNameFP, device.modelNamePP }.Where(m => !string.IsNullOrEmpty(m)))
            {
                var json = UpdateChecker.GetModelConfig(model);
                // Null means a 404 for this model: it is skipped and its saved entry, if any, is
                // kept.
                if (json == null)
                {
                    continue;
                }
                json = UpdatesAdapter.ReplaceVoicePromptLanguageStringToInt(json);
                // The JSON is parsed once for the checksum, and a second time for the settings
                // only when the checksum is new.
                var checkSum = json.FromJson<ConfigurationUpdateResponse>().CheckSum;
                ModelConfigFromUpdateServer saved;
                if (!config.ModelConfigs.TryGetValue(model, out saved) || saved.CheckSum != checkSum)
                {
                    config.ModelConfigs[model] = new ModelConfigFromUpdateServer { CheckSum = checkSum, ModelSetting = json.FromJson<ConfigFromUpdateServer>().DeviceSettings };
                    changed = true;
                }
            }

            if (changed)
            {
                // Rebuilt from an empty object out of every model entry, including ones unchanged
                // in this check, so settings of a dropped model are not left behind.
                config.DeviceSettings = new DeviceSettings();
                foreach (var modelConfig in config.ModelConfigs.Values)
                {
                    JsonHelper.Populate(modelConfig.ModelSetting.ToJson(), config.DeviceSettings);
                }
                // Raised only when some checksum is new; the handler receives the new checksums in
                // config, which this method does not store itself.
                OnConfigUpdateAvailable?.Invoke(config);
            }
        }

        private void NotifyAboutApplicationUpdate()
        {
            // Reads the cache refreshed earlier in this check; a failed refresh kept
            // FailedToCheck, which never notifies.
            var info = UpdatesInfoCache.GetApplicationUpdateInfo();
            // Example: with the last notification 23 hours ago the notification is skipped, and a
            // later check at 24 hours or more shows it.
            if (info.State == VersionState.NewVersionAvailable && Settings.Default.NotifyUserAboutAppUpdate
                && DateTime.Now - Settings.Default.LastSWNotification >= NotificationPeriod)
            {
                NotificationsHelper.Display(new[] { "Application update", $"Version {info.Version} is available.", "Click to open the settings." },
                    (sender, e) => OnDisplayAppUpdateScreen?.Invoke());
                // Stored and saved only when a notification is shown, which starts the next
                // one-day period.
                Settings.Default.LastSWNotification = DateTime.Now;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Notifies about the first device with new base or headset firmware.
        /// </summary>
        private void NotifyAboutFirmwareUpdate(List<Device> devices)
        {
            // Only the first matching device is notified per check; a second device with new
            // firmware waits for a later period.
            var device = devices.FirstOrDefault(d => HasNewFirmware(d.modelNameFP, d.serialKeyFP, d.firmwareVersionFP)
                || (!string.IsNullOrEmpty(d.modelNamePP) && HasNewFirmware(d.modelNamePP, d.serialKeyFP, d.firmwareVersionPP)));
            // The period is shared by all devices, so a notification for one device holds back
            // notifications for every other device.
            if (device != null && DateTime.Now - Settings.Default.LastFWNotification >= NotificationPeriod)
            {
                // The model's display name from the page's headphones.json, or the model itself
                // when it is not listed there.
                var model = EmbedResourceHandler.GetValue<EmbedResourceHandler.DeviceLocalization, string>(EmbedResourceHandler.Headphones, device.modelNameFP)?.displayName ?? device.modelNameFP;
                NotificationsHelper.Display(new[] { "Firmware update", $"New firmware is available for {model}.", "Click to update." },
                    (sender, e) => OnDisplayFirmwareUpdateScreen?.Invoke(device.serialKeyFP));
                Settings.Default.LastFWNotification = DateTime.Now;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Reads the cache; on a miss it requests the server silently, and a failed request counts
        /// as no new firmware.
        /// </summary>
        private static bool HasNewFirmware(string modelName, string serialKey, string firmwareVersion)
        {
            return UpdatesInfoCache.GetFirmwareUpdateInfo(modelName, serialKey, firmwareVersion).State == VersionState.NewVersionAvailable;
        }

        private static void Try(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Logs and swallows the exception, so the caller's next step still runs.
                logger.Error(ex);
            }
        }
    }
}
