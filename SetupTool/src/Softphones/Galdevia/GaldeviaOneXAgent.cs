/*
 * Integrates the Galdevia one-X Agent softphone through its COM headset interface. Enable must
 * create the COM object before ConnectToSoftphone, which attaches the event handlers, registers,
 * starts a 3-second timer and then waits while the softphone stays enabled. Each one-X event
 * passes through UpdateCallState, which keeps a per-connection SoftphoneCallState in
 * activeCallStates and publishes it for ActiveDeviceSerialKey. The timer re-reads one-X's registry
 * entries to find the active headset and moves open calls to it when it changes.
 * SendEventToSoftphone turns headset actions into COM calls on the matching connection.
 */
using Microsoft.Win32;
using NLog;
using SetupTool.CallControl;
using SetupTool.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;

namespace SetupTool.Softphones.Galdevia
{
    public class GaldeviaOneXAgent : SoftphoneBase
    {
        private static NLog.Logger callControlLogger = NLog.LogManager.GetLogger("callControl");
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private Timer timer;
        /// <summary>
        /// Created once in Enable; ConnectToSoftphone and SendEventToSoftphone use it without
        /// checking for null.
        /// </summary>
        private HeadSetInterfaceLib.GaldeviaHeadsetInterface oneXInterface;

        /// <summary>
        /// Calls keyed by one-X connection id. Each event replaces an entry with a fresh copy, and
        /// an entry is removed once its call has ended.
        /// </summary>
        private Dictionary<short, SoftphoneCallState> activeCallStates = new Dictionary<short, SoftphoneCallState>();

        private DeviceDataProvider.IDeviceDataProvider deviceDataProvider;
        public GaldeviaOneXAgent(DeviceDataProvider.IDeviceDataProvider deviceDataProvider)
        {
            this.deviceDataProvider = deviceDataProvider;
        }

        public const string SoftphoneName = "Galdevia one-X Agent";

        public const string SoftphoneDisplayName = "Galdevia one-X® Agent";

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
        /// withDelay is not used here; the registry is read at once, and known calls move only when
        /// the serial key actually changes.
        /// </summary>
        public override void SyncActiveDevice(bool withDelay)
        {
            var newActiveDeviceSerial = GetOneXDeviceSerialKey();
            if (ActiveDeviceSerialKey != newActiveDeviceSerial)
            {                
                ActiveDeviceSerialKey = newActiveDeviceSerial;

                // Move active calls to new device when active device changes
                var callStates = new List<SoftphoneCallState>(activeCallStates.Values);
                // All calls, ended ones included, go to BeforTransferCallStates together with the
                // new key before the new device gets its list.
                BeforTransferCallStates(callStates, ActiveDeviceSerialKey);

                // Send active non-ended calls to new device
                SoftphoneMultiCallState newCallState = new SoftphoneMultiCallState();
                // Only calls that have not ended are sent, and an empty set is still sent when
                // there are none.
                foreach (var call in callStates.Where(cs => !cs.Ended))
                {
                    newCallState.AddState(call);
                }
                UpdateMultiCallDeviceState(ActiveDeviceSerialKey, newCallState);
            }
        }

        /// <summary>
        /// Creates the one-X COM object from its CLSID on the first enable and reuses it
        /// afterwards. Any failure is logged and rethrown as a SetupToolException with
        /// ERROR_SOFTPHONE_NOT_ENABLED, so base.Enable runs only once the object exists.
        /// </summary>
        public override void Enable()
        {
            try
            {
                if (oneXInterface == null)
                {
                    Type phoneType = Type.GetTypeFromCLSID(new Guid("DBF9752A-B1DA-40D4-9C8D-C7CC9D4196E1"));

                    oneXInterface = (HeadSetInterfaceLib.GaldeviaHeadsetInterface)Activator.CreateInstance(phoneType);
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Softphone: {0} could not be enabled.", Name);
                throw new SetupToolException("Softphone could not be enabled.", SetupToolErrorType.ERROR_SOFTPHONE_NOT_ENABLED);
            }

            base.Enable();
        }

        /// <summary>
        /// Unregistering, stopping the timer and raising the disconnected event all happen only
        /// while connected.
        /// </summary>
        protected override void BeforeStayingConnectedStopped()
        {
            if (oneXInterface != null && Connected)
            {
                oneXInterface.Unregister();
            }

            if (Connected)
            {
                StopMonitoringActiveDevice();
                RaiseDisconnectedEvent();
            }
        }

        /// <summary>
        /// Registers with one-X and holds the connection until the softphone is disabled; Disable
        /// unregisters and raises the disconnect in BeforeStayingConnectedStopped. A failed
        /// registration is retried on the next pass, 5 seconds later.
        /// </summary>
        protected override void ConnectToSoftphone()
        {
            try
            {
                oneXInterface.EstablishedEvent += GaldeviaHeadset_EstablishedEvent;
                oneXInterface.HeldEvent += GaldeviaHeadset_HeldEvent;
                oneXInterface.IncomingSessionEvent += GaldeviaHeadset_IncomingSessionEvent;
                oneXInterface.MuteStateEvent += GaldeviaHeadset_MuteStateEvent;
                oneXInterface.SessionCreatedEvent += GaldeviaHeadset_SessionCreatedEvent;
                oneXInterface.SessionEndedEvent += GaldeviaHeadset_SessionEndedEvent;
                oneXInterface.UnheldEvent += GaldeviaHeadset_UnheldEvent;

                // The handlers are attached before Register, so events raised from registration
                // onward reach them.
                oneXInterface.Register();
                StartMonitoringActiveDevice();
                RaiseConnectedEvent();

                // Holds this call until the softphone is disabled, checking every 500 ms; one-X
                // events arrive through the handlers in the meantime.
                while (Enabled)
                {
                    System.Threading.Thread.Sleep(500);
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Softphone: {0} could not be connected.", Name);
                // During shutdown, the 5-second pause before the next attempt is skipped.
                if (!ShutDownMode)
                {
                    System.Threading.Thread.Sleep(5000);
                }
            }
            finally
            {
                // Detached so a later pass or Enable does not attach the handlers twice.
                oneXInterface.EstablishedEvent -= GaldeviaHeadset_EstablishedEvent;
                oneXInterface.HeldEvent -= GaldeviaHeadset_HeldEvent;
                oneXInterface.IncomingSessionEvent -= GaldeviaHeadset_IncomingSessionEvent;
                oneXInterface.MuteStateEvent -= GaldeviaHeadset_MuteStateEvent;
                oneXInterface.SessionCreatedEvent -= GaldeviaHeadset_SessionCreatedEvent;
                oneXInterface.SessionEndedEvent -= GaldeviaHeadset_SessionEndedEvent;
                oneXInterface.UnheldEvent -= GaldeviaHeadset_UnheldEvent;
            }
        }

        /// <summary>
        /// Every 3000 ms the timer re-reads the registry through SyncActiveDevice, so a device
        /// change is picked up within one interval.
        /// </summary>
        private void StartMonitoringActiveDevice()
        {
            timer = new Timer();
            timer.Elapsed += new ElapsedEventHandler(ActiveDeviceTimer_Elapsed);
            timer.Interval = 3000;
            timer.Start();
        }

        private void ActiveDeviceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SyncActiveDevice(false);
        }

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
        /// uid must have the form "GaldeviaOneX_&lt;number&gt;". Other prefixes are ignored, and a
        /// suffix that is not a short makes short.Parse throw. Example: "GaldeviaOneX_5" acts on
        /// connection 5.
        /// </summary>
        public override void SendEventToSoftphone(SoftphoneEventType eventType, string uid)
        {
            if (!uid.Contains("GaldeviaOneX_"))
                return;

            var callId = short.Parse(uid.Replace("GaldeviaOneX_", ""));

            callControlLogger.Info($"PC->GaldeviaOneX: {eventType} {uid}");

            switch (eventType)
            {
                case SoftphoneEventType.HookOff:
                    oneXInterface.AnswerCall(callId);
                    break;

                case SoftphoneEventType.HookOn:
                    oneXInterface.HangupCall(callId);
                    break;

                // Mute and unmute pass fixed arguments instead of the callId.
                case SoftphoneEventType.MuteOn:
                    oneXInterface.MuteCall(1, 0);
                    break;

                case SoftphoneEventType.MuteOff:
                    oneXInterface.UnmuteCall(1, 0);
                    break;

                case SoftphoneEventType.Hold:
                    oneXInterface.HoldCall(callId);
                    break;

                case SoftphoneEventType.Unhold:
                    oneXInterface.UnholdCall(callId);
                    break;

                case SoftphoneEventType.Reject:
                case SoftphoneEventType.Ignore:
                    oneXInterface.IgnoreCall(callId, 0);
                    break;

                default:
                callControlLogger.Warn("Unhandled softphone event type: {0}, callId: {1}", eventType.ToString(), callId);
                break;
            }
        }

        /// <summary>
        /// Every event goes through here: get or create the call's state, replace it with a copy,
        /// apply the change, publish it to the active device, and drop it once ended. Example:
        /// IncomingSessionEvent for id 3 creates "GaldeviaOneX_3" with Ringing set.
        /// SessionEndedEvent for 3 then publishes Ended and removes the entry, so a later event for
        /// 3 starts a new state.
        /// </summary>
        private void UpdateCallState(short nConnectionId, Action<SoftphoneCallState> updateAction, string eventName)
        {
            SoftphoneCallState state;
            if (!activeCallStates.TryGetValue(nConnectionId, out state))
            {
                state = new SoftphoneCallState($"GaldeviaOneX_{nConnectionId}", this);
                activeCallStates[nConnectionId] = state;
            }
            else
            {
                // Call state object has been modified, create new because otherwise same object is registered in UpdateMultiCallDeviceState
                // and event is triggered in GUI thread when processing multiple events. Galdevia can send multiple events at the same time.  
                // Example scenario: Call is established -> mute is called -> galdevia sends two events; "SessionCreatedEvent" and "MuteStateEvent" -> GUI thread is delayed.
                state = new SoftphoneCallState(state);
                activeCallStates[nConnectionId] = state;
            }

            updateAction(state);

            // The state is published before removal, so the device also sees the ended call.
            UpdateMultiCallDeviceState(ActiveDeviceSerialKey, state);

            if (state.Ended)
            {
                activeCallStates.Remove(nConnectionId);
            }

            callControlLogger.Info("");
            callControlLogger.Info("----- Action from Galdevia one-X -----");
            callControlLogger.Info($"GaldeviaOneX->PC: {eventName}, event: {SetupTool.Helpers.JsonHelper.ToJson(state)}");
        }

        private void GaldeviaHeadset_UnheldEvent(short nConnectionId)
        {
            UpdateCallState(nConnectionId, (callState) =>
            {
                callState.InCall = true;
                callState.Held = false;
            }, "UnheldEvent");
        }

        private void GaldeviaHeadset_SessionEndedEvent(short nConnectionId)
        {
            UpdateCallState(nConnectionId, (callState) =>
            {
                callState.Ended = true;
                callState.Ringing = false;
                callState.InCall = false;
                callState.Held = false;
            }, "SessionEndedEvent");
        }

        private void GaldeviaHeadset_SessionCreatedEvent(short nConnectionId)
        {
            UpdateCallState(nConnectionId, (callState) =>
            {
                callState.InCall = true;
            }, "SessionCreatedEvent");
        }

        private void GaldeviaHeadset_IncomingSessionEvent(short nConnectionId)
        {
            UpdateCallState(nConnectionId, (callState) =>
            {
                callState.Ringing = true;
            }, "IncomingSessionEvent");
        }

        /// <summary>
        /// Last mute state reported by one-X; EstablishedEvent copies it into calls that become
        /// established later.
        /// </summary>
        private bool muteStatus = false;
        private void GaldeviaHeadset_MuteStateEvent(ushort nMute)
        {
            muteStatus = nMute == 1;

            // The keys are copied because UpdateCallState writes to the dictionary during the
            // loop, which enumerating its live key collection would not allow. With no calls, only
            // muteStatus changes.
            var toDoUpdate = new List<short>(activeCallStates.Keys);
            foreach (var nConnectionId in toDoUpdate)
            {
                // Mute state applies to all active calls
                UpdateCallState(nConnectionId, (callState) =>
                {
                    callState.Muted = nMute == 1;
                }, "MuteStateEvent");
            }
        }

        private void GaldeviaHeadset_HeldEvent(short nConnectionId)
        {
            UpdateCallState(nConnectionId, (callState) =>
            {
                callState.InCall = true;
                callState.Held = true;
            }, "HeldEvent");
        }

        private void GaldeviaHeadset_EstablishedEvent(short nConnectionId)
        {
            UpdateCallState(nConnectionId, (callState) =>
            {
                callState.Ringing = false;
                callState.InCall = true;
                callState.Muted = muteStatus;                
            }, "EstablishedEvent");
        }

        /// <summary>
        /// Order: ActivePlaybackDevice, then ActiveRealRecordingDevice, then the system default
        /// playback device. The default is used only when neither registry value exists or the key
        /// is missing. A value that exists but maps to no serial gives an empty string. Example: a
        /// playback value that is present but unmapped, with no recording value, returns empty
        /// rather than the default.
        /// </summary>
        private string GetOneXDeviceSerialKey()
        {
            string activeDeviceSerial = string.Empty;
            bool deviceInRegistry = false;

            // The Playback and Recording device registry entries are set and removed by Galdevia one-X Agent client.
            // The entries are not persistent, no value between Galdevia one-X Agent restarts
            // The active device keys are only removed when non-default device was set and then default is enabled. At this point they get changed to "SystemDefault"
            // Meaning that you cannot be sure to find "ActivePlaybackDevice" due to version of one-X. 
            // In that case the default Playback device is used - if playback device exists in registry
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Galdevia\Galdevia one-X Agent\Audio\"))
            {
                var activePlaybackDevice = key?.GetValue("ActivePlaybackDevice");
                if (activePlaybackDevice != null)
                {
                    activeDeviceSerial = deviceDataProvider.GetSerialKeyFromFriendlyName(activePlaybackDevice.ToString(), DeviceDataProvider.AudioDeviceType.PlaybackDevice);
                    deviceInRegistry = true;
                }
                // A mapped playback device is returned at once; the recording device is read only
                // when it is not mapped.
                if (!string.IsNullOrEmpty(activeDeviceSerial))
                {
                    return activeDeviceSerial;
                }

                var activeRealRecordingDevice = key?.GetValue("ActiveRealRecordingDevice");
                if (activeRealRecordingDevice != null)
                {
                    activeDeviceSerial = deviceDataProvider.GetSerialKeyFromFriendlyName(activeRealRecordingDevice.ToString(), DeviceDataProvider.AudioDeviceType.RecordingDevice);
                    deviceInRegistry = true;
                }
            }
            if (!deviceInRegistry)
            {
                var defaultPlayback = deviceDataProvider.GetDefaultAudioDevice(DeviceDataProvider.AudioDeviceType.PlaybackDevice);
                activeDeviceSerial = deviceDataProvider.GetSerialKeyFromFriendlyName(defaultPlayback, DeviceDataProvider.AudioDeviceType.PlaybackDevice);
            }

            return activeDeviceSerial;
        }
    }
}
