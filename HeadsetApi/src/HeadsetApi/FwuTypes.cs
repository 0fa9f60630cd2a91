/*
 * Defines the firmware-update enums: byte-sized device progress and status codes, a combined
 * progress-and-status set, and 16-bit mail primitive identifiers.
 */
namespace HeadsetApi
{
    public enum FwuDeviceProgressType : byte
    {
        PS_IDLE,
        PS_CHECKING,
        PS_WRITING,
        PS_VERIFYING,
        PS_ERASING,

        PS_MAX
    }

    public enum FwuDeviceStatusType : byte
    {
        DS_UP_TO_DATE,
        DS_NO_FILES_FOUND,
        DS_NO_FILES_MATCHING,
        DS_UPDATE_PENDING,
        DS_UPDATE_IN_PROGRESS,
        DS_NO_DEVICE,
        DS_NO_RESPONSE,
        DS_UNKNOWN,
        DS_NO_CAPABILITY,
        DS_BLOCKED,
        DS_CONFIG_ERROR
    }

    /// <summary>
    /// Puts progress steps and status results in one set, and adds states that neither byte enum
    /// has, such as Restarting, VerificationError and TimeoutError.
    /// </summary>
    public enum FwuDeviceUpdateProgressAndStatus
    {
        Unexpected,
        Unknown,
        UpdatePending,
        Checking,
        Erasing,
        Writing,
        Verifying,
        Restarting,
        UpToDate,
        NoFilesFound,
        NoFilesMatching,
        NoResponse,
        NoCapability,
        Blocked,
        ConfigurationError,
        VerificationError,
        TimeoutError
    }

    /// <summary>
    /// Each value is explicit, so reordering the members leaves the identifiers unchanged.
    /// </summary>
    internal enum FwuMailPrimitiveType : ushort
    {
        FP_TO_PC_API_FWU_COMPLETE_IND = 0x4F0B,
        FP_TO_PC_API_FWU_STATUS_IND = 0x4F0C,
        BASE_TO_PC_FWU_PP_STATUS = 0x9AA2,
        BASE_TO_PC_FWU_PP_PROGRESS = 0x9AA3
    }
}
