/*
 * Signs a temporary firmware file with openssl, using the key that matches the certificate the
 * program picks, then calls HostInterop.VerifyFirmware. A file signed as is passes. A file changed
 * after signing and a file with no signature fail with their error types. Verification also
 * succeeds from a different working folder. Each test instance gets its own firmware path, and
 * signatures are written next to it as a Base64 .sig file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using SetupTool;
using Xunit;

namespace Tests.SetupTool
{
    /// <summary>verifyFirmware against the stand-in certificate, run from the folder that holds "certificates" as the program is.</summary>
    public class FirmwareVerificationTests
    {
        private static readonly HostInterop host = new HostInterop(Sim.Provider);
        /// <summary>
        /// The folder of the test assembly, the one that holds "certificates".
        /// </summary>
        private static readonly string output = Path.GetDirectoryName(typeof(FirmwareVerificationTests).Assembly.Location);
        /// <summary>
        /// A GUID in the name gives each test its own file.
        /// </summary>
        private readonly string firmware = Path.Combine(Path.GetTempPath(), "fw-" + Guid.NewGuid().ToString("N") + ".fwu");

        /// <summary>Signs the firmware file into firmware.sig with the key of the certificate the program picks (release for versions ending in 0).</summary>
        private void Sign()
        {
            string dir = output;
            // Walks up from the output folder until a parent holds stubs/certificates.
            while (!Directory.Exists(Path.Combine(dir, "stubs", "certificates")))
                dir = Path.GetDirectoryName(dir);
            // The key is chosen by the entry assembly's version: revision 0 uses certificate.key,
            // and any other revision uses certificate_dv.key.
            string key = Path.Combine(dir, "stubs", "certificates", Assembly.GetEntryAssembly().GetName().Version.Revision == 0 ? "certificate.key" : "certificate_dv.key");
            // openssl writes the raw SHA-256 signature to standard output.
            var openssl = Process.Start(new ProcessStartInfo("openssl", $"dgst -sha256 -sign \"{key}\" \"{firmware}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            var signature = new MemoryStream();
            // Standard output is read to the end before waiting, so the process is not blocked by
            // a full pipe.
            openssl.StandardOutput.BaseStream.CopyTo(signature);
            Assert.True(openssl.WaitForExit(10000));
            // The signature is stored as Base64 in "<firmware>.sig", the path Verify passes.
            File.WriteAllText(firmware + ".sig", Convert.ToBase64String(signature.ToArray()));
        }

        private static string Verify(string firmware)
        {
            string cwd = Directory.GetCurrentDirectory();
            // Runs from the output folder and restores the previous working folder even when
            // verification throws.
            Directory.SetCurrentDirectory(output);
            try { return host.VerifyFirmware(firmware, firmware + ".sig"); }
            finally { Directory.SetCurrentDirectory(cwd); }
        }

        [Fact]
        public void AFileSignedWithTheCertificateKeyIsAccepted()
        {
            File.WriteAllText(firmware, "HSFW firmware");
            Sign();

            Assert.Equal("\"Success\"", Verify(firmware));
        }

        [Fact]
        public void AChangedFileIsRefused()
        {
            File.WriteAllText(firmware, "HSFW firmware");
            Sign();
            // Appending after signing changes the hash, so the signature no longer matches.
            File.AppendAllText(firmware, "changed");

            Assert.Equal("ERROR_FWU_VERIFICATION_FAIL", (string)JObject.Parse(Verify(firmware))["errorType"]);
        }

        [Fact]
        public void AFileWithoutSignatureIsRefused()
        {
            File.WriteAllText(firmware, "HSFW firmware");

            // No .sig file was written, so the signature file is missing.
            Assert.Equal("ERROR_FWU_MISSING_SIGNATURE_FILE", (string)JObject.Parse(Verify(firmware))["errorType"]);
        }

        [Fact]
        public void AFileIsVerifiedWhateverTheWorkingFolder()
        {
            File.WriteAllText(firmware, "HSFW firmware");
            Sign();
            string cwd = Directory.GetCurrentDirectory();
            // The temp folder holds no certificates, so verification must find them some other way
            // than through the working folder.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            try { Assert.Equal("\"Success\"", host.VerifyFirmware(firmware, firmware + ".sig")); }
            finally { Directory.SetCurrentDirectory(cwd); }
        }
    }
}
