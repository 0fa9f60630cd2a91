/*
 * Holds one device's identity, firmware and headset readings as settable properties, mostly
 * strings, with nullable battery values so a reading can be absent.
 */
namespace DeviceDataProvider
{
    public class Device
    {
        #region Members

        public string serialKeyFP { get; set; }
        public string serialNumberFP { get; set; }
        public string modelNameFP { get; set; }
        public string modelNamePP { get; set; }
        public string modelNameSpeakerphone { get; set; }
        public string firmwareVersionFP { get; set; }
        public string firmwareVersionPP { get; set; }
        public string firmwareBuildDateFP { get; set; }
        public string firmwareBuildDatePP { get; set; }
        public string ipuiPP { get; set; }
        /// <summary>
        /// Not nullable, so an unset value reads as None, the zero member.
        /// </summary>
        public SmartReleaseHeadsetType smartReleaseHeadset { get; set; }
        public bool? batteryCharging { get; set; }
        public BatteryLevel? batteryLevel { get; set; }

        #endregion
    }

    public enum SmartReleaseHeadsetType
    {
        None,
        Mono,
        Stereo
    }

    /// <summary>
    /// Members sit at non-consecutive integers, so (BatteryLevel)30 gives Twenty but
    /// (BatteryLevel)25 gives an unnamed value.
    /// </summary>
    public enum BatteryLevel
    {
        Critical = 3,
        Low = 10,
        Twenty = 30,
        Forty = 50,
        Sixty = 70,
        Eighty = 90,
        Full = 100
    }
}
