/*
 * Defines the wire codes of the call control API as enums: mail codes in the 0x9B00 range, status
 * results, command bytes for the SP, HS, DP and PP command sets, key codes with a positional index
 * enum, key states, status request kinds, error kinds and callback kinds. Nothing here holds
 * logic, and every value is fixed either by an explicit number or by declaration order. Reordering
 * a member that has an implicit value therefore changes its meaning on the wire. Most of the byte
 * enums end with a MAX member equal to the count of members before it.
 */
namespace HeadsetApi
{
    public enum UsbCcApiMailType : ushort
    {
        PC_USB_CC_API_INVALID_COMMAND = 0X00,

        /// <summary>
        /// The members after SP_COMMAND_RES have no explicit values, so they continue at 0x9B02,
        /// 0x9B03 and 0x9B04.
        /// </summary>
        PC_USB_CC_API_SP_COMMAND_IND = 0x9B00,
        PC_USB_CC_API_SP_COMMAND_RES = 0x9B01,
        PC_USB_CC_API_HS_COMMAND_REQ,
        PC_USB_CC_API_HS_COMMAND_CFM,
        PC_USB_CC_API_COMMAND_REJ,
        PC_USB_CC_API_COMMAND_SUPP_CAP
    }

    /// <summary>
    /// SUCCESS is 0 and each later member counts up by one, so CANNOT_FIND_DEVICE is 9.
    /// </summary>
    public enum UsbCcApiStatusType : byte
    {
        SUCCESS = 0,
        REACHED_INVALID_CODE,
        NULL_POINTER_RECEIVED,
        WRONG_ALLOCATED_SIZE,
        MAILSIZE_WRONG,
        COMMAND_NOT_SUPPORTED,
        COMMAND_VERSION_NOT_SUPPORTED,
        UNEXPECTED_ERROR,
        COMMAND_UNSUCCESSFULL,
        CANNOT_FIND_DEVICE,

        /// <summary>
        /// MAX lands at 10 and the five statuses after it take 11 to 15, so MAX here does not bound
        /// the enum.
        /// </summary>
        MAX,
        INVALID_CALL_ID,
        INVALID_CALL_STATE,
        OUT_OF_MEMORY,
        INVALID_DEVICE_STATE,
        MESSAGE_CHANNEL_CONGESTED
    }

    /// <summary>
    /// Command codes run from API_REQUEST at 0 to PING at 12, and MAX is 13, the count of commands.
    /// </summary>
    public enum UsbCcApiCmdSpToHsType : byte
    {
        API_REQUEST = 0,
        RING_ON,
        RING_OFF,
        HOOK_ON,
        HOOK_OFF,
        MUTE_ON,
        MUTE_OFF,
        HOLD_ON,
        HOLD_OFF,
        MUSIC_ON,
        MUSIC_PAUSED,
        MUSIC_OFF,
        PING,

        MAX
    }

    public enum UsbCcApiCmdDpToPpType : byte
    {
        START_REQ = 0,
        HOOK_ON_REQ,
        HOOK_OFF_REQ,
        REJECT_REQ,
        HOLD_REQ,
        RETRIEVE_REQ,
        HOLD_ACCEPT_REQ,
        END_ACCEPT_REQ,
        CALL_SWAP_REQ,
        DIAL_KEY_REQ,
        CONFERENCE_REQ,

        MAX
    }

    public enum UsbCcApiCmdPpToDpType : byte
    {
        RING_ON = 0,
        RING_OFF,
        HOOK_ON,
        HOOK_OFF,
        HOLD_ON,
        HOLD_OFF,
        INFO,

        MAX
    }

    public enum UsbCcApiCmdHsToSpType : byte
    {
        HOOK_ON_REQ = 0,
        HOOK_OFF_REQ,
        REJECT_REQ,
        HOLD_REQ,
        RETRIEVE_REQ,
        HOLD_ACCEPT_REQ,
        END_ACCEPT_REQ,
        CALL_SWAP_REQ,
        REDIAL_REQ,
        MUTE_ON_REQ,
        MUTE_OFF_REQ,
        IGNORE_REQ,
        PING_REQ,

        MAX
    }

    /// <summary>
    /// These are raw key codes with explicit values, not positions; MAX at 0x4E is one above the
    /// largest code (0x4D).
    /// </summary>
    public enum UsbCcApiKeyHexesType
    {
        USB_KEY_API_BASE_OFF_SHORT = 0x04,
        USB_KEY_API_BASE_OFF_LONG = 0x44,
        /// <summary>
        /// ON_SHORT at 0x00 is below OFF_SHORT, so declaration order is not numeric order; the
        /// positional enum below follows declaration order, not the codes.
        /// </summary>
        USB_KEY_API_BASE_ON_SHORT = 0x00,
        USB_KEY_API_BASE_MUTE_SHORT = 0x03,
        USB_KEY_API_HEADSET_MMI_SHORT = 0x41,
        USB_KEY_API_HEADSET_MMI_LONG = 0x54,
        USB_KEY_API_HEADSET_MMI_DOUBLE = 0x4A,
        USB_KEY_API_HEADSET_MUTE_SHORT = 0x4D,

        USB_CC_API_CMD_KEY_HEXES_MAX = 0x4E
    }

    /// <summary>
    /// Each entry matches, by position, a key code in UsbCcApiKeyHexesType, listed in the same
    /// order.
    /// </summary>
    public enum UsbCcApiCmdKeySpToFpType
    {
        USB_KEY_API_CMD_SP_TO_FP_BASE_OFF_SHORT,
        USB_KEY_API_CMD_SP_TO_FP_BASE_OFF_LONG,
        USB_KEY_API_CMD_SP_TO_FP_BASE_ON,
        USB_KEY_API_CMD_SP_TO_FP_BASE_MUTE,
        USB_KEY_API_CMD_SP_TO_FP_HS_SHORT,
        USB_KEY_API_CMD_SP_TO_FP_HS_LONG,
        USB_KEY_API_CMD_SP_TO_FP_HS_DOUBLE,
        USB_KEY_API_CMD_SP_TO_FP_HS_MUTE,

        /// <summary>
        /// KEY_PRESS_MAX is 8, one position for each key code declared above.
        /// </summary>
        USB_KEY_API_CMD_SP_KEY_PRESS_MAX
    }

    /// <summary>
    /// 0xBB is an explicit code, so STATE_MAX follows as 0xBC rather than counting the states.
    /// </summary>
    public enum UsbCcApiCmdKeyStateType
    {
        USB_CC_API_CMD_KEY_OFF_STATE = 0x00,
        USB_CC_API_CMD_KEY_BASE_ON_STATE = 0x01,
        USB_CC_API_CMD_KEY_HEADSET_ON_STATE = 0xBB,

        USB_CC_API_CMD_KEY_STATE_MAX
    }

    /// <summary>
    /// NONE is 0, USB is 1 and EHS is 2, so the closing MAX is 3.
    /// </summary>
    public enum UsbCcApiCmdSmSpToHsType : byte
    {
        USB_CC_API_STATUS_REQUEST_NONE = 0x00,
        USB_CC_API_STATUS_REQUEST_USB,
        USB_CC_API_STATUS_REQUEST_EHS,

        USB_CC_API_STATUS_REQUEST_SP_TO_FP_MAX
    }

    public enum UsbCcApiErrType : byte
    {
        UNEXPECTED_ERROR,
        UNKNOWN_COMMAND,
        COMMAND_VERSION_UNKNOWN,

        MAX
    }

    /// <summary>
    /// Callback kinds have no MAX member, and only the values 0 to 2 are defined.
    /// </summary>
    public enum UsbCcApiCallBackType : byte
    {
        MMI_REQUEST_FROM_HS,
        CMD_RESPONSE,
        CMD_REJECT
    }
}
