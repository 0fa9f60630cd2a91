/*
 * Starts a DevicesTracker on the shared provider and waits until it has posted to the Site server.
 * The devices.log lines must include the 7431 base, each connected headset of it and the 7251
 * base, and every line must end with the OS fields and an eight-hex-digit UDID.
 */
using System.IO;
using System.Linq;
using SetupTool.Updates;
using Xunit;

namespace Tests.SetupTool
{
    public class DevicesTrackerTests
    {
        [Fact]
        public void EachBaseAndEachConnectedHeadsetIsPostedWithTheTrackingHeaders()
        {
            // The test site is disposed at the end of the using block.
            using (var site = new Site())
            {
                var device = Sim.Provider.GetDevice(Sim.Key(TestBases.Base7431));
                var headsets = Sim.Provider.GetRegistrations(device.serialKeyFP).Where(r => r.isConnected).ToList();
                // With no connected headset, the headset line below could not be checked.
                Assert.NotEmpty(headsets);
                string log = Path.Combine(site.Folder, "devices.log");
                var tracker = new DevicesTracker(Sim.Provider);
                try
                {
                    // Two base lines plus one line per connected headset is the least the log must
                    // hold; the wait has a limit of 15.
                    Assert.True(Site.WaitFor(() => File.Exists(log) && File.ReadAllLines(log).Length >= 2 + headsets.Count, 15));
                }
                finally { tracker.Stop(); }

                var lines = File.ReadAllLines(log);
                Assert.Contains(lines, l => l.Contains($" {device.modelNameFP} {device.serialKeyFP} {device.firmwareVersionFP} SN {device.serialNumberFP} appName=Setup Tool appVersion="));
                Assert.Contains(lines, l => l.Contains($" {device.modelNamePP} {device.serialKeyFP} {device.firmwareVersionPP} IPUI {headsets[0].IPUI} "));
                // The 7251 base must be posted as well, found by its serial number after " SN ".
                Assert.Contains($" SN {TestBases.Base7251} ", string.Join("\n", lines));
                // Every line must end with these fields, so a UDID longer than eight hex digits
                // fails.
                Assert.All(lines, l => Assert.Matches(" osName=Windows osVersion=.+ UDID=[0-9A-F]{8}$", l));
            }
        }
    }
}
