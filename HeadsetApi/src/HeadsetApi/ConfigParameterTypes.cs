using System;
using System.Xml.Serialization;

namespace HeadsetApi
{
    #region GuiStrings

    /// <summary>
    /// Index of each array is the numeric value of the matching configuration setting, so entries
    /// must stay in enum order; inserting or reordering shifts every later label.
    /// </summary>
    public class GuiStrings
    {
        /// <summary>
        /// GuiStrings is solely for the reason that some strings needs to
        /// static (and readonly) - and therefore cannot be in Cntd (because
        /// that class is auto generated
        /// </summary>
        public GuiStrings()
        {
        }
        /// <summary>
        /// Index 0 is Off and index 1 is On, so a boolean setting converted to 0 or 1 selects its
        /// label.
        /// </summary>
        public static readonly String[] ConfBoolStringType = new String[2]
            {"Off", /*Off*/ "On" /*On*/ };

        public static readonly String[] ConfAudioFeedbackStringType = new String[2]
            {"Voice Prompt", /*VP*/ "Beep" /*Beep*/ };

        public static readonly String[] ConfSilentModeStringType = new String[2]
            {"Silent mode", /*SilentMode*/ "Normal" /*Normal*/ };

        /// <summary>
        /// Same labels as ConfSilentModeStringType but kept as a separate array so each setting can
        /// change on its own.
        /// </summary>
        public static readonly String[] ConfSilentChargingStringType = new String[2]
            {"Silent mode", /*Silent mode*/ "Normal" /*Normal*/ };

        public static readonly String[] ConfEqualizerStringType = new String[3]
            {"Normal", /*Normal*/ "Bass", /*AddBass*/ "Treble" /*AddTreble*/ };

        public static readonly String[] ConfRingToneStringType = new String[5]
            {"Ring tone 1", /*Tone1*/ "Ring tone 2", /*Tone2*/ "Ring tone 3", /*Tone3*/
                "Ring tone 4", /*Tone4*/ "Ring tone 5" /*Tone5*/ };

        public static readonly String[] ConfVolumeStringType = new String[6]
            {"1", /*Vol1*/ /*Vol2*/ "2", "3", /*Vol3*/ "4", /*Vol4*/ "5", /*Vol5*/ "6" /*Vol6*/ };

        /// <summary>
        /// The inline names show the order Off, High, Low; the labels follow the index order, not
        /// those names.
        /// </summary>
        public static readonly String[] ConfToneProtectionStringType = new String[3]
            {"Office", /*Off*/ "Quiet", /*High*/ "Off" /*Low*/ };

        public static readonly String[] ConfPowerLevelsStringType = new String[7]
            {"Adaptive", /*Adaptive*/ "1", /*PowerLv1*/ "2", /*PowerLv2*/ "3", /*PowerLv3*/ "4", /*PowerLv4*/ "5", /*PowerLv5*/ "6" /*PowerLv6*/};

        /// <summary>
        /// The inline names say minutes while the labels say seconds; the index-to-value mapping is
        /// unchanged either way.
        /// </summary>
        public static readonly String[] ConfAudioPromptIntervalStringType = new String[7]
            {"Off", /*Off*/ "Once", /*Once*/ "5 sec", /*ID_5_MIN*/ "10 sec", /*ID_10_MIN*/
                    "20 sec", /*ID_20_MIN*/ "30 sec", /*ID_30_MIN*/ "60 sec" /*ID_60_MIN*/ };

        public static readonly String[] ConfLedColorsStringType = new String[8]
            {"Off", /*Off*/ "White", /*White*/ "Yellow", /*Yellow*/
            "Orange", /*Orange*/ "Red", /*Red*/ "Green", /*Green*/ "Blue", /*Blue*/ "Purple" /*Purple*/ };

        /// <summary>
        /// Array sizes are left implicit here, so adding an entry changes Length; callers that
        /// index by setting value must still stay in range.
        /// </summary>
        public static readonly String[] ConfEhsProtocolStringType = new String[]
            {"DHSG", /*ConfDHSG*/ "EA 40", /*ConfEA40*/ "Galdevia EHS", /*ConfEHS*/
            "Yealink EHS", /*ID_YEALINK_EHS*/
            "DIrect Phone", /*ConfDirectPhone*/ "Jabra Adaptor", /*ID_JABRA_ADAPTOR_EHS*/
            "Line Debug" /*ConfTest*/};


        public static readonly String[] ConfUsbApiStringType = new String[]
            {"USB HID", /*ConfUsbApiHid*/ "USB HS", /*ConfUsbApiHs*/
            "Auto" /*ConfUsbApiAuto*/ };

        public static readonly String[] ConfLineInterfaceStringType = new String[]
            {"None", /*ConfLiUndefined*/ "EHS", /*ConfLiEHS*/
            "USB", /*ConfLiUSB*/ "Auto" /*ConfLiAuto*/ };

        public static readonly String[] ConfSrHsStringType = new String[]
            {"Disconnected", /*ConfSrHsDisconnected*/ "Connected", /*ConfSrHsConnected*/
            "Mono", /*ConfSrHsMono*/ "Stereo", /*ConfSrHsStereo*/ };

        public static readonly String[] ConfAudioDeviceStringType = new String[]
            {"Headset", /*ConfHeadset*/ "Speakerphone", /*ConfSpeakerphone*/
            "Headset and speakerphone (lecturer mode)" /*ConfHeadsetSpeakerphone*/ };

        public static readonly String[] ConfToneVolumeStringType = new String[3]
            {"Low", "Normal", "High"};

        /// <summary>
        /// This is for consumption of the EAT API running in the GUI layer
        /// </summary>
        public static readonly String[] ConfTimeFormatStringType = new String[]
            {"AMPM_NOZERO",/*ConfEatTimeFormatAmPm*/ "AMPM_ZERO",  "Hours_24_NOZERO",  "Hours_24_ZERO" };

        /// <summary>
        /// This is for consumption of the EAT API running in the GUI layer
        /// </summary>
        public static readonly String[] ConfDateFormatStringType = new String[]
            { "EU", /*ConfEatDateFormatEu*/"US", /*ConfEatDateFormatUs*/
            "SP1", /*ConfEatDateFormatSp1*/ "SP2", /*ConfEatDateFormatSp2*/
            "SP3", /*ConfEatDateFormatSp3*/ "SP4" /*ConfEatDateFormatSp4*/ };

        public static readonly String[] ConfBSMenuLangStringType = new String[]
            {"English", /*ConfBsMenuLangEnglish*/"Danish", /*ConfBsMenuLangDanish*/
                "Germany", /*ConfBsMenuLangGermany*/"France", /*ConfBsMenuLangFrance*/
                "Spain"  /*ConfBsMenuLangSpain*/};

        /// <summary>
        /// Order must match the device enum used as index; the last three entries are the Unknown,
        /// Unsupported and No device values.
        /// </summary>
        public static readonly String[] ConfDeviceStringType = new String[]
            {"ALVOVIK7113 Corded Headset Mono USB Combox1", /*7113*/ "ALVOVIK7114 Corded Headset Duo USB Combox1", /*7114*/
                "ALVOVIK7133 Corded Headset Mono USB Combox2", /*7133*/ "ALVOVIK7134 Corded Headset Stereo USB Combox2", /*7134*/
                "ALVOVIK7143 Corded Headset Mono USB Combox3 incl. BT", /*7143*/ "ALVOVIK7144 Corded Headset Stereo USB Combox3 incl. BT", /*7144*/
                "ALVOVIK7153 Corded Headset Mono USB Combox2", /*7153*/
                "ALVOVIK7231 Wireless Headset DECT Mono.", /*7231*/ "ALVOVIK7232 Wireless Headset DECT Stereo.", /*7232*/
                "ALVOVIK7241 Wireless Headset DECT Mono.", /*7241*/ "ALVOVIK7242 Wireless Headset DECT Stereo.", /*7242*/
                "ALVOVIK7431 DECT Base Phone Interface", /*7431*/ "ALVOVIK7441 DECT Base USB/Phone Interface", /*7441*/
                "ALVOVIK7451 DECT Base USB/Phone/BT", /*7451*/ "ALVOVIK7452 DECT Base USB/Phone", /*7452*/
                "ALVOVIK7116 Corded USB SR Combox1", /*7116*/ "ALVOVIK7136 Corded USB SR Combox2", /*7136*/
                "ALVOVIK7146 Corded Stereo USB SR Combox3 incl. BT", /*7146*/ "ALVOVIK7251 Wireless Headset DECT Mono.", /*7251*/
                "ALVOVIK7252 Wireless Headset DECT Stereo.", /*7252*/ "ALVOVIK3740 DECT Dongle USB-C", /*3740*/
                "ALVOVIK3741 DECT Dongle USB-A", /*3741*/ "ALVOVIK3740 DECT Dongle USB-C in PP mode", /*3740pp*/ "ALVOVIK3741 DECT Dongle USB-A in PP mode", /*3741pp*/
                "ALVOVIK7252 Wireless Headset DECT ANC Stereo.", /*7252 alt 2*/
                "Unknown device" /*Unknown*/, "Unsupported device" /*Unsupported*/, "No device"};  /*NoDevice*/

        /// <summary>
        /// The last entries follow the same Unknown and No device pattern as ConfDeviceStringType.
        /// </summary>
        public static readonly String[] ConfSpeakerphoneStringType = new String[]
            {"Galdevia B169", /*b169*/ "Unknown device" /*Unknown*/, "No device"};  /*NoDevice*/

        /// <summary>
        /// Enum values 251 and 255 do not equal array positions 3 and 4, so those OS values need
        /// mapping before indexing or they go out of range.
        /// </summary>
        public static readonly String[] ConfToolOsStringType = new String[]
           {"Windows", /*Windows = 0*/ "macOS", /*MacOs = 1*/ "Linux", /*Linux = 2*/ "Unknown OS", /*Unknown = 251*/ "No OS"}; /*None = 255*/

        /// <summary>
        /// Index 0 means USB has priority for incoming calls and index 1 means Bluetooth does.
        /// </summary>
        public static readonly String[] ConfPrioIncCallStringType = new String[2]
           {"Usb is first priority", /*0 USB is first prio*/ "Bt is first priority" }; /* 1 Bt is first prio*/


    }


    #endregion GuiStrings
}
