/*
 * Command codes for each direction, PP to DP and DP to PP, each ending with MAX.
 */
namespace HeadsetApi
{
    public enum UsbSysApiCmdPpToDpType : byte
    {
        STATUS = 0,
        INFO,

        MAX
    }

    public enum UsbSysApiCmdDpToPpType : byte
    {
        START_REQ = 0,
        REGISTER_REQ,
        UNREGISTER_REQ,

        MAX
    }
}
