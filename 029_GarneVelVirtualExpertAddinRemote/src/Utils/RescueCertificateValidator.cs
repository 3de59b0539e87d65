/*
 * Decides whether a downloaded file may be launched. A missing file fails at once. Otherwise
 * WinVerifyTrust checks the file's embedded signature, the signer certificate taken from that
 * signature must pass chain verification, and its public key must match a certificate file kept
 * beside the executing assembly. Every check reports failure as false. Exceptions from the
 * signature and signer stages are logged and turned into false, but the bundled certificate is
 * loaded outside that try. As a result, a missing or unreadable bundled file throws to the caller,
 * which RescueLauncher reports as DownloadFileFailed.
 */
namespace GarneVel.VirtualExpertAddin.RemoteDesktop.Utils
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;
    using GarneVel.VirtualExpertAddin.Common;
    using Evritra.VantageService.Utilities.LogUtil;

    /// <summary>
    /// A download passes only if its Authenticode signature verifies, its signer certificate
    /// verifies and its public key equals that of the bundled certificate.
    /// </summary>
    public class RescueCertificateValidator
    {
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
            // Resolves the bundled certificate against the assembly's folder rather than the
            // working directory, so the result does not depend on where the process was started.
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
            var trustedCert = new X509Certificate2(trustedCertPath);

            // Only the encoded public key bytes are compared. A reissued certificate that keeps
            // the same key still passes, while a certificate with a different key fails even when
            // its chain verifies.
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
                // WinVerifyTrust checks the file's Authenticode signature against its contents, so
                // an altered file fails even though it still carries the genuine signer certificate.
                if (!this.VerifyFileSignature())
                {
                    Logger.Error("Verify signature of Rescue failed");
                    return null;
                }

                // Loading a signed executable this way yields the signer certificate from its
                // signature. An unsigned file makes the constructor throw, which the catch below
                // turns into null.
                X509Certificate2 certificate = new X509Certificate2(this.filePath);

                // Verify builds a chain with the default policy and returns false instead of
                // throwing when the chain fails.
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

        /// <summary>
        /// Action identifier passed to WinVerifyTrust, named by the field as the generic verify
        /// action.
        /// </summary>
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Mirrors the native file-info structure. Sequential layout keeps the fields in declared
        /// order for marshalling, and a zero hFile makes the API open the file by its path.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustFileInfo
        {
            public int cbStruct;
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Mirrors the native trust-data structure. Fields left at zero mean no revocation checks
        /// and no state action, so no handle is kept that would need a second call to release.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// The Guid is marshalled as a pointer to the GUID, as the native signature expects. A
        /// return of 0 means the signature verified, and any other value is a failure code.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

        private bool VerifyFileSignature()
        {
            IntPtr path = Marshal.StringToHGlobalUni(this.filePath);
            IntPtr fileInfo = IntPtr.Zero;
            try
            {
                // cbStruct carries the managed size of each structure so the native side knows
                // which layout it was given.
                var info = new WinTrustFileInfo { cbStruct = Marshal.SizeOf(typeof(WinTrustFileInfo)), pcwszFilePath = path };
                // The path string and this buffer are unmanaged allocations that the finally block
                // releases on every path. fileInfo starts at zero so a failed allocation is not
                // freed.
                fileInfo = Marshal.AllocHGlobal(info.cbStruct);
                Marshal.StructureToPtr(info, fileInfo, false);

                // No UI (2), file union choice (1).
                var data = new WinTrustData { cbStruct = Marshal.SizeOf(typeof(WinTrustData)), dwUIChoice = 2, dwUnionChoice = 1, pFile = fileInfo };
                // Only a return of exactly 0 counts as success.
                return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data) == 0;
            }
            finally
            {
                if (fileInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(fileInfo);
                }

                Marshal.FreeHGlobal(path);
            }
        }
    }
}
