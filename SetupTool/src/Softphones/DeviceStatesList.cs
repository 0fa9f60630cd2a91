/*
 * Keeps one DeviceMultiCallState per device serial key in a concurrent dictionary. Get creates the
 * state on first lookup with the shared device data provider, and Remove drops it.
 */
using DeviceDataProvider;
using SetupTool.CallControl;
using System.Collections.Concurrent;

namespace SetupTool.Softphones
{
    public class DeviceStatesList
    {
        private IDeviceDataProvider deviceDataProvider;
        private ConcurrentDictionary<string, DeviceMultiCallState> deviceStatusDic;

        public DeviceStatesList(IDeviceDataProvider deviceDataProvider)
        {
            this.deviceDataProvider = deviceDataProvider;
            this.deviceStatusDic = new ConcurrentDictionary<string, DeviceMultiCallState>();
        }

        public DeviceMultiCallState Get(string serialKey)
        {
            DeviceMultiCallState call;

            // Lookup, add and lookup again can race with another thread. TryAdd then returns
            // false, and the second TryGetValue returns the entry that was actually stored.
            if (!deviceStatusDic.TryGetValue(serialKey, out call))
            {
                deviceStatusDic.TryAdd(serialKey, new DeviceMultiCallState(serialKey, deviceDataProvider));
            }

            deviceStatusDic.TryGetValue(serialKey, out call);

            return call;
        }

        public void Remove(string serialKey)
        {
            DeviceMultiCallState call;
            deviceStatusDic.TryRemove(serialKey, out call);
        }
    }
}
