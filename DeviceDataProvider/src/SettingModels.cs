/*
 * Defines the option enums used by the settings classes. No enum sets explicit values, so each
 * member's number is its position, counting from 0.
 */
namespace DeviceDataProvider
{
    public enum ActiveAudioDeviceType
    {
        Headset,
        Speakerphone,
        HeadsetAndSpeakerphone
    }

    public enum AncOnSettingsType
    {
        DuringCall,
        AlwaysOn
    }

    public enum HeadsetRadioLinkType
    {
        DuringCall,
        AlwaysActive
    }
    
    public enum AudioFeedbackType
    {
        VoicePrompts,
        Beeps
    }

    public enum AudioPromptLevelType
    {
        Silent,
        Warning,
        Status,
        All
    }

    public enum BaseTimeFormat
    {
        AmPmNoZero,
        AmPm,
        Hour24NoZero,
        Hour24
    }

    public enum EqualizerType
    {
        Normal,
        Bass,
        Treble
    }

    public enum IncomingCallPriorityType
    {
        USB,
        BT
    }

    /// <summary>
    /// The number comes from position, not gain: INC_6dB is 0 and so the default, while SET_0dB is
    /// 2.
    /// </summary>
    public enum MicCodecGainOffsetType
    {
        INC_6dB,
        INC_3dB,
        SET_0dB,
        DEC_3dB,
        DEC_6dB
    }

    public enum LedColorsType
    {
        Off,
        White,
        Yellow,
        Orange,
        Red,
        Green,
        Blue,
        Purple
    }

    /// <summary>
    /// Adaptive takes 0, so Level_1 through Level_6 equal 1 through 6.
    /// </summary>
    public enum PowerLevelsType
    {
        Adaptive,
        Level_1,
        Level_2,
        Level_3,
        Level_4,
        Level_5,
        Level_6
    }

    public enum PowerModeType
    {
        Normal,
        Eco,
        Music,
        SuperWideband
    }

    /// <summary>
    /// Numbering starts at 0, so Ringtone_1 is 0 and Ringtone_5 is 4.
    /// </summary>
    public enum RingToneType
    {
        Ringtone_1,
        Ringtone_2,
        Ringtone_3,
        Ringtone_4,
        Ringtone_5
    }

    /// <summary>
    /// Silent is 0 here and in SilentModeType, so an uninitialised value reads as Silent.
    /// </summary>
    public enum SilentChargingType
    {
        Silent,
        Normal
    }

    public enum SilentModeType
    {
        Silent,
        Normal
    }
    
    public enum ToneVolumeType
    {
        Low,
        Normal,
        High
    }
}
