using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using DeviceDataProvider;
using Xunit;

namespace Tests.DeviceDataProvider
{
    /// <summary>
    /// The one HsDeviceDataProvider of the test process, made as the setup tool makes it. The device
    /// monitor starts once per process, so a second provider would never see the bases: share this one.
    /// </summary>
    public static class TestProvider
    {
        public static readonly HsDeviceDataProvider Instance = Create();

        /// <summary>The serial key the provider reports for a base of TestBases.</summary>
        public static string Key(string serial) => Instance.GetDevicesLite().First(d => d.serialNumber == serial).serialKey;

        /// <summary>Polls the condition every 20 ms, for at most 10 seconds.</summary>
        public static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 10000)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        private static HsDeviceDataProvider Create()
        {
            Assert.NotNull(TestBases.File);
            var provider = new HsDeviceDataProvider();
            foreach (var device in provider.GetDevicesLite())
                provider.InformHsSetupToolStarted(device.serialKey);
            return provider;
        }
    }
}
