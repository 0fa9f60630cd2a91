/*
 * Checks TestDeviceDataProvider, the in-memory device source used when SetupTool runs with -test.
 * The tests cover its fixed TestDevices list served through HostInterop and settings updates that
 * keep unset fields. They also cover unplugging and plugging with their events, smart-release
 * toggling, the main window's system menu reaching that toggle, and a firmware update stepping
 * through its states. Each test gets its own provider object, because xUnit creates a new class
 * instance per test.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DeviceDataProvider;
using Newtonsoft.Json.Linq;
using SetupTool;
using Xunit;

namespace Tests.SetupTool
{
    /// <summary>SetupTool started with -test: the jobs of TestDeviceDataProvider as the window and its system menu use them.</summary>
    public class TestDeviceDataProviderTests
    {
        private readonly TestDeviceDataProvider provider = new TestDeviceDataProvider();

        [Fact]
        public void TheTestDevicesAreListedWithTheirSettings()
        {
            var host = new HostInterop(provider);
            var devices = JArray.Parse(host.GetDevices());

            Assert.Equal(provider.TestDevices.Select(d => d.serialKeyFP), devices.Select(d => (string)d["serialKeyFP"]));
            // The first test device starts with a base ringer volume of 5.
            Assert.Equal(5, (int)JObject.Parse(host.GetSettings(provider.TestDevices[0].serialKeyFP))["general"]["ringerVolumeBase"]);
        }

        [Fact]
        public void SavedSettingsReadBackAndLeaveTheOthers()
        {
            string key = provider.TestDevices[1].serialKeyFP;
            // Only RingerVolumeBase is set in the sent settings.
            provider.UpdateSettings(key, new DeviceSettings { General = new GeneralSettings { RingerVolumeBase = 2 } });

            var general = provider.GetSettings(key).General;
            Assert.Equal(2, general.RingerVolumeBase);
            // AutoMute, absent from the update, keeps its stored value of true.
            Assert.Equal(true, general.AutoMute);
        }

        [Fact]
        public void UnplugAndPlugChangeTheListAndRaiseTheDeviceEvents()
        {
            string key = provider.TestDevices[2].serialKeyFP;
            var events = new List<string>();
            provider.OnDeviceRemoved += (s, e) => events.Add("removed " + e.serialKey);
            provider.OnDeviceInserted += (s, e) => events.Add("inserted " + e.serialKey);

            provider.UnplugDevice(key);
            Assert.False(provider.IsDevicePluggedIn(key));
            Assert.DoesNotContain(provider.GetDevicesLite(), d => d.serialKey == key);
            // An unplugged device is treated as unknown, with ERROR_DEVICE_NOT_FOUND as the error
            // type.
            var error = Assert.Throws<DeviceDataProviderException>(() => provider.GetSettings(key));
            Assert.Equal(ErrorType.ERROR_DEVICE_NOT_FOUND, error.ApiErrorType);

            provider.PlugInDevice(key);
            Assert.Contains(provider.GetDevicesLite(), d => d.serialKey == key);
            // Each event fires once, removal before insertion.
            Assert.Equal(new[] { "removed " + key, "inserted " + key }, events);
        }

        [Fact]
        public void ToggleSmartReleaseSwapsMonoAndStereoAndReportsIt()
        {
            string key = provider.TestDevices[1].serialKeyFP;
            ConfigMessageType? message = null;
            provider.OnConfigMessage += (s, e) => message = e.hsMessage;

            // Device 1 starts in smart-release mode.
            Assert.True(provider.IsSmartRelease(key));
            provider.ToggleSR(key);

            // Toggling switches it to Stereo and raises a SmartReleaseStatus config message;
            // device 0 is checked as not being in smart-release mode.
            Assert.Equal(SmartReleaseHeadsetType.Stereo, provider.GetDevice(key).smartReleaseHeadset);
            Assert.Equal(ConfigMessageType.SmartReleaseStatus, message);
            Assert.False(provider.IsSmartRelease(provider.TestDevices[0].serialKeyFP));
        }

        /// <summary>The main window, to which a system-menu command is sent as WM_SYSCOMMAND.</summary>
        private class Window : Main
        {
            public Window(HostInterop host) : base(host, "embed://Embed/index.html") { }

            public void SystemCommand(int id)
            {
                // The command id goes in wParam; reading Handle creates the window handle if it
                // does not exist yet.
                var message = Message.Create(Handle, 0x0112, (System.IntPtr)id, System.IntPtr.Zero);
                // Calling the protected WndProc directly handles the message without a message
                // loop.
                WndProc(ref message);
            }
        }

        [Fact]
        public void TheSystemMenuTogglesSmartReleaseOfATestDevice()
        {
            using (var window = new Window(new HostInterop(provider)))
                window.SystemCommand(3 + provider.TestDevices.Count + 2);

            Assert.Equal(SmartReleaseHeadsetType.Stereo, provider.GetDevice(provider.TestDevices[1].serialKeyFP).smartReleaseHeadset);
        }

        [Fact]
        public void AFirmwareUpdateRunsThroughItsStagesToTheEnd()
        {
            string key = provider.TestDevices[0].serialKeyFP;
            var removed = new List<string>();
            provider.OnDeviceRemoved += (s, e) => removed.Add(e.serialKey);
            var states = new List<FirmwareUpdateState?>();

            // Starts an update of device 0 from the file named "7113.bin".
            provider.StartFirmwareUpdate(key, "7113.bin");
            var watch = Stopwatch.StartNew();
            FirmwareUpdateStatus status;
            do
            {
                // Polls every 200 ms for up to 40 s, recording a state only when it differs from
                // the last one recorded.
                Thread.Sleep(200);
                status = provider.GetFirmwareUpdateStatus(key);
                // The list starts empty, so LastOrDefault gives null and the first polled state is
                // always recorded.
                if (states.LastOrDefault() != status.state)
                    states.Add(status.state);
            }
            while (status.state != FirmwareUpdateState.UpToDate && watch.Elapsed.TotalSeconds < 40);

            Assert.Equal(100, status.percent);
            // Every stage appears once and in this order, ending at 100 percent.
            Assert.Equal(new FirmwareUpdateState?[] { FirmwareUpdateState.Unknown, FirmwareUpdateState.Checking, FirmwareUpdateState.UpdatePending, FirmwareUpdateState.Writing,
                FirmwareUpdateState.Verifying, FirmwareUpdateState.Erasing, FirmwareUpdateState.DeviceRestarting, FirmwareUpdateState.UpToDate }, states);
            // The device is removed once while it restarts and is plugged in again by the end.
            Assert.Equal(new[] { key }, removed);
            Assert.True(provider.IsDevicePluggedIn(key));
        }
    }
}
