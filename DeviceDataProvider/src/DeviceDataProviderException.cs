using DeviceDataProvider;
using System;

namespace DeviceDataProvider
{
    public class DeviceDataProviderException : Exception
    {
        //
        // Summary:
        //     User Error Message
        public string ApiErrorMessage;
        //
        // Summary:
        //     Error Type ErrorType
        public ErrorType ApiErrorType;
        //
        // Summary:
        //     User Error Message format params
        public object[] MessageParams;
        //
        // Summary:
        //     Developer Error Message
        public string DeveloperMessage;

        /// <summary>
        /// Here and in the next two constructors the public fields stay unset: messages null,
        /// ApiErrorType its default value.
        /// </summary>
        public DeviceDataProviderException()
        {

        }
        //
        // Summary:
        //     Create a new exception
        public DeviceDataProviderException(string message)
            : base(message)
        {
        }
        //
        // Summary:
        //     Create a new exception with inner exception
        public DeviceDataProviderException(string message, Exception inner)
            : base(message, inner)
        {
        }
        //
        // Summary:
        //     Create a new exception with developer details
        public DeviceDataProviderException(string userMessage, string developerMessage, ErrorType type)
            : base(userMessage)
        {
            this.ApiErrorMessage = userMessage;
            this.DeveloperMessage = developerMessage;
            this.ApiErrorType = type;
        }
        //
        // Summary:
        //     Create a new exception with developer details
        public DeviceDataProviderException(string userMessage, string developerMessage, ErrorType type, params object[] args)
            : base(userMessage)
        {
            // The base Message holds this same text unformatted; the params are only stored, never
            // applied.
            this.ApiErrorMessage = userMessage;
            this.DeveloperMessage = developerMessage;
            this.ApiErrorType = type;
            // Calls with no format values bind to the three-argument overload, so MessageParams
            // stays null there rather than empty.
            MessageParams = args;
        }

    }
}
