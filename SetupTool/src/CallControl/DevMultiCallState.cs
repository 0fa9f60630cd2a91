/*
 * Maps a softphone's set of concurrent calls onto one device's ring, hook, mute and hold commands.
 * Call-state updates enter through UpdateState. Under SyncLock it drops unchanged updates and
 * compares each change with the stored entry of the same UID to choose one transition handler.
 * Each handler reorders ActiveCalls, sends provider commands and updates the inherited Ringing,
 * InCall, Held and Muted flags. ActiveCalls keeps the foreground call at index 0 and held calls
 * toward the end, and the GetFirst lookups depend on that order. Public operations such as
 * SwapCalls, EndAndAccept and RejectCall change the list and the device directly, and
 * StateToString turns the flags into text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DeviceDataProvider;
using NLog;
using SetupTool.Helpers;

namespace SetupTool.CallControl
{
    public static class DeviceStatePresenter
    {
        /// <summary>
        /// Ringing takes precedence over every in-call text, and Held over Muted. A state that is
        /// neither ringing nor in a call gives an empty string. For example, InCall, Held and Muted
        /// all true gives "On Hold (Muted)".
        /// </summary>
        public static string StateToString(DeviceMultiCallState state)
        {
           // Takes the same lock that UpdateState holds, so the flags are read together rather
           // than halfway through a transition.
           lock (state.SyncLock)
            {
                string str = string.Empty;
                if (state.Ringing)
                    str = "Ringing";
                else
                    if (state.InCall)
                    {
                        if (state.Held && state.Muted)
                            str = "On Hold (Muted)";
                        else
                                if (state.Held)
                            str = "On Hold";
                        else
                                    if (state.Muted)
                            str = "In a Call (Muted)";
                        else
                            str = "In a Call";
                    }

                return str;
            }
        }
    }

    /// <summary>
    /// Tracks the calls of one device and keeps the inherited device flags in step with the
    /// commands sent to it.
    /// </summary>
    public class DeviceMultiCallState : DeviceState
    {
        static Logger logger = LogManager.GetLogger("callControl");

        /// <summary>
        /// Passed as the first argument of every provider command, so all commands from this
        /// instance address the same device.
        /// </summary>
        string serialKey;
        IDeviceDataProvider deviceDataProvider;
        /// <summary>
        /// Order carries meaning. New ringing and active calls are inserted at index 0. A newly
        /// held call goes before the calls already held, or is appended when none are. List.Find in
        /// the GetFirst methods therefore returns the front-most match.
        /// </summary>
        public List<SoftphoneCallState> ActiveCalls { get; private set; }

        /// <summary>
        /// Public so that readers such as StateToString can take the lock that UpdateState uses.
        /// </summary>
        public object SyncLock = new object();


        public DeviceMultiCallState(string serialKey, IDeviceDataProvider deviceDataProvider)
        {
            this.serialKey = serialKey;
            this.deviceDataProvider = deviceDataProvider;
            ActiveCalls = new List<SoftphoneCallState>();
        }

        /// <summary>
        /// Held calls are restored first with a single hook-on, mute-off, hold sequence. The rest
        /// are replayed through UpdateState from the highest Priority value to the lowest, so the
        /// lowest value is replayed last and ends at index 0. For example, two active calls with
        /// Priority 3 and 1 are replayed 3 then 1, which leaves 1 in front and puts 3 on hold
        /// through HandleNewActiveCall.
        /// </summary>
        public void RestoreState(params SoftphoneCallState[] callStates)
        {
            var heldCalls = callStates.Where(c => c.Held == true).ToList();
            RestoreHeldCalls(heldCalls);
            
            foreach (var c in callStates.Where(c => c.Held == false).OrderByDescending(c => c.Priority))
            {
                UpdateState(c);
            }
        }

        public void RestoreState(List<SoftphoneCallState> callStates)
        {
            RestoreState(callStates.ToArray());
        }

        public void UpdateState(SoftphoneCallState callState)
        {           
            lock (SyncLock)
            {
                // Calls are matched by UID only. A null result marks a call never seen before,
                // which the dispatcher treats as a new call.
                var existingCallState = ActiveCalls.Find(c => c.UID == callState.UID);
                if (existingCallState != null)
                {
                    // Equality is whatever SoftphoneCallState.Equals defines. A repeated unchanged
                    // state sends nothing to the device.
                    if (existingCallState.Equals(callState))
                    {
                        logger.Trace("Call state ignored as it has not changed: " + callState.UID);
                        return;
                    }
                }
                logger.Trace("Call state: " + Environment.NewLine + JsonHelper.ToJson(callState));
                // This runs inside the lock, so every handler reached through UpdateState executes
                // under SyncLock.
                HandleMultiCallEventAndUpdateDeviceState(existingCallState, callState);
            }
        }
        /// <summary>
        /// Returns the front-most call that is connected and not on hold, or null when there is
        /// none.
        /// </summary>
        public SoftphoneCallState GetFirstActive()
        {
            var call = ActiveCalls.Find(c => c.InCall && !c.Held);
            return call;
        }
        /// <summary>
        /// Returns the front-most connected call that is on hold, or null when there is none.
        /// </summary>
        public SoftphoneCallState GetFirstHeld()
        {
            var call = ActiveCalls.Find(c => c.InCall && c.Held);
            return call;
        }
        /// <summary>
        /// Returns the front-most ringing call, or null when there is none.
        /// </summary>
        public SoftphoneCallState GetFirstRinging()
        {
            var call = ActiveCalls.Find(c => c.Ringing);
            return call;
        }

        /// <summary>
        /// Requires both an active call and a held call, because the trace lines dereference both
        /// results. The swap is done by hooking on, clearing mute, hooking off again and then
        /// applying the activated call's own mute; no Hold or Unhold command is sent. Afterwards
        /// the activated call is at index 0 and the newly held call is at the end of ActiveCalls.
        /// </summary>
        public void SwapCalls(out SoftphoneCallState heldCall, out SoftphoneCallState activatedCall)
        {
            heldCall = GetFirstActive();
            activatedCall = GetFirstHeld();

            deviceDataProvider.HookOn(serialKey, 0);
            logger.Trace("PC->Target: HookOn " + heldCall.UID);

            deviceDataProvider.MuteOff(serialKey, 0);
            logger.Trace("PC->Target: MuteOff " + heldCall.UID);

            deviceDataProvider.HookOff(serialKey, 0);
            logger.Trace("PC->Target: HookOff " + activatedCall.UID);

            if (activatedCall.Muted == true)
            {
                deviceDataProvider.MuteOn(serialKey, 0);
                logger.Trace("PC->Target: MuteOn " + activatedCall.UID);
            }
            else
            {
                deviceDataProvider.MuteOff(serialKey, 0);
                logger.Trace("PC->Target: MuteOff " + activatedCall.UID);
            }
            // Muted now follows the call that is in the foreground.
            Muted = activatedCall.Muted;

            heldCall.Held = true;
            activatedCall.Held = false;
            // Both calls are removed before being reinserted, so neither appears twice.
            ActiveCalls.Remove(activatedCall);
            ActiveCalls.Remove(heldCall);
            ActiveCalls.Insert(0, activatedCall);
            ActiveCalls.Add(heldCall);
        }

        /// <summary>
        /// endedCall is the non-ringing call with the lowest Priority value, since OrderBy sorts
        /// ascending. acceptedCall is the front-most ringing call, and both must exist because
        /// their UIDs are traced. The ended call is dropped from the list and the device gets
        /// RingOff, RingOn, RingOff and MuteOff. The accepted call is marked connected where it
        /// stands, without being moved.
        /// </summary>
        public void EndAndAccept(out SoftphoneCallState endedCall, out SoftphoneCallState acceptedCall)
        {
            endedCall = GetFirstByPriority(true);
            acceptedCall = GetFirstRinging();

            ActiveCalls.Remove(endedCall);

            deviceDataProvider.RingOff(serialKey, 0);
            logger.Trace("PC->Target: RingOff " + endedCall.UID);

            deviceDataProvider.RingOn(serialKey, 0);
            logger.Trace("PC->Target: RingOn " + acceptedCall.UID);

            deviceDataProvider.RingOff(serialKey, 0);
            logger.Trace("PC->Target: RingOff " + acceptedCall.UID);



            
            // Mute is cleared whatever the accepted call's own Muted value is.
            Muted = false;
            deviceDataProvider.MuteOff(serialKey, 0);
            logger.Trace("PC->Target: MuteOff " + acceptedCall.UID);

            acceptedCall.InCall = true;
            acceptedCall.Ringing = false;

            Ringing = false;
            InCall = true;
        }

        /// <summary>
        /// Removes the front-most ringing call after sending RingOff; that call must exist. Ringing
        /// resumes only when another ringing call remains and no call is active. When an active
        /// call is present, no RingOn is sent and Ringing stays false.
        /// </summary>
        public void RejectCall(out SoftphoneCallState rejectedCall)
        {
            rejectedCall = GetFirstRinging();
            deviceDataProvider.RingOff(serialKey, 0);
            logger.Trace("PC->Target: RingOff " + rejectedCall.UID);
            Ringing = false;
            ActiveCalls.Remove(rejectedCall);
            SoftphoneCallState callToRing = GetFirstRinging();

            if (callToRing != null && GetFirstActive() == null)
            {
                deviceDataProvider.RingOn(serialKey, 0);
                logger.Trace("PC->Target: RingOn " + callToRing.UID);
                Ringing = true;
            }
        }

        /// <summary>
        /// Removes the given held call after sending Unhold. If another held call remains, Hold is
        /// sent again and Held is set back to true, so Held ends true only while some held call is
        /// still listed.
        /// </summary>
        public void EndHeldCall(SoftphoneCallState heldCall)
        {
            Held = false;

            deviceDataProvider.Unhold(serialKey, 0);
            logger.Trace("PC->Target: Unhold " + heldCall.UID);

            ActiveCalls.Remove(heldCall);
            SoftphoneCallState holdCall = GetFirstHeld();
            if (holdCall != null)
            {
                Held = true;

                deviceDataProvider.Hold(serialKey, 0);
                logger.Trace("PC->Target: Hold " + holdCall.UID);
            }
        }

        /// <summary>
        /// Sorts by ascending Priority, so a smaller value ranks first; skipRinging leaves ringing
        /// calls out. Returns null when no call qualifies. For example, an active call with
        /// Priority 2 and a ringing call with Priority 0 give the ringing call, or the active call
        /// when skipRinging is set.
        /// </summary>
        public SoftphoneCallState GetFirstByPriority(bool skipRinging = false)
        {
            var call = ActiveCalls.OrderBy(c => c.Priority).Where(c => skipRinging == false || (skipRinging == true && c.Ringing == false)).FirstOrDefault();
            return call;
        }
        /// <summary>
        /// Checks run in order and the first match wins, so the order decides overlapping cases.
        /// Any ringing update counts as a new incoming call, even for a known UID. A mute change is
        /// handled only when no connect, hold or end transition applies. Updates that match no
        /// branch, such as a new call that arrives already held or not yet connected, change
        /// nothing.
        /// </summary>
        void HandleMultiCallEventAndUpdateDeviceState(SoftphoneCallState prevState, SoftphoneCallState newState)
        {
                if (newState.Ringing)
                { // New incoming call if ringing is true
                    HandleNewIncomingCall(newState);
                }
                else
                    if (prevState == null && newState.InCall == true && newState.Held == false)
                { // New active call
                    HandleNewActiveCall(newState);
                }

                else
                    if (prevState != null && prevState.Ringing == true && newState.InCall == true && newState.Held == false)
                { // Answer incoming call if ringing is true               
                    HandleIncomingToActiveCall(prevState, newState);
                }
                else
                    if (prevState != null && prevState.InCall == true && prevState.Held == true && newState.InCall == true && newState.Held == false)
                { // From hold to active call
                    HandleHeldToActiveCall(prevState, newState);
                }
                else
                    if (prevState != null && prevState.InCall == true && prevState.Held == false && newState.InCall == true && newState.Held == true)
                { // From active to hold call
                    HandleActiveToHeldCall(prevState, newState);
                }
                else
                        if (prevState != null && prevState.Ringing == true && newState.Ended == true)
                { // Incoming call terminated
                    HandleIncomingCallEnded(prevState);
                }
                else
                        if (prevState != null && prevState.InCall == true && prevState.Held == false && newState.Ended == true)
                { // Active call terminated
                    HandleActiveCallEnded(prevState);
                }
                else
                            if (prevState != null && prevState.InCall == true && prevState.Held == true && newState.Ended == true)
                { // Hold call terminated
                    HandleHeldCallEnded(prevState);
                }
                else
                if (prevState != null && prevState.InCall == true && prevState.Outgoing == true && newState.InCall == true && newState.Outgoing == false)
                {
                    // Only the Outgoing flag changes here. The call keeps its place in the list
                    // and no device command is sent.
                    HandleOutgoingCallAnsweredByPeer(prevState, newState);
                }
                else
                            if (prevState != null && prevState.Muted != newState.Muted)
                {
                    HandleMuteStateChanged(prevState, newState);
                }
                else
                {
                    logger.Trace("Call state ignored: " + newState.UID);
                    return;
                }
        }

        /// <summary>
        /// RingOn is sent even if the device is already ringing. A call already listed under the
        /// same UID (a changed ringing state) is replaced.
        /// </summary>
        void HandleNewIncomingCall(SoftphoneCallState newState)
        {
            ActiveCalls.RemoveAll(c => c.UID == newState.UID);
            // Index 0 puts the ringing call ahead of any active call, and IsRingingSuppressed
            // later compares exactly these positions.
            ActiveCalls.Insert(0, newState);
            deviceDataProvider.RingOn(serialKey, 0);
            logger.Trace("PC->Target: RingOn " + newState.UID);
            Ringing = true;
        }
        
        /// <summary>
        /// If the current active call is outgoing, it is simply dropped from the list. Any other
        /// current active call is demoted to held, and the device gets Hold and MuteOff. With no
        /// active call, the device is taken off hook and its mute is forced to match the new call.
        /// In every case ringing stops and the new call goes to index 0.
        /// </summary>
        void HandleNewActiveCall(SoftphoneCallState newState)
        {
            var currentActiveCall = GetFirstActive();
            if (currentActiveCall != null)
            {
                if (currentActiveCall.Outgoing == true)
                { 
                    ActiveCalls.Remove(currentActiveCall);
                    if (Ringing)
                    {
                        deviceDataProvider.RingOff(serialKey, 0);
                        logger.Trace("PC->Target: RingOff " + GetFirstRinging().UID);
                        Ringing = false;
                    }
                }
                else
                {
                    // For example, with [A, H1] and A active, A is inserted at H1's index 1,
                    // giving [A, A, H1]. RemoveAt(0) then drops the old entry, leaving [A, H1]
                    // with A held, and the final insert gives [N, A, H1]. The stored index stays
                    // correct only while the insertion point lies after it.
                    int indexOfActiveCall = ActiveCalls.IndexOf(currentActiveCall);
                    var firstHoldCall = GetFirstHeld();
                    if (firstHoldCall != null)
                    {
                        int indexOfFirstHoldCall = ActiveCalls.IndexOf(firstHoldCall);
                        ActiveCalls.Insert(indexOfFirstHoldCall, currentActiveCall);
                    }
                    else
                    {
                        ActiveCalls.Add(currentActiveCall);
                    }
                    currentActiveCall.Held = true;

                    deviceDataProvider.Hold(serialKey, 0);
                    logger.Trace("PC->Target: Hold " + currentActiveCall.UID);
                    deviceDataProvider.MuteOff(serialKey, 0);
                    logger.Trace("PC->Target: MuteOff " + currentActiveCall.UID);
                    Muted = false;

                    if (Ringing)
                    {
                        deviceDataProvider.RingOff(serialKey, 0);
                        logger.Trace("PC->Target: RingOff " + GetFirstRinging().UID);
                        Ringing = false;
                    }
                    ActiveCalls.RemoveAt(indexOfActiveCall);
                    // Muted was just cleared, so this sends MuteOn only when the new call is
                    // muted.
                    EnsureMuteState(newState, force: false);
                }
            }
            else
            {
                if (Ringing)
                {
                    deviceDataProvider.RingOff(serialKey, 0);
                    logger.Trace("PC->Target: RingOff " + GetFirstRinging().UID);
                    Ringing = false;
                }

                // Forced, so HookOff and the mute command are sent even when InCall is already
                // true.
                EnsureInACallState(newState, force: true);
            }
            
            ActiveCalls.Insert(0, newState);


            // Held is cleared because the device now has a call in the foreground.
            Held = false;
        }

        /// <summary>
        /// Does the same demotion and ring handling as HandleNewActiveCall. The difference is that
        /// the answered call replaces its ringing entry and moves from wherever that entry sat to
        /// index 0.
        /// </summary>
        void HandleIncomingToActiveCall(SoftphoneCallState prevState, SoftphoneCallState newState)
        {
            var currentActiveCall = GetFirstActive();
            if (currentActiveCall != null)
            {
                if (currentActiveCall.Outgoing == true)
                {
                    ActiveCalls.Remove(currentActiveCall);

                    if (Ringing)
                    {
                        deviceDataProvider.RingOff(serialKey, 0);
                        // The trace names the front-most ringing call when an active call sat
                        // ahead of the answered one, and the answered call otherwise.
                        // IsRingingSuppressed cannot throw here, because the dispatcher only
                        // routes calls whose previous state was ringing.
                        logger.Trace("PC->Target: RingOff " + ((IsRingingSuppressed(prevState) == true) ? GetFirstRinging().UID : prevState.UID));
                        Ringing = false;
                    }
                }
                else
                {
                    int indexOfActiveCall = ActiveCalls.IndexOf(currentActiveCall);
                    var firstHoldCall = GetFirstHeld();
                    if (firstHoldCall != null)
                    {
                        int indexOfFirstHoldCall = ActiveCalls.IndexOf(firstHoldCall);
                        ActiveCalls.Insert(indexOfFirstHoldCall, currentActiveCall);
                    }
                    else
                    {
                        ActiveCalls.Add(currentActiveCall);
                    }
                    currentActiveCall.Held = true;

                    deviceDataProvider.Hold(serialKey, 0);
                    logger.Trace("PC->Target: Hold " + currentActiveCall.UID);
                    deviceDataProvider.MuteOff(serialKey, 0);
                    logger.Trace("PC->Target: MuteOff " + currentActiveCall.UID);
                    Muted = false;

                    if (Ringing)
                    {
                        deviceDataProvider.RingOff(serialKey, 0);
                        logger.Trace("PC->Target: RingOff " + ((IsRingingSuppressed(prevState) == true) ? GetFirstRinging().UID : prevState.UID));
                        Ringing = false;
                    }
                    ActiveCalls.RemoveAt(indexOfActiveCall);
                    EnsureMuteState(newState, force: false);
                }
            }
            else
            {
                if (Ringing)
                {
                    deviceDataProvider.RingOff(serialKey, 0);
                    logger.Trace("PC->Target: RingOff " + ((IsRingingSuppressed(prevState) == true) ? GetFirstRinging().UID : prevState.UID));
                    Ringing = false;
                }

                EnsureInACallState(newState, force: true);
            }

            ActiveCalls.Remove(prevState);
            ActiveCalls.Insert(0, newState);


            Held = false;
        }

        void HandleOutgoingCallAnsweredByPeer(SoftphoneCallState prevState, SoftphoneCallState newState)
        {
           // where were we before?
            int prevIndex = ActiveCalls.IndexOf(prevState);
            // Inserting at prevIndex pushes prevState back one place, and Remove then takes it
            // out, so newState ends at prevState's old index. prevState came from ActiveCalls
            // through UpdateState, so the index is not -1.
            ActiveCalls.Insert(prevIndex, newState);

            ActiveCalls.Remove(prevState);
        }
        /// <summary>
        /// Resumes a held call. The current active call, if any, is dropped when it is outgoing, or
        /// otherwise demoted with HookOn, MuteOff and Hold. Ringing is stopped, and Unhold is sent
        /// only when no other call will remain held. HookOff and the resumed call's mute are then
        /// applied, and the call moves to index 0.
        /// </summary>
        void HandleHeldToActiveCall(SoftphoneCallState prevState, SoftphoneCallState newState)
        {
            var currentActiveCall = GetFirstActive();
            if (currentActiveCall != null)
            {
                if (currentActiveCall.Outgoing == true)
                {
                    ActiveCalls.Remove(currentActiveCall);
                    deviceDataProvider.HookOn(serialKey, 0);
                    logger.Trace("PC->Target: HookOn " + currentActiveCall.UID);

                    deviceDataProvider.MuteOff(serialKey, 0);
                    logger.Trace("PC->Target: MuteOff " + currentActiveCall.UID);
                }
                else
                {
                    int indexOfActiveCall = ActiveCalls.IndexOf(currentActiveCall);
                    var firstHoldCall = GetFirstHeld();
                    if (firstHoldCall != null)
                    {
                        int indexOfFirstHoldCall = ActiveCalls.IndexOf(firstHoldCall);
                        ActiveCalls.Insert(indexOfFirstHoldCall, currentActiveCall);
                    }
                    else
                    {
                        ActiveCalls.Add(currentActiveCall);
                    }

                    deviceDataProvider.HookOn(serialKey, 0);
                    logger.Trace("PC->Target: HookOn " + currentActiveCall.UID);

                    deviceDataProvider.MuteOff(serialKey, 0);
                    logger.Trace("PC->Target: MuteOff " + currentActiveCall.UID);

                    deviceDataProvider.Hold(serialKey, 0);
                    logger.Trace("PC->Target: Hold " + currentActiveCall.UID);
                    currentActiveCall.Held = true;
                    ActiveCalls.RemoveAt(indexOfActiveCall);
                }
            }

            if (Ringing)
            {
                deviceDataProvider.RingOff(serialKey, 0);
                logger.Trace("PC->Target: RingOff " + GetFirstRinging().UID);
                Ringing = false;
            }

            // prevState is still listed as held, and a call demoted above also counts. For
            // example, one held call with nothing active gives 1, so Unhold is sent. Resuming a
            // held call while an active one is demoted gives 2, so no Unhold is sent.
            int holdCount = ActiveCalls.FindAll(c => c.InCall && c.Held).Count;
            if (holdCount <= 1) // -1 because it is still one of the held calls
            {
                deviceDataProvider.Unhold(serialKey, 0);
                logger.Trace("PC->Target: Unhold " + newState.UID);
            }

            deviceDataProvider.HookOff(serialKey, 0);
            logger.Trace("PC->Target: HookOff " + newState.UID);

            Held = false;
            // Forced, so MuteOn or MuteOff is sent whatever the cached Muted value is.
            EnsureMuteState(newState, force: true);
            ActiveCalls.Remove(prevState);
            ActiveCalls.Insert(0, newState);
        }


        /// <summary>
        /// The newly held call is placed ahead of the calls held earlier, or appended when none are
        /// held. The device gets HookOn, MuteOff and Hold. A waiting ringing call gets RingOn if
        /// the device is not already ringing.
        /// </summary>
        void HandleActiveToHeldCall(SoftphoneCallState prevState, SoftphoneCallState newState)
        {
            ActiveCalls.Remove(prevState);
            var holdCall = GetFirstHeld();
            if (holdCall != null)
            {
                int indexOfHoldCall = ActiveCalls.IndexOf(holdCall);
                ActiveCalls.Insert(indexOfHoldCall, newState);
            }
            else
            {
                ActiveCalls.Add(newState);
            }
            Held = true;
            Muted = false;


            deviceDataProvider.HookOn(serialKey, 0);
            logger.Trace("PC->Target: HookOn " + newState.UID);

            deviceDataProvider.MuteOff(serialKey, 0);
            logger.Trace("PC->Target: MuteOff " + newState.UID);
           
            deviceDataProvider.Hold(serialKey, 0);
            logger.Trace("PC->Target: Hold " + newState.UID);

            // A ringing call listed behind the previously active call had no RingOn of its own,
            // and gets one now that no call is in the foreground.
            SoftphoneCallState ringingCall = GetFirstRinging();
            if (ringingCall != null && !Ringing)
            {
                deviceDataProvider.RingOn(serialKey, 0);
                logger.Trace("PC->Target: RingOn " + ringingCall.UID);
                Ringing = true;
            }
        }   

      
    
        /// <summary>
        /// With an active call present, RingOff is sent only if the ended call was at index 0, that
        /// is, in front of the active call, and the active call then moves to the front. A ringing
        /// call listed behind the active one is removed without any device command. Without an
        /// active call, RingOff waits until no ringing call remains.
        /// </summary>
        void HandleIncomingCallEnded(SoftphoneCallState prevState)
        {
            var currentlyActiveCall = GetFirstActive();
            if (currentlyActiveCall != null)
            {
                if (ActiveCalls.IndexOf(prevState) == 0)
                {
                    deviceDataProvider.RingOff(serialKey, 0);
                    logger.Trace("PC->Target: RingOff " + prevState.UID);
                    Ringing = false;
                    ActiveCalls.Remove(currentlyActiveCall);
                    ActiveCalls.Insert(0, currentlyActiveCall);
                }
                ActiveCalls.Remove(prevState);
            }
            else
            {
                ActiveCalls.Remove(prevState);
                if (GetFirstRinging() == null)
                {
                    deviceDataProvider.RingOff(serialKey, 0);
                    logger.Trace("PC->Target: RingOff " + prevState.UID);
                    Ringing = false; 
                }
            }
        }

        /// <summary>
        /// Hooks on and clears mute. InCall and Held then both show whether any held call remains.
        /// A remaining ringing call gets RingOn even if Ringing was already true.
        /// </summary>
        void HandleActiveCallEnded(SoftphoneCallState prevState)
        {
            ActiveCalls.Remove(prevState);
            deviceDataProvider.HookOn(serialKey, 0);
            logger.Trace("PC->Target: HookOn " + prevState.UID);
            deviceDataProvider.MuteOff(serialKey, 0);
            logger.Trace("PC->Target: MuteOff " + prevState.UID);
            Muted = false;
            // For example, one held call left makes InCall and Held true, and no held call left
            // makes both false.
            InCall = Held = (GetFirstHeld() != null);

            SoftphoneCallState ringingCall = GetFirstRinging();
            if (ringingCall != null)
            {
                deviceDataProvider.RingOn(serialKey, 0);
                logger.Trace("PC->Target: RingOn " + ringingCall.UID);
                Ringing = true;
            }
        }

        /// <summary>
        /// Unhold is sent only when the ended call was the last held one. For example, active A
        /// plus held H with H ending gives InCall true and Held false. Held H1 and H2 with H1
        /// ending gives InCall and Held true and sends no Unhold.
        /// </summary>
        void HandleHeldCallEnded(SoftphoneCallState prevState)
        {
            ActiveCalls.Remove(prevState);
            var firstActive = GetFirstActive();
            var firstHeld = GetFirstHeld();
            if (firstHeld == null)
            {
                deviceDataProvider.Unhold(serialKey, 0);
                logger.Trace("PC->Target: Unhold " + prevState.UID);
            }
            InCall = ((firstActive != null) || (firstHeld != null));
            Held = ((firstActive == null) && (firstHeld != null));
        }

        /// <summary>
        /// Replaces the entry in place, the same way as for an answered outgoing call. A mute
        /// command is then sent only if the new value differs from the cached Muted.
        /// </summary>
        void HandleMuteStateChanged(SoftphoneCallState prevState, SoftphoneCallState newState)
        {
            ActiveCalls.Insert(ActiveCalls.IndexOf(prevState), newState);
            ActiveCalls.Remove(prevState);

            EnsureMuteState(newState);
        }

        /// <summary>
        /// Throws ArgumentException unless callState was ringing. Returns true when an active call
        /// sits before it in ActiveCalls. If callState is not listed, IndexOf gives -1 and the
        /// result is false.
        /// </summary>
        bool IsRingingSuppressed(SoftphoneCallState callState)
        {
            if (callState.Ringing != true)
                throw new ArgumentException("Call was not ringing!");

            var firstActive = GetFirstActive();
            return (((firstActive != null) && (ActiveCalls.IndexOf(firstActive) < ActiveCalls.IndexOf(callState)) == true));
        }

        /// <summary>
        /// Each held call is inserted at index 0, so the list ends in reverse input order and the
        /// traces name the last held call given. One HookOn, MuteOff, Hold sequence covers all of
        /// them. An empty list sends nothing and leaves the flags unchanged.
        /// </summary>
        void RestoreHeldCalls(List<SoftphoneCallState> callStates)
        {
            if(callStates.Count > 0)
            {
                foreach(var c in callStates)
                {
                    ActiveCalls.Insert(0,c);
                }
                
                deviceDataProvider.HookOn(serialKey, 0);
                logger.Trace("PC->Target: HookOn " + ActiveCalls.First().UID);
                deviceDataProvider.MuteOff(serialKey, 0);
                logger.Trace("PC->Target: MuteOff " + ActiveCalls.First().UID);
                deviceDataProvider.Hold(serialKey, 0);
                logger.Trace("PC->Target: Hold " + ActiveCalls.First().UID);

                InCall = Held = true;
            }
        }
        /// <summary>
        /// Logs every entry of ActiveCalls at Trace level, between bracket lines.
        /// </summary>
        void TraceCallsList()
        {
            logger.Trace("Calls list: [");
            foreach (var c in ActiveCalls)
                logger.Trace(c);
            logger.Trace("]");
        }

        /// <summary>
        /// Sends a mute command only when the call's Muted differs from the cached Muted, or always
        /// when force is set. For example, a muted call with Muted already true and force false
        /// sends nothing; with force, MuteOn is sent again.
        /// </summary>
        void EnsureMuteState(SoftphoneCallState callState, bool force = false)
        {
            if (callState.Muted == true && (Muted == false || force == true))
            {
                Muted = true;
                deviceDataProvider.MuteOn(serialKey, 0);
                logger.Trace("PC->Target: MuteOn " + callState.UID);
            }
            else
                if (callState.Muted == false && (Muted == true || force == true))
            {
                Muted = false;
                deviceDataProvider.MuteOff(serialKey, 0);
                logger.Trace("PC->Target: MuteOff " + callState.UID);
            }
        }

        /// <summary>
        /// Without force it does nothing once InCall is true. When it does act, the mute state is
        /// always forced after HookOff.
        /// </summary>
        void EnsureInACallState(SoftphoneCallState callState, bool force = false)
        {
            if (InCall == false || force == true)
            {                
                InCall = true;

                deviceDataProvider.HookOff(serialKey, 0);
                logger.Trace("PC->Target: HookOff " + callState.UID);
                EnsureMuteState(callState, force: true);
            }
        }

        /// <summary>
        /// Clears every call and sends RingOff, MuteOff, Unhold and HookOn whatever the cached
        /// flags say, leaving both the device and the flags idle.
        /// </summary>
        public void ResetStateToDefault()
        {
            ActiveCalls.Clear();

            Ringing = false;
            deviceDataProvider.RingOff(serialKey, 0);
            logger.Trace("PC->Target: RingOff");

            Muted = false;
            deviceDataProvider.MuteOff(serialKey, 0);
            logger.Trace("PC->Target: MuteOff");

            Held = false;
            deviceDataProvider.Unhold(serialKey, 0);
            logger.Trace("PC->Target: Unhold");

            InCall = false;
            deviceDataProvider.HookOn(serialKey, 0);
            logger.Trace("PC->Target: HookOn");
        }
    }
}
