/*
 * Connects to the Galdevia Equinox softphone over a per-user named pipe, exchanging JSON messages,
 * and maps its call and audio-device reports onto SoftphoneCallState objects for the active
 * headset. ConnectToSoftphone owns the connection: it opens the pipe, publishes the shared writer,
 * starts a 3-second timer that asks for the active audio device, sends a register request, and
 * then reads until the stream ends, passing each complete JSON object to JsonMessageReceived. A
 * RegisterResponse raises the connected event. An ActiveAudioDeviceResponse may change
 * ActiveDeviceSerialKey, which clears the old device's calls and asks for the new device's call
 * list. GetCallsResponse and UpdatedEvent push call states, and SendEventToSoftphone turns headset
 * actions into call requests over the same pipe.
 */
using Newtonsoft.Json.Linq;
using NLog;
using SetupTool.CallControl;
using SetupTool.Helpers;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace SetupTool.Softphones.Galdevia
{
    /// <summary>
    /// Minimum version Galdevia Equinox 3.4.0.0
    /// </summary>
    public class GaldeviaEquinox : SoftphoneBase
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private static NLog.Logger callControlLogger = NLog.LogManager.GetLogger("callControl");
        private System.Timers.Timer timer;
        private StreamWriter pipeStreamWriter;
        private readonly object pipeWriteLock = new object();
        /// <summary>
        /// Get the AssemblyProduct attribute from the 
        /// manifest. This Must contain the Galdevia DevConnect Program ID.
        /// </summary>
        private string AppId = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyProductAttribute>().Product;
        /// <summary>
        /// The pipe name includes the current Windows user name, and Connect looks it up on the
        /// local machine (".").
        /// </summary>
        private string pipeName = "GaldeviaCSDK-" + Environment.UserName;
        /// <summary>
        /// Maps Equinox audio device friendly names to headset serial keys when an
        /// ActiveAudioDeviceResponse arrives.
        /// </summary>
        private DeviceDataProvider.IDeviceDataProvider deviceDataProvider;
        public GaldeviaEquinox(DeviceDataProvider.IDeviceDataProvider deviceDataProvider)
        {
            this.deviceDataProvider = deviceDataProvider;
        }

        public const string SoftphoneName = "Galdevia Equinox";

        public const string SoftphoneDisplayName = "Galdevia Equinox® / Galdevia IX™ Workplace";

        public override string Name
        {
            get { return SoftphoneName; }
        }

        public override string DisplayName
        {
            get { return SoftphoneDisplayName; }
        }

        public override USBInterfaceType USBInterfaceType
        {
            get
            {
                return USBInterfaceType.HSAPI;
            }
        }

        /// <summary>
        /// Sends an unregister request before the base class stops staying connected; when the pipe
        /// is not open, SendJsonRequest drops it.
        /// </summary>
        protected override void BeforeStayingConnectedStopped()
        {
            var json = @"{ ""vnd.galdevia.clientresources.UnregisterRequest.v1"" : { ""transactionId"": """ + NextTran + "\" } }";
            SendJsonRequest(json);
        }

        /// <summary>
        /// Transaction ids are the current local time in ticks, written into each request as a JSON
        /// string.
        /// </summary>
        public static long NextTran
        {
            get
            {
                return DateTime.Now.Ticks;
            }
        }

        /// <summary>
        /// Asks Equinox for its active audio device every 3000 ms on a timer thread; the reply is
        /// handled later in JsonMessageReceived, not here.
        /// </summary>
        private void StartMonitoringActiveDevice()
        {
            timer = new System.Timers.Timer();
            timer.Elapsed += new ElapsedEventHandler(ActiveDeviceTimer_Elapsed);
            timer.Interval = 3000;
            timer.Start();
        }

        private void ActiveDeviceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SyncActiveDevice(false);
        }

        /// <summary>
        /// The answer to this request arrives on the read loop as an ActiveAudioDeviceResponse.
        /// With withDelay the request is sent one second later from a background task, and this
        /// method returns at once.
        /// </summary>
        public override void SyncActiveDevice(bool withDelay)
        {
            string activeDeviceRequest = @"{""vnd.galdevia.clientresources.call.ActiveAudioDeviceRequest.v1"": { ""transactionId"": """ + NextTran + "\"}}";

            if (withDelay)
            {
                Task.Factory.StartNew(() =>
                {
                    // Wait a second for Equinox to propagate the change 
                    Thread.Sleep(1000);
                    SendJsonRequest(activeDeviceRequest);
                });
            }
            else
            {
                SendJsonRequest(activeDeviceRequest);
            }
        }

        /// <summary>
        /// Writes one NUL-terminated JSON message to the pipe. When not connected the message is
        /// dropped, and write errors are logged and swallowed, so callers never see a failed send.
        /// The timer, the read loop and device events send from their own threads, so the writer
        /// is read once and each message is written whole under a lock.
        /// </summary>
        private void SendJsonRequest(string jsonRequest)
        {
            try
            {
                var writer = pipeStreamWriter;
                if (writer != null)
                {
                    logger.Trace("Request to Galdevia: {0}", JsonHelper.Prettify(jsonRequest));
                    // Trim removes surrounding whitespace, so the NUL terminator follows the
                    // closing brace directly.
                    string toSend = jsonRequest.Trim() + "\0";
                    lock (pipeWriteLock)
                    {
                        writer.Write(toSend);
                        writer.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Does nothing when the timer was never started or was already stopped; clearing the field
        /// lets the next connection create a fresh timer.
        /// </summary>
        private void StopMonitoringActiveDevice()
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// One connection lifetime: it returns quickly when the pipe is absent or the 1000 ms
        /// connect times out, and otherwise blocks in the read loop until the stream ends.
        /// </summary>
        protected override void ConnectToSoftphone()
        {
            NamedPipeClientStream pipeClient = null;
            try
            {
                pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                pipeClient.Connect(1000);

                logger.Debug("Connected to {0} softphone pipe \"{1}\".", Name, pipeName);

                // If the softphone was disabled while connecting, this returns before any writer
                // or timer is created; the outer finally still disposes the pipe.
                if (!Enabled)
                {
                    return;
                }

                // Setting the writer is what lets SendJsonRequest send, so it comes before the
                // timer starts and before the register request.
                pipeStreamWriter = new StreamWriter(pipeClient);
                StartMonitoringActiveDevice();

                try
                {
                    using (StreamReader pipeStreamReader = new StreamReader(pipeClient))
                    {
                        // Equinox answers this with a RegisterResponse, and that reply is what
                        // raises the connected event.
                        SendJsonRequest(@"{""vnd.galdevia.clientresources.RegisterRequest.v1"" : { ""applicationId"" :""" + AppId + @""", ""transactionId"" : """ + NextTran + "\" } }");

                        // openBrackets counts unmatched braces across lines, so a message spread
                        // over several lines is passed on only when it is complete. Example: a
                        // line '{ "x": {' gives 2, and a following line '} }' brings it back to 0,
                        // so the joined text is dispatched.
                        int openBrackets = 0;
                        string rawJson = string.Empty;
                        while (true)
                        {
                            string jsonCom = pipeStreamReader.ReadLine();
                            // A null line means the end of the stream; an empty line is also
                            // treated as the end of the connection.
                            if (jsonCom != null && jsonCom.Length > 0)
                            {
                                openBrackets += jsonCom.Count(c => c == '{');
                                openBrackets -= jsonCom.Count(c => c == '}');

                                rawJson += jsonCom;

                                // JSON Message received
                                if (openBrackets == 0)
                                {
                                    // Remove the prefix "\0"
                                    if (rawJson.StartsWith("\0", StringComparison.Ordinal))
                                    {
                                        rawJson = rawJson.Substring(1, rawJson.Length - 1);
                                    }

                                    JsonMessageReceived(rawJson);
                                    rawJson = "";
                                }
                            }
                            else // Connection lost
                            {
                                break;
                            }
                        }
                    }
                    // The reader's using has already disposed the pipe stream. The writer is only
                    // dropped here, so the finally disposes it only when an exception skipped this
                    // line.
                    pipeStreamWriter = null;
                }
                finally
                {
                    // Runs on normal exit and on exceptions alike, so the timer stops sending
                    // requests once the connection is over.
                    StopMonitoringActiveDevice();
                    if (pipeStreamWriter != null)
                    {
                        pipeStreamWriter.Dispose();
                        pipeStreamWriter = null;
                    }
                }

                // Reached only when the read loop ends normally; exceptions go to the catches
                // below without raising the disconnected event.
                RaiseDisconnectedEvent();
            }
            catch (IOException)
            {
                // Only thrown if the pipe doesnt exist or we timeout.
                // Dont log as it spams the log.
            }
            catch (TimeoutException)
            {
                // Only thrown if the pipe doesnt exist or we timeout.
                // Dont log as it spams the log.
            }
            catch (Exception ex)
            {
                // Any other failure is logged as a warning, and the pipe is still disposed below.
                logger.Warn(ex);
            }
            finally
            {
                // Disposes the pipe on every path, including the early return when the softphone
                // is disabled.
                if (pipeClient != null)
                {
                    pipeClient.Dispose();
                }
            }
        }

        /// <summary>
        /// Dispatches on the name of the first top-level property, matched by substring in the
        /// order below, so a name containing both RegisterResponse and Error is handled as a
        /// registration. Any exception, such as a missing element or a failed cast, is logged and
        /// the message is dropped.
        /// </summary>
        private void JsonMessageReceived(string jsonMessage)
        {
            try
            {
                if (string.IsNullOrEmpty(jsonMessage))
                    return;

                logger.Trace("Message from Galdevia: {0}", JsonHelper.Prettify(jsonMessage));

                JObject galdeviaJsonObj = JObject.Parse(jsonMessage);
                string response = ((JProperty)(galdeviaJsonObj.First)).Name;

                // Registration complete, we are now connected
                if (response.Contains("RegisterResponse"))
                {
                    RaiseConnectedEvent();
                    // Requests the active audio device right after registration instead of waiting
                    // for the first timer tick.
                    SyncActiveDevice(false);
                }
                else if (response.Contains("UpdatedEvent"))
                {
                    // Move to "UpdateEvent" section
                    galdeviaJsonObj = (JObject)galdeviaJsonObj.GetValue(response);

                    // When no Call property exists, Find returns null and the next line throws;
                    // the catch below logs that case.
                    JProperty callElement = galdeviaJsonObj.Properties().ToList().Find(p => p.Name.Contains("vnd.galdevia.clientresources.Call"));

                    // Move to "Call" section
                    galdeviaJsonObj = (JObject)galdeviaJsonObj.GetValue(callElement.Name);

                    // An update carries one call, which is pushed to the active device on its own.
                    GaldeviaEquinoxCall galdeviaCall = SetupTool.Helpers.JsonHelper.FromJson<GaldeviaEquinoxCall>(galdeviaJsonObj.ToString());

                    UpdatedMessageReceived(galdeviaCall);
                }
                else if (response.Contains("ActiveAudioDeviceResponse"))
                {
                    // Move to "ActiveAudioDeviceResponse" section
                    JObject activeAudioDevicesJson = (JObject)galdeviaJsonObj.GetValue(response);

                    // Playback is checked before recording, so a mapped recording device wins.
                    // Example: playback maps to serial A and recording to B, giving B; if
                    // recording maps to nothing, A stays; if neither maps, the result is empty.
                    string newActiveDeviceSerial = string.Empty;

                    // Check both playback and recording device changes
                    foreach (string deviceType in new string[] { "playbackDevice", "recordingDevice" })
                    {
                        JProperty deviceElement = activeAudioDevicesJson.Properties().ToList().Find(p => p.Name.Contains(deviceType));
                        galdeviaJsonObj = (JObject)activeAudioDevicesJson.GetValue(deviceElement.Name);

                        string deviceName = (string)galdeviaJsonObj.GetValue("deviceName");
                        string serialKey = deviceDataProvider.GetSerialKeyFromFriendlyName(deviceName,
                            deviceType == "playbackDevice" ? DeviceDataProvider.AudioDeviceType.PlaybackDevice : DeviceDataProvider.AudioDeviceType.RecordingDevice);

                        if (!string.IsNullOrEmpty(serialKey))
                        {
                            newActiveDeviceSerial = serialKey;
                        }
                    }

                    // Only a change of device starts the clear-and-requery in
                    // UpdateActiveDeviceCallState; an empty result clears the current device's
                    // calls.
                    if (ActiveDeviceSerialKey != newActiveDeviceSerial)
                    {
                        UpdateActiveDeviceCallState(newActiveDeviceSerial);
                    }
                }
                else if (response.Contains("GetCallsResponse"))
                {
                    // Move to "GetCallsResponse" section
                    galdeviaJsonObj = (JObject)galdeviaJsonObj.GetValue(response);

                    JProperty callElement = galdeviaJsonObj.Properties().ToList().Find(p => p.Name.Contains("vnd.galdevia.clientresources.Call"));
                    if (callElement != null)
                    {
                        // Move to "Call" section, containing a collection of all current calls
                        JArray callsJsonCollection = (JArray)galdeviaJsonObj.GetValue(callElement.Name);

                        // For an empty list, UpdateMultiCallDeviceState is not called at all.
                        if (callsJsonCollection.Count > 0)
                        {
                            SoftphoneMultiCallState state = new SoftphoneMultiCallState();

                            foreach (JObject callJson in callsJsonCollection)
                            {
                                GaldeviaEquinoxCall galdeviaCall = SetupTool.Helpers.JsonHelper.FromJson<GaldeviaEquinoxCall>(callJson.ToString());

                                // Remote calls and unmapped states come back as null and are
                                // skipped.
                                SoftphoneCallState callState = EquinoxCallToSoftphoneCallState(galdeviaCall);
                                if (callState != null)
                                {
                                    state.AddState(callState);
                                }
                            }

                            // The whole list goes to the active device as one multi-call state.
                            UpdateMultiCallDeviceState(ActiveDeviceSerialKey, state);
                        }
                    }
                }
                else if (response.Contains("Error"))
                {
                    // Move to "Error" response section
                    galdeviaJsonObj = (JObject)galdeviaJsonObj.GetValue(response);
                    var galdeviaMessage = SetupTool.Helpers.JsonHelper.FromJson<GaldeviaEquinoxError>(galdeviaJsonObj.ToString());

                    ErrorMessageRecieved(galdeviaMessage);
                }
                else
                {
                    logger.Warn("Unhandled message from Galdevia: " + response);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private void ErrorMessageRecieved(GaldeviaEquinoxError error)
        {
            switch (error.errorCode)
            {
                // No active audio device found
                case 500:
                    // Error 500 is commented as "no active audio device". The old device's calls
                    // are cleared with the old key, then the key becomes empty, so no call list is
                    // asked for.
                    UpdateActiveDeviceCallState(string.Empty);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns null for calls marked remote and for call states not listed below; callers must
        /// skip null. The UID prefix "GaldeviaEquinox_" must match the one SendEventToSoftphone strips
        /// off.
        /// </summary>
        private SoftphoneCallState EquinoxCallToSoftphoneCallState(GaldeviaEquinoxCall galdeviaEvent)
        {
            if (galdeviaEvent.remote)
                return null;

            // Example: callId 42 gives the UID "GaldeviaEquinox_42".
            SoftphoneCallState state = new SoftphoneCallState($"GaldeviaEquinox_{galdeviaEvent.callId}", this);

            state.Muted = galdeviaEvent.muted;

            callControlLogger.Info("");
            callControlLogger.Info("----- Action from Galdevia Equinox -----");
            callControlLogger.Info($"GaldeviaEquinox->PC: {galdeviaEvent.callState} {state.UID}");

            // Call state and event mapping from Equinox docs
            switch (galdeviaEvent.callState)
            {
                // connecting state
                case GaldeviaEquinoxCallState.Alerting:
                    state.Ringing = true;
                    break;

                // Held state 
                case GaldeviaEquinoxCallState.Held:
                    state.InCall = true;
                    state.Held = true;
                    break;

                // Outgoing state
                case GaldeviaEquinoxCallState.RemoteAlerting:
                    state.InCall = true;
                    state.Outgoing = true;
                    break;

                // In-call state
                case GaldeviaEquinoxCallState.Established:
                    state.InCall = true;
                    break;

                // Ended and Ignored both mark the call ended, so an ignored incoming call clears
                // the same way as a hung-up one.
                case GaldeviaEquinoxCallState.Ended:
                case GaldeviaEquinoxCallState.Ignored:
                    state.Ended = true;
                    break;

                // Unmapped call states
                default:
                    return null;
            }

            return state;
        }

        /// <summary>
        /// Handles an UpdatedEvent for one call; a null state leaves the device's calls untouched.
        /// </summary>
        private void UpdatedMessageReceived(GaldeviaEquinoxCall galdeviaEvent)
        {
            SoftphoneCallState state = EquinoxCallToSoftphoneCallState(galdeviaEvent);

            if (state != null)
            {
                UpdateMultiCallDeviceState(ActiveDeviceSerialKey, state);
            }
        }

        /// <summary>
        /// Clears the outgoing device's calls first, while ActiveDeviceSerialKey still names it,
        /// then switches the key and asks Equinox for the new device's calls, which the
        /// GetCallsResponse branch fills in. With an empty new key, no request is sent.
        /// </summary>
        private void UpdateActiveDeviceCallState(string newActiveDeviceSerial)
        {
            UpdateMultiCallDeviceState(ActiveDeviceSerialKey, null);
            ActiveDeviceSerialKey = newActiveDeviceSerial;

            if (!string.IsNullOrEmpty(ActiveDeviceSerialKey))
            {
                string getCallsRequest = @"{""vnd.galdevia.clientresources.call.GetCallsRequest.v1"": { ""transactionId"": """ + NextTran + "\"}}";
                SendJsonRequest(getCallsRequest);
            }
        }

        /// <summary>
        /// UIDs from other softphones are ignored. The text after the prefix is placed into the
        /// request as the callId without being parsed. Example: "GaldeviaEquinox_42" sends callId
        /// 42.
        /// </summary>
        public override void SendEventToSoftphone(SoftphoneEventType eventType, string uid)
        {
            var jsonString = string.Empty;

            if (!uid.Contains("GaldeviaEquinox_"))
                return;

            var callId = uid.Replace("GaldeviaEquinox_", "");

            callControlLogger.Info($"PC->GaldeviaEquinox: {eventType} {uid}");

            switch (eventType)
            {
                case SoftphoneEventType.HookOff:
                    jsonString = @"{""vnd.galdevia.clientresources.call.AcceptRequest.v1"": {""callId"": """ + callId + @""",""transactionId"": """ + NextTran + @"""}}";
                    break;

                case SoftphoneEventType.HookOn:
                    jsonString = @"{""vnd.galdevia.clientresources.call.TerminateRequest.v1"": {""callId"": """ + callId + @""",""transactionId"": """ + NextTran + @"""}}";
                    break;

                case SoftphoneEventType.MuteOn:
                    // muted and held are sent as the JSON strings "true" and "false", not as
                    // booleans.
                    jsonString = @"{""vnd.galdevia.clientresources.call.MuteRequest.v1"": {""callId"": """ + callId + @""", ""muted"": ""true"", ""transactionId"": """ + NextTran + @"""}}";
                    break;

                case SoftphoneEventType.MuteOff:
                    jsonString = @"{""vnd.galdevia.clientresources.call.MuteRequest.v1"": {""callId"": """ + callId + @""", ""muted"": ""false"", ""transactionId"": """ + NextTran + @"""}}";
                    break;

                case SoftphoneEventType.Hold:
                    jsonString = @"{""vnd.galdevia.clientresources.call.HoldRequest.v1"": {""callId"": """ + callId + @""", ""held"": ""true"", ""transactionId"": """ + NextTran + @"""}}";
                    break;

                case SoftphoneEventType.Unhold:
                    jsonString = @"{""vnd.galdevia.clientresources.call.HoldRequest.v1"": {""callId"": """ + callId + @""", ""held"": ""false"", ""transactionId"": """ + NextTran + @"""}}";
                    break;

                // Reject and Ignore both send an IgnoreRequest.
                case SoftphoneEventType.Reject:
                case SoftphoneEventType.Ignore:
                    jsonString = @"{""vnd.galdevia.clientresources.call.IgnoreRequest.v1"": {""callId"": """ + callId + @""",""transactionId"": """ + NextTran + @"""}}";
                    break;

                default:
                    logger.Warn("Unhandled softphone event type: {0}, callId: {1}", eventType.ToString(), callId);
                    break;
            }

            // Unhandled event types leave jsonString empty, so nothing is sent.
            if (!string.IsNullOrEmpty(jsonString))
            {
                SendJsonRequest(jsonString);
            }
        }
    }
}
