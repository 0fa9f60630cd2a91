/*
 * Carries only a device's serial key, serial number and model name as settable strings.
 */
namespace DeviceDataProvider
{
    public class DeviceLite
    {
        #region Members

        public string serialKey { get; set; }
        public string serialNumber { get; set; }
        public string modelName { get; set; }

        #endregion
    }
}
