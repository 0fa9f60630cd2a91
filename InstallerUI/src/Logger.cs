/*
 * Sends installer event messages to the bootstrapper engine's log, prefixing each with "EVENT: "
 * and appending the event arguments as JSON when given; the public methods differ only in log
 * level.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;
using System;

namespace InstallerUI {
    internal class Logger {
        private readonly Engine _engine;

        public Logger(Engine engine) {
            _engine = engine;
        }

        private void Log(LogLevel level, string eventName, EventArgs arguments = null) {
            _engine.Log(level, arguments == null ? $"EVENT: {eventName}" : $"EVENT: {eventName} ({JsonConvert.SerializeObject(arguments)})");
        }

        public void Log(string eventName, EventArgs arguments = null) {
            Log(LogLevel.Verbose, eventName, arguments);
        }

        public void Error(string eventName, EventArgs arguments = null) {
            // The marker goes inside the event name, so an error reads "EVENT: ERROR: name".
            Log(LogLevel.Error, $"ERROR: {eventName}", arguments);
        }

        public void Debug(string eventName, EventArgs arguments = null)
        {
            Log(LogLevel.Debug, eventName, arguments);
        }
    }
}
