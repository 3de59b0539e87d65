using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using Evritra.CertificateValidation;
using Evritra.VantageService.Utilities;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    public static class CvHelper
    {
        /// <summary>
        /// Check the hash of the file
        /// </summary>
        /// <param name="filePath">the full name of the file</param>
        /// <param name="hash">the hash string in lower case without separator</param>
        /// <returns>true if the hash of the file is equal to hash</returns>
        public static bool CheckFileHash(string filePath, string hash)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }

            // GetFileHash returns upper-case hex, so the comparison ignores case. An unreadable
            // file yields null and therefore false.
            return GetFileHash(filePath)?.Equals(hash, StringComparison.InvariantCultureIgnoreCase) ?? false;
        }

        /// <summary>
        /// Check the xml signature using the API from CV team
        /// </summary>
        /// <param name="xmlContent">xml content read from file or internet</param>
        /// <param name="debugInfo">debug info</param>
        public static bool IsXmlStringTrusted(string xmlContent, out string debugInfo)
        {
            debugInfo = string.Empty;
            if (string.IsNullOrEmpty(xmlContent))
            {
                debugInfo = "empty xmlContent for Validation, retruning false";
                return false;
            }

            // Whitespace is preserved so the signed content is checked exactly as received. A null
            // XmlResolver keeps external DTDs and entities from being fetched.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            doc.LoadXml(xmlContent);
            var validator = new XMLFileValidator();
            var fileTrustStatus = validator.GetTrustStatus(doc);
            debugInfo = $"fileTrust status to {xmlContent.Substring(0,50)}:{fileTrustStatus}";
            // Only TrustStatus.Trusted counts; every other status gives false.
            return fileTrustStatus == TrustStatus.Trusted;
        }

        /// <summary>
        /// SHA-256 as 64 upper-case hex characters without dashes, or null on any error.
        /// </summary>
        public static string GetFileHash(string filePath)
        {
            try
            {
                using (var sha256 = SHA256.Create())
                using (var stream = File.OpenRead(filePath))
                {
                    return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
                }
            }
            catch
            {
                // ignored
            }

            return null;
        }
        
        /// <summary>
        /// Only the first resolved address is checked. Any lookup failure counts as not internal.
        /// </summary>
        public static bool IsInternalHost()
        {
            try
            {
                IPAddress[] addresses = Dns.GetHostAddresses("filedownload.vendor.example");
                if (addresses.Length == 0)
                {
                    return false;
                }

                return Regex.IsMatch($"{addresses[0]}",
                    @"10\.\b((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)(\.|$)){3}\b");
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Get Host Addresses Failed! exception:{e.Message}");
                return false;
            }
        }
    }
}
