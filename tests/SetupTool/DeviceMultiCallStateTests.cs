/*
 * Drives DeviceMultiCallState for base 7431 with softphone call updates. It checks three things:
 * the priority order of the calls (ringing first, then active, then held), the text
 * DeviceStatePresenter shows, and the ring, hook, mute and hold state mirrored to the base. xUnit
 * makes a new instance for each test, so the constructor resets the state each time; the base
 * itself is shared and is checked through Sim.BaseIs.
 */
using System.Linq;
using SetupTool.CallControl;
using Xunit;

namespace Tests.SetupTool
{
    /// <summary>The calls of base 7431 as DeviceMultiCallState keeps them and mirrors them to the base.</summary>
    public class DeviceMultiCallStateTests
    {
        /// <summary>
        /// The state is bound to the 7431 base's key and to the shared provider that forwards its
        /// changes to the base.
        /// </summary>
        private readonly DeviceMultiCallState state = new DeviceMultiCallState(Sim.Key(TestBases.Base7431), Sim.Provider);

        public DeviceMultiCallStateTests()
        {
            // Clears any calls a previous test left, both in the state and on the base.
            state.ResetStateToDefault();
        }

        /// <summary>
        /// Builds one update for the call with the given id, with each flag false unless it is
        /// named.
        /// </summary>
        private static SoftphoneCallState Call(string uid, bool ringing = false, bool inCall = false, bool held = false, bool muted = false) =>
            new SoftphoneCallState(uid, null) { Ringing = ringing, InCall = inCall, Held = held, Muted = muted };

        /// <summary>
        /// The expected text lists ring, hook and the other fields as the base reports them.
        /// </summary>
        private static bool BaseIs(string calls) => Sim.BaseIs(TestBases.Base7431, calls);

        [Fact]
        public void RingingComesBeforeActiveBeforeHeldAndAnsweringHoldsTheActiveCall()
        {
            state.UpdateState(Call("h", inCall: true));
            // A call reaches the held state by a second update of the same id after it became
            // active.
            state.UpdateState(Call("h", inCall: true, held: true));
            state.UpdateState(Call("a", inCall: true));
            state.UpdateState(Call("r", ringing: true));

            Assert.Equal("r", state.GetFirstByPriority().UID);
            // With skipRinging, the highest remaining call is the active one, not the held one.
            Assert.Equal("a", state.GetFirstByPriority(skipRinging: true).UID);
            Assert.Equal("Ringing", DeviceStatePresenter.StateToString(state));

            // Answering r puts the active call a on hold: a moves to second place and is Held,
            // while h stays last.
            state.UpdateState(Call("r", inCall: true));
            Assert.Equal(new[] { "r", "a", "h" }, state.ActiveCalls.Select(c => c.UID));
            Assert.True(state.ActiveCalls[1].Held);
            Assert.Equal("In a Call", DeviceStatePresenter.StateToString(state));
            // hold=1 stays on because calls other than r are held.
            Assert.True(BaseIs("ring=0 hook=off mute=0 hold=1"));
        }

        [Fact]
        public void EndingTheActiveCallRingsTheWaitingCall()
        {
            state.UpdateState(Call("a", inCall: true));
            state.UpdateState(Call("r", ringing: true));
            // Ended removes the call with that id from the list.
            state.UpdateState(new SoftphoneCallState("a", null) { Ended = true });

            Assert.Equal(new[] { "r" }, state.ActiveCalls.Select(c => c.UID));
            // With the active call gone, the waiting call rings on the base with hook=on.
            Assert.True(BaseIs("ring=1 hook=on"));
            Assert.Equal("Ringing", DeviceStatePresenter.StateToString(state));
        }

        [Fact]
        public void RestoringCallsHoldsTheHeldOnesAndPutsTheRingingCallFirst()
        {
            // The calls are passed in any order, and the state sorts them itself.
            state.RestoreState(Call("r", ringing: true), Call("h", inCall: true, held: true), Call("a", inCall: true));

            Assert.Equal(new[] { "r", "a", "h" }, state.ActiveCalls.Select(c => c.UID));
            // The base both rings (ring=1) and stays off hook, because a call is in progress.
            Assert.True(BaseIs("ring=1 hook=off mute=0 hold=1"));
        }

        [Fact]
        public void ANewMutedCallHoldsTheMutedOneAndKeepsTheBaseMuted()
        {
            state.UpdateState(Call("a", inCall: true, muted: true));
            state.UpdateState(Call("b", inCall: true, muted: true));

            // The second muted call holds the first one, and mute=1 stays on for the new active
            // call.
            Assert.True(BaseIs("ring=0 hook=off mute=1 hold=1"));
        }

        [Fact]
        public void AnsweringMutedWhileAMutedCallIsActiveKeepsTheBaseMuted()
        {
            state.UpdateState(Call("a", inCall: true, muted: true));
            state.UpdateState(Call("r", ringing: true));
            // The ringing call is answered muted while a is active and muted.
            state.UpdateState(Call("r", inCall: true, muted: true));

            Assert.True(BaseIs("ring=0 hook=off mute=1 hold=1"));
        }

        [Fact]
        public void EndingAMutedCallWhileAnotherIsHeldShowsOnHoldUnmuted()
        {
            state.UpdateState(Call("h", inCall: true));
            state.UpdateState(Call("h", inCall: true, held: true));
            state.UpdateState(Call("a", inCall: true, muted: true));
            state.UpdateState(new SoftphoneCallState("a", null) { Ended = true });

            // The held call h remains once a ends, and it is shown as "On Hold" without any muted
            // state.
            Assert.Equal("On Hold", DeviceStatePresenter.StateToString(state));
        }

        [Fact]
        public void ACallMutedWhileRingingRingsNoMoreOnceEnded()
        {
            state.UpdateState(Call("r", ringing: true));
            state.UpdateState(Call("r", ringing: true, muted: true));
            state.UpdateState(Call("r", inCall: true, muted: true));
            // The call was muted while ringing, answered, and then ended.
            state.UpdateState(new SoftphoneCallState("r", null) { Ended = true });

            Assert.Empty(state.ActiveCalls);
            // No call is left, so the base neither rings nor stays off hook.
            Assert.True(BaseIs("ring=0 hook=on"));
        }
    }
}
