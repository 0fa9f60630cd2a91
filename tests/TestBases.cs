using System;
using System.IO;
using Xunit;

// The simulated world is one per process: tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The device file of the simulated base stations that every test shares.</summary>
    public static class TestBases
    {
        public const string Base7251 = "72510000123456780001";
        public const string Base7431 = "74310000876543210002";
        public const string Lines = Base7251 + " 0D9A 0178 Headset Base 7251\n" + Base7431 + " 0D9A 00FB Headset Base 7431\n";

        public static readonly string File = Init();

        private static string Init()
        {
            string path = Path.Combine(Path.GetTempPath(), "hs-test-" + Guid.NewGuid().ToString("N"), "devices.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, Lines + "# not a headset base\nFFFF0000000000000009 1234 5678 Other device\n");
            Environment.SetEnvironmentVariable("HS_DEVICE_FILE", path);
            return path;
        }

        public static string Log => System.IO.File.Exists(File + ".log") ? System.IO.File.ReadAllText(File + ".log") : "";

        /// <summary>Appends "serial word [arg]" to the events file, as a person acting on a headset would.</summary>
        public static void Inject(string serial, string words) => System.IO.File.AppendAllText(File + ".events", serial + " " + words + "\n");
    }
}
