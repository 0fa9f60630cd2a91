/*
 * Checks HsHidMonitor discovery and the HID device write path against the bases of the TestBases
 * device file. The tests also confirm that Eap framing survives being split into 63-byte reports
 * and rejoined, and that writing to a device that was never initialized fails and raises its error
 * event.
 */
using System;
using System.Linq;
using System.Threading;
using HsHid;
using WelroRia;
using Xunit;

namespace Tests.HeadsetApi
{
    public class HsHidTests
    {
        [Fact]
        public void FindCompatibleHidDevicesListsTheBasesOfTheDeviceFile()
        {
            Assert.NotNull(TestBases.File);
            var found = HsHidMonitor.FindCompatibleHidDevices();

            // The bases are expected in the order FindCompatibleHidDevices returns them, with 7431
            // before 7251.
            Assert.Equal(new[] { TestBases.Base7431, TestBases.Base7251 }, found.Select(d => d.serialNumber));
            Assert.Equal(new[] { "7431", "7251" }, found.Select(d => d.DevType));
            // A device path is "sim:" followed by the serial number.
            Assert.Equal("sim:" + TestBases.Base7251, found[1].devicePath);
        }

        [Fact]
        public void WriteReachesTheBaseFramedAsEapFramesIt()
        {
            Assert.NotNull(TestBases.File);
            var device = HsHidMonitor.FindCompatibleHidDevices().First(d => d.serialNumber == TestBases.Base7251);
            // Initialize must succeed before Write can reach the base.
            Assert.True(device.Initialize());
            try
            {
                // A mail longer than one report is split over several and reassembled by the base.
                byte[] mail = Enumerable.Range(0, 90).Select(i => (byte)i).ToArray();
                mail[0] = 0x34; mail[1] = 0x12;
                Assert.True(device.Write(1, 1, mail));

                // The base logs the frame it rebuilt, in upper-case hex without dashes. A frame
                // built by a fresh Eap from the same arguments is expected, so an equal line shows
                // that the reports were joined back whole.
                string expected = TestBases.Base7251 + " RX " + BitConverter.ToString(new Eap().CreateFrame(1, 1, mail)).Replace("-", "");
                // Polls at most 50 times at 100 ms, about 5 seconds.
                for (int i = 0; i < 50 && !TestBases.Log.Contains(expected); i++)
                    Thread.Sleep(100);
                Assert.Contains(expected, TestBases.Log);
            }
            finally
            {
                device.Close();
                // Calling Close a second time must not throw, or the test fails.
                device.Close();
            }
        }

        [Fact]
        public void AFrameEndingJustPastAReportIsReassembledWhole()
        {
            // 121 mail bytes announce a length of 124: a 127-byte frame over three 63-byte reports.
            byte[] mail = Enumerable.Range(1, 121).Select(i => (byte)i).ToArray();
            byte[] frame = new Eap().CreateFrame(1, 1, mail);
            // A separate Eap instance parses the reports, so no state is shared with the one that
            // built the frame.
            var eap = new Eap();

            // Chunk i is frame bytes 63i to 63i+62, with the last chunk padded by zeros: 127 bytes
            // give 63, 63 and 1 real bytes. GetFramePayload returns null until the frame is
            // complete.
            var payloads = Enumerable.Range(0, 3).Select(i => eap.GetFramePayload(frame.Skip(i * 63).Concat(new byte[63]).Take(63).ToArray()))
                .Where(p => p != null).ToList();

            Assert.Single(payloads);
            // Only the first 121 bytes of the payload are compared, because the payload may run
            // past the mail.
            Assert.Equal(mail, payloads[0].Take(mail.Length));
        }

        [Fact]
        public void WriteToABaseNotOpenedFailsAndReportsIt()
        {
            var device = HsHidMonitor.FindCompatibleHidDevices().First(d => d.serialNumber == TestBases.Base7431);
            UsbHidErrorCodeType? error = null;
            device.MailSendErrorEvent += (text, code, d) => error = code;

            // The device was found but never initialized, so Write returns false and raises
            // MailSendErrorEvent.
            Assert.False(device.Write(1, 1, new byte[] { 0, 0x99 }));
            Assert.Equal(UsbHidErrorCodeType.DEVICE_REMOVED, error);
        }
    }
}
