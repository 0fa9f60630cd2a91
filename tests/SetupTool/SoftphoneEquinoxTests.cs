using System;
using System.Collections.Generic;
using System.Linq;
using DeviceDataProvider;
using EquinoxSoftphone;
using SetupTool;
using SetupTool.CallControl;
using SetupTool.Softphones;
using SetupTool.Softphones.Galdevia;
using Tests.DeviceDataProvider;
using Xunit;

namespace Tests.SetupTool
{
    /// <summary>The process's one device data provider over the simulated bases, and what the bases logged.</summary>
    internal static class Sim
    {
        public static readonly HsDeviceDataProvider Provider = TestProvider.Instance;

        /// <summary>
        /// Sim forwards to TestProvider, so every test class shares one provider and one set of
        /// simulated bases.
        /// </summary>
        public static string Key(string serial) => TestProvider.Key(serial);

        public static bool WaitFor(Func<bool> done) => TestProvider.WaitFor(done);

        /// <summary>The call-control state the base logged last, e.g. "ring=1 hook=on mute=0 hold=0 ...".</summary>
        public static string CallState(string serial) =>
            TestBases.Log.Split('\n').LastOrDefault(l => l.StartsWith(serial + " STATE ring="))?.Substring(serial.Length + 7) ?? "";

        /// <summary>
        /// A prefix match on the newest state, so "ring=0 hook=on" matches "ring=0 hook=on mute=0
        /// hold=0".
        /// </summary>
        public static bool BaseIs(string serial, string calls) => WaitFor(() => CallState(serial).StartsWith(calls));
    }

    /// <summary>SetupTool with Equinox enabled, the softphone stand-in on the pipe using base 7251 as its audio device.</summary>
    public class SoftphoneEquinoxTests : IClassFixture<SoftphoneEquinoxTests.Disabling>
    {
        /// <summary>Disables Equinox after the class's tests, so its connection thread ends before the process does.</summary>
        public class Disabling : IDisposable
        {
            /// <summary>
            /// Goes through the outer class's static host, the same call the page uses to disable a
            /// softphone.
            /// </summary>
            public void Dispose() => host.UpdateSoftphoneState(GaldeviaEquinox.SoftphoneDisplayName, false);
        }

        private static readonly List<string> said = new List<string>();
        private static readonly Softphone phone = new Softphone("Headset Base 7251", s => { lock (said) said.Add(s); });
        private static readonly DeviceStatesList states = new DeviceStatesList(Sim.Provider);
        private static readonly SoftphonesList list = new SoftphonesList(Sim.Provider, states);
        /// <summary>
        /// Named arguments pass the shared lists; the other constructor parameters keep their
        /// defaults.
        /// </summary>
        private static readonly HostInterop host = new HostInterop(Sim.Provider, softphonesList: list, deviceStatesList: states);
        private static readonly GaldeviaEquinox equinox = new GaldeviaEquinox(Sim.Provider);
        private static readonly string key = Sim.Key(TestBases.Base7251);

        static SoftphoneEquinoxTests()
        {
            phone.Start();
            list.Register(equinox);
        }

        /// <summary>
        /// Substring match over every line since Connect last cleared the list.
        /// </summary>
        private static bool Said(string text) => Sim.WaitFor(() => { lock (said) return said.Any(s => s.Contains(text)); });

        private static bool BaseIs(string calls) => Sim.BaseIs(TestBases.Base7251, calls);

        private static void Connect()
        {
            // Restores the audio device first, undoing tests that moved or cleared it.
            phone.AudioDevice = "Headset Base 7251";
            host.UpdateSoftphoneState(GaldeviaEquinox.SoftphoneDisplayName, true);
            // Connected alone is not enough: Equinox must also have matched the audio device name
            // to base 7251's key.
            Assert.True(Sim.WaitFor(() => equinox.Connected && equinox.ActiveDeviceSerialKey == key));
            // Clearing after connecting makes Said look only at lines caused by the test's own
            // steps.
            lock (said) said.Clear();
        }

        /// <summary>An incoming call in the softphone, ringing at the base.</summary>
        private static void Ring()
        {
            Connect();
            phone.Command("call 200");
            Assert.True(BaseIs("ring=1"));
        }

        [Fact]
        public void EnablingEquinoxConnectsIt()
        {
            // Disabling first makes the Connected check mean something even when an earlier test
            // left Equinox enabled.
            host.UpdateSoftphoneState(GaldeviaEquinox.SoftphoneDisplayName, false);
            Assert.False(equinox.Connected);

            Connect();
        }

        [Fact]
        public void AnIncomingCallRingsTheBaseAndShowsRinging()
        {
            Ring();
            // The text the page shows for the base while the call rings.
            Assert.Equal("Ringing", DeviceStatePresenter.StateToString(states.Get(key)));
            phone.Command("end");
        }

        [Fact]
        public void HookOffOnTheHeadsetAnswersTheCallInTheSoftphone()
        {
            Ring();
            TestBases.Inject(TestBases.Base7251, "hookoff");

            Assert.True(Said("answered by headset (established)"));
            // Answering stops the ring and takes the hook off.
            Assert.True(BaseIs("ring=0 hook=off"));
            Assert.Equal("In a Call", DeviceStatePresenter.StateToString(states.Get(key)));
            phone.Command("end");
        }

        [Fact]
        public void MuteHoldResumeAndHookOnActOnTheCall()
        {
            Ring();
            TestBases.Inject(TestBases.Base7251, "hookoff");
            Assert.True(BaseIs("ring=0 hook=off"));

            TestBases.Inject(TestBases.Base7251, "muteon");
            Assert.True(Said("muted by headset"));
            // Mute in a call shows mute=1 while hold stays 0.
            Assert.True(BaseIs("ring=0 hook=off mute=1 hold=0"));

            TestBases.Inject(TestBases.Base7251, "hold");
            Assert.True(Said("held by headset (held, muted)"));
            // While held, the base shows hook on with mute and hold reversed, although the
            // softphone still reports the call muted.
            Assert.True(BaseIs("ring=0 hook=on mute=0 hold=1"));

            TestBases.Inject(TestBases.Base7251, "resume");
            Assert.True(Said("resumed by headset (established, muted)"));
            // Resuming brings back hook off and mute=1, matching the still-muted call.
            Assert.True(BaseIs("ring=0 hook=off mute=1 hold=0"));

            TestBases.Inject(TestBases.Base7251, "hookon");
            Assert.True(Said("ended by headset"));
            Assert.True(BaseIs("ring=0 hook=on mute=0 hold=0"));
        }

        [Fact]
        public void EndingTheCallInTheSoftphoneClearsTheBase()
        {
            Ring();
            phone.Command("end");
            Assert.True(BaseIs("ring=0 hook=on"));

            // The second call is answered from the softphone side, not the headset.
            phone.Command("call 201");
            phone.Command("answer");
            Assert.True(BaseIs("ring=0 hook=off"));
            phone.Command("end");
            Assert.True(BaseIs("ring=0 hook=on mute=0 hold=0"));
            // With no call left the state text is empty.
            Assert.Equal("", DeviceStatePresenter.StateToString(states.Get(key)));
        }

        [Fact]
        public void ChoosingAnotherAudioDeviceMovesTheCallToItsBase()
        {
            Ring();
            // Clears base 7431's state so that calls left there by other test classes do not hide
            // the ring.
            states.Get(Sim.Key(TestBases.Base7431)).ResetStateToDefault();
            phone.AudioDevice = "Headset Base 7431";
            Assert.True(Sim.BaseIs(TestBases.Base7431, "ring=1"));
            // Moving the audio device also clears the call from the base it left.
            Assert.True(BaseIs("ring=0 hook=on"));

            phone.AudioDevice = "Headset Base 7251";
            Assert.True(BaseIs("ring=1"));
            phone.Command("end");
        }

        [Fact]
        public void LosingTheAudioDeviceClearsTheCallFromItsBase()
        {
            Ring();
            phone.AudioDevice = "";
            // An empty audio device name leaves Equinox with no base, shown as an empty key.
            Assert.True(Sim.WaitFor(() => equinox.ActiveDeviceSerialKey == ""));
            Assert.True(BaseIs("ring=0 hook=on"));
            Assert.Equal("", DeviceStatePresenter.StateToString(states.Get(key)));

            // Reconnects so the ringing call can be ended and the next test starts connected.
            Connect();
            phone.Command("end");
        }
    }
}
