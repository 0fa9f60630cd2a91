/*
 * Reports firmware update progress as a nullable state plus an integer percent.
 */
namespace DeviceDataProvider
{
    public class FirmwareUpdateStatus
    {
        #region Members

        public FirmwareUpdateState? state { get; set; }
        /// <summary>
        /// Not nullable, so it reads 0 when never set.
        /// </summary>
        public int percent { get; set; }

        #endregion
    }

    public enum FirmwareUpdateState
    {
        Unknown,
        UpdatePending,
        Checking,
        Erasing,
        Writing,
        Verifying,
        DeviceRestarting,
        UpToDate
    }
}
