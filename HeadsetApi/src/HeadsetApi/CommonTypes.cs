/*
 * Shared enums for audio data-flow direction, logger trace levels and byte-sized status codes.
 */
namespace HeadsetApi
{
    public enum EDataFlow
    {
        eRender,
        eCapture,
        eAll
    }

    public enum LoggerTraceLevelType : byte
    {
        LVL_TRACE,
        LVL_DEBUG,
        LVL_INFO,
        LVL_WARN,
        LVL_ERROR,

        LVL_MAX
    }

    /// <summary>
    /// Values are sparse and explicit, so casting a byte that is not listed gives an unnamed
    /// numeric value rather than a member.
    /// </summary>
    public enum RsStatusType : byte
    {
        RSS_SUCCESS = 0,
        RSS_BAD_ARGUMENTS = 2,
        RSS_NO_DEVICE = 9,
        RSS_NOT_READY = 12,
        RSS_PENDING = 17,
        RSS_BUSY = 18,
        RSS_NO_CAPABILITY = 30,
        RSS_UNKNOWN = 36,
        RSS_BLOCKED = 37,

        RSS_MAX = 0xff
    }
}
