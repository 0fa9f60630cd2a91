/*
 * Holds the registered softphones and routes call control between them and headset devices. Device
 * events from the data provider are mapped to a softphone event and a call from that device's
 * DeviceMultiCallState. They are then sent to every softphone whose active device matches the
 * serial key. In the other direction, call-state changes from softphones update the per-device
 * state in the shared DeviceStatesList and are re-published through OnSoftphoneEvent. Connection
 * changes raise OnSoftphoneStateChanged. Enable and Disable by display name also record disabled
 * names in the application settings, which Register reads at startup.
 */
using DeviceDataProvider;
using NLog;
using SetupTool.CallControl;
using SetupTool.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using SetupTool.Properties;

namespace SetupTool.Softphones
{
    public class SoftphonesList : List<SoftphoneBase>
    {
        private static readonly Logger callControlLogger = LogManager.GetLogger("callControl");

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly DeviceStatesList deviceStatesList;

        private readonly IDeviceDataProvider deviceDataProvider;

        public event Action<SoftphoneBase, string> OnSoftphoneEvent;

        public event Action OnSoftphoneStateChanged;

        public SoftphonesList(IDeviceDataProvider deviceDataProvider, DeviceStatesList deviceStatesList)
        {
            this.deviceStatesList = deviceStatesList;
            this.deviceDataProvider = deviceDataProvider;
            // Subscribing in the constructor means device events are handled as soon as the list
            // exists, even before any softphone is registered.
            this.deviceDataProvider.OnCallControlMessage += DeviceDataProvider_OnCallControlMessage;
        }

        /// <summary>
        /// Device Event Handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void DeviceDataProvider_OnCallControlMessage(object sender, CallControlMessageArgs args)
        {
            try
            {
                // QdConnected and QdDisconnected return before Get, so they never create a state
                // entry for the device.
                if (args.hsEvent == HeadsetEventType.QdDisconnected || args.hsEvent == HeadsetEventType.QdConnected)
                {
                    return;
                }

                // Get adds a state for a serial key seen for the first time, so any call-control
                // event from a new device creates an entry.
                DeviceMultiCallState multiCall = deviceStatesList.Get(args.serialKey);
                if (multiCall != null)
                {
                    SoftphoneEventType? eventType = null;

                    logger.Trace("Event from device: serialKey {0}, args: {1}", args.serialKey, JsonHelper.ToJson(args));

                    // When GetFirstByPriority(false) finds no call, the device has nothing to act
                    // on. The event is dropped before it is traced to the call-control log.
                    SoftphoneCallState baseCallState = multiCall.GetFirstByPriority(false);
                    if (baseCallState == null)
                    {
                        return;
                    }

                    callControlLogger.Trace("");
                    callControlLogger.Trace("----- Action from Target -----");
                    callControlLogger.Trace("Target->PC: " + args.hsEvent);

                    // Each case picks the call the event applies to and the softphone event to
                    // send. Cases that need a different call from the base one look it up again,
                    // mostly with GetFirstByPriority(true).
                    switch (args.hsEvent)
                    {
                        case HeadsetEventType.HookOff:
                            eventType = SoftphoneEventType.HookOff;
                            break;
                        case HeadsetEventType.Reject:
                            // RejectCall reports which call it rejected, and that call's UID is
                            // the one sent with Reject.
                            SoftphoneCallState rejectedCall;
                            multiCall.RejectCall(out rejectedCall);
                            baseCallState = rejectedCall;
                            eventType = SoftphoneEventType.Reject;
                            break;
                        case HeadsetEventType.HookOn:
                            baseCallState = multiCall.GetFirstByPriority(true);
                            // When the call chosen for HookOn is held, EndHeldCall is applied to
                            // the device state before HookOn is sent for it.
                            if (baseCallState.Held == true)
                            {
                                multiCall.EndHeldCall(baseCallState);
                            }
                            eventType = SoftphoneEventType.HookOn;
                            break;
                        case HeadsetEventType.MuteOn:
                            baseCallState = multiCall.GetFirstByPriority(true);
                            eventType = SoftphoneEventType.MuteOn;
                            break;
                        case HeadsetEventType.MuteOff:
                            baseCallState = multiCall.GetFirstByPriority(true);
                            eventType = SoftphoneEventType.MuteOff;
                            break;
                        case HeadsetEventType.Hold:
                            baseCallState = multiCall.GetFirstByPriority(true);
                            // Breaking here leaves eventType unset, and the check after the switch
                            // then sends nothing.
                            if(baseCallState.Outgoing == true)
                            {
                                //Don't send event if on call is dialing
                                break;
                            }
                            eventType = SoftphoneEventType.Hold;
                            break;
                        case HeadsetEventType.Unhold:
                            baseCallState = multiCall.GetFirstByPriority(true);
                            eventType = SoftphoneEventType.Unhold;
                            break;
                        case HeadsetEventType.Ignore:
                            eventType = SoftphoneEventType.Ignore;
                            break;
                        // A swap produces two events. Hold goes out here directly for the call
                        // that was active, then Unhold for the previously held call is sent by the
                        // common send after the switch.
                        case HeadsetEventType.CallSwap:
                            SoftphoneCallState activeCall, heldCall;
                            multiCall.SwapCalls(out activeCall, out heldCall);
                            if (activeCall != null)
                            {
                                SendEventToRelatedSoftphones(SoftphoneEventType.Hold, args.serialKey, activeCall.UID);
                            }
                            baseCallState = heldCall;
                            eventType = SoftphoneEventType.Unhold;
                            break;
                        // Same two-step pattern as the swap: HookOn for the updated call is sent
                        // here, then HookOff for the accepted call after the switch.
                        case HeadsetEventType.EndAndAccept:
                            SoftphoneCallState updatedCall, acceptedCall;
                            multiCall.EndAndAccept(out updatedCall, out acceptedCall);
                            SendEventToRelatedSoftphones(SoftphoneEventType.HookOn, args.serialKey, updatedCall.UID);
                            baseCallState = acceptedCall;
                            eventType = SoftphoneEventType.HookOff;
                            break;
                        // Only HookOff for the first ringing call is sent; no Hold is sent from
                        // here for the current call.
                        case HeadsetEventType.HoldAndAccept:
                            baseCallState = multiCall.GetFirstRinging();
                            eventType = SoftphoneEventType.HookOff;
                            break;

                        // Unknown events are logged and leave eventType unset, so nothing is sent.
                        default:
                            logger.Warn("Unhandled event from device: serialKey {0}, args: {1}", args.serialKey, JsonHelper.ToJson(args));
                            break;
                    }

                    // Both values are needed, because some cases set no event and the chosen call
                    // can be null.
                    if (eventType.HasValue && baseCallState != null)
                    {
                        SendEventToRelatedSoftphones(eventType.Value, args.serialKey, baseCallState.UID);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Send event to softphone association to the device
        /// </summary>
        /// <param name="eventType"></param>
        /// <param name="serialKey"></param>
        private void SendEventToRelatedSoftphones(SoftphoneEventType eventType, string serialKey, string uid)
        {
            // A call without a UID cannot be addressed, so nothing is sent. Every softphone whose
            // active device matches receives the event, so several softphones on one device all
            // get it.
            if (string.IsNullOrEmpty(uid)) { return; }
            
            this.ForEach(sf =>
            {
                if (sf.ActiveDeviceSerialKey == serialKey)
                {
                    sf.SendEventToSoftphone(eventType, uid);
                }
            });
        }

        /// <summary>
        /// Register softphone register
        /// </summary>
        /// <param name="softphone"></param>
        public void Register(SoftphoneBase softphone)
        {
            // The softphone is added and its events are subscribed before Enable. Events from a
            // worker that connects at once are therefore not missed.
            this.Add(softphone);

            softphone.OnSoftphoneCallStateChanged += Softphone_OnSoftphoneEvent;
            softphone.OnBeforeTransferrCallStates += Softphone_OnBeforeTransferrCallStates;
            softphone.OnConnected += Softphone_OnConnected;
            softphone.OnDisconnected += Softphone_OnDisconnected;
            
            // A softphone is enabled unless its Name is in the DisabledSoftphones setting; a null
            // setting means none has been disabled yet. An Enable failure is logged and does not
            // stop registration.
            bool enabled = Settings.Default.DisabledSoftphones == null || !Settings.Default.DisabledSoftphones.Contains(softphone.Name);
            if (enabled)
            {
                try
                {
                    softphone.Enable();
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Softphone: {0} could not be enabled, during startup.", softphone.Name);
                }
            }
        }

        public void Disable(string name)
        {
            // Callers pass the DisplayName, but the setting stores Name, which is what Register
            // checks. An unknown name throws before anything changes.
            var sp = this.Find(s => s.DisplayName == name);
            if (sp == null)
            {
                throw new Exception("Unsupported softphone name: " + name);
            }

            sp.Disable();

            if (Settings.Default.DisabledSoftphones == null)
            {
                Settings.Default.DisabledSoftphones = new System.Collections.Specialized.StringCollection();
            }

            // Saving only when the name is new keeps repeated Disable calls from rewriting the
            // settings.
            if (!Settings.Default.DisabledSoftphones.Contains(sp.Name))
            {
                Settings.Default.DisabledSoftphones.Add(sp.Name);
                Settings.Default.Save();
            }
        }

        public void Enable(string name)
        {
            // Mirror of Disable(string). The worker starts first, then the name is removed from
            // the setting, which is saved only if the name was there.
            var sp = this.Find(s => s.DisplayName == name);
            if (sp == null)
            {
                throw new Exception("Unsupported softphone name: " + name);
            }

            sp.Enable();

            if (Settings.Default.DisabledSoftphones != null && Settings.Default.DisabledSoftphones.Contains(sp.Name))
            {
                Settings.Default.DisabledSoftphones.Remove(sp.Name);
                Settings.Default.Save();
            }
        }

        private void Softphone_OnConnected(SoftphoneBase softphone)
        {
            OnSoftphoneStateChanged?.Invoke();
        }

        private void Softphone_OnDisconnected(SoftphoneBase softphone)
        {
            OnSoftphoneStateChanged?.Invoke();

            //if softphone was disconnected and it has been enabled it resets the device led
            if (!string.IsNullOrEmpty(softphone.ActiveDeviceSerialKey))
            {
                // Calls from this softphone are removed from the device's list. The remaining
                // highest-priority call, or null when none is left, is then applied as if the
                // softphone had reported it. A null resets the device state to default.
                DeviceMultiCallState multiState = this.deviceStatesList.Get(softphone.ActiveDeviceSerialKey);
                multiState.ActiveCalls.RemoveAll(call => call.Softphone == softphone);

                var callstate = multiState.GetFirstByPriority(false);
                Softphone_OnSoftphoneEvent(softphone, softphone.ActiveDeviceSerialKey, callstate);
            }
        }

        /// <summary>
        /// Unset activity device for softphone if serial number is the same
        /// </summary>
        /// <param name="serialKey"></param>
        public void UnsetIfDeviceIsActive(string serialKey)
        {
            // The device's state is dropped, so the next Get for that key starts fresh. Softphones
            // using the device lose their active key, so UpdateMultiCallDeviceState and
            // SendEventToRelatedSoftphones no longer reach that device for them.
            deviceStatesList.Remove(serialKey);

            this.ForEach(sf =>
            {
                if (sf.ActiveDeviceSerialKey == serialKey)
                {
                    sf.ActiveDeviceSerialKey = string.Empty;
                }
            });

        }

        /// <summary>
        /// Synchronize active device led (for example when softphone is changed), device will always have the led associated with the latest softphone if there is any active call on that softphone
        /// </summary>
        public void SyncActiveDevice(bool withDelay)
        {
            // Each softphone performs the sync itself; the base implementation does nothing.
            this.ForEach(sf => sf.SyncActiveDevice(withDelay));
        }

        /// <summary>
        /// Used for disposing all softphone resources, when application should stop working
        /// </summary>
        public void DisableAll(bool shutDownMode = false)
        {
            // Only enabled softphones are disabled. Unlike Disable(string), the setting of
            // disabled names is left unchanged, so these softphones are enabled again by Register
            // on the next start.
            this.ForEach(sf => { if (sf.Enabled) { sf.Disable(shutDownMode); } });
        }

        private void Softphone_OnBeforeTransferrCallStates(SoftphoneBase softphone, List<SoftphoneCallState> callStates, string transferToSerialKey)
        {
            // Marks the transferred calls as ended on every listed device except the target, so
            // after a transfer only the target keeps them. Get creates a state for any device that
            // has none yet.
            List<DeviceDataProvider.DeviceLite> devices = this.deviceDataProvider.GetDevicesLite();

            foreach (var device in devices)
            {
                if (device.serialKey == transferToSerialKey)
                {
                    continue;
                }

                DeviceMultiCallState multiCallState = this.deviceStatesList.Get(device.serialKey);
                foreach (var callState in callStates)
                {
                    // Ended is set on a new SoftphoneCallState built from each call, not on the
                    // softphone's own objects.
                    SoftphoneCallState newCallState = new SoftphoneCallState(callState)
                    {
                        Ended = true
                    };

                    multiCallState.UpdateState(newCallState);
                }
            }

        }

        private void Softphone_OnSoftphoneEvent(SoftphoneBase softphone, string serialKey, SoftphoneCallState callState)
        {
            logger.Trace("Entered the function, serialKey: {0}", serialKey);

            try
            {

                DeviceMultiCallState multiCallState = this.deviceStatesList.Get(serialKey);
                if (multiCallState != null)
                {
                    // A null call state resets the device to default, a SoftphoneMultiCallState
                    // restores its whole list of calls, and any other state updates one call.
                    if (callState == null)
                    {
                        multiCallState.ResetStateToDefault();
                    }
                    else if(callState is SoftphoneMultiCallState)
                    {
                        multiCallState.RestoreState(((SoftphoneMultiCallState)callState).CallStates);
                    }
                    else
                    {
                        multiCallState.UpdateState(callState);
                    }
                    
                    // Raised after the update, so listeners read the already changed device state.
                    OnSoftphoneEvent?.Invoke(softphone, serialKey);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown, so a failure in the device state does not
                // propagate back into the softphone that raised the event.
                logger.Error(ex);
            }

            logger.Trace("Leave function");
        }
    }
}
