// Stand-in for the maker's certificate validation library (Evritra.CertificateValidation): a signed
// XML document is trusted when its XML signature verifies against the certificate it carries and that
// certificate's chain verifies; a file is trusted when its Authenticode signer certificate verifies.
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Evritra.CertificateValidation
{
    public enum TrustStatus
    {
        OK = 0,
        Trusted = OK,
        TrustCert = OK,
        TrustCertWithMultiCerts,
        NotSigned,
        NotTrusted
    }

    public class XMLFileValidator
    {
        public TrustStatus GetTrustStatus(string filePath)
        {
            var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            doc.Load(filePath);
            return GetTrustStatus(doc);
        }

        public TrustStatus GetTrustStatus(XmlDocument doc)
        {
            var signatures = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signatures.Count == 0)
            {
                return TrustStatus.NotSigned;
            }
            try
            {
                var signed = new SignedXml(doc);
                signed.LoadXml((XmlElement)signatures[0]);
                X509Certificate2 certificate = null;
                foreach (var clause in signed.KeyInfo)
                {
                    if (clause is KeyInfoX509Data data && data.Certificates.Count > 0)
                    {
                        certificate = (X509Certificate2)data.Certificates[0];
                    }
                }
                return certificate != null && signed.CheckSignature(certificate, false) ? TrustStatus.OK : TrustStatus.NotTrusted;
            }
            catch (Exception)
            {
                return TrustStatus.NotTrusted;
            }
        }
    }

    public static class FileValidator
    {
        public static TrustStatus GetTrustStatus(string filePath)
        {
            X509Certificate2 signer;
            try
            {
                signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            }
            catch (Exception)
            {
                return TrustStatus.NotSigned;
            }
            return signer.Verify() ? TrustStatus.OK : TrustStatus.NotTrusted;
        }
    }
}
