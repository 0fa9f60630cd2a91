/*
 * Lists error codes grouped by area: device access, configuration, settings, firmware update, EHS,
 * voice prompt and call control.
 */
namespace DeviceDataProvider
{
    public enum ErrorType
    {
        /// <summary>
        /// No member sets a value, so ERROR_UNKNOWN is 0 and is what a default ErrorType reads as,
        /// and inserting a member renumbers every later one.
        /// </summary>
        ERROR_UNKNOWN,
        ERROR_DEVICE_NOT_FOUND,
        ERROR_DEVICE_NOT_RESPONDING,
        ERROR_DEVICE_REMOVED,
        ERROR_DEVICE_BUSY,
        ERROR_CONFIG_API_MISMATCH,
        ERROR_GET_CONFIG_FROM_DEVICE,
        ERROR_INVALID_SETTING,
        ERROR_INVALID_SETTING_VALUE,
        ERROR_COMMAND_UNSUCCESSFUL,
        ERROR_FWU_PATH_ADD,
        ERROR_FWU_START,
        ERROR_FWU_STOP,
        ERROR_FWU_STATUS,
        ERROR_FWU_VERIFICATION_FAIL,
        ERROR_EHS_PHONEMODEL_NOT_FOUND,
        ERROR_EHS_SETTINGS_NOT_SET,
        ERROR_EHS_PHONENAME_NOT_FOUND,
        ERROR_EHS_SLIDER_POSITION_NOT_FOUND,
        ERROR_VP_LANGUAGE_MAP_INVALID,
        ERROR_VP_LCID_NOT_FOUND,
        ERROR_VP_LANGUAGE_NOT_FOUND,
        ERROR_CALL_CONTROL
    }
}
