/*
 * Error kinds the tool reports, including firmware update verification failures.
 */
namespace SetupTool.Helpers
{
    public enum SetupToolErrorType
    {
        ERROR_UNKNOWN,
        ERROR_SOFTPHONE_NOT_ENABLED,
        ERROR_FWU_VERIFICATION_FAIL,
        ERROR_FWU_MISSING_SIGNATURE_FILE,
    }
}
