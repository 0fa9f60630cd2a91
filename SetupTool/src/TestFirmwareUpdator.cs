using DeviceDataProvider;
using System.Collections.Generic;
using System.Threading;

namespace SetupTool
{
    public class TestFirmwareUpdator
    {
        private Thread upgradeThread;
        private FirmwareUpdateState currentStatus;
        private int currentPercent;
        private string serialKey;
        private TestDeviceDataProvider provider;

        public void StartUpdate(string serialKey, TestDeviceDataProvider provider)
        {
            upgradeThread = new Thread(PerformUpgrade);
            upgradeThread.Start();
            this.serialKey = serialKey;
            this.provider = provider;
        }

        private void PerformUpgrade()
        {
            // Each stage maps to the percentage reported while that stage is current.
            var states = new Dictionary<FirmwareUpdateState, int>
            {
                { FirmwareUpdateState.Unknown, 0},
                { FirmwareUpdateState.Checking, 1},
                { FirmwareUpdateState.UpdatePending, 10},
                { FirmwareUpdateState.Writing, 30},
                { FirmwareUpdateState.Verifying, 60},
                { FirmwareUpdateState.Erasing, 80},
                { FirmwareUpdateState.DeviceRestarting, 99},
                { FirmwareUpdateState.UpToDate, 100},
            };
            foreach (var state in states)
            {
                currentStatus = state.Key;
                currentPercent = state.Value;

                // At DeviceRestarting the device is unplugged for six seconds and then plugged back in,
                // also when StopUpdate aborts the wait. A caller polling during this time sees 99
                // percent for about eight seconds in all.
                if (currentStatus == FirmwareUpdateState.DeviceRestarting)
                {
                    provider.UnplugDevice(serialKey);
                    try
                    {
                        Thread.Sleep(6000);
                    }
                    finally
                    {
                        provider.PlugInDevice(serialKey);
                    }
                }
                // Each stage stays visible for two seconds. UpToDate is the last stage set, so it
                // is still reported after the thread ends.
                Thread.Sleep(2000);
            }
        }

        public FirmwareUpdateStatus GetUpdateState()
        {
            return new FirmwareUpdateStatus
            {
                percent  = currentPercent,
                state = currentStatus,
            };
        }
        public void StopUpdate(string serialKey)
        {
            upgradeThread.Abort();
        }
    }
}
