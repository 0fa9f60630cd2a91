/*
 * Exercises the calls the page makes on HostInterop against simulated base 7431, parsing the JSON
 * text each call returns. The static fields build one provider, device-state list, softphone list
 * and HostInterop for the whole class. Settings written by one test are therefore still there for
 * the next, so tests pick values relative to the current state and restore what they change in
 * finally blocks. The constructor and Dispose point UpdateChecker.UpdateServerUrl at a port where
 * nothing listens and then back, so every test runs with update checks failing.
 */
using System;
using System.Linq;
using DeviceDataProvider;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;
using SetupTool;
using SetupTool.Models;
using SetupTool.Providers;
using SetupTool.Softphones;
using SetupTool.Softphones.MS;
using SetupTool.Updates;
using Tests.DeviceDataProvider;
using Xunit;

namespace Tests.SetupTool
{
    /// <summary>The jobs the page calls on HostInterop, joined as Program joins it, on base 7431.</summary>
    public class HostInteropTests : IDisposable
    {
        /// <summary>
        /// A successful call returns "Success" encoded as a JSON string, so the expected text
        /// carries its own quotes.
        /// </summary>
        private const string Success = "\"Success\"";
        private static readonly HsDeviceDataProvider provider = TestProvider.Instance;
        private static readonly DeviceStatesList states = new DeviceStatesList(provider);
        private static readonly SoftphonesList softphones = new SoftphonesList(provider, states);
        private static readonly Skype4Business skype = new Skype4Business();
        /// <summary>
        /// The final empty lambda makes HostInterop's last argument do nothing in these tests.
        /// </summary>
        private static readonly HostInterop host = new HostInterop(provider, new LocalFWFilesProvider(), softphones, states, () => { });
        /// <summary>
        /// The serial key of base 7431; the first test checks that the device listed under it has
        /// TestBases.Base7431 as its serial number.
        /// </summary>
        private static readonly string key = TestProvider.Key(TestBases.Base7431);
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the URL that was in
        /// place before the constructor overwrites it, for Dispose to put back.
        /// </summary>
        private readonly string serverUrl = UpdateChecker.UpdateServerUrl;

        // Lync needs no running program: with no client it just stays disconnected.
        static HostInteropTests() => softphones.Register(skype);

        // No update server answers on port 1 of this machine.
        public HostInteropTests() => UpdateChecker.UpdateServerUrl = "http://127.0.0.1:1/";

        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so the real URL is
        /// back after every test.
        /// </summary>
        public void Dispose() => UpdateChecker.UpdateServerUrl = serverUrl;

        /// <summary>
        /// Parses fresh settings on each call, so a test sees what is stored after its own updates.
        /// </summary>
        private static JToken General() => JObject.Parse(host.GetSettings(key))["general"];

        [Fact]
        public void TheDevicesComeWithNoNewFirmwareWhenTheServerDoesNotAnswer()
        {
            // Refreshing while the URL points at the closed port leaves a failed check in the
            // cache for this base before the device list is read.
            Device base7431 = provider.GetDevice(key);
            UpdatesInfoCache.RefreshFirmwareUpdateInfo(base7431, true);

            // Single also fails the test if the base is missing or listed twice.
            var device = JArray.Parse(host.GetDevices()).Single(d => (string)d["serialKeyFP"] == key);

            Assert.Equal(TestBases.Base7431, (string)device["serialNumberFP"]);
            // With the check failed the key must be absent, not merely empty.
            Assert.Null(device["newFirmwareVersionFP"]);
            Assert.Equal("", (string)device["inCallState"]);
            Assert.Equal(VersionState.FailedToCheck, UpdatesInfoCache.GetFirmwareUpdateInfo(base7431.modelNameFP, key, base7431.firmwareVersionFP).State);
        }

        [Fact]
        public void SettingsSentAsThePageSendsThemAreReadBack()
        {
            // Choosing 4 when the volume is 3 and 3 otherwise makes the update a real change
            // whatever an earlier test left.
            int volume = (int)General()["ringerVolumeBase"] == 3 ? 4 : 3;

            // The body holds only the one field, as the page sends it; the reply carries the
            // settings as stored after the update.
            var sent = JObject.Parse(host.UpdateSettings(key, "{\"general\":{\"ringerVolumeBase\":" + volume + "}}"));

            Assert.Equal(volume, (int)sent["general"]["ringerVolumeBase"]);
            Assert.Equal(volume, (int)General()["ringerVolumeBase"]);
            // After a partial update, the full settings must still carry a non-empty
            // voicePromptLanguages list.
            Assert.NotEmpty(JObject.Parse(host.GetSettings(key))["voicePromptLanguages"]);
        }

        [Fact]
        public void ClearedRegistrationsAreGoneUntilTheHeadsetRegistersAgain()
        {
            Assert.Equal(Success, host.ClearRegistrations(key));
            Assert.Empty(JArray.Parse(host.GetRegistrations(key)));

            // The simulated base registers the headset again; WaitFor polls because the new
            // registration shows up asynchronously.
            TestBases.Inject(TestBases.Base7431, "register");
            Assert.True(TestProvider.WaitFor(() => JArray.Parse(host.GetRegistrations(key)).Count == 1));
        }

        [Fact]
        public void RestartRestartsTheBase()
        {
            // Only log text written after this point is searched, so a restart logged by an
            // earlier test cannot satisfy the check.
            int logged = TestBases.Log.Length;

            Assert.Equal(Success, host.Restart(key));
            Assert.True(TestProvider.WaitFor(() => TestBases.Log.Substring(logged).Contains(TestBases.Base7431 + " STATE restarts=")));
        }

        [Fact]
        public void FactoryResetRestoresTheDefaults()
        {
            // Turning autoAnswer on first means a false value afterwards can come only from the
            // reset.
            host.UpdateSettings(key, "{\"general\":{\"autoAnswer\":true}}");

            Assert.Equal(Success, host.FactoryReset(key));
            Assert.False((bool)General()["autoAnswer"]);
        }

        [Fact]
        public void ApplicationSettingsAreSavedAndEmptyValuesLeaveTheOldOnes()
        {
            var before = JObject.Parse(host.GetApplicationSettings());
            // Switching between Hour_12 and Hour_24 guarantees the saved interval differs from the
            // one read.
            string interval = (string)before["updatesCheckInterval"], changed = interval == "Hour_12" ? "Hour_24" : "Hour_12";
            try
            {
                // The empty applicationLanguage must leave the stored language as it was, which
                // the second assertion checks.
                Assert.Equal(Success, host.UpdateApplicationSettings("{\"updatesCheckInterval\":\"" + changed + "\",\"applicationLanguage\":\"\"}"));

                var after = JObject.Parse(host.GetApplicationSettings());
                Assert.Equal(changed, (string)after["updatesCheckInterval"]);
                Assert.Equal((string)before["applicationLanguage"], (string)after["applicationLanguage"]);
                // The registered Skype4Business softphone is listed with canBeDisabled false.
                Assert.False((bool)after["softphones"].Single(s => (string)s["name"] == skype.DisplayName)["canBeDisabled"]);
            }
            finally
            {
                // Only the interval needs restoring, because the empty language value changed
                // nothing.
                host.UpdateApplicationSettings(new JObject { ["updatesCheckInterval"] = interval }.ToString());
            }
        }

        [Fact]
        public void ASoftphoneIsDisabledAndEnabledByItsName()
        {
            // skype is static and shared, so its starting state is recorded and put back.
            bool enabled = skype.Enabled;
            try
            {
                // The softphone is addressed by its DisplayName, the same name the application
                // settings list under "name".
                Assert.Equal(Success, host.UpdateSoftphoneState(skype.DisplayName, !enabled));

                Assert.Equal(!enabled, skype.Enabled);
                Assert.Equal(!enabled, (bool)JObject.Parse(host.GetApplicationSettings())["softphones"].Single(s => (string)s["name"] == skype.DisplayName)["enabled"]);
            }
            finally
            {
                host.UpdateSoftphoneState(skype.DisplayName, enabled);
            }
            // Checked after finally so that later tests are known to see the original state.
            Assert.Equal(enabled, skype.Enabled);
        }

        [Fact]
        public void TheLicencesNameTheLibrariesUsed()
        {
            Assert.Contains("Newtonsoft.Json", host.GetThirdPartyLicenses());
        }

        [Fact]
        public void WriteLogWritesAtTheLevelThePageGives()
        {
            // With this layout the entry reads "Warn page says hello", the level name followed by
            // the text.
            var memory = new MemoryTarget { Layout = "${level} ${message}" };
            // Scoped to HostInterop's logger and open from Trace up, so whatever level the page
            // names is captured.
            var rule = new LoggingRule(typeof(HostInterop).FullName, LogLevel.Trace, memory);
            // Adding to the existing configuration keeps its other rules; assigning Configuration
            // makes the new rule take effect.
            var config = LogManager.Configuration ?? new LoggingConfiguration();
            config.LoggingRules.Add(rule);
            LogManager.Configuration = config;
            try
            {
                Assert.Equal(Success, host.WriteLog("Warn", "page says hello"));
                Assert.Contains("Warn page says hello", memory.Logs);
            }
            finally
            {
                // Removing the rule and reconfiguring loggers stops later logging from filling
                // this memory target.
                config.LoggingRules.Remove(rule);
                LogManager.ReconfigExistingLoggers();
            }
        }

        [Fact]
        public void AnUnknownSerialKeyComesBackAsAnErrorObject()
        {
            // A well-formed key that matches no device comes back as a JSON error object rather
            // than a thrown exception.
            var error = JObject.Parse(host.GetSettings("0000000000000000"));

            Assert.Equal("ERROR_DEVICE_NOT_FOUND", (string)error["errorType"]);
            Assert.False(string.IsNullOrEmpty((string)error["errorMessage"]));
        }
    }
}
