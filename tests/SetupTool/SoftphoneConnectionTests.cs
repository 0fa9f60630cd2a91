using System;
using System.IO;
using SetupTool.Softphones;
using SetupTool.Softphones.Galdevia;
using SetupTool.Softphones.MS;
using Xunit;

namespace Tests.SetupTool
{
    public class SoftphoneConnectionTests
    {
        [Fact]
        public void SkypeIsConnectedWhileTheClientIsSignedIn()
        {
            string stateFile = Path.GetTempFileName();
            File.WriteAllText(stateFile, "SignedIn");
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
    }
}
