// Stand-in for the maker's Evritra.CertificateValidation URL check (UrlValidator, TrustStatusSSL): the
// TLS certificate chain that a URL's host presents, judged by this machine's trusted roots.
using System;
using System.Net;
using System.Net.Security;

namespace Evritra.CertificateValidation
{
    public enum TrustStatusSSL
    {
        TrustedOrIgnored,
        Untrusted,
        Error
    }

    public static class UrlValidator
    {
        /// <summary>TrustedOrIgnored for a chain without errors (or a URL that is not https), Untrusted for one with errors, Error when the host cannot be reached.</summary>
        public static TrustStatusSSL GetWebUrlTrustStatus(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                return TrustStatusSSL.TrustedOrIgnored;
            }

            var errors = SslPolicyErrors.None;
            var checkedChain = false;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "HEAD";
                request.Timeout = 10000;
                request.ServerCertificateValidationCallback = (sender, certificate, chain, policyErrors) =>
                {
                    checkedChain = true;
                    errors = policyErrors;
                    return true;
                };
                using (request.GetResponse())
                {
                }
            }
            catch (WebException e) when (checkedChain && e.Response != null)
            {
                // an HTTP error status after a finished handshake still tells the chain's state
            }
            catch (Exception)
            {
                if (!checkedChain)
                {
                    return TrustStatusSSL.Error;
                }
            }

            return errors == SslPolicyErrors.None ? TrustStatusSSL.TrustedOrIgnored : TrustStatusSSL.Untrusted;
        }
    }
}
