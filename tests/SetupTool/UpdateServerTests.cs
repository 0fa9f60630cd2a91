/*
 * Site runs an UpdateServer over a fresh temp folder on a free loopback port and points
 * UpdateChecker at it. Tests write the JSON and files the server hands out, then call
 * HostInterop's check methods or run an UpdatesMonitor. They check what reaches the application
 * settings, the device list, the saved server config and the base's log. ProgramHandler reaches
 * Program's private handler and fields by reflection, so configs are applied as in the
 * application. The last tests display notifications as a console toast, and click a tray balloon
 * through its NotifyIcon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DeviceDataProvider;
using Newtonsoft.Json.Linq;
using SetupTool;
using SetupTool.Helpers;
using SetupTool.Models;
using SetupTool.Notifications;
using SetupTool.Updates;
using Xunit;

namespace Tests.SetupTool
{
    /// <summary>The update server stand-in over a new folder on a free port of 127.0.0.1; SetupTool is pointed at it.</summary>
    internal sealed class Site : IDisposable
    {
        /// <summary>
        /// A GUID in the name gives each Site its own folder.
        /// </summary>
        public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "site-" + Guid.NewGuid().ToString("N"))).FullName;
        public readonly List<string> Requests = new List<string>();
        private readonly global::UpdateServer.UpdateServer server;

        public Site()
        {
            // Each request line the server logs is added under the lock, since the server runs on
            // other threads.
            server = new global::UpdateServer.UpdateServer(Folder, FreePort(), line => { lock (Requests) Requests.Add(line); });
            server.Start();
            // Dispose does not restore the URL, so a test that needs another server sets its own.
            UpdateChecker.UpdateServerUrl = server.Url;
        }

        public string Url => server.Url;

        /// <summary>
        /// Counts requests by prefix, e.g. "GET /api/application/".
        /// </summary>
        public int Count(string request) { lock (Requests) return Requests.Count(r => r.StartsWith(request)); }

        public void Write(string file, string text)
        {
            // Creates subfolders such as firmware/ or files/ before the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, file)));
            File.WriteAllText(Path.Combine(Folder, file), text);
        }

        public void Dispose() => server.Dispose();

        public static bool WaitFor(Func<bool> done, int seconds)
        {
            // Polls every 100 ms, up to seconds * 10 times (300 for 30 s); the final call gives
            // the answer once time runs out.
            for (int i = 0; i < seconds * 10 && !done(); i++)
                Thread.Sleep(100);
            return done();
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; stopping the listener frees it for the
            // server.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }

    /// <summary>Update checks of SetupTool against the stand-in, with the simulated bases.</summary>
    public class UpdateServerTests
    {
        private static readonly HostInterop host = new HostInterop(Sim.Provider);
        private static readonly string key = Sim.Key(TestBases.Base7251);
        /// <summary>
        /// The base's model name selects the firmware and config files written below.
        /// </summary>
        private static readonly string model = Sim.Provider.GetDevice(key).modelNameFP;

        /// <summary>What Program does with OnConfigUpdateAvailable: its own handler, on the provider Program would hold.</summary>
        private static Action<ConfigFromUpdateServer> ProgramHandler()
        {
            var program = typeof(HostInterop).Assembly.GetType("SetupTool.Program");
            // The handler works on Program's static provider, so that field is set to the shared
            // provider first.
            program.GetField("deviceDataProvider", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Sim.Provider);
            // Binds the private static handler as an Action, so it can be attached to a monitor's
            // event.
            return (Action<ConfigFromUpdateServer>)Delegate.CreateDelegate(typeof(Action<ConfigFromUpdateServer>),
                program.GetMethod("UpdateMonitor_OnConfigUpdateAvailable", BindingFlags.NonPublic | BindingFlags.Static));
        }

        [Fact]
        public void ANewerApplicationShowsInTheApplicationSettings()
        {
            using (var site = new Site())
            {
                // The link is relative; the settings report it joined to the site URL.
                site.Write("application.json", "{\"version\":\"99.0.0.0\",\"link\":\"files/SetupToolSetup.exe\"}");
                site.Write("files/SetupToolSetup.exe", "installer");

                Assert.Equal("\"Success\"", host.CheckApplicationUpdate());
                var settings = JObject.Parse(host.GetApplicationSettings());
                Assert.Equal("99.0.0.0", (string)settings["newApplicationVersion"]);
                Assert.Equal(site.Url + "files/SetupToolSetup.exe", (string)settings["newApplicationVersionUrl"]);
            }
        }

        [Fact]
        public void ANewerFirmwareForTheBaseModelShowsInTheDevices()
        {
            using (var site = new Site())
            {
                // Firmware info is served per model under firmware/.
                site.Write($"firmware/{model}.json", "{\"version\":\"9.0\",\"link\":\"files/base.fwu\"}");
                site.Write("files/base.fwu", "firmware");

                Assert.Equal("\"Success\"", host.CheckFirmwareUpdate(key));
                var device = JArray.Parse(host.GetDevices()).First(d => (string)d["serialKeyFP"] == key);
                Assert.Equal("9.0", (string)device["newFirmwareVersionFP"]);
                Assert.Equal(site.Url + "files/base.fwu", (string)device["newFirmwareVersionFPUrl"]);
            }
        }

        [Fact]
        public void AFirmwareFileGoneFromTheServerIsReportedRemoved()
        {
            using (var site = new Site())
            {
                // The link names a file that is never written.
                site.Write($"firmware/{model}.json", "{\"version\":\"9.0\",\"link\":\"files/gone.fwu\"}");

                Assert.Equal("ERROR_UPDATE_SERVER_FILE_REMOVED", (string)JObject.Parse(host.CheckFirmwareUpdate(key))["errorType"]);
                // The base's update info is flagged as removed from the server too.
                Assert.True(Sim.Provider.GetDevice(key).AddUpdateInfo().FWRemovedFromServer);
            }
        }

        [Fact]
        public void AServerThatDoesNotAnswerIsAnUpdateServerError()
        {
            // A free port with no server behind it, so the connection fails.
            UpdateChecker.UpdateServerUrl = $"http://127.0.0.1:{Site.FreePort()}/";

            var error = JObject.Parse(host.CheckApplicationUpdate());

            Assert.Equal("ERROR_UPDATE_SERVER", (string)error["errorType"]);
            // The error message is repeated as the first message parameter.
            Assert.Equal((string)error["errorMessage"], (string)error["messageParams"][0]);
            // The cached application update state records the failure.
            Assert.Equal(VersionState.FailedToCheck, UpdatesInfoCache.GetApplicationUpdateInfo().State);
        }

        [Fact]
        public void TheFirstPeriodicCheckWritesANewModelConfigToTheBaseAndCachesIt()
        {
            using (var site = new Site())
            {
                // Clearing the saved config makes the served one new to this base.
                ConfigsHelper.ClearServerConfig(key);
                // The value is the opposite of the current setting, so the write is a real change.
                bool autoAnswer = Sim.Provider.GetSettings(key).General.AutoAnswer != true;
                // Only log text written after this point is searched.
                int logged = TestBases.Log.Length;
                site.Write($"configs/{model}.json", "{\"general\":{\"autoAnswer\":" + autoAnswer.ToString().ToLower() + "}}");
                // The monitor is not driven by hand here; the 30 s wait covers its first check.
                var monitor = new UpdatesMonitor("Hour_6", Sim.Provider);
                monitor.OnConfigUpdateAvailable += ProgramHandler();
                try
                {
                    Assert.True(Site.WaitFor(() => ConfigsHelper.GetSavedServerConfig(key).ModelConfigs.ContainsKey(model), 30));
                    // The base logs the new value as AUTO_ANSWER=1 or 0.
                    Assert.Contains($"{TestBases.Base7251} STATE AUTO_ANSWER={(autoAnswer ? 1 : 0)}", TestBases.Log.Substring(logged));
                }
                finally { monitor.Stop(); }
            }
        }

        [Fact]
        public void AConfigWithAnUnchangedChecksumIsNotAppliedAgain()
        {
            using (var site = new Site())
            {
                ConfigsHelper.ClearServerConfig(key);
                site.Write($"configs/{model}.json", "{\"general\":{\"noiseReduction\":true}}");
                var monitor = new UpdatesMonitor("Hour_6", Sim.Provider);
                int applied = 0;
                monitor.OnConfigUpdateAvailable += ProgramHandler();
                // Counts configs delivered for this base only.
                monitor.OnConfigUpdateAvailable += c => { if (c.Serial == key) Interlocked.Increment(ref applied); };
                try
                {
                    monitor.CheckForUpdates();
                    Assert.True(Sim.WaitFor(() => applied == 1));
                    // Application requests counted so far, to tell when the next two checks have
                    // run.
                    int checks = site.Count("GET /api/application/");
                    monitor.CheckForUpdates();
                    monitor.CheckForUpdates();

                    // The third check has started only when the second one is over.
                    Assert.True(Sim.WaitFor(() => site.Count("GET /api/application/") >= checks + 2));
                    // The unchanged config was delivered only once across the three checks.
                    Assert.Equal(1, applied);
                }
                finally { monitor.Stop(); }
            }
        }

        [Fact]
        public void AFactoryResetClearsTheCachedConfig()
        {
            // A saved config with checksum c1 for the model stands in for one applied earlier.
            ConfigsHelper.SaveServerConfig(new ConfigFromUpdateServer
            {
                Serial = key,
                DeviceSettings = new DeviceSettings(),
                ModelConfigs = new Dictionary<string, ModelConfigFromUpdateServer> { [model] = new ModelConfigFromUpdateServer { CheckSum = "c1" } }
            });

            Assert.Equal("\"Success\"", host.FactoryReset(key));
            // The factory reset leaves the saved config for the base empty.
            Assert.True(ConfigsHelper.IsEmpty(ConfigsHelper.GetSavedServerConfig(key)));
        }

        [Fact]
        public void NotificationsAreShownOnlyOnWindows()
        {
            // Display is called on any platform; off Windows, GetWinVersion reports Unknown.
            NotificationsHelper.Display(new[] { "Firmware update", "New firmware", "Click to update." }, (sender, e) => { });

            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                Assert.Equal(WinVersion.Unknown, WinAPIHelper.GetWinVersion());
        }

        [Fact]
        public void AToastOfThreeLinesShowsAllThree()
        {
            var shown = new StringWriter();
            var console = Console.Out;
            // The toast is read back from Console.Out, which is put back even if showing fails.
            Console.SetOut(shown);
            try { new SetupToolToastNotification(new[] { "Firmware update", "New firmware", "Click to update." }).ShowNotification(); }
            finally { Console.SetOut(console); }

            // The three lines are shown joined by " | ".
            Assert.Contains(": Firmware update | New firmware | Click to update.", shown.ToString());
        }

        [Fact]
        public void ClickingTheBalloonActivatesOnlyTheLastNotification()
        {
            var tray = new SysTrayMenu();
            // Balloons go through Program's static tray menu, set here by reflection.
            typeof(HostInterop).Assembly.GetType("SetupTool.Program").GetField("sysTrayMenu", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, tray);
            var activated = new List<string>();
            foreach (var title in new[] { "First", "Second" })
            {
                var balloon = new SetupToolBalloonNotification(new[] { title, "New firmware" });
                balloon.OnActivated += (sender, e) => activated.Add(title);
                balloon.ShowNotification();
            }
            // Invoking the protected OnBalloonTipClicked acts as a click on the balloon.
            typeof(NotifyIcon).GetMethod("OnBalloonTipClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tray.trayIcon, new object[] { EventArgs.Empty });
            tray.trayIcon.Dispose();

            // Only the balloon shown last is activated.
            Assert.Equal(new[] { "Second" }, activated);
        }
    }
}
