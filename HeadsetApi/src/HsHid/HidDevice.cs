namespace HsHid
{
    #region UsbHidApi delegates

    /// <summary>
    /// Takes no arguments; handlers must look up the device list themselves.
    /// </summary>
    public delegate void DeviceEnumerationEventHandler();
    public delegate void DeviceInsertedEventHandler(HidDeviceEventArgs args);
    public delegate void DeviceRemovedEventHandler(HidDeviceEventArgs args);
    #endregion

    #region UsbHidApi enums
    /// <summary>
    /// This enum is used if an error occurs when a command is sent to the device.
    /// </summary>
    public enum UsbHidErrorCodeType
    {
        /// <summary>
        ///  Device is removed
        /// </summary>
        DEVICE_REMOVED,
        /// <summary>
        ///  Device enumeration failed
        /// </summary>
        USB_HID_ERROR_ENUMERATION_FAIL,
        /// <summary>
        /// Max
        /// </summary>
        MAX
    };
    #endregion
}
