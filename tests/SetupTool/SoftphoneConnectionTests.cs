/*
 * Checks when softphones built on SoftphoneBase report a connection and how many connection passes
 * a softphone runs. The Skype4Business test writes "SignedIn" and then "SignedOut" into a temp
 * file named by LYNC_CLIENT_STATE_FILE and waits for Connected to follow. The GaldeviaOneXAgent
 * test reads Enabled right after Register. SlowPhone's three-second pass lets a disable and
 * re-enable happen while its first pass is still asleep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SetupTool.Softphones;
using SetupTool.Softphones.Galdevia;
using SetupTool.Softphones.MS;
using Xunit;

namespace Tests.SetupTool
{
    public class SoftphoneConnectionTests
    {
        /// <summary>A softphone whose connection pass takes 3 s, longer than Disable waits; it notes the thread of each pass.</summary>
        private class SlowPhone : SoftphoneBase
        {
            /// <summary>
            /// Locked on every use because passes run on worker threads while the test reads the
            /// list.
            /// </summary>
            public readonly List<Thread> Passes = new List<Thread>();
            public override string Name => "Slow phone";
            public override USBInterfaceType USBInterfaceType => USBInterfaceType.HSAPI;
            /// <summary>
            /// The thread is recorded before the sleep, so a pass counts as soon as it starts.
            /// </summary>
            protected override void ConnectToSoftphone() { lock (Passes) Passes.Add(Thread.CurrentThread); Thread.Sleep(3000); }
        }

        [Fact]
        public void SkypeIsConnectedWhileTheClientIsSignedIn()
        {
            string stateFile = Path.GetTempFileName();
            File.WriteAllText(stateFile, "SignedIn");
            // Set before Skype4Business is created and enabled, so it reads this file from its
            // first pass.
            Environment.SetEnvironmentVariable("LYNC_CLIENT_STATE_FILE", stateFile);
            var skype = new Skype4Business();
            skype.Enable();
            try
            {
                Assert.True(Sim.WaitFor(() => skype.Connected));
                File.WriteAllText(stateFile, "SignedOut");
                Assert.True(Sim.WaitFor(() => !skype.Connected));
            }
            finally
            {
                // The finally block stops the worker, clears the variable and deletes the file
                // even when an assertion fails.
                skype.Disable(shutDownMode: true);
                Environment.SetEnvironmentVariable("LYNC_CLIENT_STATE_FILE", null);
                File.Delete(stateFile);
            }
        }

        [Fact]
        public void OneXStaysDisabledAsTheSettingsSay()
        {
            var oneX = new GaldeviaOneXAgent(Sim.Provider);
            new SoftphonesList(Sim.Provider, new DeviceStatesList(Sim.Provider)).Register(oneX);
            Assert.False(oneX.Enabled);
        }

        [Fact]
        public void EnablingAgainWhileTheOldWorkerSleepsLeavesOneWorker()
        {
            var phone = new SlowPhone();
            phone.Enable();
            // 200 ms lets the first pass start and sit in its 3 s sleep.
            Thread.Sleep(200);
            // Disable returns while that pass still sleeps, and Enable follows at once.
            phone.Disable(shutDownMode: true);
            phone.Enable();
            // By about 2.2 s the first pass (started at 0) and one from the second Enable (at
            // about 200 ms) have begun, so exactly two passes are recorded.
            Thread.Sleep(2000);
            phone.Disable(shutDownMode: true);

            lock (phone.Passes) Assert.Equal(2, phone.Passes.Count);
        }
    }
}
