/*
 * Periodically reports every device the provider returns to the update server by posting to a
 * device-tracking URL. The timer first fires 3 seconds after construction and then every 9
 * minutes. Each tick stops the timer, reports devices unless DisableFor has pushed the allowed
 * time ahead, and restarts the timer unless Stop was called. Each device is reported once by
 * serial number and, when it has a second model name, once per connected registration by IPUI.
 * Requests carry app, OS and UDID headers, and a failed request is logged rather than thrown.
 */
using DeviceDataProvider;
using NLog;
using SetupTool.Helpers;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Timers;

namespace SetupTool.Updates
{
    public class DevicesTracker
    {
        private Timer timer;
        private IDeviceDataProvider deviceDataProvider;
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Ticks do work only after this time; starting at construction time lets the first tick
        /// run.
        /// </summary>
        private DateTime allowToRunAfter = DateTime.Now;
        /// <summary>
        /// Checked in the tick's finally block, so a tick already running when Stop is called does
        /// not restart the timer.
        /// </summary>
        private bool stopped;


        public DevicesTracker(IDeviceDataProvider deviceDataProvider)
        {
            this.deviceDataProvider = deviceDataProvider;
            timer = new System.Timers.Timer();
            timer.Elapsed += Timer_Elapsed;
            timer.Interval = 3000; //Initial execution happens rather quickly.
            timer.Start();
        }

        public void Stop()
        {
            stopped = true;
            timer.Stop();
        }

        public void DisableFor(TimeSpan duration)
        {
            // For example, DisableFor of 10 minutes makes every tick in that span skip reporting;
            // the timer keeps firing and does nothing.
            allowToRunAfter = DateTime.Now + duration;
        }

        public void Resume()
        {
            // Lets the next tick report again rather than forcing an immediate run.
            allowToRunAfter = DateTime.Now;
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // The timer is stopped while devices are reported, so a slow run cannot overlap
                // the next tick. The finally block restarts it, even after an exception, unless
                // Stop was called.
                timer.Stop();
                if (DateTime.Now > allowToRunAfter)
                {
                    var devices = deviceDataProvider.GetDevices();

                    foreach (var d in devices)
                    {
                        TrackDevice(deviceDataProvider, d);
                    }
                }
            }
            finally
            {
                // Set on every tick, so only the very first run uses the 3-second interval.
                timer.Interval = 540000; //Timer will be executed again at about 9min from here.
                if (!stopped)
                    timer.Start();
            }
        }


        public static void TrackDevice(IDeviceDataProvider deviceDataProvider, Device device)
        {

            // The FP model and firmware are always reported, keyed by serial number.
            TrackDevice(device.modelNameFP, device.serialKeyFP, device.firmwareVersionFP, DeviceKeyType.SN, device.serialNumberFP);

            if (!string.IsNullOrEmpty(device.modelNamePP))
            {
                // Only connected registrations are reported, each with the PP model and firmware
                // but the FP serial key.
                var registrations = deviceDataProvider.GetRegistrations(device.serialKeyFP).FindAll(r => r.isConnected);
                for (int i = 0; i < registrations.Count; i++)
                {
                    TrackDevice(device.modelNamePP, device.serialKeyFP, device.firmwareVersionPP, DeviceKeyType.IPUI, registrations[i].IPUI);
                }
            }
        }
        public static void TrackDevice(string modelName, string serialKey, string firmwareVersion, DeviceKeyType keyType, string uniqueKey)
        {
            //full url example {server}/api/devices/{model}/{serialKey}/{firmware}/SN/{serialNumber}

            var fulUrl = $"{UpdateChecker.UpdateServerUrl.TrimEnd('/')}/api/devices/{modelName}/{serialKey}/{firmwareVersion}/{keyType}/{uniqueKey}";
            logger.Debug("(Started) HTTP request to track the device status: {0}", fulUrl);
            var watch = new Stopwatch();
            watch.Start();
            try
            {
                using (var wc = new SetupToolWebClient())
                {

                    AppendTrackingHeaders(wc);

                    // UploadString sends a POST with an empty body; the response is only logged.
                    string result = wc.UploadString(fulUrl, "");


                    logger.Debug("(Finished) HTTP request to track the device status: {0}, time: {1} ms, result: {2}", fulUrl, watch.ElapsedMilliseconds, JsonHelper.Prettify(result));

                }
            }
            catch (Exception exc)
            {
                // Errors are logged and not rethrown, so one failed request does not stop the loop
                // over the remaining devices.
                UpdateChecker.LogWebException(fulUrl, watch, exc);
            }
            finally { watch.Stop(); }
        }

        public static void AppendTrackingHeaders(SetupToolWebClient wc)
        {
            try
            {
                // If any header fails, for example when the title attribute is missing, the
                // remaining headers are skipped, but the request still goes out with the headers
                // already added.
                wc.Headers.Add("appName", Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title);
                wc.Headers.Add("appVersion", Assembly.GetEntryAssembly().GetName().Version.ToString());
                wc.Headers.Add("osName", "Windows");
                wc.Headers.Add("osVersion", GetWindowsVersion());
                wc.Headers.Add("UDID", UUID.Current.ToString());
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to set http headers for device tracking API");
            }
        }

        private static string GetWindowsVersion()
        {
            try
            {
                // Reports shell32's product version and falls back to Environment.OSVersion when
                // that file's version can't be read.
                return FileVersionInfo.GetVersionInfo(Environment.ExpandEnvironmentVariables(@"%systemroot%\System32\shell32.dll")).ProductVersion;
            }
            catch { return Environment.OSVersion.VersionString; }
        }
    }
}
