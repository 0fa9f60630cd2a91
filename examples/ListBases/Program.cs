using System;
using DeviceDataProvider;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ListBases
{
    /// <summary>
    /// Example of the libraries: lists the base stations of the device file ($HS_DEVICE_FILE) with
    /// their settings and registrations through HsDeviceDataProvider, then exits.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // Creating the provider starts the HID monitor; GetDevicesLite waits until it has
            // reported the bases plugged in at start.
            var provider = new HsDeviceDataProvider();
            foreach (DeviceLite lite in provider.GetDevicesLite())
            {
                Device device = provider.GetDevice(lite.serialKey);
                Console.WriteLine($"{device.serialNumberFP} {device.modelNameFP}, firmware {device.firmwareVersionFP} ({device.firmwareBuildDateFP})");
                Console.WriteLine("Settings: " + JsonConvert.SerializeObject(provider.GetSettings(lite.serialKey), Formatting.Indented,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Converters = { new StringEnumConverter() } }));
                foreach (Registration registration in provider.GetRegistrations(lite.serialKey))
                {
                    Console.WriteLine($"Registration: {registration.modelNamePP} {registration.IPUI}, connected: {registration.isConnected}");
                }
            }
        }
    }
}
