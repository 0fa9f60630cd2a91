/*
 * Holds one headset's serial number together with its configuration, update-status, call-control
 * and trace objects, plus a System.Timers timer.
 */
using HeadsetApi;
using System.Timers;

namespace DeviceDataProvider
{
    public class HsDeviceContext
    {
        public string serialNumber;
        public HsConfiguration config;
        public HsUpdateStatus updateStatus;
        public HsCallControl callControl;
        public HsTargetTrace targetTrace;
        public Timer pingTimer;
    }
}
