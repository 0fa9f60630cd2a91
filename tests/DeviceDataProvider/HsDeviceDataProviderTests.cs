/*
 * Checks HsDeviceDataProvider against the two bases, 7251 and 7431, that the TestBases device file
 * lists. The tests cover listing, device details, reading and writing settings, registrations,
 * factory reset and restart, the language and phone lists, and the inserted, removed and
 * config-message events. Every test uses the one provider from TestProvider.Instance, so a test
 * that changes a base either puts it back or asserts relative to what it read first. Effects that
 * reach a base asynchronously are awaited by polling, either the provider's own answers or the
 * text that TestBases.Log gains after an action.
 */
using System;
using System.IO;
using System.Linq;
using DeviceDataProvider;
using Xunit;

namespace Tests.DeviceDataProvider
{
    public class HsDeviceDataProviderTests
    {
        /// <summary>
        /// Shared with the other test classes. TestProvider explains that a second provider would
        /// not see the bases.
        /// </summary>
        private static readonly HsDeviceDataProvider Provider = TestProvider.Instance;
        /// <summary>
        /// The provider keys a base by the first 16 characters of its serial number, and these keys
        /// are built the same way so they can be compared with what it reports.
        /// </summary>
        private static readonly string Key7251 = TestBases.Base7251.Substring(0, 16);
        private static readonly string Key7431 = TestBases.Base7431.Substring(0, 16);

        /// <summary>
        /// Polls every 20 ms for at most 10 seconds, and fails the test if the condition is still
        /// false at the end.
        /// </summary>
        private static void WaitFor(Func<bool> condition) => Assert.True(TestProvider.WaitFor(condition));

        /// <summary>Asserts that the base logs "STATE what" after the action.</summary>
        private static void AssertBaseLogs(Action action, string serial, string what)
        {
            // Records the log length before the action so that only text written after it is
            // searched; a STATE line left by an earlier test cannot satisfy the wait.
            int logLength = TestBases.Log.Length;
            action();
            // The string "what" may be just a prefix such as "restarts=", so any value that
            // follows it matches.
            WaitFor(() => TestBases.Log.Substring(logLength).Contains(serial + " STATE " + what));
        }

        [Fact]
        public void GetDevicesLiteListsBothBases()
        {
            // Sorting makes the check independent of the order in which the provider enumerates
            // bases; the expected arrays assume the 7251 key sorts first.
            var devices = Provider.GetDevicesLite().OrderBy(d => d.serialKey).ToList();

            Assert.Equal(new[] { Key7251, Key7431 }, devices.Select(d => d.serialKey));
            Assert.Equal(new[] { TestBases.Base7251, TestBases.Base7431 }, devices.Select(d => d.serialNumber));
            Assert.Equal(new[] { "7251", "7431" }, devices.Select(d => d.modelName));
        }

        [Fact]
        public void GetDevicesListsBothBasesWithTheirFirmware()
        {
            // GetDevices returns the full records, whose fields end in FP, instead of the lite
            // ones; the same sort by key fixes their order.
            var devices = Provider.GetDevices().OrderBy(d => d.serialKeyFP).ToList();

            Assert.Equal(new[] { Key7251, Key7431 }, devices.Select(d => d.serialKeyFP));
            Assert.Equal(new[] { "7251", "7431" }, devices.Select(d => d.modelNameFP));
            // Both bases report the same firmware version, so one value is checked for all of
            // them.
            Assert.All(devices, d => Assert.Equal("1.2B", d.firmwareVersionFP));
        }

        [Fact]
        public void GetDeviceGivesFirmwareBatteryAndHeadset()
        {
            // The expected values below are the ones the 7251 base reports through the device
            // file; they change if that base's data changes.
            Device device = Provider.GetDevice(Key7251);

            Assert.Equal(TestBases.Base7251, device.serialNumberFP);
            Assert.Equal("2024-03-15 09:30", device.firmwareBuildDateFP);
            Assert.Equal("7251", device.modelNamePP);
            Assert.Equal("1.17", device.firmwareVersionPP);
            Assert.Equal("2023-11-02 14:05", device.firmwareBuildDatePP);
            Assert.Equal(BatteryLevel.Sixty, device.batteryLevel);
            Assert.False(device.batteryCharging);
            Assert.Equal(SmartReleaseHeadsetType.None, device.smartReleaseHeadset);
        }

        [Fact]
        public void GetSettingsReadsTheBaseSettings()
        {
            DeviceSettings settings = Provider.GetSettings(Key7251);

            Assert.Equal(1033, settings.AudioPrompt.VoicePromptLanguage);
            Assert.True(settings.General.ANC);
            Assert.Equal(PowerModeType.Normal, settings.General.PowerMode);
            // The 7251 base has no EHS phone name, which comes back as null rather than an empty
            // string.
            Assert.Null(settings.General.EHSSettings.PhoneName);
        }

        [Fact]
        public void UpdateSettingsChangesASetting()
        {
            // Reading the current value and writing its negation lets the test work whatever state
            // earlier tests left; .Value throws if the setting comes back null.
            bool autoAnswer = Provider.GetSettings(Key7251).General.AutoAnswer.Value;

            // Only AutoAnswer is filled in; every other section of the settings object is left
            // null.
            Provider.UpdateSettings(Key7251, new DeviceSettings { General = new GeneralSettings { AutoAnswer = !autoAnswer } });

            Assert.Equal(!autoAnswer, Provider.GetSettings(Key7251).General.AutoAnswer);
        }

        [Fact]
        public void UpdateSettingsSendsThePhoneChosenForEhs()
        {
            // UpdateSettings returns the settings it sent. The phone name has been turned into
            // that phone's slider position, "B" here, while reading the settings back still gives
            // the name.
            var sent = Provider.UpdateSettings(Key7431, new DeviceSettings { General = new GeneralSettings { EHSSettings = new EHSSettings { PhoneName = "Generic phone B" } } });

            Assert.Equal("B", sent.General.EHSSettings.SliderPosition);
            Assert.Equal("Generic phone B", Provider.GetSettings(Key7431).General.EHSSettings.PhoneName);
        }

        [Fact]
        public void UpdateSettingsRefusesAVoicePromptLanguageTheBaseLacks()
        {
            var e = Assert.Throws<DeviceDataProviderException>(() =>
                Provider.UpdateSettings(Key7251, new DeviceSettings { AudioPrompt = new AudioPromptSettings { VoicePromptLanguage = 0x0411 } }));

            // The failure comes back as a DeviceDataProviderException, and its ApiErrorType
            // carries the specific error.
            Assert.Equal(ErrorType.ERROR_VP_LCID_NOT_FOUND, e.ApiErrorType);
        }

        [Fact]
        public void GetRegistrationsListsTheHeadsetOfTheBase()
        {
            // Assert.Single fails unless exactly one registration is listed, and returns that one.
            Registration registration = Assert.Single(Provider.GetRegistrations(Key7431));

            Assert.Equal("7431", registration.modelNamePP);
            // An IPUI is "03" followed by four hyphen-separated upper-case hex bytes, for example
            // 03-1A-2B-3C-4D.
            Assert.Matches("^03(-[0-9A-F]{2}){4}$", registration.IPUI);
            Assert.True(registration.isConnected);
        }

        [Fact]
        public void ClearRegistrationsEmptiesTheList()
        {
            Provider.ClearRegistrations(Key7431);
            Assert.Empty(Provider.GetRegistrations(Key7431));

            // Registering a headset again puts the base back as other tests expect it. The
            // registration arrives asynchronously, so the test polls until it is listed.
            TestBases.Inject(TestBases.Base7431, "register");
            WaitFor(() => Provider.GetRegistrations(Key7431).Count == 1);
        }

        [Fact]
        public void FactoryResetRestoresTheDefaults()
        {
            // AutoAnswer is set to true first, so the reset must visibly change it back to false.
            Provider.UpdateSettings(Key7431, new DeviceSettings { General = new GeneralSettings { AutoAnswer = true } });

            Provider.FactoryReset(Key7431);

            Assert.False(Provider.GetSettings(Key7431).General.AutoAnswer);
        }

        [Fact]
        public void RestartRestartsTheBase()
        {
            AssertBaseLogs(() => Provider.Restart(Key7431), TestBases.Base7431, "restarts=");
        }

        [Fact]
        public void InformHsSetupToolStartedTellsTheBase()
        {
            AssertBaseLogs(() => Provider.InformHsSetupToolStarted(Key7251), TestBases.Base7251, "tool_started=1");
        }

        [Fact]
        public void GetVoicePromptLanguagesGivesTheLanguagesOfTheBase()
        {
            // Called only for its effect, and its result is unused. The test relies on reading the
            // settings before asking for the language list.
            Provider.GetSettings(Key7431);

            // Assert.Equal on sequences also checks the order of the languages.
            Assert.Equal(new[] { 0x0409, 0x0407, 0x040C, 0x0406, 0x0C0A }, Provider.GetVoicePromptLanguages(Key7431));
        }

        [Fact]
        public void GetPhoneNamesListsThePhonesOfTheEhsSettings()
        {
            var names = Provider.GetPhoneNames();

            // The first entry is "-". The remaining names are compared after sorting, so the order
            // in which phone files are read does not matter.
            Assert.Equal("-", names[0]);
            Assert.Equal(new[] { "Desk phone 100", "Generic phone A", "Generic phone B" }, names.Skip(1).OrderBy(n => n));
        }

        [Fact]
        public void UnplugAndPlugRaiseRemovedAndInserted()
        {
            // The original file text is kept so that the finally block can restore it even when an
            // assert fails.
            string devices = File.ReadAllText(TestBases.File), removed = null, inserted = null;
            // The handlers are kept in variables so they can be unsubscribed afterwards; each one
            // records the key of the latest event.
            UsbDeviceEventHandler onRemoved = (s, e) => removed = e.serialKey, onInserted = (s, e) => inserted = e.serialKey;
            Provider.OnDeviceRemoved += onRemoved;
            Provider.OnDeviceInserted += onInserted;
            try
            {
                // Removing the 7251 line from the device file unplugs that base. The text must
                // match the line exactly, or Replace changes nothing and the wait times out.
                File.WriteAllText(TestBases.File, devices.Replace(TestBases.Base7251 + " 0D9A 0178 Headset Base 7251\n", ""));
                WaitFor(() => removed == Key7251);
                // Once the base is removed, the provider no longer knows its key.
                var e = Assert.Throws<DeviceDataProviderException>(() => Provider.GetDevice(Key7251));
                Assert.Equal(ErrorType.ERROR_DEVICE_NOT_FOUND, e.ApiErrorType);

                // Writing the original text back plugs the base in again.
                File.WriteAllText(TestBases.File, devices);
                WaitFor(() => inserted == Key7251);
                Assert.Equal(TestBases.Base7251, Provider.GetDevice(Key7251).serialNumberFP);
            }
            finally
            {
                // Restoring the file and the handlers leaves the shared provider as the other
                // tests expect it.
                File.WriteAllText(TestBases.File, devices);
                Provider.OnDeviceRemoved -= onRemoved;
                Provider.OnDeviceInserted -= onInserted;
            }
        }

        [Fact]
        public void UnplugOfABaseWithTwoInterfacesRaisesRemovedForEach()
        {
            // This is the exact line that describes the 7251 base in the device file.
            string devices = File.ReadAllText(TestBases.File), line = TestBases.Base7251 + " 0D9A 0178 Headset Base 7251\n";
            int removed = 0;
            bool inserted = false;
            // The removed handler counts removals of 7251 only, while the inserted handler just
            // notes that 7251 came back.
            UsbDeviceEventHandler onRemoved = (s, e) => removed += e.serialKey == Key7251 ? 1 : 0, onInserted = (s, e) => inserted |= e.serialKey == Key7251;
            Provider.OnDeviceRemoved += onRemoved;
            Provider.OnDeviceInserted += onInserted;
            try
            {
                // Appending a second copy of the line gives the 7251 base two entries.
                File.WriteAllText(TestBases.File, devices + line);
                // The pause gives the doubled file time to be seen before it changes again.
                System.Threading.Thread.Sleep(1000);
                // The replacement is applied to the original text, which holds the line once, so
                // the new file has no 7251 entry at all and both entries disappear together.
                File.WriteAllText(TestBases.File, devices.Replace(line, ""));
                // One removed event is expected for each of the two entries.
                WaitFor(() => removed == 2);
            }
            finally
            {
                File.WriteAllText(TestBases.File, devices);
                // Waiting for the base to come back means later tests find it again.
                WaitFor(() => inserted);
                Provider.OnDeviceRemoved -= onRemoved;
                Provider.OnDeviceInserted -= onInserted;
            }
        }

        [Fact]
        public void ASettingChangedOnTheBaseRaisesOnConfigMessage()
        {
            ConfigMessageArgs message = null;
            // Events from other bases leave the captured message unchanged.
            ConfigMessageHandler handler = (s, e) => message = e.serialKey == Key7251 ? e : message;
            Provider.OnConfigMessage += handler;
            try
            {
                // The base reports a change of its AUTO_ANSWER setting to 1.
                TestBases.Inject(TestBases.Base7251, "setting AUTO_ANSWER 1");

                WaitFor(() => message != null);
                Assert.Equal(Key7251, message.serialKey);
                Assert.Equal(ConfigMessageType.ConfigSettingChanged, message.hsMessage);
            }
            finally
            {
                Provider.OnConfigMessage -= handler;
            }
        }

        [Fact]
        public void AnUnknownSerialKeyIsNotFound()
        {
            // A key that no listed base has is reported as not found.
            var e = Assert.Throws<DeviceDataProviderException>(() => Provider.GetSettings("0000000000000000"));

            Assert.Equal(ErrorType.ERROR_DEVICE_NOT_FOUND, e.ApiErrorType);
        }
    }
}
