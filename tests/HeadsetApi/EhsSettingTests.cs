using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HeadsetApi;
using Xunit;

namespace Tests.HeadsetApi
{
    public class EhsSettingTests
    {
        private static readonly string Generic = Path.Combine(Path.GetDirectoryName(typeof(EhsSetting).Assembly.Location), "EhsSettings", "Generic");

        /// <summary>Writes a phone file to the Generic folder; the model is at most 20 characters.</summary>
        private static string WritePhone(string fileName, string name, string sliderPos, string model)
        {
            string hex = string.Join(",", Encoding.ASCII.GetBytes(model.PadRight(21, '\0')).Select(b => b.ToString("X2")));
            string path = Path.Combine(Generic, fileName);
            File.WriteAllText(path, $"<Phone name=\"{name}\" sliderpos=\"{sliderPos}\"><Struct name=\"EhsConfig\"><Parm name=\"PhoneModel\" hexvalue=\"{hex}\" /></Struct></Phone>");
            return path;
        }

        [Fact]
        public void AMalformedFileLeavesOutOnlyItself()
        {
            string broken = Path.Combine(Generic, "Broken.xml");
            File.WriteAllText(broken, "<Phone name=");
            var files = new List<string> { broken };
            try
            {
                // A folder is read in the order Directory.GetFiles lists it: add phones until one comes after the broken file.
                Func<string, int> order = f => Array.IndexOf(Directory.GetFiles(Generic, "*.xml"), f);
                do
                    files.Add(WritePhone("TestPhone" + files.Count + ".xml", "Test phone " + files.Count, "T", "TEST-" + files.Count));
                while (order(files.Last()) < order(broken));

                Assert.Empty(Enumerable.Range(1, files.Count - 1).Select(i => "Test phone " + i).Except(new EhsSetting().getPhoneNames()));
            }
            finally
            {
                files.ForEach(File.Delete);
            }
        }

        [Fact]
        public void ASliderPositionIsLookedUpByTheWholePhoneName()
        {
            // Generic files are read first, so "Desk phone 1000" comes before the given "Desk phone 100" (slider C).
            string file = WritePhone("DeskPhone_1000.xml", "Desk phone 1000", "D", "DESKPHONE-1000");
            try
            {
                Assert.Equal("C", new EhsSetting().getSliderPositionFromName("Desk phone 100"));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
