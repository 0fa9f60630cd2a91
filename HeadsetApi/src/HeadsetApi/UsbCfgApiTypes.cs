namespace HeadsetApi
{
    #region UsbCfgApiType

    /// <summary>
    /// Members take implicit byte values starting at 0 in declaration order, so inserting or
    /// reordering a member shifts every command code after it; add new commands just before MAX.
    /// </summary>
    public enum UsbCfgApiCmdType : byte
    {
        GET_HS_INFO,
        SET_71xx_CONFIG,
        GET_71xx_CONFIG,
        SET_72xx_CONFIG,
        GET_72xx_CONFIG,
        SET_74xx_CONFIG,
        GET_74xx_CONFIG,
        SET_EHS_CONFIG,
        SET_EHS_AUDIO_CONFIG,
        GET_EHS_INFO,
        FACTORY_DEFAULT,
        RESTART,
        CLEAR_REGISTRATIONS,
        WIRELESS_HS_STATUS,
        SYNC_SETTINGS,
        GET_LANGUAGE_IDS,
        SMART_RELEASE_STATUS,
        PC_TOOL_STARTED,
        GET_REGISTRATIONS,
        REGISTRATIONS_STATUS,
        SET_LANGUAGE_IDS,
        SET_TIME_DATE,
        SET_TOOL_INFO,
        SYNC_TIME_DATE_REQUEST,
        CONFIG_SETTING_CHANGED,
        BASE_UI_SET_72xx_CONFIG,
        BASE_UI_GET_72xx_CONFIG,
        REGISTRATION_SET_72xx_CONFIG,
        SET_EHS_AUDIO_2_CONFIG,
        BASE_UI_RESET_USER_SETTINGS,
        BASE_UI_RESTART,
        BASE_UI_FACTORY_RESET,
        FACTORY_RESET,
        DONGLE_RESTART,
        DONGLE_FACTORY_RESET,
        RESET_CMD_VERSIONS,
        BATTERY_CHARGE_STATUS_UPDATE,

        /// <summary>
        /// MAX equals the count of real commands and serves as the upper bound, not as a command.
        /// </summary>
        MAX,
    };


    /// <summary>
    /// These mail codes are fixed on the wire; IND, RES and REJ are consecutive values (0x9900 to
    /// 0x9902).
    /// </summary>
    public enum UsbCfgApiMailType : ushort
    {
        PC_USB_CFG_API_COMMAND_INVALID = 0x00,

        PC_USB_CFG_API_COMMAND_IND = 0x9900,
        PC_USB_CFG_API_COMMAND_RES = 0x9901,
        PC_USB_CFG_API_COMMAND_REJ = 0x9902,
    }

    /// <summary>
    /// Values below 128 report success or informational events; failures start at 128, so a status
    /// can be classed by its top bit.
    /// </summary>
    public enum UsbCfgApiStatusType : byte
    {
        SUCCESS = 0,
        DEVICE_SELECT_SUCCESS,
        SEND_CONFIG_TO_DEVICE_SUCCESS,
        DEVICEINFO_UPDATED,
        SMART_RELEASE_STATUS_CHANGED,
        BATTERY_CHARGE_STATUS_CHANGED,

        /// <summary>
        /// Every member after this one counts up from 128, so its code depends on its position in
        /// the list.
        /// </summary>
        NO_COMPATIBLE_DEVICES = 128,
        CANNOT_FIND_DEVICE,
        API_MISMATCH,
        INVALID_VALUE,
        INVALID_PARAMETER,
        INVALID_POINTER,
        WRONG_SIZE,
        COMMAND_UNSUCCESSFULL,
        DEVICE_REMOVED,
        TIMEOUT,
        SEND_CONFIG_VERIFY_FAILED,
        INVALID_PHONEMODEL,
        EHS_SETTINGS_NOT_FOUND,
        PHONENAME_NOT_FOUND,
        SLIDER_POSITION_NOT_FOUND,
        UNKNOWN_COMMAND,
        EHS_NOT_SUPPORTED,
        EHS_DEFAULT_VALUES,
        COMMAND_VERSION_UNKNOWN,
        REACHED_INVALID_CODE,
        VP_LANGUAGE_MAP_INVALID,
        VP_LCID_NOT_FOUND,
        VP_LANGUAGE_NOT_FOUND,
        VP_LANGUAGE_NOT_SUPPORTED,
        REGISTRATIONS_CHANGED,
        SYNC_TIME_DATE_REQUEST,
        CONFIG_SETTING_CHANGED,

        MAX
    };

    /// <summary>
    /// Implicit values from 0 index the device info items; NO_SETTINGS marks the end and equals the
    /// count of items.
    /// </summary>
    public enum ConfDeviceInfoType : byte
    {
        EHS_PHONE_MODEL,
        EHS_SIZE_OF_EHS_SETTINGS,
        EHS_SIZE_OF_EHS_AUDIO_SETTINGS,
        FW_VERSION_WIRED,
        FW_BRANCH_WIRED,
        FW_BUILDDATE_WIRED,
        DEVICE_TYPE_WIRED,
        FW_VERSION_WIRELESS,
        FW_BRANCH_WIRELESS,
        FW_BUILDDATE_WIRELESS,
        DEVICE_TYPE_WIRELESS,
        NO_LANGUAGE_IDS,
        LANGUAGE_IDENTIFIERS,
        SR_COMBO_BOX,
        SR_HEADSET,
        SPEAKERPHONE,
        MMI_PROVIDER,
        SYS_PROVIDER,
        BATTERY_CHARGING,
        BATTERY_LEVEL,

        NO_SETTINGS
    };

    /// <summary>
    /// Model entries are numbered by position, so new models must be added before UNKNOWN to keep
    /// existing codes stable.
    /// </summary>
    public enum ConfDeviceType : byte
    {
        ALVOVIK_7113,
        ALVOVIK_7114,
        ALVOVIK_7133,
        ALVOVIK_7134,
        ALVOVIK_7143,
        ALVOVIK_7144,
        ALVOVIK_7153,
        ALVOVIK_7231,
        ALVOVIK_7232,
        ALVOVIK_7241,
        ALVOVIK_7242,
        ALVOVIK_7431,
        ALVOVIK_7441,
        ALVOVIK_7451,
        ALVOVIK_7452,
        ALVOVIK_7116,
        ALVOVIK_7136,
        ALVOVIK_7146,
        ALVOVIK_7251,
        ALVOVIK_7252,
        ALVOVIK_3740,
        ALVOVIK_3741,
        ALVOVIK_3740PP,
        ALVOVIK_3741PP,
        ALVOVIK_7254,
        UNKNOWN,
        ALVOVIK_7852,
        ALVOVIK_7851,
        ALVOVIK_7411,
        ALVOVIK_7412,
        ALVOVIK_7431PP,
        ALVOVIK_7441PP,

        /// <summary>
        /// UNSUPPORTED is 0xfe and NO_DEVICE follows at 0xff.
        /// </summary>
        UNSUPPORTED = 0xfe,
        NO_DEVICE
    };

    public enum ConfBSMenuLangType : byte
    {
        ENGLISH,
        DANSK,
        DEUTSCH,
        FRANCAIS,
        ESPANOL,

        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    /// <summary>
    /// Setting identifiers are positional bytes; inserting a member renumbers every setting after
    /// it, and API_NO_SETTINGS ends the list.
    /// </summary>
    public enum UsbCfgApiSettingsType : byte
    {
        AUDIO_FEEDBACK,
        BATTERY_STATUS_FEEDBACK,
        SILENT_MODE,
        SILENT_CHARGING,
        AUTO_ANSWER,
        EQUALIZER,
        NOISE_REDUCTION,
        RING_TONE,
        RINGER_VOLUME,
        TONE_PROTECTION,
        SPEECH_VOLUME,
        POWER_LEVELS_PP,  // PP max power level SR7133
        POWER_LEVELS_FP,
        ANNOUNCE_NEW_CONF_MEMBER,
        LOW_BAT_TONE_INTERVAL,
        LOW_BAT_VOICE_INTERVAL,
        CRIT_BAT_TONE_INTERVAL,
        CRIT_BAT_VOICE_INTERVAL,
        OUT_OF_RANGE_TONE_INTERVAL,
        OUT_OF_RANGE_VOICE_INTERVAL,
        MUTE_ACTIVATED_TONE_INTERVAL,
        MUTE_ACTIVATED_VOICE_INTERVAL,
        HEADSET_NOT_SUBSCRIBED_VOICEPROMPT,
        HEADSET_SUBSCRIBED_VOICEPROMPT,
        REGISTERING_VOICE_PROMPT,
        MUTE_DEACTIVATED_VOICE_PROMPT,
        CALL_LED_BUSY,
        CALL_LED_RINGING,
        CALL_LED_IDLE,
        CHARGE_LED_BAT_LOW_NOT_CRADLED,
        CHARGE_LED_BAT_LOW_CHARGING,
        CHARGE_LED_BAT_NORMAL_NOT_CRADLED,
        CHARGE_LED_BAT_NORMAL_CHARGING,
        CHARGE_LED_BAT_FULL_NOT_CRADLED,
        CHARGE_LED_BAT_FULL_CRADLED,
        CALL_LED_COLOR,
        MUTE_LED_COLOR,
        ENV_NOISE_CANCEL,
        EHS_PROTOCOL,  // Only the value for EHS_PROTOCOL_LINE_DEBUG_CONFIGSETTING is used in SR7133
        DEREGISTER_AT_HOOK_ON,
        KEEP_CONFERENCE_AUDIO_AFTER_CALL_END,
        RING_TONE_SPK,
        RINGER_VOLUME_SPK,
        USB_API_TYPE,
        LANGUAGE_IDENTIFIER,
        LINE_INTERFACE,
        TONE_VOLUME,
        ACTIVE_AUDIO_DEVICE,
        COVERAGE_WARNING_VOICE_PROMPT,
        AUTO_MUTE,
        BASE_TIME_FORMAT,   // Only available in 71xx
        BASE_DATE_FORMAT,   // Only available in 71xx
        BASE_MENU_LANG,     // Only available in 71xx
        POWER_MODE,
        SYNC_DATE,
        ANC,
        PRIO_INC_CALL,
        UNSUPPORTED_SP_MODE,

        AUDIO_PROMPT_LEVEL,
        MIC_CODEC_GAIN_OFFSET,
        ANC_ON_SETTINGS,

        HEADSET_RADIO_LINK,
        BLUETOOTH,

        /// <summary>
        /// API_NO_SETTINGS equals the number of settings defined above it.
        /// </summary>
        API_NO_SETTINGS
    };


    // Conference audio (3758), (3738) is 2 level and (3748) is 3 level
    public enum ConfAudioFeedbackType : byte
    {
        VOICE_PROMPTS,
        BEEPS,             // Not supported 3738
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    // Battery status feedback interval (3761), not supported in (3738)
    public enum ConfAudioPromptIntervalType : byte
    {
        OFF,
        ONCE,
        SEC_5,
        SEC_10,
        SEC_20,
        SEC_30,
        SEC_60,
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    // Silent mode (3752), (3737)_(3738)
    public enum ConfSilentModeType : byte
    {
        SILENT,    // (3737)_(3738) = MUTE_ONLY
        NORMAL,    // (3737)_(3738) = MUTE_AND_TONES
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    // Silent charging (3753), (3737)_(3738)
    public enum ConfSilentChargingType : byte
    {
        SILENT,
        NORMAL,
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    // Auto answer (3754)
    public enum ConfBoolType : byte
    {
        OFF,
        ON,
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    // Graphic equalizer (3757)
    public enum ConfEqualizerType : byte
    {
        NORMAL,
        BASS,
        TREBLE,
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    // Ringtones (3762), only Ringtone_1 available in 2x73xx
    public enum ConfRingToneType : byte
    {
        RINGTONE_1,
        RINGTONE_2,
        RINGTONE_3,
        RINGTONE_4,
        RINGTONE_5,
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    // Ringer volume (3763), 3767, (3737)_(3738), 2x73xx levels = Off/Low
    public enum ConfVolumeType : byte
    {
        VOL_1,
        VOL_2,
        VOL_3,
        VOL_4,
        VOL_5,
        VOL_6,
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    // Tone protection (3764), (3737)_(3738)
    public enum ConfToneProtectionType : byte
    {
        OFFICE,
        QUIET,
        OFF,
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    // Power level (3766), only used in 2x72xx
    // All (2x74xx) use the same 3 power settings
    public enum ConfPowerLevelsType : byte
    {
        LVL_0,
        LVL_1,
        LVL_2,
        LVL_3,
        LVL_4,
        LVL_5,
        LVL_6,
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    // Noise cancelling (3774)
    public enum ConfAncOnSettingsType : byte
    {
        DURING_CALL,
        ALWAYS_ON,
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    // EHS protocol (3769), changed to (3756)
    public enum ConfEhsProtocolType : byte
    {
        /// <summary>
        /// Values are given explicitly, so reordering these members does not change the codes.
        /// </summary>
        DHSG = 0,
        EA40 = 1,
        AEHS = 2,
        YEHS = 3,
        DIP = 4,
        JUART = 5,
        MAX = 6,
        /// <summary>
        /// LINE_DEBUG sits at 0xfd, just below the reserved UNSUPPORTED and NOT_SET codes, so it
        /// stays outside the 0 to MAX range.
        /// </summary>
        LINE_DEBUG = 0xfd,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    // Priority for incoming calls from USB and Bluetooth
    public enum ConfPrioIncCallType : byte
    {
        PRIORITY_INCOMING_CALL_USB,      // 0 - Audio is set to USB (default, ALVOVIK7141 only USB is supported)
        PRIORITY_INCOMING_CALL_BT,       // 1 - Audio is set to Bluetooth
        PRIORITY_INCOMING_CALL_MAX,
        PRIORITY_INCOMING_CALL_UNSUPPORTED = 0xfe,      // SR7131 1.60, SR7132 1.60, SR7240 x.xx 
        PRIORITY_INCOMING_CALL_NOT_SET = 0xff
    };

    // Speakerphone type 
    public enum ConfSpeakerphoneType : byte
    {
        /// <summary>
        /// The first member has value 0 and NO_DEVICE is 0xff, so UNKNOWN is 1.
        /// </summary>
        GALDEVIA_B169,    // Speakerphone type Galdevia B169
        UNKNOWN,       // Speakerphone detected but not in list of supported types
        NO_DEVICE = 0xff,     // No speakerphone detected
    };

    // USB API (3776)
    public enum ConfUsbApiType : byte
    {
        HID,           // HID mode (Fenlario mode in SR7133, SP only mode SR7253)
        HS,            // HS mode (Ixmeren mode in SR7133)
        AUTO_DETECT,   // Auto detect. Is the Galdevia headset in the base or hooked on?
        MAX,
        UNSUPPORTED = 0xfe,      // SR7133 1.85 
        NOT_SET = 0xff
    };

    public enum ConfToneVolumeType : byte
    {
        LOW,
        NORMAL,
        HIGH,
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    // Speaker settings not used
    public enum ConfLineInterfaceType : byte
    {
        NONE,    // Line interface not used
        EHS,     // Line interface is EHS
        USB,     // Line interface is USB
        AUTO,    // EHS and USB detection. The prio to attached device will be EHS > USB > NONE
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    // 71xx config
    public enum ConfTimeFormatType : byte
    {
        AMPM_NOZERO,
        AMPM_ZERO,
        HOUR_24_NOZERO,
        HOUR_24_ZERO,
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    public enum ConfDateFormatType : byte
    {
        EU,
        US,
        SP1,
        SP2,
        SP3,
        SP4,
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    public enum ConfPowerModeType : byte
    {
        NORMAL,
        ECO,
        MUSIC,
        SWB,
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    // Conference audio (3758), (3738) is 2 level
    public enum ConfAudioDeviceType : byte
    {
        HEADSET,            // Headset
        SPEAKERPHONE,       // Speakerphone
        HEADSET_AND_SPEAKERPHONE,
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    public enum ConfAudioPromptlevelType : byte
    {
        SILENT,             // 0 – Coverage low warning only (Eudi 42621)
        WARNING,            // 1 – Coverage low warning, battery low warning, coverage test, mute on/off
        STATUS,             // 2 – Coverage low warning, battery low warning, coverage test, mute on/off, registering ok, ringtone
        ALL,                // 3 – Coverage low warning, battery low warning, coverage test, mute on/off, registering ok, ringtone, power up. headset registered
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    public enum ConfMicCodecGainOffsetType : byte
    {
        INC_6dB,            // 7135.D347.1.2B 2020-09-29
        INC_3dB,            // 7135.D347.1.2B 2020-09-29
        SET_0dB,            // 7135.D347.1.2B 2020-09-29
        DEC_3dB,            // 7135.D347.1.2B 2020-09-29
        DEC_6dB,            // 7135.D347.1.2B 2020-09-29
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    public enum ConfHeadsetRadioLinkType : byte
    {
        DURING_CALL,      // Only unhooked during a call
        ALWAYS_ACTIVE,    // Always Unhooked
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    public enum ConfLedColorsType : byte
    {
        OFF,
        WHITE,
        YELLOW,
        ORANGE,
        RED,
        GREEN,
        BLUE,
        PURPLE,
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    public enum ConfSrHsType : byte
    {
        DISCONNECTED,
        CONNECTED,
        MONO,
        STEREO,
        MAX,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    /// <summary>
    /// Each value is a percentage inside its band, for example LOW is 10 for a 4 to 19 % charge;
    /// MAX at 101 lies above every valid percentage.
    /// </summary>
    public enum ConfBatteryStatusType : byte
    {
        CRITICAL = 3,   // Less than 4 %
        LOW = 10,       // From 4 to 19 %
        TWENTY = 30,    // From 20 to 39 %
        FORTY = 50,     // From 40 to 59 %
        SIXTY = 70,     // From 60 to 79 %
        EIGHTY = 90,    // From 80 to 99%
        FULL = 100,     // 100 % Fully charged

        MAX = 101,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    };

    public enum ConfToolOsType : byte
    {
        OS_WINDOWS,
        OS_MACOS,
        OS_LINUX,
        OS_UNKNOWN,
        OS_NOT_SET = 0xff
    };

    /// <summary>
    /// There is no MAX member here; only DISABLED (0) and ENABLED (1) are valid.
    /// </summary>
    public enum ConfBaseSyncTimeType : byte
    {
        DISABLED,
        ENABLED,
        UNSUPPORTED = 0xfe,
        NOT_SET = 0xff
    }


    /// <summary>
    /// Registration info items are numbered from 0; NO_SETTINGS equals their count.
    /// </summary>
    public enum ConfRegistrationInfoType : byte
    {
        NUM_REGISTRATIONS,
        DEVICE_ID,
        IPUI,
        CONNECTION_STATE,

        NO_SETTINGS
    };

    #endregion
}
