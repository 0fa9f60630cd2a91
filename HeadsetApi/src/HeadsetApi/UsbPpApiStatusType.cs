/*
 * Status codes for the PP command channel, numbered from zero with MAX last.
 */
namespace HeadsetApi
{
    public enum UsbPpApiStatusType : byte
    {
        SUCCESS,
        UNEXPECTED_ERROR,
        UNKNOWN_COMMAND,
        COMMAND_VERSION_UNKNOWN,

        MAX
    }
}
