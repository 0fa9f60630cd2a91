/*
 * Declares the enums for the PC log command channel: 16-bit mail identifiers, status codes,
 * command kinds, trace levels and error kinds.
 */
namespace HeadsetApi
{
    public enum UsbPcLogApiMailType : ushort
    {
        PC_USB_PC_LOG_API_INVALID_COMMAND = 0x00,

        PC_USB_PC_LOG_API_COMMAND_IND = 0x9C00,
        PC_USB_PC_LOG_API_COMMAND_RES = 0x9C01,
        PC_USB_PC_LOG_API_COMMAND_REJ = 0x9C02,
        /// <summary>
        /// The members from here on have no explicit value, so each one continues from the member
        /// before it: CONFIG_GET is 0x9C03, CONFIG_SET 0x9C04 and CMD_EXECUTE 0x9C05.
        /// </summary>
        PC_USB_PC_LOG_API_CONFIG_GET,
        PC_USB_PC_LOG_API_CONFIG_SET,
        PC_USB_PC_LOG_API_CMD_EXECUTE
    }

    public enum UsbPcLogApiStatusType : byte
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

        MAX
    }

    public enum UsbPcLogApiCmdType : byte
    {
        ASSERT,
        ASSERT_SIMPLE,
        SR_STATUS_CONNECTION,
        SR_STATUS_CHANNEL,

        MAX
    }

    /// <summary>
    /// Uses the same five levels in the same order as LoggerTraceLevelType, so TRACE through ERROR
    /// share the numbers 0 to 4 and MAX is 5 in both.
    /// </summary>
    public enum UsbPcLogApiTraceLevelType : byte
    {
        TRACE,
        DEBUG,
        INFO,
        WARN,
        ERROR,

        MAX
    }

    public enum UsbPcLogApiErrType : byte
    {
        ERR_UNEXPECTED_ERROR,
        ERR_UNKNOWN_COMMAND,
        ERR_COMMAND_VERSION_UNKNOWN,

        ERR_MAX
    }
}
