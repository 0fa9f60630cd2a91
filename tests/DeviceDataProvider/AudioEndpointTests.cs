/*
 * Checks how the shared provider maps audio endpoints to the listed bases. A friendly name holding
 * a base's endpoint name gives that base's serial key, and a name matching no base gives an empty
 * string. The default playback device is expected to be "Headset Base 7251".
 */
using DeviceDataProvider;
using Xunit;

namespace Tests.DeviceDataProvider
{
    public class AudioEndpointTests
    {
        private static readonly HsDeviceDataProvider provider = TestProvider.Instance;

        [Fact]
        public void AnEndpointNameLeadsToTheSerialKeyOfItsBase()
        {
            // The endpoint name sits inside the parentheses of the friendly name, after the device
            // kind.
            Assert.Equal(TestProvider.Key(TestBases.Base7431), provider.GetSerialKeyFromFriendlyName("Microphone (Headset Base 7431)", AudioDeviceType.RecordingDevice));
            Assert.Equal("", provider.GetSerialKeyFromFriendlyName("Microphone (Built-in Audio)", AudioDeviceType.RecordingDevice));
        }

        [Fact]
        public void TheDefaultAudioDeviceIsTheEndpointOfTheFirstBase()
        {
            Assert.Equal("Headset Base 7251", provider.GetDefaultAudioDevice(AudioDeviceType.PlaybackDevice));
        }
    }
}
