using NLog;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace SetupTool.Helpers
{
    /// <summary>
    /// Functional class, which works with FW verification.
    /// </summary>
    public static class FirmwareVerification
    {
        private static string CERTIFICATE = @"\certificates\certificate.crt";
        private static string CERTIFICATE_DEVELOPERVERSION = @"\certificates\certificate_dv.crt";

        /// <summary>
        /// Certificate validation.
        /// </summary>
        /// <param name="certificate">certificate: Public certificate, which is used for verification.</param>
        /// <returns>True, when certificate is valid, otherwise returns false.</returns>
        private static bool ValidateCertificate(X509Certificate2 certificate)
        {
            var chainIsValid = false;
            try
            {
                X509ChainPolicy chainPolicy = new X509ChainPolicy
                {
                    RevocationFlag = X509RevocationFlag.ExcludeRoot,
                    RevocationMode = X509RevocationMode.NoCheck,
                    UrlRetrievalTimeout = new TimeSpan(0, 0, 10),
                    VerificationFlags = X509VerificationFlags.NoFlag
                };

                X509Chain chain = new X509Chain();
                chain.ChainPolicy = chainPolicy;
                chainIsValid = chain.Build(certificate);
                if (!chainIsValid)
                {
                    logger.Warn("Chain not valid (certificate is self-signed)");
                }
            }
            catch (Exception e)
            {
                logger.Warn(e, "Chain could not be validated");
            }

            return chainIsValid;
        }

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Firmware verification function.
        /// </summary>
        /// <param name="firmwarePath">firmwarePath: Path to HID firmware file.</param>
        /// <param name="signaturePath">signaturePath: Path to signature file.</param>
        /// <exception cref="SetupToolException">
        /// Throwing exception when firmware verification fails or missing signature file are detected.
        /// </exception>
        private static void Verify(string firmwarePath, string signaturePath)
        {
            var verified = false;
            var signatureFileMissing = false;
            bool chainIsValid = true;
            try
            {
                if (File.Exists(signaturePath))
                {
                    var deployed = string.Empty;
                    var developmentVersion = string.Empty;
                    Program.GetVersionInfo(ref deployed, ref developmentVersion); //Get state of compilation script

                    string certificate;
                    // A null developmentVersion selects the release certificate; any other value,
                    // including an empty string, selects the developer certificate.
                    bool isDeployed = developmentVersion == null;

                    //When script "AutomaticDevVersion.ps1" is running, is version tag in csproj changed from 
                    //"$$Version$$" to "x.x.x.x" and so variable developmentVersion is returning null.
                    if (isDeployed)
                    {
                        // The path is built from the executable's folder, which holds
                        // "certificates", whatever the working directory.
                        certificate = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + CERTIFICATE;
                    }
                    else
                    {
                        certificate = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + CERTIFICATE_DEVELOPERVERSION;
                    }

                    var certificate2 = new X509Certificate2(certificate);

                    if (chainIsValid)
                    {
                        // Only RSA keys are accepted; any other key type leaves verified false and
                        // ends in a throw.
                        var rsa = certificate2.PublicKey.Key as RSACryptoServiceProvider;
                        if (rsa != null)
                        {
                            // The signature file holds Base64 text. The whole firmware file is
                            // hashed with SHA-256 and checked against it using PKCS#1 v1.5
                            // padding.
                            var sign = Convert.FromBase64String(File.ReadAllText(signaturePath));
                            var firmwareFile = File.ReadAllBytes(firmwarePath);
                            verified = rsa.VerifyData(firmwareFile, "SHA256", sign);
                            if (!verified)
                            {
                                logger.Warn("Verification of signed firmware failed. firmwarePath: {0}", firmwarePath);
                            }
                        }
                        else
                        {
                            logger.Warn("The public key in certificate {0} is not using RSA", certificate);
                        }
                    }
                }
                else
                {
                    signatureFileMissing = true;
                    logger.Warn("Verification of signed firmware failed. The signature file is missing. firmwarePath: {0}",
                        firmwarePath);
                }
            }
            catch (Exception e)
            {
                logger.Warn(e, "Signature file could not be validated. firmwarePath: {0}", firmwarePath);
            }

            // This check comes after the try block so that exceptions caught above still end in a
            // throw. A missing signature file gets its own error type.
            if (!verified)
            {
                if (signatureFileMissing)
                {
                    throw new SetupToolException("Firmware verification failed!",
                        SetupToolErrorType.ERROR_FWU_MISSING_SIGNATURE_FILE);
                }
                throw new SetupToolException("Firmware verification failed!",
                    SetupToolErrorType.ERROR_FWU_VERIFICATION_FAIL);
            }
        }

        /// <summary>
        /// Delegate of Verify() function.
        /// </summary>
        /// <param name="firmwarePath">firmwarePath: Path to HID firmware file.</param>
        /// <param name="signaturePath">signaturePath: Path to signature file.</param>
        public static void VerifySignature(string firmwarePath, string signaturePath)
        {
            Verify(firmwarePath, signaturePath);
        }
    }
}
