/*
 * Declares the enums for the US command channel: 16-bit mail identifiers, status codes,
 * headset-to-SP mute commands and error kinds.
 */
namespace HeadsetApi
{
    public enum UsbUsApiMailType : ushort
    {
        PC_USB_US_API_INVALID_COMMAND = 0x0,

        PC_USB_US_API_HS_COMMAND_REQ = 0x9B32,
        PC_USB_US_API_HS_COMMAND_CFM = 0x9B33,
        PC_USB_US_API_COMMAND_REJ = 0x9B34
    }

    /// <summary>
    /// Has the same members and numbering as UsbPcLogApiStatusType, from SUCCESS 0 to
    /// CANNOT_FIND_DEVICE 9, but it is a separate type, so a value needs a cast to move between the
    /// two.
    /// </summary>
    public enum UsbUsApiStatusType : byte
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

    public enum UsbUsApiCmdHsToSpType : byte
    {
        MUTE_ON_REQ,
        MUTE_OFF_REQ,

        MAX
    }

    public enum UsbUsApiErrType : byte
    {
        UNEXPECTED_ERROR,
        UNKNOWN_COMMAND,
        COMMAND_VERSION_UNKNOWN,

        MAX
    }
}
