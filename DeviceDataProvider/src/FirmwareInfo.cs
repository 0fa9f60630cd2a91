/*
 * Holds a firmware file's device id, model name and build time as strings, and also declares the
 * ToneProtectionType enum.
 */
namespace DeviceDataProvider
{
    public class FirmwareInfo
    {
        #region Members

        public string deviceId { get; set; }
        public string modelName { get; set; }
        public string buildTime { get; set; }

        #endregion
    }

    public enum ToneProtectionType
    {
        Office,
        Quiet,
        Off
    }
}
