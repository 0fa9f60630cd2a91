/*
 * Defines the EventArgs types passed to the provider's four delegates. Each records the device
 * serialKey plus whichever message, event, command or call id applies. Values arrive through
 * constructors but are kept in public fields, so any holder can overwrite them afterwards.
 */
using System;

namespace DeviceDataProvider
{
    public class ConfigMessageArgs : EventArgs
    {
        #region Members

        public string serialKey;
        public ConfigMessageType hsMessage;

        #endregion

        #region Public Methods

        public ConfigMessageArgs(string serialKey, ConfigMessageType hsMessage)
        {
            this.serialKey = serialKey;
            this.hsMessage = hsMessage;
        }

        #endregion
    }

    public class UpdateHeadsetStatusMessageArgs : EventArgs
    {
        #region Members

        public string serialKey;
        public HeadsetStatusEventType hsEvent;
        /// <summary>
        /// The same uint call id that the call-control methods on IDeviceDataProvider take.
        /// </summary>
        public uint callId;

        #endregion

        #region Public Methods

        public UpdateHeadsetStatusMessageArgs(string serialKey, HeadsetStatusEventType hsEvent, uint callId)
        {
            this.serialKey = serialKey;
            this.hsEvent = hsEvent;
            this.callId = callId;
        }

        #endregion
    }

    public class CallControlMessageArgs : EventArgs
    {
        #region Members

        public string serialKey;
        public HeadsetEventType hsEvent;
        public HeadsetCommandType hsCommand;
        public uint callId;

        #endregion

        #region Public Methods

        /// <summary>
        /// Leaves hsCommand at its default, ApiVersionRequest (0), so a handler cannot tell an
        /// omitted command from a real ApiVersionRequest.
        /// </summary>
        public CallControlMessageArgs(string serialKey, HeadsetEventType hsEvent, uint callId)
        {
            this.serialKey = serialKey;
            this.hsEvent = hsEvent;
            this.callId = callId;
        }

        public CallControlMessageArgs(string serialKey, HeadsetEventType hsEvent, uint callId, HeadsetCommandType hsCommand)
        {
            this.serialKey = serialKey;
            this.hsEvent = hsEvent;
            this.callId = callId;
            this.hsCommand = hsCommand;
        }

        #endregion
    }

    public class UsbDeviceEventArgs : EventArgs
    {
        #region Members

        public string serialKey;

        #endregion

        #region Public Methods

        public UsbDeviceEventArgs(string serialKey)
        {
            this.serialKey = serialKey;
        }

        #endregion
    }
}
