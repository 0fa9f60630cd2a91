/*
 * Tracks headset firmware-update progress reported through callbacks, and starts an update when a
 * device appears. HsCallBackHandler keeps the latest status, progress and percentage for pads 0
 * and 1 in an AlvovikFwuStatusInfo, and one lock guards every read and write. SetFwuEnabled(true)
 * has to come first: it clears the stored info and starts an FwuTimer, which each status or
 * progress callback resets. If two minutes pass with no callback, the timer marks itself expired.
 * fwuNotifyCallback hands fwuFilePath to HsFirmwareUpdate and starts the update once the device is
 * present and updating is enabled; an up-to-date status turns updating off.
 */
using HeadsetApi;
using NLog;
using System;
using System.Threading;
using System.Timers;

namespace DeviceDataProvider
{
    /// <summary>Pad numbers the firmware update callbacks report: front pad = base, pass pad = headset.</summary>
    public enum LidAccessoryType : ushort { LID_ACCESSORY_FRONT_PAD = 0, LID_ACCESSORY_PASS_PAD = 1 }

    /// <summary>
    /// Every field is nullable and stays null until a callback reports for that pad, so callers can
    /// tell "not yet reported" apart from a real zero value.
    /// </summary>
    public class AlvovikFwuStatusInfo
    {
        /// <summary>
        /// These hold the pad number of the most recent status callback and of the most recent
        /// progress callback, respectively.
        /// </summary>
        public ushort? deviceNrStatus;
        public ushort? deviceNrProgress;
        /// <summary>
        /// Front pad
        /// </summary>
        public FwuDeviceStatusType? statusFP;
        /// <summary>
        /// Pass pad
        /// </summary>
        public FwuDeviceStatusType? statusPP;
        /// <summary>
        /// Front pad
        /// </summary>
        public FwuDeviceProgressType? progressFP;
        /// <summary>
        /// Pass pad
        /// </summary>
        public FwuDeviceProgressType? progressPP;
        /// <summary>
        /// Front pad
        /// </summary>
        public byte? percentageFP;
        /// <summary>
        /// Pass pad
        /// </summary>
        public byte? percentagePP;
        
        public override string ToString()
        {
            return string.Format("deviceNrStatus={0}, deviceNrProgress={1}, statusFP={2}, statusPP={3}, progressFP={4}, progressPP={5}, percentageFP={6}, percentagePP={7}",
                deviceNrStatus, deviceNrProgress, statusFP, statusPP, progressFP, progressPP, percentageFP, percentagePP);
        }
    }

    /// <summary>
    /// Watchdog for the callback stream: Expired turns true after TIMEOUT ms with no Reset. Reset
    /// never clears it, so an expired timer stays expired and only a new instance starts clean.
    /// </summary>
    internal class FwuTimer
    {
        /// <summary>
        /// In milliseconds, so 120000 is two minutes. It is used both as the first due time and as
        /// the repeat period.
        /// </summary>
        private const int TIMEOUT = 120000;

        readonly Guid guid = Guid.NewGuid();
        static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        readonly System.Threading.Timer timer;
        DateTime start;
        bool expired;
        bool disposed;
        public bool Expired { get => expired; }

        // Constructor
        public FwuTimer()
        {
            start = DateTime.Now;
            // Because the period equals the due time, the callback fires again every two minutes
            // until the timer is changed or disposed.
            timer = new System.Threading.Timer(TimerCallback, null, TIMEOUT, TIMEOUT);
            logger.Trace($"Timer started <{guid}>");
        }

        // Expiration callback
        private void TimerCallback(Object state)
        {
            expired = true;
            logger.Trace($"Timer expired <{guid}>");
        }

        public void Reset()
        {
            // A disposed timer (update disabled) is left as it is.
            if (disposed)
                return;
            // Pushes the next expiry a full TIMEOUT ahead. For example, a reset 30 s after start
            // moves expiry from 120 s to 150 s after start. It logs the time since the previous
            // start or reset.
            timer.Change(TIMEOUT, TIMEOUT);
            logger.Trace($"Timer reset. Duration {(DateTime.Now - start).TotalSeconds:F2} seconds <{guid}>");
            start = DateTime.Now;
        }

        public void Dispose()
        {
            // Stops further callbacks, but Expired keeps whatever value it had reached, and later
            // Reset calls become no-ops.
            timer.Dispose();
            disposed = true;
            logger.Trace($"Timer disposed. Duration {(DateTime.Now - start).TotalSeconds:F2} seconds <{guid}>");
        }
    }

    /// <summary>
    /// Receives firmware-update callbacks and keeps their results for polling through
    /// GetFwuStatusInfo. The lock serialises callback threads against callers.
    /// </summary>
    public class HsCallBackHandler
    {
        AlvovikFwuStatusInfo firmwareUpdateInfo = new AlvovikFwuStatusInfo();
        private readonly object callbackDataLock = new object();

        protected static NLog.Logger logger = LogManager.GetCurrentClassLogger();
        bool devicePresent;
        bool fwuEnabled;
        /// <summary>
        /// Stays null until the first SetFwuEnabled(true). Until then GetFwuStatusInfo returns
        /// null.
        /// </summary>
        FwuTimer timer;    // FWU callback timeout
        /// <summary>
        /// Must be set before a presence notification arrives while updating is enabled, because it
        /// is passed straight to HsFirmwareUpdate.AddPath.
        /// </summary>
        public string fwuFilePath;


        /// <summary>
        /// Returns null before any update has started and once the callback timer has expired, so
        /// callers see a stalled update.
        /// Otherwise it returns a copy taken under the lock, so later callbacks do not change what
        /// the caller holds.
        /// </summary>
        public AlvovikFwuStatusInfo GetFwuStatusInfo()
        {
            lock (callbackDataLock)
            {
                if (timer == null || timer.Expired)
                {
                    return null;
                }
                else
                {
                    AlvovikFwuStatusInfo retVal = new AlvovikFwuStatusInfo();
                    retVal.deviceNrStatus = firmwareUpdateInfo.deviceNrStatus;
                    retVal.deviceNrProgress = firmwareUpdateInfo.deviceNrProgress;
                    retVal.statusFP = firmwareUpdateInfo.statusFP;
                    retVal.statusPP = firmwareUpdateInfo.statusPP;
                    retVal.percentageFP = firmwareUpdateInfo.percentageFP;
                    retVal.percentagePP = firmwareUpdateInfo.percentagePP;
                    retVal.progressFP = firmwareUpdateInfo.progressFP;
                    retVal.progressPP = firmwareUpdateInfo.progressPP;
                    logger.Trace("GetFwuStatusInfo: " + retVal.ToString());
                    return retVal;
                }
            }
        }

        /// <summary>
        /// Enabling starts a fresh run. Disabling only disposes the timer and keeps its reference,
        /// so the last stored info can still be read afterwards, unless the timer had already
        /// expired.
        /// </summary>
        public void SetFwuEnabled(bool enabled)
        {
            lock (callbackDataLock)
            {
                fwuEnabled = enabled;
                if (fwuEnabled == true)
                {
                    // Replacing the info object makes sure pad values from an earlier run do not
                    // show up in the new one.
                    firmwareUpdateInfo = new AlvovikFwuStatusInfo();
                    // Disposes the previous timer first so its threading timer stops firing before
                    // it is replaced.
                    timer?.Dispose();
                    timer = new FwuTimer();
                }
                else
                {
                    timer?.Dispose();
                }
            }
        }

        public bool IsFwuEnabled()
        {
            lock (callbackDataLock)
            {
                return fwuEnabled;
            }
        }

        /// <summary>
        /// Records progress for pad 0 or pad 1. Any other pad number only logs and resets the
        /// timer.
        /// </summary>
        public void fwuProgressCallback(ushort deviceNr, FwuDeviceProgressType progress, byte percent)
        {
            // Exceptions are written to the console and are not rethrown to the caller of the
            // callback.
            try
            {
                lock (callbackDataLock)
                {
                    logger.Info("fwuProgressCallback({0}, {1}, {2})", deviceNr, progress, percent);
                    // Any progress callback, even for an unknown pad, counts as activity and
                    // delays expiry.
                    timer?.Reset();
                    if (deviceNr == (ushort)LidAccessoryType.LID_ACCESSORY_FRONT_PAD)
                    {
                        logger.Trace(string.Format("fwuProgressCallback: deviceNr={0}, progress={1} -> {2}, percentage={3} -> {4}", deviceNr, firmwareUpdateInfo.progressFP, progress, firmwareUpdateInfo.percentageFP, percent));
                        firmwareUpdateInfo.deviceNrProgress = deviceNr;
                        firmwareUpdateInfo.progressFP = progress;
                        firmwareUpdateInfo.percentageFP = percent;
                    }
                    else if (deviceNr == (ushort)LidAccessoryType.LID_ACCESSORY_PASS_PAD)
                    {
                        logger.Trace(string.Format("fwuProgressCallback: deviceNr={0}, progress={1} -> {2}, percentage={3} -> {4}", deviceNr, firmwareUpdateInfo.progressPP, progress, firmwareUpdateInfo.percentagePP, percent));
                        firmwareUpdateInfo.deviceNrProgress = deviceNr;
                        firmwareUpdateInfo.progressPP = progress;
                        firmwareUpdateInfo.percentagePP = percent;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Records status for pad 0 or pad 1 and stores which pad reported last.
        /// </summary>
        public void fwuStatusCallback(ushort deviceNr, FwuDeviceStatusType status)
        {
            try
            {
                lock (callbackDataLock)
                {
                    logger.Info("fwuStatusCallback {0}: {1})", deviceNr, status);
                    timer?.Reset();
                    if (deviceNr == (ushort)LidAccessoryType.LID_ACCESSORY_FRONT_PAD || deviceNr == (ushort)LidAccessoryType.LID_ACCESSORY_PASS_PAD)
                    {
                        firmwareUpdateInfo.deviceNrStatus = deviceNr;
                        if (deviceNr == (ushort)LidAccessoryType.LID_ACCESSORY_FRONT_PAD)
                        {
                            logger.Trace(string.Format("fwuStatusCallback: deviceNr={0}, status={1} -> {2}", deviceNr, firmwareUpdateInfo.statusFP, status));
                            firmwareUpdateInfo.statusFP = status;
                        }
                        else if (deviceNr == (ushort)LidAccessoryType.LID_ACCESSORY_PASS_PAD)
                        {
                            logger.Trace(string.Format("fwuStatusCallback: deviceNr={0}, status={1} -> {2}", deviceNr, firmwareUpdateInfo.statusPP, status));
                            firmwareUpdateInfo.statusPP = status;
                        }
                        if (status == FwuDeviceStatusType.DS_UP_TO_DATE)
                        {
                            // Turning updating off here means a later presence notification will
                            // not start another update. The timer keeps running, though.
                            fwuEnabled = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Runs AddPath and StartUpdate while holding the lock, so callbacks that arrive on other
        /// threads wait until both return.
        /// </summary>
        public void fwuNotifyCallback(bool present)
        {
            lock (callbackDataLock)
            {
                logger.Info("fwuNotifyCallback({0})", present);

                devicePresent = present;
                // Needs both conditions. A presence notification while updating is disabled, or a
                // removal notification, only records presence.
                if (devicePresent && fwuEnabled)
                {
                    HsFirmwareUpdate.AddPath(fwuFilePath, true, true);
                    HsFirmwareUpdate.StartUpdate();
                }
            }
        }

        /// <summary>
        /// This method does nothing.
        /// </summary>
        /// <param name="ReturnCode"></param>
        public void ConfigCallBackFcn(UsbCfgApiStatusType ReturnCode)
        {
        }

    }

}
