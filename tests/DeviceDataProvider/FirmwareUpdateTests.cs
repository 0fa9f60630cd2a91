/*
 * Builds firmware files with hand-made headers, writes them beside the device file, and checks the
 * provider against simulated bases 7251 and 7431. One test reads the header fields through
 * GetFirmwareInfo. Others run updates and poll GetFirmwareUpdateStatus as the setup tool's page
 * does, checking the stages, percent and errors they see, and check the base's log after the
 * length noted before the update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DeviceDataProvider;
using Xunit;

namespace Tests.DeviceDataProvider
{
    public class FirmwareUpdateTests
    {
        private static readonly HsDeviceDataProvider provider = TestProvider.Instance;
        private static readonly string key7251 = TestProvider.Key(TestBases.Base7251);
        private static readonly string key7431 = TestProvider.Key(TestBases.Base7431);

        /// <summary>The 45-byte header of a firmware file in the stand-in's format (stubs/README.md).</summary>
        private static byte[] Header(uint deviceId, string name, string variant, string buildTimeBcd)
        {
            // Layout: bytes 0-3 "HSFW"; 4-7 the device id in the machine's byte order; 8-23 the
            // model name; 24-39 the variant; 40-44 the build time. Names longer than 16 ASCII
            // bytes would run into the next field.
            var header = new byte[45];
            Encoding.ASCII.GetBytes("HSFW").CopyTo(header, 0);
            BitConverter.GetBytes(deviceId).CopyTo(header, 4);
            Encoding.ASCII.GetBytes(name).CopyTo(header, 8);
            Encoding.ASCII.GetBytes(variant).CopyTo(header, 24);
            // Each pair of digits is parsed as hex, giving packed BCD. For example, "2403150930"
            // becomes 0x24 0x03 0x15 0x09 0x30, which the provider reports as "2024-03-15 09:30".
            for (int i = 0; i < 5; i++)
                header[40 + i] = Convert.ToByte(buildTimeBcd.Substring(2 * i, 2), 16);
            return header;
        }

        /// <summary>A combined base+headset file: its header padded to 12360 bytes, then the headset file.</summary>
        private static byte[] Combined(byte[] headsetFile)
        {
            // The bytes between the outer header and offset 12360 stay zero.
            var file = new byte[12360 + headsetFile.Length];
            // The outer header has device id 0x0D9AFFFF, model "COMBO" and an empty variant. Its
            // build time "2404010000" reads back as "2024-04-01 00:00".
            Header(0x0D9AFFFF, "COMBO", "", "2404010000").CopyTo(file, 0);
            headsetFile.CopyTo(file, 12360);
            return file;
        }

        private static string Write(string name, byte[] content)
        {
            string path = Path.Combine(Path.GetDirectoryName(TestBases.File), name);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// Every read of this property writes the file again and returns its path.
        /// </summary>
        private static string BaseFile7251 => Write("base7251.fwu", Header(0x0D9A0178, "7251", "BASE", "2403150930"));

        /// <summary>Polls the update status, as the setup tool's page does, until UpToDate; returns each status seen.</summary>
        private static List<FirmwareUpdateStatus> PollUntilUpToDate(string serialKey)
        {
            var seen = new List<FirmwareUpdateStatus>();
            Assert.True(TestProvider.WaitFor(() =>
            {
                // WaitFor calls this condition repeatedly, so each call records one status. The
                // returned list ends with the first UpToDate seen.
                seen.Add(provider.GetFirmwareUpdateStatus(serialKey));
                return seen.Last().state == FirmwareUpdateState.UpToDate;
            }));
            return seen;
        }

        [Fact]
        public void GetFirmwareInfoReadsTheFileHeader()
        {
            var info = provider.GetFirmwareInfo(BaseFile7251);
            Assert.Equal(("0D9A0178", "7251", "2024-03-15 09:30"), (info.deviceId, info.modelName, info.buildTime));

            // A combined file is named by its headset part.
            info = provider.GetFirmwareInfo(Write("combo7431.fwu", Combined(Header(0x0D9A00FB, "7431", "HEADSET", "2403311200"))));
            // The device id and build time come from the outer header, but the model name comes
            // from the headset header at offset 12360.
            Assert.Equal(("0D9AFFFF", "7431", "2024-04-01 00:00"), (info.deviceId, info.modelName, info.buildTime));
        }

        [Fact]
        public void AnUpdateRunsThroughItsStagesUntilUpToDate()
        {
            int logLength = TestBases.Log.Length;
            provider.StartFirmwareUpdate(key7251, BaseFile7251);

            var seen = PollUntilUpToDate(key7251);
            var stages = new FirmwareUpdateState?[] { FirmwareUpdateState.Checking, FirmwareUpdateState.Erasing, FirmwareUpdateState.Writing,
                FirmwareUpdateState.Verifying, FirmwareUpdateState.DeviceRestarting, FirmwareUpdateState.UpToDate };
            // Only states above UpdatePending are compared. Distinct keeps each state's first
            // occurrence in order, so the stages must first appear in exactly this order, however
            // many polls each lasts.
            Assert.Equal(stages, seen.Select(s => s.state).Where(s => s > FirmwareUpdateState.UpdatePending).Distinct());
            Assert.Equal(100, seen.Last().percent);
            Assert.Contains(TestBases.Base7251 + " FWU done 7251 BASE", TestBases.Log.Substring(logLength));
        }

        [Fact]
        public void ACombinedUpdateEndsUpToDateAtFullPercentWithoutGoingBack()
        {
            int logLength = TestBases.Log.Length;
            provider.StartFirmwareUpdate(key7431, Write("combo7431.fwu", Combined(Header(0x0D9A00FB, "7431", "HEADSET", "2403311200"))));

            var percents = PollUntilUpToDate(key7431).Select(s => s.percent).ToList();
            Assert.Equal(100, percents.Last());
            // Sorting must not change the list, so the percent never drops between polls.
            Assert.Equal(percents.OrderBy(p => p), percents);
            Assert.Contains(TestBases.Base7431 + " FWU done 7431 HEADSET", TestBases.Log.Substring(logLength));
        }

        [Fact]
        public void StopFirmwareUpdateEndsTheUpdateAndFreesTheBase()
        {
            int logLength = TestBases.Log.Length;
            provider.StartFirmwareUpdate(key7251, BaseFile7251);
            try
            {
                Assert.True(TestProvider.WaitFor(() => provider.GetFirmwareUpdateStatus(key7251).state == FirmwareUpdateState.Writing));
                // While the base is writing firmware, a call command fails at once with
                // ERROR_DEVICE_BUSY instead of reaching the base.
                var busy = Assert.Throws<DeviceDataProviderException>(() => provider.RingOn(key7251, 1));
                Assert.Equal(ErrorType.ERROR_DEVICE_BUSY, busy.ApiErrorType);
            }
            finally
            {
                // Stopping in finally keeps a failed assertion from leaving the base mid-update
                // for the tests that follow.
                provider.StopFirmwareUpdate(key7251);
            }

            Assert.True(TestProvider.WaitFor(() => TestBases.Log.Substring(logLength).Contains(TestBases.Base7251 + " FWU stopped")));
            // This call must not throw, which shows the base is no longer busy after the stop.
            provider.RingOff(key7251, 1);
        }

        [Fact]
        public void AMissingFileFailsAtAddPath()
        {
            // Nothing is written to this path; the test expects StartFirmwareUpdate itself to
            // throw ERROR_FWU_PATH_ADD.
            string missing = Path.Combine(Path.GetDirectoryName(TestBases.File), "missing.fwu");

            var error = Assert.Throws<DeviceDataProviderException>(() => provider.StartFirmwareUpdate(key7251, missing));
            Assert.Equal(ErrorType.ERROR_FWU_PATH_ADD, error.ApiErrorType);
        }

        [Fact]
        public void AFileForAnotherBaseModelEndsInNoFilesMatching()
        {
            // A 7451 base file is given to base 7251. Starting does not throw; the error only
            // appears later, when the status is polled.
            provider.StartFirmwareUpdate(key7251, Write("base7451.fwu", Header(0x0D9A00FD, "7451", "BASE", "2403150930")));
            try
            {
                DeviceDataProviderException error = null;
                Assert.True(TestProvider.WaitFor(() =>
                {
                    // The condition keeps polling until GetFirmwareUpdateStatus throws, and holds
                    // on to that exception so it can be checked after the wait.
                    try { provider.GetFirmwareUpdateStatus(key7251); }
                    catch (DeviceDataProviderException e) { error = e; }
                    return error != null;
                }));
                Assert.Equal(ErrorType.ERROR_FWU_STATUS, error.ApiErrorType);
                Assert.Equal("No files matching", error.MessageParams[0]);
            }
            finally
            {
                provider.StopFirmwareUpdate(key7251);
            }
        }
    }
}
