/*
 * Static helpers that report whether XML text parses and whether an XML file or document carries a
 * signature the certificate validator reports as trusted. Every failure, including an exception,
 * is logged and reported as false.
 */
using System;
using System.Xml;
using Evritra.CertificateValidation;
using Evritra.Modern.Utilities.Services.Logging;

namespace GenericMessagingPlugin.Services.Repositories.Config
{
    internal class XMLValidator : XmlDocument
    {
        /// <summary>
        /// Parses into a throwaway document only to see whether parsing succeeds; nothing that was
        /// parsed is kept.
        /// </summary>
        public static bool TryParseXml(string xml)
        {
            try
            {
                new XmlDocument().LoadXml(xml);
                return true;
            }
            catch (XmlException xmlEx)
            {
                Logger.Log(Logger.LogSeverity.Warning, "XMLValidator: Exception while validating xml", xmlEx);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Warning, "XMLValidator: Exception while validating xml. ErrMsg:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// A blank path is not checked, and only a Trusted status counts, so any other status gives
        /// false.
        /// </summary>
        public static bool IsXmlSigned(string filePath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(filePath)) return new XMLFileValidator().GetTrustStatus(filePath) == TrustStatus.Trusted;
            }
            catch(Exception ex) { Logger.Log(ex, "XMLValidator: exception thrown trying to verify an XML file at " + filePath + " is signed."); }
            return false;

        }

        /// <summary>
        /// Same rule as the path overload, applied to a document already loaded; a null document
        /// gives false.
        /// </summary>
        public static bool IsXmlSigned(XmlDocument doc)
        {
            try
            {
                if (doc != null) return new XMLFileValidator().GetTrustStatus(doc) == TrustStatus.Trusted;
            }
            catch(Exception ex) { Logger.Log(ex, "XMLValidator: exception thrown trying to verify an XmlDocument object is signed."); }
            return false;
            }

    }
}
