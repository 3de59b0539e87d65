namespace GarneVel.VirtualExpertAddin.RemoteDesktop.Utils
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography.X509Certificates;
    using GarneVel.VirtualExpertAddin.Common;
    using Evritra.VantageService.Utilities.LogUtil;

    /// <summary>
    /// A download passes only if its signer certificate verifies and its public key equals that of
    /// the bundled certificate.
    /// </summary>
    public class RescueCertificateValidator
    {
        /// <summary>
        /// Resolved against the folder of the executing assembly.
        /// </summary>
        private const string RescueCertFile = @"redist\rescue_cert.cer";

        private readonly string filePath;

        public RescueCertificateValidator(string filePath)
        {
            this.filePath = filePath;
        }

        internal bool IsValid()
        {
            if (!File.Exists(this.filePath))
            {
                return false;
            }

            return this.VerifyCertAndPublicKey();
        }

        private string GetTrustedCertPath()
        {
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly()?.Location);
            return Path.Combine(directory, RescueCertFile);
        }

        private bool VerifyCertAndPublicKey()
        {
            X509Certificate2 downloadedCert = this.GetAndVerifyDownloadedFileCert();
            if (downloadedCert == null)
            {
                return false;
            }

            var trustedCertPath = this.GetTrustedCertPath();
            // Loading the bundled certificate is not guarded here, so a missing file throws to the
            // caller, where DownloadAndLaunchRescue reports DownloadFileFailed.
            var trustedCert = new X509Certificate2(trustedCertPath);

            // Raw public key bytes are compared rather than thumbprints, so a reissued certificate
            // with the same key still passes.
            bool isPublicKeyValid = trustedCert.PublicKey.EncodedKeyValue.RawData.SequenceEqual(downloadedCert.PublicKey.EncodedKeyValue.RawData);
            if (!isPublicKeyValid)
            {
                Logger.Error("Downloaded Rescue application certificate public key does not match");
                return false;
            }

            return true;
        }

        private X509Certificate2 GetAndVerifyDownloadedFileCert()
        {
            try
            {
                // For a signed executable this reads the Authenticode signer certificate; an
                // unsigned file throws and yields null.
                X509Certificate2 certificate = new X509Certificate2(this.filePath);

                // Verify builds the chain under the default policy, so an untrusted, expired or
                // revoked certificate fails here.
                bool isCertValid = certificate.Verify();
                if (!isCertValid)
                {
                    Logger.Error("Verify Certificate of Rescue failed");
                    return null;
                }

                return certificate;
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
                return null;
            }
        }
    }
}
