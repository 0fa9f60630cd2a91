/*
 * Groups a device's configurable settings into a tree. DeviceSettings holds the General,
 * AudioPrompt and LEDSettings sections, GeneralSettings nests EHSSettings, and LEDSettings nests
 * WiredHSLED. Every leaf is a nullable value, a string or a nested object. The same DeviceSettings
 * type is returned by GetSettings and passed to UpdateSettings on IDeviceDataProvider.
 */
namespace DeviceDataProvider
{
    public class DeviceSettings
    {
        #region Members

        /// <summary>
        /// Each section is a reference that may be null, so code walking into General.EHSSettings
        /// or LEDSettings.WiredHSLED has to check every step.
        /// </summary>
        public GeneralSettings General { get; set; }
        public AudioPromptSettings AudioPrompt { get; set; }
        public LEDSettings LEDSettings { get; set; }

        #endregion
    }

    public class GeneralSettings
    {
        #region Members

        public bool? ANC { get; set; }
        public bool? AutoMute { get; set; }
        public bool? AutoAnswer { get; set; }
        public bool? NoiseReduction { get; set; }
        public bool? AnnounceNewConferenceMember { get; set; }
        public bool? SecondaryDeregisterAtHookon { get; set; }
        public PowerModeType? PowerMode { get; set; }
        public BaseTimeFormat? BaseTimeFormat { get; set; }
        public PowerLevelsType? PowerLevelsFP { get; set; }
        public AudioFeedbackType? AudioFeedback { get; set; }
        public SilentModeType? SilentMode { get; set; }
        public SilentChargingType? SilentCharging { get; set; }
        public EqualizerType? Equalizer { get; set; }
        public RingToneType? RingToneBase { get; set; }
        /// <summary>
        /// A plain int? with no range enforced here, so any value, including a negative one, can be
        /// assigned.
        /// </summary>
        public int? RingerVolumeBase { get; set; }
        public ToneVolumeType? ToneVolume { get; set; }
        public ActiveAudioDeviceType? ActiveAudioDevice { get; set; }
        /// <summary>
        /// This property has the same name as its type, as BaseTimeFormat does above, so inside
        /// this class the name means the property or the type depending on context.
        /// </summary>
        public EHSSettings EHSSettings { get; set; }
        public IncomingCallPriorityType? IncomingCallPriority { get; set; }
        public bool? WebAppSupport { get; set; }
        public MicCodecGainOffsetType? MicCodecGainOffset { get; set; }
        public AncOnSettingsType? AncOnSettings { get; set; }
        public HeadsetRadioLinkType? HeadsetRadioLink { get; set; }
        public bool? Bluetooth { get; set; }

        #endregion
    }

    public class EHSSettings
    {
        #region Members

        public int? RingerVolumeHeadset { get; set; }
        public RingToneType? RingToneHeadset { get; set; }
        public string PhoneName { get; set; }
        public string SliderPosition { get; set; }

        #endregion
    }

    public class AudioPromptSettings
    {
        #region Members

        public bool? HeadsetSubscribedVoicePrompt { get; set; }
        public bool? MuteDeactivatedVoicePrompt { get; set; }
        public bool? RegisteringVoicePrompt { get; set; }
        public bool? CoverageWarningVoicePrompt { get; set; }
        /// <summary>
        /// An int rather than an enum, the same element type as the list returned by
        /// IDeviceDataProvider.GetVoicePromptLanguages.
        /// </summary>
        public int? VoicePromptLanguage { get; set; }
        public AudioPromptLevelType? AudioPromptLevel { get; set; }

        #endregion
    }

    public class LEDSettings
    {
        #region Members

        public WiredHSLED WiredHSLED { get; set; }

        #endregion
    }
    
    public class WiredHSLED
    {
        #region Members

        public LedColorsType? CallLED { get; set; }
        public LedColorsType? MuteLED { get; set; }

        #endregion
    }

}
