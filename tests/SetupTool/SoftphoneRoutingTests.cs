/*
 * Checks how SoftphonesList turns button events from base 7431 into calls on the softphones linked
 * to that base. Phone never connects and records each event it receives as "type uid". It reports
 * calls through UpdateMultiCallDeviceState, which fills the base's call list in the shared
 * DeviceStatesList. The constructor unlinks every registered softphone, resets the base's state
 * and registers a fresh phone, so each test starts with one linked phone and no calls. Tests
 * compare what Press returns, and sometimes the resulting call list or logged base state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SetupTool.CallControl;
using SetupTool.Softphones;
using Xunit;

namespace Tests.SetupTool
{
    /// <summary>Headset buttons on base 7431 routed by SoftphonesList to the softphones linked to that base.</summary>
    public class SoftphoneRoutingTests
    {
        /// <summary>A softphone that reports the calls it is given and records what the headset asks of it.</summary>
        private class Phone : SoftphoneBase
        {
            public readonly List<string> Got = new List<string>();
            /// <summary>
            /// Adding the hash code gives each instance its own name, as many are registered in the
            /// one static list.
            /// </summary>
            public override string Name => "Phone " + GetHashCode();
            public override USBInterfaceType USBInterfaceType => USBInterfaceType.HSAPI;
            /// <summary>
            /// Together with the empty ConnectToSoftphone, this means the phone does no connection
            /// work.
            /// </summary>
            public override bool DoNotConnect => true;
            protected override void ConnectToSoftphone() { }
            /// <summary>
            /// Locked because Press reads the list while events may still be arriving.
            /// </summary>
            public override void SendEventToSoftphone(SoftphoneEventType eventType, string uid) { lock (Got) Got.Add(eventType + " " + uid); }
            /// <summary>
            /// Reports against whichever base the phone is linked to at the time.
            /// </summary>
            public void Report(SoftphoneCallState call) => UpdateMultiCallDeviceState(ActiveDeviceSerialKey, call);
        }

        private static readonly DeviceStatesList states = new DeviceStatesList(Sim.Provider);
        private static readonly SoftphonesList list = new SoftphonesList(Sim.Provider, states);
        private static readonly string key = Sim.Key(TestBases.Base7431);
        private readonly Phone phone = new Phone();

        public SoftphoneRoutingTests()
        {
            // Phones from earlier tests stay registered; clearing their keys unlinks them, so they
            // receive no more events.
            list.ForEach(p => p.ActiveDeviceSerialKey = "");
            states.Get(key).ResetStateToDefault();
            list.Register(phone);
            // Linked only after registering, so the new phone gets this base's events.
            phone.ActiveDeviceSerialKey = key;
        }

        /// <summary>The phone reports a call; a held call is reported active first, as a softphone does.</summary>
        private void Call(string uid, bool ringing = false, bool inCall = false, bool held = false, bool outgoing = false)
        {
            // A held call is reported in a call first and then held, so the state list sees it
            // change to held.
            if (held)
                phone.Report(new SoftphoneCallState(uid, phone) { InCall = true });
            phone.Report(new SoftphoneCallState(uid, phone) { Ringing = ringing, InCall = inCall, Held = held, Outgoing = outgoing });
        }

        /// <summary>Presses the buttons on the headset and gives what the phone got once it got <paramref name="count"/> events.</summary>
        private List<string> Press(int count, params string[] buttons)
        {
            foreach (var b in buttons)
                TestBases.Inject(TestBases.Base7431, b);
            // The WaitFor result is ignored; the 1 s sleep then catches any events beyond count,
            // so an exact comparison also proves nothing more was sent. With count 0 only the
            // sleep waits.
            Sim.WaitFor(() => { lock (phone.Got) return phone.Got.Count >= count; });
            Thread.Sleep(1000);
            lock (phone.Got) return phone.Got.ToList();
        }

        [Fact]
        public void HookOffAnswersTheRingingCallInEverySoftphoneOfThatBaseOnly()
        {
            var other = new Phone();
            var elsewhere = new Phone();
            list.Register(other);
            list.Register(elsewhere);
            other.ActiveDeviceSerialKey = key;
            elsewhere.ActiveDeviceSerialKey = Sim.Key(TestBases.Base7251);
            Call("a", inCall: true);
            Call("b", ringing: true);

            // Hook off answers the ringing call b, not the call a already in progress.
            Assert.Equal(new[] { "HookOff b" }, Press(1, "hookoff"));
            // The second phone on the same base gets the answer too, and the phone on base 7251
            // gets nothing.
            Assert.Contains("HookOff b", other.Got);
            Assert.Empty(elsewhere.Got);
        }

        [Fact]
        public void HookOnEndsTheActiveCallNotTheRingingOrHeldOne()
        {
            Call("h", inCall: true, held: true);
            Call("a", inCall: true);
            Call("r", ringing: true);

            // Hook on targets a, the active call, leaving the held call h and the ringing call r
            // alone.
            Assert.Equal(new[] { "HookOn a" }, Press(1, "hookon"));
        }

        [Fact]
        public void HookOnWithOnlyAHeldCallEndsItAndClearsTheHoldIndicator()
        {
            Call("h", inCall: true, held: true);
            // Before the press, the base shows only the hold indicator.
            Assert.True(Sim.BaseIs(TestBases.Base7431, "ring=0 hook=on mute=0 hold=1"));

            Assert.Equal(new[] { "HookOn h" }, Press(1, "hookon"));
            Assert.True(Sim.WaitFor(() => Sim.CallState(TestBases.Base7431).Contains("hold=0")));
            // Ending the held call also removes it from the base's call list.
            Assert.Empty(states.Get(key).ActiveCalls);
        }

        [Fact]
        public void WhileDiallingRejectAndHoldAreNotSentAndIgnoreGoesToTheRingingCall()
        {
            Call("d", inCall: true, outgoing: true);
            // With only the outgoing call, reject and hold send nothing; Press(0, …) simply waits
            // out its second.
            Assert.Empty(Press(0, "reject", "hold"));

            Call("r", ringing: true);
            Assert.Equal(new[] { "Ignore r" }, Press(1, "ignore"));
            // Ignoring the new ring leaves the dialled call d first among the active calls.
            Assert.Equal("d", states.Get(key).GetFirstActive().UID);
        }

        [Fact]
        public void RejectEndsTheRingingCallAndRingsTheNextOneWhenNoneIsActive()
        {
            Call("r1", ringing: true);
            Call("r2", ringing: true);

            // Of two ringing calls the later, r2, is rejected; r1 keeps the base ringing.
            Assert.Equal(new[] { "Reject r2" }, Press(1, "reject"));
            Assert.True(Sim.BaseIs(TestBases.Base7431, "ring=1"));
            Assert.Equal("r1", states.Get(key).GetFirstRinging().UID);
        }

        [Fact]
        public void SwapHoldsTheActiveCallAndResumesTheHeldOne()
        {
            Call("h", inCall: true, held: true);
            Call("a", inCall: true);

            // Swap sends hold for the active call before unhold for the held one; afterwards the
            // active calls are listed h then a.
            Assert.Equal(new[] { "Hold a", "Unhold h" }, Press(2, "swap"));
            Assert.Equal(new[] { "h", "a" }, states.Get(key).ActiveCalls.Select(c => c.UID));
        }

        [Fact]
        public void EndAndAcceptEndsTheActiveCallAndAnswersTheRingingOne()
        {
            Call("a", inCall: true);
            Call("r", ringing: true);

            // The active call is ended before the ringing one is answered.
            Assert.Equal(new[] { "HookOn a", "HookOff r" }, Press(2, "endaccept"));
        }
    }
}
