/*
 * Answers two yes/no questions about XML. Whether a string parses is tested by loading it into a
 * fresh XmlDocument. Whether a file or loaded document has a trusted signature is answered by
 * asking the certificate-validation XMLFileValidator for its trust status. Every method logs and
 * returns false instead of throwing.
 */
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.Xml;

namespace GenericMessagingAddin.Services.Repositories.Config
{
    public class XmlValidator : XmlDocument, IXmlValidator
    {
        /// <summary>
        /// Any failure, XmlException or otherwise, is logged and returns false.
        /// </summary>
        public bool TryParseXml(string xml)
        {
            try
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xml);
                return true;
            }
            catch (XmlException ex)
            {
                LogUtil.Logger.Error($"XMLValidator : Exception while validating xml. ErrMsg:" + ex.Message);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"XMLValidator : Exception while validating xml. ErrMsg:" + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// True only when the trust status is OK; a blank path returns false without calling the
        /// validator.
        /// </summary>
        public bool IsXmlSigned(string filePath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    return new Evritra.CertificateValidation.XMLFileValidator().GetTrustStatus(filePath) == Evritra.CertificateValidation.TrustStatus.OK;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"XMLValidator: exception thrown trying to verify an XML file at {filePath} is signed. ErrMsg:" + ex.Message);
            }

            return false;
        }


        /// <summary>
        /// Same check on an in-memory document, which ConfigAgent uses after loading with
        /// whitespace preserved. A null document returns false.
        /// </summary>
        public bool IsXmlSigned(XmlDocument doc)
        {
            try
            {
                if (doc != null)
                {
                    return new Evritra.CertificateValidation.XMLFileValidator().GetTrustStatus(doc) == Evritra.CertificateValidation.TrustStatus.OK;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"XMLValidator: exception thrown trying to verify an XmlDocument object is signed. ErrMsg:" + ex.Message);
            }

            return false;
        }
    }
}
