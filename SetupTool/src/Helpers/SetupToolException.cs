/*
 * Carries a SetupToolErrorType and the user message for the API next to the normal exception
 * message, with optional format arguments kept in MessageParams.
 */
using System;

namespace SetupTool.Helpers
{
    /// <summary>
    /// Exception carrying an error type and message for the API.
    /// </summary>
    internal class SetupToolException : Exception
    {
        public string ApiErrorMessage;
        public SetupToolErrorType ApiErrorType;
        public object[] MessageParams;

        private SetupToolException()
        {
        }

        /// <summary>
        /// Leaves MessageParams null; a call with only a message and a type binds here rather than
        /// to the params overload.
        /// </summary>
        public SetupToolException(string userMessage, SetupToolErrorType type) : base(userMessage)
        {
            ApiErrorMessage = userMessage;
            ApiErrorType = type;
        }

        public SetupToolException(string userMessage, SetupToolErrorType type, params object[] args) : base(userMessage)
        {
            ApiErrorMessage = userMessage;
            ApiErrorType = type;
            MessageParams = args;
        }
    }
}
