/*
 * Sends HsTargetTrace a mail too long for a one-byte length and expects it to be dropped without
 * an exception.
 */
using System.Linq;
using System.Reflection;
using HeadsetApi;
using HsHid;
using Xunit;

namespace Tests.HeadsetApi
{
    public class HsTargetTraceTests
    {
        [Fact]
        public void ATraceMailLongerThanItsOneByteLengthIsDiscarded()
        {
            Assert.NotNull(TestBases.File);
            var device = HsHidMonitor.FindCompatibleHidDevices().First(d => d.serialNumber == TestBases.Base7431);
            var trace = new HsTargetTrace { SelectedDevice = device };
            // Three hundred bytes is more than a single byte can count, since one byte holds at
            // most 255.
            byte[] mail = new byte[300];
            mail[0] = 0x05; mail[1] = 0x9C; // CMD_EXECUTE
            // OnTargetMail is private, so the test calls it through reflection.
            var onTargetMail = typeof(HsTargetTrace).GetMethod("OnTargetMail", BindingFlags.NonPublic | BindingFlags.Instance);

            // Record.Exception returns null when nothing is thrown; an exception from the method
            // would arrive wrapped by Invoke.
            Assert.Null(Record.Exception(() => onTargetMail.Invoke(trace, new object[] { mail, device })));
        }
    }
}
