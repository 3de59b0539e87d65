/*
 * Exposes a COM-visible check that asks UrlValidator for a URL's SSL trust status, returning true
 * only for TrustedOrIgnored and logging a warning with the status in every other case.
 */
using Evritra.CertificateValidation;
using Evritra.VantageService.Utilities;
using System.Runtime.InteropServices;

namespace GarneVel.InjectionObject.Components
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class CertPinWrapper
    {
        public bool IsTrustedUrl(string url)
        {
            TrustStatusSSL status = UrlValidator.GetWebUrlTrustStatus(url);
            bool result = (status == TrustStatusSSL.TrustedOrIgnored);
            if (status != TrustStatusSSL.TrustedOrIgnored)
            {
                LogUtil.Logger.Warn($"Untrusted Url:{url} Reason:{status}");
            }
            return result;
        }
    }
}
